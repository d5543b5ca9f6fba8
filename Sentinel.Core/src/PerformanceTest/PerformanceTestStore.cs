using System.Text.Json;

namespace Sentinel.Core.PerformanceTest;

/// <summary>
/// The recorded tests, one folder per session: capture.csv (the engine's capture) and session.json
/// (its summary). A folder still recording holds recording.json instead of session.json.
/// </summary>
public sealed class PerformanceTestStore(string directory)
{
    private const string CaptureFileName = "capture.csv";
    private const string SessionFileName = "session.json";
    private const string RecordingFileName = "recording.json";
    private readonly object _sync = new();

    public string Directory { get; } = directory;

    /// <summary>The session saved last since the service started (manual or automatic).</summary>
    public string? LastSavedId { get; private set; }

    public static string NewId(DateTime startedUtc) => $"{startedUtc:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..24];

    /// <summary>Opens the folder of a recording and returns the path its capture goes to.</summary>
    public string Begin(PerformanceSessionSummary recording)
    {
        var folder = Folder(recording.Id) ?? throw new ArgumentException("Invalid session id.", nameof(recording));
        System.IO.Directory.CreateDirectory(folder);
        Write(Path.Combine(folder, RecordingFileName), recording);
        return Path.Combine(folder, CaptureFileName);
    }

    /// <summary>Moves a finished capture into a new session and ends it.</summary>
    public PerformanceSessionSummary? Import(string captureFile, PerformanceSessionSummary recording, bool truncated)
    {
        var capture = Begin(recording);
        File.Move(captureFile, capture, overwrite: true);
        return Finish(recording.Id, truncated);
    }

    /// <summary>Ends a recording: its statistics come from its capture. A capture without a frame of the game leaves nothing.</summary>
    public PerformanceSessionSummary? Finish(string id, bool truncated)
    {
        lock (_sync)
        {
            var folder = Folder(id)!;
            var recording = Read(Path.Combine(folder, RecordingFileName));
            var frames = recording is null ? [] : ReadFrames(folder, recording);
            if (recording is null || frames.Count == 0)
            {
                System.IO.Directory.Delete(folder, recursive: true);
                return null;
            }

            var session = recording with
            {
                DurationSeconds = frames.Sum() / 1000,
                Truncated = truncated,
                Statistics = PerformanceStatistics.FromFrames(frames)
            };
            Write(Path.Combine(folder, SessionFileName), session);
            File.Delete(Path.Combine(folder, RecordingFileName));
            LastSavedId = id;
            return session;
        }
    }

    /// <summary>Recordings an interrupted service left unfinished.</summary>
    public IReadOnlyList<string> Unfinished() =>
        System.IO.Directory.Exists(Directory)
            ? System.IO.Directory.EnumerateDirectories(Directory)
                .Where(folder => File.Exists(Path.Combine(folder, RecordingFileName)) && !File.Exists(Path.Combine(folder, SessionFileName)))
                .Select(folder => Path.GetFileName(folder))
                .ToArray()
            : [];

    /// <summary>Every finished session, newest first.</summary>
    public IReadOnlyList<PerformanceSessionSummary> List()
    {
        if (!System.IO.Directory.Exists(Directory)) return [];
        lock (_sync)
        {
            return System.IO.Directory.EnumerateDirectories(Directory)
                .Select(folder => Read(Path.Combine(folder, SessionFileName)))
                .OfType<PerformanceSessionSummary>()
                .OrderByDescending(session => session.StartedUtc)
                .ToArray();
        }
    }

    public PerformanceSessionSummary? Find(string id) => Folder(id) is { } folder ? Read(Path.Combine(folder, SessionFileName)) : null;

    public IReadOnlyList<double>? ReadFrameTimes(string id) =>
        Find(id) is { } session ? ReadFrames(Folder(id)!, session) : null;

    /// <summary>A blank name clears the label.</summary>
    public bool Rename(string id, string? label)
    {
        lock (_sync)
        {
            if (Find(id) is not { } session) return false;
            Write(Path.Combine(Folder(id)!, SessionFileName), session with { Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim() });
            return true;
        }
    }

    public bool Delete(string id)
    {
        lock (_sync)
        {
            if (Find(id) is null) return false;
            System.IO.Directory.Delete(Folder(id)!, recursive: true);
            return true;
        }
    }

    private static IReadOnlyList<double> ReadFrames(string folder, PerformanceSessionSummary session) =>
        PresentMonCaptureReader.ReadAll(Path.Combine(folder, CaptureFileName), session.Application, session.ProcessId);

    /// <summary>The folder of an id; null for anything but letters, digits and dashes, so an id never leaves the store.</summary>
    private string? Folder(string? id) =>
        !string.IsNullOrEmpty(id) && id.All(character => char.IsAsciiLetterOrDigit(character) || character == '-') ? Path.Combine(Directory, id) : null;

    private static PerformanceSessionSummary? Read(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<PerformanceSessionSummary>(File.ReadAllText(path)) : null;

    private static void Write(string path, PerformanceSessionSummary session) =>
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(session));
}

/// <summary>Whether game sessions are recorded by themselves (PerformanceTests/auto-record.json); off until set.</summary>
public sealed class AutoRecordSettings(string path)
{
    private readonly object _sync = new();

    public string Path { get; } = path;

    public bool Enabled
    {
        get
        {
            lock (_sync)
            {
                return File.Exists(Path) && JsonSerializer.Deserialize<AutoRecordState>(File.ReadAllText(Path))?.Enabled == true;
            }
        }
        set
        {
            lock (_sync)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
                File.WriteAllText(Path, JsonSerializer.Serialize(new AutoRecordState(value)));
            }
        }
    }

    private sealed record AutoRecordState(bool Enabled);
}

/// <summary>Keeps a live game session's capture in the store as an automatic test when auto-record is on.</summary>
public sealed class AutoSessionSaver(PerformanceTestStore store, AutoRecordSettings settings)
{
    public PerformanceSessionSummary? Save(LiveSessionCapture capture)
    {
        if (!settings.Enabled || !File.Exists(capture.CaptureFile)) return null;
        var recording = new PerformanceSessionSummary
        {
            Id = PerformanceTestStore.NewId(capture.StartedUtc),
            Application = capture.GameExecutable,
            ProcessId = capture.ProcessId,
            StartedUtc = capture.StartedUtc,
            Automatic = true,
            Context = capture.Context
        };
        return store.Import(capture.CaptureFile, recording, capture.Truncated);
    }
}
