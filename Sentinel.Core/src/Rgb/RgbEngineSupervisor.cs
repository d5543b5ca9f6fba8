using Sentinel.Core.GameMode.PawnIo;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Rgb;

/// <summary>What the service tells the app about the engine it keeps.</summary>
public sealed record RgbEngineStatus
{
    /// <summary>A start, restart or driver install is under way.</summary>
    public bool Busy { get; init; }

    /// <summary>The engine's SDK port answers.</summary>
    public bool Reachable { get; init; }

    public bool PawnIoAvailable { get; init; }
    public bool ExclusiveControl { get; init; }
    public IReadOnlyList<string> PausedApps { get; init; } = [];

    /// <summary>The outcome of the last failed start ("Missing", "Failed", …), null after a success.</summary>
    public string? Error { get; init; }
}

public static class RgbEngineCommands
{
    public const string Ensure = "rgb-engine.ensure";
    public const string Status = "rgb-engine.status";
    public const string Restart = "rgb-engine.restart";
    public const string SetExclusive = "rgb-engine.set-exclusive";
}

public sealed record RgbEngineEnsureRequest(bool? UserInitiated, bool? Exclusive);

public sealed record RgbEngineExclusiveRequest(bool? Enabled);

/// <summary>
/// Keeps the bundled RGB engine running for the app: starts it on request (installing PawnIO first
/// when the driver is missing), starts it again when it stops, and pauses the vendor RGB programs
/// while exclusive control is on. The engine's port and the exclusive choice live in the RGB
/// settings of the profile directory.
/// </summary>
public sealed class RgbEngineSupervisor : IDisposable
{
    private static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(10);
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly OpenRgbEngine _engine;
    private readonly PawnIoAvailabilityChecker _availability;
    private readonly Func<CancellationToken, Task<PawnIoInstallResult>> _installPawnIoAsync;
    private readonly RgbSettingsStore _store;
    private readonly RgbConflictGuard _conflictGuard;
    private Task _work = Task.CompletedTask;
    private bool _wanted;
    private bool _installTried;
    private bool _pawnIoAvailable;
    private string? _error;

    public RgbEngineSupervisor(
        OpenRgbEngine engine,
        PawnIoAvailabilityChecker availability,
        Func<CancellationToken, Task<PawnIoInstallResult>> installPawnIoAsync,
        string rgbProfileDirectory,
        RgbConflictGuard conflictGuard)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _availability = availability ?? throw new ArgumentNullException(nameof(availability));
        _installPawnIoAsync = installPawnIoAsync ?? throw new ArgumentNullException(nameof(installPawnIoAsync));
        _store = new RgbSettingsStore(rgbProfileDirectory);
        _conflictGuard = conflictGuard ?? throw new ArgumentNullException(nameof(conflictGuard));
    }

    /// <summary>Starts the watch: once the app asked for the engine, a stopped engine is started again.</summary>
    public void Start()
    {
        _pawnIoAvailable = _availability.IsAvailable();
        _ = WatchAsync(_stop.Token);
    }

    public RgbEngineStatus Ensure(bool userInitiated, bool exclusive)
    {
        SaveExclusive(exclusive);
        return Run(userInitiated, restart: false);
    }

    public RgbEngineStatus Restart() => Run(userInitiated: true, restart: true);

    public RgbEngineStatus SetExclusive(bool enabled)
    {
        SaveExclusive(enabled);
        lock (_gate)
        {
            if (_work.IsCompleted)
            {
                ApplyGuard();
            }
        }

        return GetStatus();
    }

    public RgbEngineStatus GetStatus()
    {
        var settings = _store.Load();
        var reachable = _engine.IsServerReachable(settings.Host, settings.Port);
        lock (_gate)
        {
            return new RgbEngineStatus
            {
                Busy = !_work.IsCompleted,
                Reachable = reachable,
                PawnIoAvailable = _pawnIoAvailable,
                ExclusiveControl = settings.ExclusiveControl,
                PausedApps = _conflictGuard.PausedApps,
                Error = _error
            };
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        try
        {
            _work.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }

        _conflictGuard.Release();
        _engine.Dispose();
    }

    /// <summary>Starts (or restarts) the engine in the background unless a start is already under way.</summary>
    private RgbEngineStatus Run(bool userInitiated, bool restart)
    {
        lock (_gate)
        {
            _wanted = true;
            if (_work.IsCompleted && !_stop.IsCancellationRequested)
            {
                _work = Task.Run(() => StartEngineAsync(userInitiated, restart));
            }
        }

        return GetStatus();
    }

    private async Task StartEngineAsync(bool userInitiated, bool restart)
    {
        try
        {
            // A missing driver is installed once on its own, and again each time the user asks.
            if (!_availability.IsAvailable() && (userInitiated || !_installTried))
            {
                _installTried = true;
                try
                {
                    await _installPawnIoAsync(_stop.Token).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
                {
                    // The engine still drives the devices that need no driver.
                }
            }

            _pawnIoAvailable = _availability.IsAvailable();
            var settings = _store.Load();
            var result = restart
                ? _engine.Restart(settings.Host, settings.Port, settings.OpenRgbPath)
                : _engine.EnsureStarted(settings.Host, settings.Port, settings.OpenRgbPath);
            _error = result.Success ? null : result.Outcome.ToString();
            ApplyGuard();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _error = exception is OperationCanceledException ? _error : nameof(OpenRgbEngineOutcome.Failed);
        }
    }

    /// <summary>Pauses the vendor programs while exclusive control is on and the engine runs, else lets them go.</summary>
    private void ApplyGuard()
    {
        var settings = _store.Load();
        if (settings.ExclusiveControl && _engine.IsServerReachable(settings.Host, settings.Port))
        {
            _conflictGuard.Pause();
        }
        else
        {
            _conflictGuard.Release();
        }
    }

    private void SaveExclusive(bool exclusive)
    {
        var settings = _store.Load();
        if (settings.ExclusiveControl != exclusive)
        {
            _store.Save(settings with { ExclusiveControl = exclusive });
        }
    }

    private async Task WatchAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(WatchInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                bool idle;
                lock (_gate)
                {
                    idle = _wanted && _work.IsCompleted;
                }

                if (!idle)
                {
                    continue;
                }

                var settings = _store.Load();
                if (!_engine.IsServerReachable(settings.Host, settings.Port))
                {
                    Run(userInitiated: false, restart: false);
                }
                else
                {
                    lock (_gate)
                    {
                        ApplyGuard();
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}

public sealed class RgbEngineIpcHandler : SentinelIpcCommandHandler
{
    public RgbEngineIpcHandler(RgbEngineSupervisor supervisor)
    {
        ArgumentNullException.ThrowIfNull(supervisor);
        On(RgbEngineCommands.Ensure, request => request.ReadPayload<RgbEngineEnsureRequest>() is { Exclusive: bool exclusive } ensure
            ? IpcResponse.Ok(supervisor.Ensure(ensure.UserInitiated == true, exclusive))
            : IpcResponse.Fail("invalid_payload", "'exclusive' est requis."));
        On(RgbEngineCommands.Status, _ => IpcResponse.Ok(supervisor.GetStatus()));
        On(RgbEngineCommands.Restart, _ => IpcResponse.Ok(supervisor.Restart()));
        On(RgbEngineCommands.SetExclusive, request => request.ReadPayload<RgbEngineExclusiveRequest>()?.Enabled is bool enabled
            ? IpcResponse.Ok(supervisor.SetExclusive(enabled))
            : IpcResponse.Fail("invalid_payload", "'enabled' est requis."));
    }
}
