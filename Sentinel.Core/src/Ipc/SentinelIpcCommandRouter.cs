using System.Text.Json;
using Sentinel.Core.GameMode;
using Sentinel.Core.Licensing;
using Sentinel.Core.PerformanceTest;
using Sentinel.Core.Runtime;

namespace Sentinel.Core.Ipc;

/// <summary>The command names the router serves itself.</summary>
public static class SentinelIpcCommands
{
    public const string Ping = "ping";
    public const string RuntimeGet = "runtime.get";
    public const string MonitoringGet = "monitoring.get";
    public const string AlertHistory = "alert.history";
    public const string DiagnosticGet = "diagnostic.get";
    public const string GameModeGet = "game-mode.get";
    public const string GameModeSet = "game-mode.set";
    public const string GameModeAutomationGet = "game-mode-automation.get";
    public const string GameModeAutomationSet = "game-mode-automation.set";
    public const string GameDetectionReport = "game-detection.report";
    public const string ServiceStop = "service.stop";
}

/// <summary>
/// Serves the telemetry and game-mode commands itself, keeps the game the user session reported,
/// and hands every other command to the first handler that serves it.
/// </summary>
public sealed class SentinelIpcCommandRouter
{
    /// <summary>
    /// A missing, zero or negative maximum falls back to these defaults.
    /// </summary>
    private const int DefaultMaximumSamples = 600;
    private const int DefaultMaximumAlerts = 250;
    private static readonly TimeSpan DefaultMonitoringWindow = TimeSpan.FromSeconds(60);

    private readonly SentinelRuntimeCoordinator _runtime;
    private readonly SentinelRuntimeServiceLoop _loop;
    private readonly Action? _requestSelfStop;
    private readonly IReadOnlyList<ISentinelIpcCommandHandler> _handlers;
    private readonly Dictionary<string, Func<IpcRequest, IpcResponse>> _builtIns;
    private readonly GameModeSessionManager? _gameModeSession;
    private readonly object _gameSync = new();
    private DetectedGameSessionResult _detectedGame = new();
    private bool _automationEnabled = true;
    private bool _gameModeEnabledByAutomation;

