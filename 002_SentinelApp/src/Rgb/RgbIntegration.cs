using Sentinel.Core.Models;
using Sentinel.Core.Rgb;
using Sentinel.Core.Services;

namespace Sentinel.App.Rgb;

/// <summary>
/// Wires the RGB controller to a running EldeVo: the engine, live sensors, the game feed, and
/// shutdown.
/// </summary>
public sealed class RgbIntegration : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan EngineRetryDelay = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ServiceEngineTimeout = TimeSpan.FromSeconds(180);
    private const int StatusEveryTicks = 2;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private readonly SentinelRgbEngineClient _engineClient = new();
    private readonly Func<Task<RgbGameState>> _pollGame;
    private readonly RgbAudioCapture _audio = new();

    // A failed engine start is not retried before EngineRetryDelay has passed, so the watchdog
    // does not relaunch the engine on every poll.
    private DateTime _nextEngineAttemptUtc = DateTime.MinValue;

    private SystemSnapshot? _system;
    private volatile bool _gameActive;
    private string? _gameExecutable;
    private string? _gameName;
    private string? _engineProblem;
    private string[] _pausedApps = Array.Empty<string>();
    private int _driverMissing;
    private int _statusTick;
    private bool _started;
    private bool _disposed;

    /// <summary>Fires when <see cref="EngineProblem"/> flips, so the page can react to it.</summary>
    public event EventHandler? EngineProblemChanged;

    /// <summary>Compatibility overload: a bare "is a game running" callback.</summary>
    public RgbIntegration(Func<Task<bool>> pollGameActive)
        : this(async () => new RgbGameState(await pollGameActive().ConfigureAwait(false), null, null))
    {
    }

    /// <param name="pollGame">Reports the current game state.</param>
    public RgbIntegration(Func<Task<RgbGameState>> pollGame)
    {
        _pollGame = pollGame;
        Engine = new OpenRgbEngine(null, null, null, null, null);
        var store = new RgbSettingsStore(null);
        var settings = store.Load();
        Controller = new RgbController(new OpenRgbBackend(settings.Host, settings.Port), store, ReadSensors, () => _gameActive, true, null,
                                       () => (Volatile.Read(ref _gameExecutable), Volatile.Read(ref _gameName)));
        Controller.Changed += (_, _) => UpdateAudioDemand();

        var app = System.Windows.Application.Current;
        // Without a running WPF application, nothing disposes this automatically.
        if (app is not null)
            app.Exit += (_, _) => Dispose();
    }

    internal RgbIntegration(RgbController controller)
    {
        _pollGame = () => Task.FromResult(new RgbGameState(false, null, null));
        // This constructor loads no settings and does not hook application exit.
        Engine = new OpenRgbEngine("none", null, (_, _) => true, null, null);
        Controller = controller;
    }

    /// <summary>The live controller — drives the dashboard and the tray submenu.</summary>
    public RgbController Controller { get; }

    /// <summary>The engine host used when no service is available.</summary>
    public OpenRgbEngine Engine { get; }

    /// <summary>The engine state the UI should act on: "missing", "failed" or null once recovered.</summary>
    public string? EngineProblem
    {
        get => Volatile.Read(ref _engineProblem);
        private set
        {
            // Raised only on a real change. This setter runs on pool threads, so handlers are not
            // called on the UI thread.
            if (string.Equals(Volatile.Read(ref _engineProblem), value, StringComparison.Ordinal))
                return;
            Volatile.Write(ref _engineProblem, value);
            EngineProblemChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Whether the engine service reports the PawnIO driver as unavailable.</summary>
    public bool DriverMissing
    {
        get => Volatile.Read(ref _driverMissing) == 1;
        private set
        {
            var next = value ? 1 : 0;
            // The event fires only when the stored flag actually flips.
            if (Interlocked.Exchange(ref _driverMissing, next) != next)
                EngineProblemChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Applications whose capture is suspended, for the dashboard card — empty until the engine answers.</summary>
    public IReadOnlyList<string> PausedApps => Volatile.Read(ref _pausedApps);

    /// <summary>Whether the loopback meter is live right now — drives the dashboard mini-strip.</summary>
    public bool AudioActive => _audio.IsRunning;

    /// <summary>What the audio modes are listening to right now — drives the slider bars.</summary>
    internal RgbSensors CurrentSensors => ReadSensors();

    /// <summary>Stores the latest system readings for the sensor-driven modes.</summary>
    public void UpdateSensors(SystemSnapshot snapshot) => Volatile.Write(ref _system, snapshot);

    /// <summary>Moves through the profiles by <paramref name="step"/>.</summary>
    public Task CycleProfileAsync(int step)
        => _disposed ? Task.CompletedTask : Task.Run(() => Controller.CycleProfile(step));

    public void Start()
    {
        if (_started || _disposed)
            return;
        _started = true;
        _ = Task.Run(RunAsync);
    }

    /// <summary>Saves the opt-in and passes it on to the engine service.</summary>
    public async Task SetExclusiveControlAsync(bool enabled)
    {
        Controller.UpdateSettings(settings => settings with {ExclusiveControl = enabled});
        var status = await _engineClient.SetExclusiveAsync(enabled).ConfigureAwait(false);
        ApplyServiceStatus(status);
    }

    /// <summary>Asks the service to restart the engine, then reconnects.</summary>
    public async Task RestartEngineAsync()
    {
        if (_disposed)
            return;
        var status = await _engineClient.RestartAsync().ConfigureAwait(false);
        ApplyServiceStatus(status);
        if (status is null)
        {
            // Without the service there is nothing to do but restart the co-process directly.
            var settings = Controller.Settings;
            try { await Task.Run(() => Engine.Restart(settings.Host, settings.Port, settings.OpenRgbPath)).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { }
        }
        else
        {
            var deadline = DateTime.UtcNow + ServiceEngineTimeout;
            // Waits, polling every 500 ms for up to 180 s, until the service stops reporting busy,
            // then connects either way.
            while (status is not null && status.Busy && DateTime.UtcNow < deadline && !_disposed)
            {
                await Task.Delay(500).ConfigureAwait(false);
                status = await _engineClient.GetStatusAsync().ConfigureAwait(false);
            }
        }

        await ConnectAsync(userInitiated: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts the engine (if it is not already answering) and connects.
    /// </summary>
    public async Task<bool> ConnectAsync(bool userInitiated = false)
    {
        if (_disposed)
            return false;

        // Startup connect, watchdog reconnects and user restarts all pass through this gate, so
        // only one engine start or connect runs at a time.
        await _connectGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var settings = Controller.Settings;
            if (!await EnsureEngineAsync(settings, userInitiated).ConfigureAwait(false))
            {
                // A failed start pushes the next watchdog attempt out by EngineRetryDelay, 60 s,
                // so a broken engine is relaunched at most once a minute. A user-initiated connect
                // ignores this delay, but its failure also resets it.
                _nextEngineAttemptUtc = DateTime.UtcNow + EngineRetryDelay;
                return false;
            }
            return await Task.Run(() => Controller.Connect()).ConfigureAwait(false);
        }
        finally
        {
            _connectGate.Release();
        }
    }

    /// <summary>
    /// Starts the engine only when nothing is already answering. The service owns the co-process;
    /// without it the engine is started directly.
    /// </summary>
    private async Task<bool> EnsureEngineAsync(RgbSettings settings, bool userInitiated)
    {
        var status = await _engineClient.EnsureAsync(userInitiated, settings.ExclusiveControl).ConfigureAwait(false);
        ApplyServiceStatus(status);
        // A server that already answers wins regardless of what the service replied, including
        // when there is no service.
        if (await Task.Run(() => Engine.IsServerReachable(settings.Host, settings.Port)).ConfigureAwait(false))
        {
            EngineProblem = null;
            return true;
        }

        // A null status means no service, so the engine is started directly. DriverMissing is
        // cleared here because only the service reports it.
        if (status is null)
        {
            var result = await Task.Run(() => Engine.EnsureStarted(settings.Host, settings.Port, settings.OpenRgbPath)).ConfigureAwait(false);
            DriverMissing = false;
            EngineProblem = result.Success ? null : (result.Outcome == OpenRgbEngineOutcome.DriverMissing ? "missing" : "failed");
            return result.Success;
        }

        var deadline = DateTime.UtcNow + ServiceEngineTimeout;
        var idleChecks = 0;
        // Polls once a second for up to ServiceEngineTimeout, 180 s. The service counts as idle
        // when it is neither busy nor reachable. An error ends the wait at once; otherwise five
        // idle checks in a row, roughly 5 s, count as a failure. Any busy or reachable answer
        // resets the count.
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
            // If the service stops answering mid-wait, the loop ends and falls through to
            // "failed".
            if (status is null)
                break;
            if (!status.Busy && !status.Reachable)
            {
                idleChecks++;
                if (status.Error is not null || idleChecks >= 5)
                {
                    // Only the exact error "Missing" maps to "missing"; every other error, or none
                    // after five idle checks, maps to "failed".
                    EngineProblem = string.Equals(status.Error, "Missing", StringComparison.Ordinal)
                        ? "missing"
                        : "failed";
                    return false;
                }
            }
            else
            {
                idleChecks = 0;
            }

            await Task.Delay(1000).ConfigureAwait(false);
        }

        EngineProblem = "failed";
        return false;
    }

    private void ApplyServiceStatus(RgbEngineStatus? status)
    {
        if (status is null)
            return;
        // A null list from the service is treated as empty. A null status returns early and keeps
        // the previous list.
        var latest = status.PausedApps?.ToArray() ?? Array.Empty<string>();
        var previous = Interlocked.Exchange(ref _pausedApps, latest);
        // The comparison is ordinal and order-sensitive, so the same apps in a new order still
        // raise the event.
        if (!previous.SequenceEqual(latest, StringComparer.Ordinal))
            EngineProblemChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Cancellation comes first so the poll loop stops before the parts it uses are disposed.
        _cts.Cancel();
        _audio.Dispose();
        try { Controller.Dispose(); } catch { /* shutting down already */ }
        Engine.Dispose();
        _cts.Dispose();
    }

    private RgbSensors ReadSensors()
    {
        var system = Volatile.Read(ref _system);
        // Before the first snapshot arrives, every system reading is null.
        return new RgbSensors(system?.CpuTemperatureC, system?.GpuTemperatureC, system?.CpuLoadPercent, system?.GpuLoadPercent, system?.MemoryLoadPercent, _audio.Current);
    }

    private void UpdateAudioDemand()
    {
        if (_disposed)
            return;
        try { _audio.SetWanted(Controller.NeedsAudio); } catch { }
    }

    private async Task RunAsync()
    {
        try
        {
            // Game defaults are applied before the startup profile is chosen.
            Controller.ApplyGameDefaults(RgbUi.T("UI.Rgb.Game.DefaultProfileName"));
            Controller.ActivateStartupProfile();
            if (Controller.ShouldConnectAtStartup)
                await ConnectAsync().ConfigureAwait(false);
        }
        catch
        {
            // Best-effort at launch; the dashboard connect button retries.
        }

        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            // Dispose cancels this token, which ends the loop through OperationCanceledException.
            while (await timer.WaitForNextTickAsync(_cts.Token).ConfigureAwait(false))
            {
                // While disconnected, game presence is cleared and the game poll and service sync
                // are skipped.
                if (Controller.State != RgbConnectionState.Connected)
                {
                    _gameActive = false;
                    UpdateAudioDemand();
                    // The watchdog: reconnect once the retry delay has passed.
                    if (Controller.WantsConnection && DateTime.UtcNow >= _nextEngineAttemptUtc)
                        await ConnectAsync().ConfigureAwait(false);
                    continue;
                }

                // With no selected game under this policy there is nothing to watch for.
                if (Controller.Settings.GamePolicy == RgbGamePolicy.WhileRunningSelected
                    && !Controller.Games.Any(g => g.Enabled))
                {
                    _gameActive = false;
                    Volatile.Write(ref _gameExecutable, null);
                    Volatile.Write(ref _gameName, null);
                }
                else
                {
                    try
                    {
                        var state = await _pollGame().ConfigureAwait(false);
                        // The executable and name are kept only while a game is active; they are
                        // written before the active flag.
                        Volatile.Write(ref _gameExecutable, state.Active ? state.ExecutableName : null);
                        Volatile.Write(ref _gameName, state.Active ? state.DisplayName : null);
                        _gameActive = state.Active;
                    }
                    catch
                    {
                        _gameActive = false;
                        Volatile.Write(ref _gameExecutable, null);
                        Volatile.Write(ref _gameName, null);
                    }
                }

                UpdateAudioDemand();
                await SyncServiceStatusAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task SyncServiceStatusAsync()
    {
        // The service is queried only every StatusEveryTicks ticks, about every 6 s at the 3 s
        // poll interval.
        if (++_statusTick % StatusEveryTicks != 0)
            return;
        var status = await _engineClient.GetStatusAsync().ConfigureAwait(false);
        if (status is null)
            return;
        var wanted = Controller.Settings.ExclusiveControl;
        // Whenever the service drifts from the saved setting, it is pushed again. If that call
        // gets no answer, the status just read is kept.
        if (status.ExclusiveControl != wanted)
            status = (await _engineClient.SetExclusiveAsync(wanted).ConfigureAwait(false)) ?? status;
        ApplyServiceStatus(status);
    }
}
