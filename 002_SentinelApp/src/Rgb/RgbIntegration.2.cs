using Sentinel.Core.Models;
using Sentinel.Core.Rgb;
using Sentinel.Core.Services;
using Application = System.Windows.Application;

namespace Sentinel.App.Rgb;

// Wires the RGB feature into WPF: owns the heavyweight objects (engine, backend, controller)
// and keeps them off the UI thread — every call our code makes against OpenRGB is pushed onto
// a thread pool thread, and nothing this class does ever blocks the UI thread.
//
// It adapts the monitor's latest SystemSnapshot into the device-free RgbSensors the controller
// needs, polls whether a game is running, and exposes the start/connect/exclusive-control/
// dispose surface the windows need.
public sealed class RgbIntegration : IDisposable
{
    // 2 ticks × 3 s poll interval.
    private const int StatusEveryTicks = 2;

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan EngineRetryDelay = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ServiceEngineTimeout = TimeSpan.FromSeconds(180);

    private readonly Func<Task<bool>> _pollGameActive;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _connectGate = new(1, 1); // ConnectAsync
    private readonly SentinelRgbEngineClient _engineClient = new();
    private readonly RgbAudioCapture _audio = new();
    private SystemSnapshot? _system;        // latest monitor sample
    private volatile bool _gameActive;      // last poll result
    private string? _engineProblem;         // null | "missing" | "failed"
    private int _driverMissing;             // bool
    private DateTime _nextEngineAttemptUtc = DateTime.MinValue;
    private int _statusTick;
    private bool _started;
    private bool _disposed;
    private string[] _pausedApps = [];

    public RgbIntegration(Func<Task<bool>> pollGameActive)
    {
        _pollGameActive = pollGameActive;
        // Both heavyweight objects own OS resources (the engine process, the connected
        // backend) and get disposed on Application.Exit via Dispose below.
        Engine = new OpenRgbEngine();
        var store = new RgbSettingsStore();
        var settings = store.Load();
        Controller = new RgbController(
            new OpenRgbBackend(settings.Host, settings.Port),
            store,
            ReadSensors,
            () => _gameActive);
        // Audio capture follows whether the current lighting needs it, so it runs only while an
        // effect uses audio.
        Controller.Changed += (_, _) => UpdateAudioDemand();
        if (Application.Current is { } app)
            app.Exit += (_, _) => Dispose();
    }

    // Test seam: uses the given controller and no real game detection.
    internal RgbIntegration(RgbController controller)
    {
        _pollGameActive = static () => Task.FromResult(false);
        // A test engine whose callback always returns true, so tests never launch a real process.
        Engine = new OpenRgbEngine("none", null, (_, _) => true);
        Controller = controller;
    }

    public RgbController Controller { get; }
    public OpenRgbEngine Engine { get; }
    public event EventHandler? EngineProblemChanged;

