/*
 * Tracks a live game session's frame rate and keeps a recoverable record of each capture.
 * LiveSessionRecorder writes a JSON sidecar next to each capture file when a session begins and
 * deletes it when the session ends, so sidecars still present at startup mark sessions that were
 * never ended. LiveFpsService runs a 250 ms loop that holds _sync for each tick. A tick ends a
 * session whose game changed, starts the capture engine for a newly selected game, or reads new
 * frame times into a ten-second window from which the status is computed. Every ended session goes
 * through the saver, and then its capture file is deleted.
 */
using System.ComponentModel;
using System.Text.Json;

namespace Sentinel.Core.PerformanceTest;

/// <summary>A live game session's capture, handed to the saver when the session ends.</summary>
public sealed record LiveSessionCapture(
    string GameExecutable,
    int? ProcessId,
    DateTime StartedUtc,
    DateTime EndedUtc,
    string CaptureFile,
    PerformanceTestContext Context,
    bool Truncated);

/// <summary>
/// Notes what a live session captures (game, process, setup, start) beside its capture file, so a
/// session the service could not end is found again at the next start.
/// </summary>
public sealed class LiveSessionRecorder(Func<PerformanceTestContext> contextProbe)
{
    public LiveSessionCapture Begin(string gameExecutable, string captureFile)
    {
        // The context is probed once, so the process id in the record and the context it carries
        // come from the same probe.
        var context = contextProbe();
        var now = DateTime.UtcNow;
        var session = new LiveSessionCapture(gameExecutable, context.ManagedGameProcessId, now, now, captureFile, context, false);
        // The sidecar is written before the caller launches the engine, so a session interrupted
        // from here on is still listed by Leftovers.
        File.WriteAllText(MetadataPath(captureFile), JsonSerializer.Serialize(session));
        return session;
    }

    public LiveSessionCapture End(LiveSessionCapture session, bool truncated)
    {
        // Deleting the sidecar keeps a normally ended session from being reported again as a
        // leftover.
        File.Delete(MetadataPath(session.CaptureFile));
        return session with { EndedUtc = DateTime.UtcNow, Truncated = truncated };
    }

    /// <summary>The sessions an interrupted service left in the folder, ended where their capture stops.</summary>
    public IReadOnlyList<LiveSessionCapture> Leftovers(string directory)
    {
        var leftovers = new List<LiveSessionCapture>();
        foreach (var metadata in Directory.EnumerateFiles(directory, "*.json"))
        {
            // A sidecar that deserializes to null, or whose capture file is gone, yields no
            // session.
            if (JsonSerializer.Deserialize<LiveSessionCapture>(File.ReadAllText(metadata)) is { } session && File.Exists(session.CaptureFile))
            {
                // The capture file's last write time stands in for the end, since the session
                // never reached End.
                leftovers.Add(session with { EndedUtc = File.GetLastWriteTimeUtc(session.CaptureFile), Truncated = true });
            }

            // Every sidecar is deleted, whether or not it produced a session.
            File.Delete(metadata);
        }

        return leftovers;
    }

    /// <summary>
    /// A capture x.csv gets x.json beside it, which is the "*.json" pattern Leftovers enumerates.
    /// </summary>
    private static string MetadataPath(string captureFile) => Path.ChangeExtension(captureFile, ".json");
}

