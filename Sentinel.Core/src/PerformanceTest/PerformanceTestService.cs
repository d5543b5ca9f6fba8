using System.Text.Json;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.PerformanceTest;

/// <summary>What the service knows of the game while a test records.</summary>
public sealed record PerformanceTestContext(bool GameRenderBandwidthRunning, bool GameModeEnabled, int? ManagedGameProcessId);

/// <summary>One live FPS capture of a game session.</summary>
public sealed record LiveSessionCapture(string? GameExecutable, DateTime StartedUtc, DateTime EndedUtc, IReadOnlyList<double> FrameTimesMs);

/// <summary>The recorded tests (one folder).</summary>
public sealed class PerformanceTestStore(string directory)
{
    public string Directory { get; } = directory;
}

/// <summary>Records performance tests through the frame-capture engine.</summary>
public sealed class PerformanceTestService(
    string captureEngineExecutable,
    string directory,
    PresentMonProcessLauncher launcher,
    Func<PerformanceTestContext> contextProbe,
    Func<string?> selectedGameProductExecutableReader) : IDisposable
{
    public string CaptureEngineExecutable { get; } = captureEngineExecutable;
    public PresentMonProcessLauncher Launcher { get; } = launcher;
    public Func<PerformanceTestContext> ContextProbe { get; } = contextProbe;
    public Func<string?> SelectedGameProductExecutableReader { get; } = selectedGameProductExecutableReader;
    public PerformanceTestStore Store { get; } = new(directory);

    /// <summary>Ends what an interrupted recording left behind; nothing records yet.</summary>
    public void RecoverLeftovers()
    {
    }

    public void Dispose()
    {
    }
}

/// <summary>Whether game sessions are recorded by themselves (PerformanceTests/auto-record.json).</summary>
public sealed class AutoRecordSettings(string path)
{
    public string Path { get; } = path;

    public bool Enabled => File.Exists(Path) && JsonSerializer.Deserialize<AutoRecordState>(File.ReadAllText(Path))?.Enabled == true;

    private sealed record AutoRecordState(bool Enabled);
}

/// <summary>Keeps a live session's capture in the store when auto-record is on.</summary>
public sealed class AutoSessionSaver(PerformanceTestStore store, AutoRecordSettings settings)
{
    public string? Save(LiveSessionCapture capture)
    {
        if (!settings.Enabled) return null;
        System.IO.Directory.CreateDirectory(store.Directory);
        var path = Path.Combine(store.Directory, $"auto-{capture.StartedUtc:yyyyMMdd-HHmmss}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(capture));
        return path;
    }
}

public sealed class LiveSessionRecorder(Func<PerformanceTestContext> contextProbe)
{
    public Func<PerformanceTestContext> ContextProbe { get; } = contextProbe;
}

/// <summary>Live FPS of the detected game during a session.</summary>
public sealed class LiveFpsService(
    string captureEngineExecutable,
    PresentMonProcessLauncher launcher,
    Func<string?> selectedGameProductExecutableReader,
    LiveSessionRecorder liveSessionRecorder,
    Action<LiveSessionCapture> liveSessionSaver,
    Func<bool> autoRecordEnabled) : IDisposable
{
    public string CaptureEngineExecutable { get; } = captureEngineExecutable;
    public PresentMonProcessLauncher Launcher { get; } = launcher;
    public Func<string?> SelectedGameProductExecutableReader { get; } = selectedGameProductExecutableReader;
    public LiveSessionRecorder LiveSessionRecorder { get; } = liveSessionRecorder;
    public Action<LiveSessionCapture> LiveSessionSaver { get; } = liveSessionSaver;
    public Func<bool> AutoRecordEnabled { get; } = autoRecordEnabled;

    public void RecoverLeftovers()
    {
    }

    public void Start()
    {
    }

    public void Dispose()
    {
    }
}

public sealed class PerformanceTestIpcHandler(PerformanceTestService tests, LiveFpsService liveFps, AutoRecordSettings autoRecord) : SentinelIpcCommandHandler
{
    public PerformanceTestService Tests { get; } = tests;
    public LiveFpsService LiveFps { get; } = liveFps;
    public AutoRecordSettings AutoRecord { get; } = autoRecord;
}