    /// <param name="gameBoostTuningEngine">Reserved for the game session's tuning (GameBoost).</param>
    /// <param name="fanGameBoostService">Reserved for the game session's fan boost.</param>
    /// <param name="gameModeSession">Runs the reported game's session; its commands are served too.</param>
    /// <param name="licenseGate">Reserved for per-command licence checks.</param>
    /// <param name="handlers">Further handlers, asked after the named ones.</param>
    public SentinelIpcCommandRouter(
        SentinelRuntimeCoordinator runtime,
        SentinelRuntimeServiceLoop loop,
        ISentinelIpcCommandHandler? gameLibraryHandler = null,
        ISentinelIpcCommandHandler? firstRunHandler = null,
        GameBoostTuningSessionEngine? gameBoostTuningEngine = null,
        ISentinelIpcCommandHandler? controlledGameBoostHandler = null,
        ISentinelIpcCommandHandler? cpuSameValueSmokeHandler = null,
        ISentinelIpcCommandHandler? cpuChangedValueSmokeHandler = null,
        ISentinelIpcCommandHandler? cpuDiagnosticHandler = null,
        ISentinelIpcCommandHandler? cpuRecoveryJournalReconciliationHandler = null,
        ISentinelIpcCommandHandler? fanGameBoostHandler = null,
        FanGameBoostService? fanGameBoostService = null,
        ISentinelIpcCommandHandler? performanceLabHandler = null,
        ISentinelIpcCommandHandler? performanceLabGpuProgressionHandler = null,
        ISentinelIpcCommandHandler? performanceLabAutoCalibrationHandler = null,
        SentinelServiceLicenseGate? licenseGate = null,
        ISentinelIpcCommandHandler? licenseHandler = null,
        Action? requestSelfStop = null,
        ISentinelIpcCommandHandler? gpuLoadGeneratorProbeHandler = null,
        ISentinelIpcCommandHandler? rgbEngineHandler = null,
        ISentinelIpcCommandHandler? performanceTestHandler = null,
        ISentinelIpcCommandHandler? startupAdminHandler = null,
        ISentinelIpcCommandHandler? driverAdminHandler = null,
        IEnumerable<ISentinelIpcCommandHandler>? handlers = null,
        GameModeSessionManager? gameModeSession = null)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _loop = loop ?? throw new ArgumentNullException(nameof(loop));
        _requestSelfStop = requestSelfStop;
        _gameModeSession = gameModeSession;
        // This order is the lookup order. The first handler whose CanHandle accepts a command
        // serves it, and the extra handlers come last.
        ISentinelIpcCommandHandler?[] named =
        [
            gameLibraryHandler, firstRunHandler, controlledGameBoostHandler, cpuSameValueSmokeHandler,
            cpuChangedValueSmokeHandler, cpuDiagnosticHandler, cpuRecoveryJournalReconciliationHandler,
            fanGameBoostHandler, performanceLabHandler, performanceLabGpuProgressionHandler,
            performanceLabAutoCalibrationHandler, licenseHandler, gpuLoadGeneratorProbeHandler,
            rgbEngineHandler, performanceTestHandler, startupAdminHandler, driverAdminHandler,
            gameModeSession is null ? null : new GameModeSessionIpcHandler(gameModeSession)
        ];
        // Handlers that were not supplied are dropped here.
        _handlers = named.Concat(handlers ?? []).OfType<ISentinelIpcCommandHandler>().ToArray();
        // Names match ordinally and case-sensitively. Built-ins are looked up first, so no handler
        // can take over their names.
        _builtIns = new(StringComparer.Ordinal)
        {
            [SentinelIpcCommands.Ping] = _ => IpcResponse.Ok(new { ServiceLoop = _loop.GetStatus(), TimestampUtc = DateTime.UtcNow }),
            [SentinelIpcCommands.RuntimeGet] = _ => _runtime.GetLastSnapshot() is { } snapshot ? IpcResponse.Ok(snapshot) : SnapshotUnavailable(),
            [SentinelIpcCommands.MonitoringGet] = GetMonitoringSamples,
            [SentinelIpcCommands.AlertHistory] = GetAlertHistory,
            [SentinelIpcCommands.DiagnosticGet] = _ => _runtime.GetDiagnostic() is { } diagnostic ? IpcResponse.Ok(diagnostic) : SnapshotUnavailable(),
            [SentinelIpcCommands.GameModeGet] = _ => IpcResponse.Ok(GetGameModePolicy()),
            [SentinelIpcCommands.GameModeSet] = SetGameMode,
            [SentinelIpcCommands.GameModeAutomationGet] = _ => IpcResponse.Ok(GetAutomation()),
            [SentinelIpcCommands.GameModeAutomationSet] = SetAutomation,
            [SentinelIpcCommands.GameDetectionReport] = ReportDetectedGame,
            [SentinelIpcCommands.ServiceStop] = _ => RequestSelfStop()
        };
    }

    public static IpcResponse UnknownCommand(string command) =>
        IpcResponse.Fail("unknown_command", $"Commande inconnue : '{command}'.");

    public async Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            if (_builtIns.TryGetValue(request.Command, out var builtIn))
            {
                return builtIn(request);
            }

            foreach (var handler in _handlers)
            {
                if (handler.CanHandle(request.Command))
                {
                    return await handler.HandleAsync(request, cancellationToken).ConfigureAwait(false);
                }
            }

            return UnknownCommand(request.Command);
        }
        catch (JsonException exception)
        {
            return InvalidPayload(exception.Message);
        }
    }

    /// <summary>The executable of the game the user session reports as running, or null.</summary>
    public string? GetDetectedGameExecutable()
    {
        lock (_gameSync)
        {
            return _detectedGame.Active ? _detectedGame.ExecutableName : null;
        }
    }

    public PerformanceTestContext GetPerformanceTestContext()
    {
        lock (_gameSync)
        {
            // A reported game is taken as rendering; its process is the one a test measures.
            return new PerformanceTestContext(
                GameRenderBandwidthRunning: _detectedGame.Active,
                GameModeEnabled: _runtime.GetGameModePolicy().IsEnabled,
                ManagedGameProcessId: _detectedGame.Active ? _detectedGame.ProcessId : null)
            {
                GameBoostTuningApplied = _gameModeSession?.GetStatus() is { Active: true, Tuning: { Applied: true, Restored: false } }
            };
        }
    }

    /// <summary>Ends the reported game session when the service stops; the caller turns game mode off.</summary>
    public void RestoreDetectedGameSessionForShutdown()
    {
        lock (_gameSync)
        {
            // Only Active changes, so the process and names of the last game stay readable.
            _detectedGame = _detectedGame with { Active = false };
            _gameModeEnabledByAutomation = false;
            _gameModeSession?.End();
        }
    }

    /// <summary>The runtime's policy, with the system optimisation the running game's session applied.</summary>
    private GameModePolicy GetGameModePolicy() =>
        _runtime.GetGameModePolicy() with { SystemOptimizationApplied = _gameModeSession?.SystemOptimizationApplied ?? false };

    private static IpcResponse SnapshotUnavailable() =>
        IpcResponse.Fail("snapshot_unavailable", "Aucune mesure n'a encore été collectée.");

    private static IpcResponse InvalidPayload(string message) => IpcResponse.Fail("invalid_payload", message);

    private IpcResponse GetMonitoringSamples(IpcRequest request)
    {
        var query = request.ReadPayload<MonitoringQuery>();
        // Without a start time the answer covers the last 60 seconds.
        var maximum = query?.MaximumSamples is int count and > 0 ? count : DefaultMaximumSamples;
        // Without a start time the answer is the last minute, as the probe reads it.
        return IpcResponse.Ok(_runtime.GetMonitoringSamples(query?.SinceUtc ?? DateTime.UtcNow - DefaultMonitoringWindow, maximum));
    }

    private IpcResponse GetAlertHistory(IpcRequest request)
    {
        var query = request.ReadPayload<AlertHistoryQuery>();
        var maximum = query?.MaximumCount is int count and > 0 ? count : DefaultMaximumAlerts;
        // Without a start time every kept alert qualifies, up to the maximum.
        return IpcResponse.Ok(_runtime.GetAlertHistory(query?.SinceUtc ?? DateTime.MinValue, maximum));
    }

    private IpcResponse SetGameMode(IpcRequest request)
    {
        if (request.ReadPayload<EnabledPayload>()?.Enabled is not bool enabled)
        {
            return InvalidPayload("'enabled' est requis.");
        }

        lock (_gameSync)
        {
            // A choice made by hand ends automation's claim on the current state.
            _gameModeEnabledByAutomation = false;
            _runtime.SetGameMode(enabled);
            return IpcResponse.Ok(GetGameModePolicy());
        }
    }

    private GameModeAutomationStatus GetAutomation()
    {
        lock (_gameSync)
        {
            return new GameModeAutomationStatus { Enabled = _automationEnabled };
        }
    }

    private IpcResponse SetAutomation(IpcRequest request)
    {
        if (request.ReadPayload<EnabledPayload>()?.Enabled is not bool enabled)
        {
            return InvalidPayload("'enabled' est requis.");
        }

        lock (_gameSync)
        {
            _automationEnabled = enabled;
            if (_detectedGame.Active)
            {
                // A running game follows the switch: its game mode and session start or stop with it.
                if (enabled && !_runtime.GetGameModePolicy().IsEnabled)
                {
                    // Game mode is turned on only when it was off, and the flag records that
                    // automation did it.
                    _runtime.SetGameMode(true);
                    _gameModeEnabledByAutomation = true;
                }
                else if (!enabled && _gameModeEnabledByAutomation)
                {
                    // Game mode is turned off only if automation turned it on, never when it was
                    // set by hand.
                    _runtime.SetGameMode(false);
                    _gameModeEnabledByAutomation = false;
                }

                // The session is told about the switch even when game mode did not change.
                _gameModeSession?.SetAutomation(enabled, _gameModeEnabledByAutomation);
            }

            return IpcResponse.Ok(new GameModeAutomationStatus { Enabled = enabled });
        }
    }

    /// <summary>
    /// Keeps the reported game; a repeated report of the same process keeps its first detection
    /// time; the game session starts and ends with the reports. With automation on, a game turns
    /// game mode on and its end turns it off again, unless it was already on or was set by hand
    /// meanwhile.
    /// </summary>
    private IpcResponse ReportDetectedGame(IpcRequest request)
    {
        var report = request.ReadPayload<GameDetectionPayload>();
        // An inactive report needs no executable name.
        if (report is null || (report.Active && string.IsNullOrWhiteSpace(report.ExecutableName)))
        {
            return InvalidPayload("Un jeu actif doit nommer son exécutable.");
        }

        lock (_gameSync)
        {
            if (report.Active)
            {
                // The name is trimmed and compared case-insensitively, so "Game.exe " and
                // "game.exe" are the same game.
                var executable = report.ExecutableName!.Trim();
                // Two reports with no process id count as the same process.
                var sameGame = _detectedGame.Active
                    && _detectedGame.ProcessId == report.ProcessId
                    && string.Equals(_detectedGame.ExecutableName, executable, StringComparison.OrdinalIgnoreCase);
                if (!sameGame)
                {
                    _detectedGame = new DetectedGameSessionResult
                    {
                        Active = true,
                        ProcessId = report.ProcessId,
                        ExecutableName = executable,
                        DisplayName = string.IsNullOrWhiteSpace(report.DisplayName) ? executable : report.DisplayName.Trim(),
                        DetectedAtUtc = DateTime.UtcNow
                    };
                }

                // This runs on every active report, so with automation on a repeat turns game mode
                // back on after it was switched off by hand.
                if (_automationEnabled && !_runtime.GetGameModePolicy().IsEnabled)
                {
                    _runtime.SetGameMode(true);
                    _gameModeEnabledByAutomation = true;
                }

                // Start is called for repeated reports too, not only for a new game.
                _gameModeSession?.Start(_detectedGame, _automationEnabled, _gameModeEnabledByAutomation);
            }
            else if (_detectedGame.Active && (report.ProcessId is null or 0 || report.ProcessId == _detectedGame.ProcessId))
            {
                // An end report with no process id, or id 0, ends any game. Otherwise only a
                // matching id ends it, and others are ignored.
                _detectedGame = _detectedGame with { Active = false };
                _gameModeSession?.End();
                if (_gameModeEnabledByAutomation)
                {
                    _runtime.SetGameMode(false);
                    _gameModeEnabledByAutomation = false;
                }
            }

            // The answer is the game state after the report, whether or not it changed anything.
            return IpcResponse.Ok(_detectedGame);
        }
    }

    private IpcResponse RequestSelfStop()
    {
        if (_requestSelfStop is null)
        {
            return IpcResponse.Fail("self_stop_unavailable", "Ce mode d'exécution ne peut pas s'arrêter sur demande.");
        }

        // The stop runs after the answer has left, so the caller still gets it.
        var stop = _requestSelfStop;
        _ = Task.Run(async () =>
        {
            await Task.Delay(200).ConfigureAwait(false);
            stop();
        });
        return IpcResponse.Ok(new { Stopping = true });
    }

    /// <summary>
    /// Enabled is nullable, so a missing field is rejected rather than read as false.
    /// </summary>
    private sealed record EnabledPayload(bool? Enabled);

    private sealed record MonitoringQuery(int? MaximumSamples, DateTime? SinceUtc);

    private sealed record AlertHistoryQuery(DateTime? SinceUtc, int? MaximumCount);

    private sealed record GameDetectionPayload(bool Active, int? ProcessId, string? ExecutableName, string? DisplayName);
}