    // "missing" | "failed" | null — lets the tray title explain why RGB is silent. Written from
    // the background init, read on the UI thread: Volatile keeps the reads fresh and the write
    // raises EngineProblemChanged.
    public string? EngineProblem
    {
        get => Volatile.Read(ref _engineProblem);
        private set
        {
            // The ordinal equality check suppresses the event when the value is unchanged,
            // including null to null.
            if (string.Equals(Volatile.Read(ref _engineProblem), value, StringComparison.Ordinal)) return;
            Volatile.Write(ref _engineProblem, value);
            EngineProblemChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool DriverMissing
    {
        get => Volatile.Read(ref _driverMissing) == 1;
        private set
        {
            var next = value ? 1 : 0;
            // The exchange returns the old flag, so the event fires only on a real transition,
            // even with concurrent writers.
            if (Interlocked.Exchange(ref _driverMissing, next) != next)
                EngineProblemChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public IReadOnlyList<string> PausedApps => Volatile.Read(ref _pausedApps);

    public bool AudioActive => _audio.IsRunning;

    internal RgbSensors CurrentSensors => ReadSensors();

    // Sensors are pushed from outside so tests can construct this class without a live
    // SystemMonitorService/MonitorWindow.
    public void UpdateSensors(SystemSnapshot snapshot)
        => Volatile.Write(ref _system, snapshot);

    // Convenience for the tray/keyboard shortcut: applies the next profile of the saved-profile
    // cycle — see RgbController.CycleProfile. Runs on the pool because the apply leads into
    // OpenRGB calls.
    public Task CycleProfileAsync(int step)
    {
        if (_disposed) return Task.CompletedTask;
        return Task.Run(() => Controller.CycleProfile(step));
    }

    // Starts the single pool task that owns every OpenRGB interaction: connect, then loop —
    // poll game state / reconnect if needed, refresh the engine service status.
    public void Start()
    {
        // Start is idempotent, so only one RunAsync task ever owns the loop.
        if (_started || _disposed) return;
        _started = true;
        _ = Task.Run(RunAsync);
    }

    public async Task SetExclusiveControlAsync(bool enabled)
    {
        Controller.UpdateSettings(settings => settings with { ExclusiveControl = enabled });
        var status = await _engineClient.SetExclusiveAsync(enabled).ConfigureAwait(false);
        ApplyServiceStatus(status);
    }

    // Ensures the engine is running, then connects on the pool. When the engine cannot be
    // brought up, the loop's next automatic attempt waits for EngineRetryDelay.
    public async Task<bool> ConnectAsync(bool userInitiated = false)
    {
        if (_disposed) return false;
        // This gate serialises the user-triggered connect and the loop's reconnect, so only one
        // engine start and one Connect run at a time.
        await _connectGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var settings = Controller.Settings;
            if (!await EnsureEngineAsync(settings, userInitiated).ConfigureAwait(false))
            {
                // A failed engine bring-up pushes the loop's next automatic attempt out by
                // EngineRetryDelay (60 s). ConnectAsync called directly does not check this time.
                _nextEngineAttemptUtc = DateTime.UtcNow + EngineRetryDelay;
                return false;
            }
            return await Task.Run(Controller.Connect).ConfigureAwait(false);
        }
        finally { _connectGate.Release(); }
    }

    private async Task<bool> EnsureEngineAsync(RgbSettings settings, bool userInitiated)
    {
        var status = await _engineClient.EnsureAsync(userInitiated, settings.ExclusiveControl).ConfigureAwait(false);
        ApplyServiceStatus(status);
        // An already reachable SDK server is enough, whatever the service said. The status is
        // still applied first so paused apps stay current.
        if (await Task.Run(() => Engine.IsServerReachable(settings.Host, settings.Port)).ConfigureAwait(false))
        {
            EngineProblem = null;
            return true;
        }

        // There is no service status, so the engine is started locally. The driver flag is cleared
        // because only the service reports PawnIoAvailable.
        if (status is null)
        {
            var result = await Task.Run(() => Engine.EnsureStarted(
                settings.Host,
                settings.Port,
                settings.OpenRgbPath)).ConfigureAwait(false);
            DriverMissing = false;
            EngineProblem = result.Success
                ? null
                : result.Outcome == OpenRgbEngineOutcome.Missing ? "missing" : "failed";
            return result.Success;
        }

        // The service started the engine but it may still be loading. Poll once a second for up to
        // ServiceEngineTimeout, and stop early on dispose.
        var deadline = DateTime.UtcNow + ServiceEngineTimeout;
        var idleChecks = 0;
        while (DateTime.UtcNow < deadline && !_disposed)
        {
            if (await Task.Run(() => Engine.IsServerReachable(settings.Host, settings.Port)).ConfigureAwait(false))
            {
                DriverMissing = !status.PawnIoAvailable;
                EngineProblem = null;
                return true;
            }
            status = await _engineClient.GetStatusAsync().ConfigureAwait(false);
            ApplyServiceStatus(status);
            // A null status means the service stopped answering. Fall through to "failed" instead
            // of polling a dead endpoint.
            if (status is null) break;
            // An idle, unreachable service counts toward giving up. Five idle checks in a row
            // (about 5 s) or any reported error end the wait, and a busy or reachable reply resets
            // the count.
            if (!status.Busy && !status.Reachable)
            {
                idleChecks++;
                if (status.Error is not null || idleChecks >= 5)
                {
                    // Only the exact service error "Missing" maps to "missing". Any other error,
                    // or just idling, reads as "failed".
                    EngineProblem = string.Equals(status.Error, "Missing", StringComparison.Ordinal)
                        ? "missing"
                        : "failed";
                    return false;
                }
            }
            else idleChecks = 0;
            await Task.Delay(1000).ConfigureAwait(false);
        }
        EngineProblem = "failed";
        return false;
    }

    private void ApplyServiceStatus(RgbEngineStatus? status)
    {
        if (status is null) return;
        var next = (status.PausedApps ?? []).ToArray();
        // Swap the array atomically so UI readers of PausedApps always see a complete snapshot.
        // The event fires only when the contents change, compared in order and ordinally.
        var previous = Interlocked.Exchange(ref _pausedApps, next);
        if (!previous.SequenceEqual(next, StringComparer.Ordinal))
            EngineProblemChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancel first so the loop stops issuing OpenRGB calls before the controller and engine
        // are torn down. The token source is disposed last because the loop may still observe it.
        _cts.Cancel();
        _audio.Dispose();
        try { Controller.Dispose(); } catch { /* OpenRGB may be gone; nothing to restore to */ }
        Engine.Dispose();
        _cts.Dispose();
    }

    private RgbSensors ReadSensors()
    {
        // Before the first UpdateSensors every sensor is null. The audio level is still read live.
        var s = Volatile.Read(ref _system);
        return new RgbSensors(
            s?.CpuTemperatureC, s?.GpuTemperatureC,
            s?.CpuLoadPercent, s?.GpuLoadPercent, s?.MemoryLoadPercent,
            AudioLevel: _audio.Current);
    }

    private void UpdateAudioDemand()
    {
        if (_disposed) return;
        try { _audio.SetWanted(Controller.NeedsAudio); }
        catch { /* Non-fatal: lighting simply stays on its previous audio target. */ }
    }

    // Single pool task owning every OpenRGB interaction (network + device I/O). A failure during
    // startup must not kill the connection loop the rest of the session depends on.
    private async Task RunAsync()
    {
        // The startup steps run before the timer exists. Any exception is swallowed so the
        // reconnect loop below still starts.
        try
        {
            // Before the first connect: resolve game defaults and the startup profile.
            Controller.ApplyGameDefaults(RgbUi.T("UI.Rgb.Game.DefaultProfileName"));
            Controller.ActivateStartupProfile();
            if (Controller.ShouldConnectAtStartup) await ConnectAsync().ConfigureAwait(false);
        }
        catch { /* Keep the loop alive for later retries. */ }
        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            // The loop ends only through cancellation in Dispose, which surfaces as
            // OperationCanceledException below.
            while (await timer.WaitForNextTickAsync(_cts.Token).ConfigureAwait(false))
            {
                if (Controller.State != RgbConnectionState.Connected)
                {
                    // While disconnected, report no game so the controller does not pause for a
                    // game it cannot see, and recompute audio demand for that state.
                    _gameActive = false;
                    UpdateAudioDemand();
                    // Reconnect whenever the user wants RGB: covers OpenRGB startup, an engine that
                    // was closed or restarted, and OpenRGB briefly closing its SDK server.
                    if (Controller.WantsConnection && DateTime.UtcNow >= _nextEngineAttemptUtc)
                        await ConnectAsync().ConfigureAwait(false);
                    // Game polling and service sync are skipped until connected. The service is
                    // still queried inside ConnectAsync.
                    continue;
                }

                // Never skips game detection and reads as "no game".
                if (Controller.Settings.GamePolicy == RgbGamePolicy.Never)
                {
                    _gameActive = false;
                }
                else
                {
                    // A throwing game probe is treated as "no game" so one bad poll cannot end the
                    // loop.
                    try { _gameActive = await _pollGameActive().ConfigureAwait(false); }
                    catch { _gameActive = false; }
                }

                UpdateAudioDemand();
                await SyncServiceStatusAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* Dispose */ }
    }

    private async Task SyncServiceStatusAsync()
    {
        // Only every StatusEveryTicks-th tick (every second 3 s poll, so every 6 s) queries the
        // engine service; other ticks return before any call. The name means "skip this tick", not
        // a final state.
        var terminal = ++_statusTick % StatusEveryTicks != 0;
        if (terminal) return;
        var status = await _engineClient.GetStatusAsync().ConfigureAwait(false);
        if (status is null) return;
        var wanted = Controller.Settings.ExclusiveControl;
        if (status.ExclusiveControl != wanted)
            status = await _engineClient.SetExclusiveAsync(wanted).ConfigureAwait(false) ?? status;
        ApplyServiceStatus(status);
    }
}