/// <summary>
/// Captures the detected game while game mode is on (or auto-record asks for it): the live frame
/// rate over the last second, its 1 % low over the last ten, and, when the game ends, the session's
/// capture for the saver.
/// </summary>
public sealed class LiveFpsService(
    string captureEngineExecutable,
    PresentMonProcessLauncher launcher,
    Func<string?> selectedGameProductExecutableReader,
    LiveSessionRecorder liveSessionRecorder,
    Action<LiveSessionCapture> liveSessionSaver,
    Func<bool> autoRecordEnabled,
    string captureDirectory,
    Func<bool> gameModeEnabled,
    Func<bool> gameDetected,
    Action<string> log) : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Once no frame has arrived for longer than this, the window is emptied.
    /// </summary>
    private static readonly TimeSpan FramelessAfter = TimeSpan.FromSeconds(2);
    private static readonly LiveFpsStatus Off = new("off", null, null, null, null);
    private const double RateWindowMs = 1000;
    private const double LowWindowMs = 10_000;
    /// <summary>
    /// Guards _session, _window, _windowMs, _failedGame and _status; each tick, Dispose's End and
    /// GetStatus take it.
    /// </summary>
    private readonly object _sync = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Frame times in milliseconds, oldest first; _windowMs is always their sum.
    /// </summary>
    private readonly Queue<double> _window = new();
    private double _windowMs;
    private Task? _loop;
    private Session? _session;
    /// <summary>
    /// Set when the engine could not start for a game; cleared once no game is selected.
    /// </summary>
    private string? _failedGame;
    private LiveFpsStatus _status = Off;

    public LiveFpsStatus GetStatus()
    {
        lock (_sync)
        {
            return _status;
        }
    }

    /// <summary>Hands the sessions an interrupted service left to the saver (as truncated) and clears the capture folder.</summary>
    public void RecoverLeftovers()
    {
        if (!Directory.Exists(captureDirectory)) return;
        foreach (var session in liveSessionRecorder.Leftovers(captureDirectory)) Save(session);
        // Call this before Start: a running session's capture and sidecar sit in this folder and
        // would be deleted.
        foreach (var file in Directory.EnumerateFiles(captureDirectory)) File.Delete(file);
    }

    public void Start()
    {
        lock (_sync)
        {
            // A second Start keeps the first loop.
            _loop ??= Task.Run(() => RunAsync(_stop.Token));
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // The wait is bounded at 3 s; the lock below still keeps End from overlapping a tick that
        // is still running.
        _loop?.Wait(TimeSpan.FromSeconds(3));
        lock (_sync)
        {
            if (_session is not null) End(truncated: true);
        }

        _stop.Dispose();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // The do-while runs the first tick at once, then one per 250 ms; only the listed I/O and
        // data errors are logged and skipped.
        using var timer = new PeriodicTimer(Interval);
        try
        {
            do
            {
                lock (_sync)
                {
                    try
                    {
                        Tick();
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
                    {
                        log($"Live FPS: {exception.Message}");
                    }
                }
            }
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Tick()
    {
        // A game is chosen only when one is detected and either game mode or auto-record is on;
        // otherwise it is null.
        var game = gameDetected() && (gameModeEnabled() || autoRecordEnabled()) ? selectedGameProductExecutableReader() : null;
        // A null game or a different game (case-insensitive) ends the session as complete, not
        // truncated.
        if (_session is { } current && !string.Equals(current.Capture.GameExecutable, game, StringComparison.OrdinalIgnoreCase))
        {
            End(truncated: false);
        }

        if (game is null)
        {
            _failedGame = null;
            return;
        }

        // A game the engine failed on is not retried until another game comes.
        if (_session is { } session) Read(session);
        else if (!string.Equals(game, _failedGame, StringComparison.OrdinalIgnoreCase)) Begin(game);
    }

    private void Begin(string game)
    {
        Directory.CreateDirectory(captureDirectory);
        // The timestamp runs to milliseconds, so sessions started in different milliseconds get
        // distinct files.
        var file = Path.Combine(captureDirectory, $"live-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.csv");
        var capture = liveSessionRecorder.Begin(game, file);
        try
        {
            var process = launcher.Start(captureEngineExecutable, new PresentMonCaptureRequest(game, capture.ProcessId, file));
            _session = new Session(capture, process, new PresentMonCaptureReader(file, game, capture.ProcessId));
            _status = new LiveFpsStatus("starting", game, null, null, null);
            log($"Live FPS: capturing {game}.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // On launch failure the sidecar and any partial capture are removed, so nothing is
            // left for Leftovers.
            liveSessionRecorder.End(capture, truncated: false);
            File.Delete(file);
            _failedGame = game;
            // Missing-file and missing-directory errors, and Win32 native error code 2, report
            // "capture_missing"; every other case reports "failed".
            _status = new LiveFpsStatus(exception is FileNotFoundException or DirectoryNotFoundException or Win32Exception { NativeErrorCode: 2 } ? "capture_missing" : "failed", null, null, null, null);
            log($"Live FPS: the frame capture of {game} could not start: {exception.Message}");
        }
    }

    private void Read(Session session)
    {
        var frames = session.Reader.ReadNew();
        if (frames.Count > 0)
        {
            // LastFrameUtc starts at session creation, which gives a new session 2 s to deliver
            // frames.
            session.LastFrameUtc = DateTime.UtcNow;
        }
        else if (DateTime.UtcNow - session.LastFrameUtc > FramelessAfter)
        {
            // A game that stopped presenting has no current rate.
            _window.Clear();
            _windowMs = 0;
        }

        foreach (var frame in frames)
        {
            _window.Enqueue(frame);
            // The oldest frames are dropped while the rest still cover 10 s: with a 10 020 ms sum
            // and a 16 ms oldest frame, 10 004 remains and it is dropped; once the next drop would
            // fall below 10 000, trimming stops.
            _windowMs += frame;
            while (_windowMs - _window.Peek() >= LowWindowMs) _windowMs -= _window.Dequeue();
        }

        var game = session.Capture.GameExecutable;
        if (_window.Count == 0)
        {
            _status = new LiveFpsStatus("waiting", game, null, null, null);
            return;
        }

        var all = _window.ToArray();
        var (count, recentMs) = (0, 0.0);
        // The loop walks back from the newest frame until at least 1 s is covered; for 16.7 ms
        // frames, 60 frames give 1002 ms and count 60.
        for (var index = all.Length - 1; index >= 0 && recentMs < RateWindowMs; index--, count++) recentMs += all[index];
        var p99 = PerformanceStatistics.Percentile(all.Order().ToArray(), 0.99);
        // Here the rate is 60 × 1000 / 1002 ≈ 59.9, and a p99 frame time of 25 ms gives a 1 % low
        // of 40; the last value is the mean frame time over that second.
        _status = new LiveFpsStatus("running", game, count * 1000 / recentMs, 1000 / p99, recentMs / count);
    }

    private void End(bool truncated)
    {
        // Callers check _session first; the state is reset before the engine is stopped and the
        // saver runs.
        var session = _session!;
        _session = null;
        _window.Clear();
        _windowMs = 0;
        _status = Off;
        session.Process.Stop();
        Save(liveSessionRecorder.End(session.Capture, truncated));
    }

    /// <summary>The saver keeps the capture when auto-record is on; what it leaves is removed.</summary>
    private void Save(LiveSessionCapture session)
    {
        try
        {
            liveSessionSaver(session);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            log($"Live FPS: the session of {session.GameExecutable} could not be kept: {exception.Message}");
        }

        // The capture file is deleted even if the saver failed, so only what the saver copied
        // elsewhere remains.
        if (File.Exists(session.CaptureFile)) File.Delete(session.CaptureFile);
    }

    private sealed class Session(LiveSessionCapture capture, PresentMonProcess process, PresentMonCaptureReader reader)
    {
        public LiveSessionCapture Capture { get; } = capture;

        public PresentMonProcess Process { get; } = process;

        public PresentMonCaptureReader Reader { get; } = reader;

        public DateTime LastFrameUtc { get; set; } = DateTime.UtcNow;
    }
}
