/*
 * Records one frame-capture test at a time and compares stored sessions. Start checks the target
 * executable, takes a context snapshot, opens a store folder and launches the capture engine,
 * whose growing CSV a reader polls on each status request. Stop detaches the recording under the
 * lock, finishes it outside the lock while status reports Finalizing, then clears the flag. One
 * lock guards the current recording, the finalizing flag and the last outcome code, which every
 * status answer reads. Dispose finishes any running recording as truncated.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Sentinel.Core.PerformanceTest;

/// <summary>
/// Records performance tests of the game through the frame-capture engine: one recording at a
/// time, from Start to Stop, kept in the store with statistics computed from its capture.
/// </summary>
public sealed class PerformanceTestService(
    string captureEngineExecutable,
    string directory,
    PresentMonProcessLauncher launcher,
    Func<PerformanceTestContext> contextProbe,
    Func<string?> selectedGameProductExecutableReader,
    Action<string>? log = null) : IDisposable
{
    /// <summary>
    /// At most this many earlier sessions' average FPS are passed to a one-against-one comparison
    /// as prior noise.
    /// </summary>
    private const int PriorRunsKept = 10;
    private readonly object _sync = new();
    private Recording? _recording;
    /// <summary>
    /// True from the moment Stop takes the recording until its store finish returns, so Start
    /// refuses a new recording meanwhile.
    /// </summary>
    private bool _finalizing;
    /// <summary>
    /// Last outcome code, kept so later GetStatus calls still report it; every Status(code) call
    /// overwrites it, null included.
    /// </summary>
    private string? _code;

    public PerformanceTestStore Store { get; } = new(directory);

    /// <summary>Ends what an interrupted service left recording: kept as truncated when it has frames.</summary>
    public void RecoverLeftovers()
    {
        // Folders holding recording.json but no session.json; Finish deletes those whose capture
        // has no frame of the game and returns null for them.
        foreach (var id in Store.Unfinished())
        {
            var session = Store.Finish(id, truncated: true);
            log?.Invoke(session is null ? $"Performance test {id} interrupted without frames: removed." : $"Performance test {id} interrupted: kept as truncated.");
        }
    }

    public PerformanceTestStatus GetStatus()
    {
        lock (_sync)
        {
            return Status();
        }
    }

    /// <param name="application">The executable to measure; the detected game when null.</param>
    public PerformanceTestStatus Start(string? label, string? application)
    {
        lock (_sync)
        {
            // Finalizing counts as busy, so a Start while Stop is still writing the previous
            // session answers already_recording.
            if (_recording is not null || _finalizing)
            {
                return Status("already_recording");
            }

            // A blank application means the detected game; a given name is trimmed. A null from
            // the reader means no game is detected.
            var target = string.IsNullOrWhiteSpace(application) ? selectedGameProductExecutableReader() : application.Trim();
            if (target is null) return Status("no_game_detected");
            // Only a bare file name ending in .exe passes: "game.exe" is accepted, while
            // "C:\game.exe" or "bin/game.exe" returns invalid_game.
            if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || target.IndexOfAny(['\\', '/', ':']) >= 0) return Status("invalid_game");

            var context = contextProbe();
            var startedUtc = DateTime.UtcNow;
            var session = new PerformanceSessionSummary
            {
                Id = PerformanceTestStore.NewId(startedUtc),
                Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim(),
                Application = target,
                // The game's process is only known for the detected game.
                ProcessId = string.IsNullOrWhiteSpace(application) ? context.ManagedGameProcessId : null,
                StartedUtc = startedUtc,
                Context = context
            };
            // Begin writes recording.json before the engine starts, so a crash from here on leaves
            // a folder that RecoverLeftovers can finish.
            var captureFile = Store.Begin(session);
            try
            {
                var capture = launcher.Start(captureEngineExecutable, new PresentMonCaptureRequest(target, session.ProcessId, captureFile));
                _recording = new Recording(session, capture, new PresentMonCaptureReader(captureFile, target, session.ProcessId), Stopwatch.StartNew());
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
            {
                // The folder Begin created is removed, so a failed launch leaves nothing for
                // recovery.
                Directory.Delete(Path.GetDirectoryName(captureFile)!, recursive: true);
                log?.Invoke($"Performance test of {target} could not start the frame capture: {exception.Message}");
                // A missing file or directory, or native error 2, gives capture_missing, which
                // makes later idle status Unavailable; other launch failures give failed.
                return Status(exception is FileNotFoundException or DirectoryNotFoundException or Win32Exception { NativeErrorCode: 2 } ? "capture_missing" : "failed");
            }

            log?.Invoke($"Performance test {session.Id} of {target} started.");
            return Status(null);
        }
    }

    public PerformanceTestStatus Stop()
    {
        Recording recording;
        lock (_sync)
        {
            // While another Stop is still finishing, the answer is already_recording rather than
            // not_recording.
            if (_recording is null) return Status(_finalizing ? "already_recording" : "not_recording");
            (recording, _recording, _finalizing) = (_recording, null, true);
        }

        string code;
        try
        {
            // Runs outside the lock so GetStatus keeps answering Finalizing while the capture
            // stops and the store reads the CSV; a null session means no frame and a deleted
            // folder.
            code = Finish(recording, truncated: false) is null ? "no_frames" : "finished";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            log?.Invoke($"Performance test {recording.Session.Id} failed: {exception.Message}");
            code = "failed";
        }

        // The outcome code is stored here too, so later status polls keep reporting finished,
        // no_frames or failed.
        lock (_sync)
        {
            _finalizing = false;
            return Status(code);
        }
    }

    /// <summary>One session against another; null when either is unknown.</summary>
    public PerformanceComparison? Compare(string baselineId, string candidateId) => CompareGroups([baselineId], [candidateId]);

    /// <summary>
    /// Two groups of sessions; null when a group is empty or names an unknown session. One run
    /// against one also weighs the spread of the game's earlier runs.
    /// </summary>
    public PerformanceComparison? CompareGroups(IReadOnlyList<string> baselineIds, IReadOnlyList<string> candidateIds)
    {
        var baseline = Load(baselineIds);
        var candidate = Load(candidateIds);
        if (baseline is null || candidate is null) return null;
        IReadOnlyList<double>? prior = null;
        // Prior runs are gathered only for one session against one; groups supply their own
        // spread.
        if (baseline.Count == 1 && candidate.Count == 1)
        {
            var first = baseline[0].Session;
            // List is newest first, so Take keeps the ten most recent earlier sessions of the same
            // application, case-insensitive, leaving out the candidate and sessions without
            // statistics.
            prior = Store.List()
                .Where(session => session.StartedUtc < first.StartedUtc && session.Id != candidate[0].Session.Id
                    && session.Statistics is not null && string.Equals(session.Application, first.Application, StringComparison.OrdinalIgnoreCase))
                .Take(PriorRunsKept)
                .Select(session => session.Statistics!.AverageFps)
                .ToArray();
        }

        return PerformanceComparer.Compare(baseline.Select(run => run.Frames).ToArray(), candidate.Select(run => run.Frames).ToArray(), prior);
    }

    /// <summary>
    /// An unknown id gives null; an empty frame list gives a series of zeros.
    /// </summary>
    public FrameSeries? GetFrameSeries(string id) => Store.ReadFrameTimes(id) is { } frames ? FrameSeries.FromFrames(frames) : null;

    /// <summary>A recording still running when the service stops is kept, truncated.</summary>
    public void Dispose()
    {
        Recording? recording;
        lock (_sync)
        {
            (recording, _recording) = (_recording, null);
        }

        try
        {
            // If finishing throws, recording.json stays in the folder and RecoverLeftovers
            // finishes it on the next start.
            if (recording is not null) Finish(recording, truncated: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            log?.Invoke($"Performance test {recording!.Session.Id} left for recovery: {exception.Message}");
        }
    }

    private PerformanceSessionSummary? Finish(Recording recording, bool truncated)
    {
        // The engine is stopped before the store reads the CSV, so the statistics cover the whole
        // capture.
        recording.Capture.Stop();
        var session = Store.Finish(recording.Session.Id, truncated);
        log?.Invoke(session is null
            ? $"Performance test {recording.Session.Id} captured no frame."
            : $"Performance test {recording.Session.Id} finished: {session.Statistics!.AverageFps:0.0} FPS avg over {session.DurationSeconds:0.0} s.");
        return session;
    }

    private IReadOnlyList<(PerformanceSessionSummary Session, IReadOnlyList<double> Frames)>? Load(IReadOnlyList<string> ids)
    {
        var runs = new List<(PerformanceSessionSummary, IReadOnlyList<double>)>();
        foreach (var id in ids)
        {
            // One id without a finished session with statistics, or with no frames, makes the
            // whole group null.
            if (Store.Find(id) is not { Statistics: not null } session || Store.ReadFrameTimes(id) is not { Count: > 0 } frames) return null;
            runs.Add((session, frames));
        }

        // An empty id list also gives null.
        return runs.Count == 0 ? null : runs;
    }

    /// <summary>The answer to an action carries its own outcome, even while no game is detected.</summary>
    private PerformanceTestStatus Status(string? code)
    {
        _code = code;
        return Status() with { Code = code };
    }

    private PerformanceTestStatus Status()
    {
        // Each poll reads only the CSV bytes added since the last one and adds their frame count;
        // e.g. 0 frames, then 120 new ones, switches Starting to Recording.
        if (_recording is { } recording)
        {
            // The recording counts as started once the capture holds a frame of the game.
            recording.Frames += recording.Reader.ReadNew().Count;
            return new PerformanceTestStatus(
                recording.Frames > 0 ? PerformanceTestState.Recording : PerformanceTestState.Starting,
                _code, recording.Session.Application, recording.Clock.Elapsed.TotalSeconds, Store.LastSavedId);
        }

        // Finalizing wins, then a missing or untrusted capture engine, then no detected game
        // (Idle), else Ready.
        var state = _finalizing ? PerformanceTestState.Finalizing
            : _code is "capture_missing" or "capture_untrusted" ? PerformanceTestState.Unavailable
            : selectedGameProductExecutableReader() is null ? PerformanceTestState.Idle
            : PerformanceTestState.Ready;
        // Idle always reports no_game_detected, replacing any stored code.
        return new PerformanceTestStatus(state, state == PerformanceTestState.Idle ? "no_game_detected" : _code, null, 0, Store.LastSavedId);
    }

    private sealed class Recording(PerformanceSessionSummary session, PresentMonProcess capture, PresentMonCaptureReader reader, Stopwatch clock)
    {
        public PerformanceSessionSummary Session { get; } = session;

        public PresentMonProcess Capture { get; } = capture;

        public PresentMonCaptureReader Reader { get; } = reader;

        public Stopwatch Clock { get; } = clock;

        /// <summary>
        /// Game frames counted so far by status polls; only used to tell Starting from Recording.
        /// </summary>
        public int Frames { get; set; }
    }
}
