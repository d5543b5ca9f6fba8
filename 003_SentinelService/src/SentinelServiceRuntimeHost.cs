/*
 * Hosts the service runtime and controls its start, stop and disposal order. StartAsync first
 * recovers leftover GameBoost tuning and fan state, launches the background schedulers, reconciles
 * Performance Lab state, then starts the Performance Lab watchdog, the IPC server and the main
 * loop in that order. StopAsync tears the same pieces down step by step, collecting every failure
 * into one AggregateException. DisposeAsync calls StopAsync, cancels the background schedulers,
 * waits briefly for them and disposes the components. The private helpers read the last runtime
 * snapshot, the IPC router and the license gate to supply values and callbacks to those
 * components.
 */
using Sentinel.Core;
using Sentinel.Core.GameLibrary;
using Sentinel.Core.GameLibrary.Runtime;
using Sentinel.Core.Hardware.FirstRun;
using Sentinel.Core.Ipc;
using Sentinel.Core.Models;
using Sentinel.Core.Runtime;
using Sentinel.Core.Drivers;
using Sentinel.Core.Rgb;
using Sentinel.Core.PerformanceTest;
using Sentinel.Core.GameMode;
using Sentinel.Core.GameMode.PawnIo;
using Sentinel.Core.Alerts;
using Sentinel.Core.RemoteAlerts;
using Sentinel.Core.HealthReport;
using Sentinel.Core.Updating;
using Sentinel.Core.Automation;
using Sentinel.Core.CrashJournal;
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Service;

internal sealed partial class SentinelServiceRuntimeHost : IAsyncDisposable
{
    private readonly SentinelServiceOptions _options;
    private readonly SentinelServiceLog _log;
    private readonly SentinelRuntimeCoordinator _runtime;
    private readonly SentinelRuntimeServiceLoop _loop;
    private readonly GameLibraryRuntimeService _gameLibrary;
    private readonly FirstRunRuntimeService _firstRun;
    private readonly SentinelIpcServer _ipcServer;
    private readonly SentinelIpcCommandRouter _router;
    private readonly DriverAdminService _driverAdmin;
    private readonly RgbEngineSupervisor _rgbEngine;
    private readonly PerformanceTestService _performanceTest;
    private readonly LiveFpsService _liveFps;
    private readonly IGameBoostTuningProvider _gameBoostTuningProvider;
    private readonly GameBoostTuningSessionEngine _gameBoostTuning;
    private readonly FanGameBoostService _fanGameBoostService;
    private readonly Core.Licensing.SentinelServiceLicenseGate _licenseGate;
    /// <summary>
    /// One token source shared by two tasks, fan max RPM learning and fan startup reassertion, so
    /// cancelling it stops both.
    /// </summary>
    private readonly CancellationTokenSource _fanLearningStop;
    private Task? _fanLearning;
    private Task? _fanStartupAutomatic;
    private readonly CancellationTokenSource _updateBackupCleanupStop;
    private Task? _updateBackupCleanup;
    private readonly CrashJournalService _crashJournal;
    private readonly CancellationTokenSource _crashJournalStop;
    private Task? _crashJournalScan;
    private readonly HttpRemoteAlertTransport _remoteAlertTransport;
    private readonly RemoteAlertScheduler _remoteAlertScheduler;
    private readonly CancellationTokenSource _remoteAlertsStop;
    private Task? _remoteAlertsTask;
    private readonly AutomationScheduler _automationScheduler;
    private readonly CancellationTokenSource _automationStop;
    private Task? _automationTask;
    private readonly PerformanceLabValidationService _performanceLab;
    private readonly PerformanceLabServiceOrchestrator _performanceLabOrchestrator;
    private readonly PerformanceLabGpuProgressionEngine _performanceLabGpuProgressionEngine;
    private readonly PerformanceLabAutoCalibrationEngine _performanceLabAutoCalibrationEngine;
    private readonly Core.PerformanceLab.LoadGenerator.IGpuLoadGenerator _gpuLoadGenerator;
    private readonly PerformanceLabValidationWatchdog _performanceLabWatchdog;
    /// <summary>
    /// Set only once the main loop has started. While it is false, StopAsync returns without doing
    /// anything.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Set as the last step of DisposeAsync. Checked by ThrowIfDisposed and by the early return in
    /// DisposeAsync.
    /// </summary>
    private bool _disposed;



    // AutomationInputs : construit par le hook du Service a
    // partir du dernier snapshot de telemetrie. Peut etre null si la
    // telemetrie n'est pas encore disponible (premier tour de boucle).
    private AutomationInputs BuildAutomationInputs()
    {
        // With no snapshot yet, every telemetry value below is null and the process set is empty.
        SentinelRuntimeSnapshot? snapshot = _runtime.GetLastSnapshot();
        SystemSnapshot? system = snapshot?.System;

        IReadOnlyList<Core.Processes.ProcessSnapshot> processes =
            snapshot?.Processes ?? Array.Empty<Core.Processes.ProcessSnapshot>();
        // Names pass through AutomationRules.NormalizeProgramName, names that normalize to empty
        // are dropped, and the set compares with Ordinal. Matching is therefore exact on whatever
        // form the normalizer produces.
        HashSet<string> runningProcessNames = processes
            .Select(process => AutomationRules.NormalizeProgramName(process.Name))
            .Where(name => name.Length > 0)
            .ToHashSet(StringComparer.Ordinal);

        // Local time, not UTC.
        DateTime now = DateTime.Now;
        double? cpuTemperature = system?.CpuTemperatureC;
        double? gpuTemperature = system?.GpuTemperatureC;
        double? cpuLoad = system?.CpuLoadPercent;
        double? gpuLoad = system?.GpuLoadPercent;
        // Memory load is kept only in the range (0, 100]. For example, 55.3 passes, while 0 or 104
        // become null. CPU and GPU loads are passed on without this check.
        double? memoryLoad = system is { MemoryLoadPercent: > 0 and <= 100 }
            ? system.MemoryLoadPercent
            : null;

        // The foreground program is the game executable the router has detected, not a value taken
        // from the process list.
        return new AutomationInputs(
            Now: now,
            CpuTemperatureCelsius: cpuTemperature,
            GpuTemperatureCelsius: gpuTemperature,
            CpuLoadPercent: cpuLoad,
            GpuLoadPercent: gpuLoad,
            MemoryLoadPercent: memoryLoad,
            ForegroundProgramName: _router.GetDetectedGameExecutable(),
            RunningProcessNames: runningProcessNames);
    }

    /// <summary>
    /// Loads the hardware profile stored under the data directory and derives a license device id
    /// from its critical SHA-256 fingerprint combined with the machine name.
    /// </summary>
    private static string? ResolveLicenseDeviceId(string dataDirectory)
    {
        try
        {
            string hardwarePath = Path.Combine(dataDirectory, "Hardware", "hardware-profile.json");
            var state = new Core.Hardware.Identity.HardwareIdentityService(
                new Core.Hardware.Identity.HardwareIdentityStore(hardwarePath),
                null).LoadState().State;
            string? fingerprint = state.Fingerprint?.CriticalSha256;
            // A missing or blank fingerprint yields no device id at all rather than an id built
            // from the machine name alone.
            if (string.IsNullOrWhiteSpace(fingerprint))
            {
                return null;
            }

            return Core.Licensing.SentinelDeviceIdentityService.Create(
                fingerprint,
                Environment.MachineName).DeviceId;
        }
        catch
        {
            // Any failure while loading the profile or creating the identity also yields null, so
            // callers only ever see an id or null.
            return null;
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Throws ObjectDisposedException once DisposeAsync has completed.
        ThrowIfDisposed();

        if (_started)
        {
            throw new InvalidOperationException("L'hôte Sentinel Service est déjà démarré.");
        }

        // Recuperation idempotente D'ABORD : si un crash precedent a laisse un
        // tuning charge Definitive, il doit etre restaure + supprime avant tout
        // demarrage de l'orchestrateur / de l'IPC. Meme non-fatale, elle se tait
        // si rien n'est en attente.
        GameBoostTuningRecoveryResult recovery = _gameBoostTuning.RecoverPendingState();
        // Only the Recovered and Failed statuses are logged. Any other status passes silently, and
        // startup continues in every case.
        if (recovery.Status == GameBoostTuningRecoveryStatus.Recovered)
        {
            _log.Information("GameBoost recovery: " + recovery.Reason);
        }
        else if (recovery.Status == GameBoostTuningRecoveryStatus.Failed)
        {
            // The error detail is appended after " | " only when it is not blank.
            _log.Error("GameBoost recovery bloque: " + recovery.Reason +
                (string.IsNullOrWhiteSpace(recovery.Error) ? string.Empty : " | " + recovery.Error));
        }

        // The fan restore runs on every start. A failure is only logged and does not stop startup.
        FanGameBoostRestoreResult fanRecovery = _fanGameBoostService.Restore();
        if (fanRecovery.Success)
        {
            _log.Information("Fan GameBoost recovery: " + fanRecovery.Reason);
        }
        else
        {
            _log.Error("Fan GameBoost recovery incomplete: " + fanRecovery.Reason +
                (string.IsNullOrWhiteSpace(fanRecovery.Error) ? string.Empty : " | " + fanRecovery.Error));
        }

        // The scheduler receives a license check, a "game detected" predicate, the learning
        // action, Task.Delay as its wait function and a logger. It runs on the thread pool until
        // _fanLearningStop is cancelled.
        _fanLearning = Task.Run(() => new FanMaxRpmLearningScheduler(
            () => _licenseGate.CanUse(Core.Licensing.SentinelFeature.FanGameBoost, DateTimeOffset.UtcNow),
            () => _router.GetDetectedGameExecutable() is not null,
            () => _fanGameBoostService.LearnMaxRpm(boostContract: false),
            Task.Delay,
            message => _log.Information(message)).RunAsync(_fanLearningStop.Token));
        // Uses the same predicates as the learning scheduler but runs ReassertFansAfterStartup. It
        // shares the _fanLearningStop token.
        _fanStartupAutomatic = Task.Run(() => new FanStartupAutomaticScheduler(
            () => _licenseGate.CanUse(Core.Licensing.SentinelFeature.FanGameBoost, DateTimeOffset.UtcNow),
            () => _router.GetDetectedGameExecutable() is not null,
            ReassertFansAfterStartup,
            Task.Delay,
            message => _log.Information(message)).RunAsync(_fanLearningStop.Token));
        // Prunes the backups of a successful update, using the default backups root and the
        // default checkpoint path.
        _updateBackupCleanup = Task.Run(() => new SentinelUpdateBackupCleanupScheduler(
            () => SentinelUpdateRetention.PruneBackupsOfSuccessfulUpdate(
                SentinelUpdateRetention.GetDefaultBackupsRoot(),
                SentinelUpdateCheckpointStore.GetDefaultCheckpointPath()),
            Task.Delay,
            message => _log.Information(message)).RunAsync(_updateBackupCleanupStop.Token));
        // Scans the crash journal through CrashJournalService.Scan on the schedule's own timing.
        _crashJournalScan = Task.Run(() => new CrashJournalScanScheduler(
            () => _crashJournal.Scan(),
            Task.Delay,
            message => _log.Information(message)).RunAsync(_crashJournalStop.Token));
        // Remote alerts and automation run their own loops, each with its own token source that is
        // cancelled in DisposeAsync.
        _remoteAlertsTask = Task.Run(() => _remoteAlertScheduler.RunAsync(_remoteAlertsStop.Token));
        _automationTask = Task.Run(() => _automationScheduler.RunAsync(_automationStop.Token));
        // Only the Invalid status is logged, using the store's warning or a fixed fallback text.
        PerformanceLabLoadResult performanceLabRecovery = _performanceLab.RecoverInterruptedSessions();
        if (performanceLabRecovery.Status == PerformanceLabStoreStatus.Invalid)
        {
            _log.Error(
                "Performance Lab recovery store invalide: " +
                (performanceLabRecovery.Warning ?? "raison inconnue"));
        }
        // Each reconciliation has its own try block, so a failure in the GPU progression engine
        // neither skips auto-calibration nor aborts startup. Only the innermost exception message
        // is logged.
        try
        {
            _performanceLabGpuProgressionEngine.ReconcileAfterRestart();
        }
        catch (Exception ex)
        {
            _log.Error(
                "Reconciliation de la progression GPU au demarrage impossible: " +
                ex.GetBaseException().Message);
        }

        try
        {
            _performanceLabAutoCalibrationEngine.ReconcileAfterRestart();
        }
        catch (Exception ex)
        {
            _log.Error(
                "Reconciliation de la calibration automatique au demarrage impossible: " +
                ex.GetBaseException().Message);
        }
        // The watchdog starts before the IPC server, and both start before the loop. The rollback
        // below undoes them if the loop fails to start.
        await _performanceLabWatchdog.StartAsync(cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);

        await _ipcServer
            .StartAsync(cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);

        try
        {
            // If the loop start throws, the catch stops the IPC server and then the watchdog
            // before rethrowing the exception.
            await _loop
                .StartAsync(cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);

            // _started is set as soon as the loop is running, before the RGB engine and FPS
            // services start.
            _started = true;
            _rgbEngine.Start();
            // Leftovers are recovered before live FPS starts, so a new session does not begin on
            // stale state.
            _performanceTest.RecoverLeftovers();
            _liveFps.RecoverLeftovers();
            _liveFps.Start();
            _log.Information($"Service runtime démarré. Pipe={_options.PipeName}");
        }
        catch
        {
            await _ipcServer
                .StopAsync()
                .ConfigureAwait(continueOnCapturedContext: false);
            await _performanceLabWatchdog.StopAsync()
                .ConfigureAwait(continueOnCapturedContext: false);

            throw;
        }
    }

    /// <summary>
    /// Runs a full fan detection and capture on every call. It returns an empty list when the
    /// service is absent or the capture fails.
    /// </summary>
    private IReadOnlyList<FanReading> ReadFanReadings()
    {
        FanGameBoostService? service = _fanGameBoostService;
        if (service is null)
        {
            return Array.Empty<FanReading>();
        }

        FanGameBoostCaptureResult capture = service.DetectAndCapture();
        if (!capture.Success)
        {
            return Array.Empty<FanReading>();
        }

        // Unknown channels are skipped. The label prefers the custom name; for example, a Pump
        // channel with a blank custom name is labelled with its Name and gets the Pump role. Kinds
        // not listed map to Other.
        return capture.Channels
            .Where(channel => channel.Kind != FanChannelKind.Unknown)
            .Select(channel =>
            {
                string id = channel.ChannelId;
                string label = string.IsNullOrWhiteSpace(channel.CustomName)
                    ? channel.Name
                    : channel.CustomName;
                FanReadingRole role = channel.Kind switch
                {
                    FanChannelKind.Cpu => FanReadingRole.Cpu,
                    FanChannelKind.Gpu => FanReadingRole.Gpu,
                    FanChannelKind.Pump => FanReadingRole.Pump,
                    FanChannelKind.Case => FanReadingRole.Case,
                    _ => FanReadingRole.Other
                };
                return new FanReading(id, label, role, channel.CurrentRpm);
            })
            .ToArray();
    }

    public async Task StopAsync()
    {
        // A no-op before StartAsync has succeeded, or after a previous StopAsync.
        if (!_started)
        {
            return;
        }

        // Fail-open : TOUT est essaye meme si une etape echoue, sinon le Service
        // ne s'arrete pas proprement -> le SCM kill avec exit 1067.
        List<Exception>? errors = null;

        // The IPC server is stopped first, so commands stop being served before the game session
        // and policies are torn down.
        try
        {
            await _ipcServer
                .StopAsync()
                .ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex)
        {
            (errors ??= new List<Exception>()).Add(ex);
        }

        // Cloture de la session de jeu superviseur a l'arret du Service :
        // sinon le GameModePolicy reste IsEnabled et le profil de jeu (genlock,
        // affinites, priorite...) reste applique alors que plus un processus
        // ne supervise -> etat NVIDIA/working-sets a l'arret FiveM.
        try
        {
            // The detected game session is restored first. Game mode is then switched off only if
            // the policy still reports it enabled.
            _router.RestoreDetectedGameSessionForShutdown();
            if (_runtime.GetGameModePolicy().IsEnabled)
            {
                _runtime.SetGameMode(false);
            }
        }
        catch (Exception ex)
        {
            (errors ??= new List<Exception>()).Add(ex);
        }

        // Watchdog de sessions Performance Lab : ARRET + RESTAURATION des
        // sessions valeur-modifiee (figeage/throttle/overclock) orphelines.
        try
        {
            // The watchdog is stopped before its orphaned candidates are restored. The count is
            // logged only when at least one session was restored.
            await _performanceLabWatchdog.StopAsync().ConfigureAwait(continueOnCapturedContext: false);
            IReadOnlyList<string> watchdogRestored = _performanceLabWatchdog.TryRestoreActiveCandidatesOnShutdown();
            if (watchdogRestored.Count > 0)
            {
                _log.Information(
                    $"Performance Lab watchdog : {watchdogRestored.Count} session(s) changed-value " +
                    "restauree(s) a l'arret du Service.");
            }
        }
        catch (Exception ex)
        {
            (errors ??= new List<Exception>()).Add(ex);
        }

        try
        {
            // The loop is stopped after the game session and Performance Lab cleanup.
            await _loop
                .StopAsync()
                .ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex)
        {
            (errors ??= new List<Exception>()).Add(ex);
        }

        try
        {
            await _firstRun
                .StopAsync()
                .ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex)
        {
            (errors ??= new List<Exception>()).Add(ex);
        }

        try
        {
            await _gameLibrary
                .StopAsync()
                .ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex)
        {
            (errors ??= new List<Exception>()).Add(ex);
        }

        // Cleared even when some steps failed, so a repeated StopAsync returns immediately.
        _started = false;

        // Loop status is read after the loop has stopped, so the cycle count logged is final.
        SentinelServiceLoopStatus status = _loop.GetStatus();

        if (status.LastError is not null)
        {
            // The "O" format writes the timestamp in round-trip ISO 8601 form.
            _log.Error($"Dernière erreur de boucle à {status.LastErrorUtc:O} : {status.LastError}");
        }

        _log.Information(
            $"Service runtime arrêté après {status.CompletedCycleCount} cycle(s).");

        if (errors is not null)
        {
            // Thrown only after the status has been logged. It carries every exception collected
            // above.
            throw new AggregateException(
                "Une erreur est survenue pendant l'arrêt du service.",
                errors);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A repeated call returns at once after the first call has finished.
        if (_disposed)
        {
            return;
        }

        try
        {
            // StopAsync may throw AggregateException. The finally block still runs all the
            // disposal steps, and the exception then propagates to the caller.
            await StopAsync()
                .ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            // The transport error handler is detached before the server is disposed.
            _ipcServer.TransportError -= OnTransportError;

            _rgbEngine.Dispose();
            _liveFps.Dispose();
            _performanceTest.Dispose();
            await _ipcServer
                .DisposeAsync()
                .ConfigureAwait(continueOnCapturedContext: false);

            // The tuning provider is disposed only if it implements IDisposable.
            if (_gameBoostTuningProvider is IDisposable disposableTuning)
            {
                disposableTuning.Dispose();
            }

            // Cancels all five background token sources. The fan token stops both fan tasks.
            _fanLearningStop.Cancel();
            _updateBackupCleanupStop.Cancel();
            _crashJournalStop.Cancel();
            _remoteAlertsStop.Cancel();
            _automationStop.Cancel();
            try
            {
                // Each wait lasts at most 3 seconds, so the worst case is about 18 seconds in
                // total. A timeout returns false without throwing. A faulted or cancelled task
                // makes Wait throw AggregateException, which is caught below, and the waits after
                // it in this block are not performed.
                _fanLearning?.Wait(TimeSpan.FromSeconds(3));
                _fanStartupAutomatic?.Wait(TimeSpan.FromSeconds(3));
                _updateBackupCleanup?.Wait(TimeSpan.FromSeconds(3));
                _crashJournalScan?.Wait(TimeSpan.FromSeconds(3));
                _remoteAlertsTask?.Wait(TimeSpan.FromSeconds(3));
                _automationTask?.Wait(TimeSpan.FromSeconds(3));
            }
            catch (AggregateException)
            {
                // L'apprentissage est non contractuel : l'arret doit terminer
                // meme si un capteur lent ne repond pas immediatement.
            }

            // The HTTP alert transport is disposed only after the remote alert task has been
            // cancelled and waited on.
            _remoteAlertTransport.Dispose();

            _driverAdmin.Dispose();
            _fanGameBoostService.Dispose();
            await _firstRun
                .DisposeAsync()
                .ConfigureAwait(continueOnCapturedContext: false);
            await _gameLibrary
                .DisposeAsync()
                .ConfigureAwait(continueOnCapturedContext: false);
            await _performanceLabWatchdog
                .DisposeAsync()
                .ConfigureAwait(continueOnCapturedContext: false);
            _gpuLoadGenerator.Dispose();
            await _loop
                .DisposeAsync()
                .ConfigureAwait(continueOnCapturedContext: false);
            // The runtime coordinator is disposed last, after the loop that uses it.
            _runtime.Dispose();

            _disposed = true;
        }
    }

    /// <summary>
    /// When manual fan mode is licensed, the fans first try to resume manual mode. That result is
    /// returned if it applied anything or reported any detail. For example, a result with Applied
    /// false and no details falls through to reasserting automatic mode. Without the license,
    /// automatic mode is reasserted directly.
    /// </summary>
    private FanStartupReassertResult ReassertFansAfterStartup()
    {
        if (_licenseGate.CanUse(Core.Licensing.SentinelFeature.FanManualMode, DateTimeOffset.UtcNow))
        {
            FanStartupReassertResult manual = _fanGameBoostService.ResumeManualModeAfterStartup();
            if (manual.Applied || manual.Details.Count > 0)
            {
                return manual;
            }
        }

        return _fanGameBoostService.ReassertAutomaticAfterStartup();
    }

    /// <summary>
    /// These readers use the last runtime snapshot and return nulls when there is no snapshot or no
    /// system section.
    /// </summary>
    private (double? CpuTemperature, double? GpuTemperature) ReadTemperatures()
    {
        SystemSnapshot? system = _runtime.GetLastSnapshot()?.System;
        return (system?.CpuTemperatureC, system?.GpuTemperatureC);
    }

    private double? ReadGpuTemperature()
    {
        return _runtime.GetLastSnapshot()?.System?.GpuTemperatureC;
    }

    private double? ReadCpuFrequency()
    {
        return _runtime.GetLastSnapshot()?.System?.CpuFrequencyMhz;
    }

    private PerformanceLabHardwareNames ReadHardwareNames()
    {
        SystemSnapshot? system = _runtime.GetLastSnapshot()?.System;
        return new PerformanceLabHardwareNames(system?.CpuName, system?.GpuName);
    }

    private void LogPerformanceLab(string message)
    {
        _log.Information(message);
    }

    private void LogPerformanceLabError(string message)
    {
        _log.Error(message);
    }

    /// <summary>
    /// Returns the ids of every profile in the current fan profile set, as a new array.
    /// </summary>
    private IReadOnlyCollection<Guid> GetFanCurveProfiles()
    {
        return _fanGameBoostService.GetProfileSet().Profiles
            .Select(profile => profile.Id)
            .ToArray();
    }

    private bool SetFanCurveProfileOverride(Guid? profileId)
    {
        return _fanGameBoostService.SetRuleProfileOverride(profileId);
    }

    private bool IsFanCurveCustomModeActive() =>
        _fanGameBoostService.IsCustomModeActive();

    /// <summary>
    /// Without a router, the context reports no game render running, game mode off and no managed
    /// process id.
    /// </summary>
    private Core.PerformanceTest.PerformanceTestContext GetPerformanceTestContext()
    {
        return _router?.GetPerformanceTestContext() ?? new Core.PerformanceTest.PerformanceTestContext(
            GameRenderBandwidthRunning: false,
            GameModeEnabled: false,
            ManagedGameProcessId: null);
    }

    private string? GetDetectedGameExecutableForPerformanceTest()
    {
        return _router?.GetDetectedGameExecutable();
    }

    private string? GetPerformanceTestGameExecutable()
    {
        return _router?.GetDetectedGameExecutable();
    }

    /// <summary>
    /// The same fallback context as above, written with positional arguments.
    /// </summary>
    private Core.PerformanceTest.PerformanceTestContext GetPerformanceTestContextForLiveFps()
    {
        return _router?.GetPerformanceTestContext() ?? new Core.PerformanceTest.PerformanceTestContext(false, false, null);
    }

    private void LogLiveFps(string message)
    {
        _log.Information(message);
    }

    /// <summary>
    /// Returns true whenever the router reports a detected game executable, which is the same test
    /// as HasDetectedGameExecutableForLiveFps.
    /// </summary>
    private bool IsGameModeEnabledForLiveFps()
    {
        return _router.GetDetectedGameExecutable() is not null;
    }

    private bool HasDetectedGameExecutableForLiveFps()
    {
        return _router.GetDetectedGameExecutable() is not null;
    }

    private void LogPerformanceTest(string message)
    {
        _log.Information(message);
    }

    /// <summary>
    /// The license is checked against the AutomationBasic feature at the current UTC time.
    /// </summary>
    private bool IsProThermalNamespaceLicensed()
    {
        return _licenseGate.CanUse(Core.Licensing.SentinelFeature.AutomationBasic, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The license is checked against the PerformanceTestAdvanced feature at the current UTC time.
    /// </summary>
    private bool IsProResourceGuardLicensed()
    {
        return _licenseGate.CanUse(Core.Licensing.SentinelFeature.PerformanceTestAdvanced, DateTimeOffset.UtcNow);
    }

    private void LogSmartPilot(string message)
    {
        _log.Information(message);
    }

    // Snapshot des alertes courantes pour le Dashboard, lu
    // a la demande depuis le dernier snapshot runtime (peut etre vide).
    private IReadOnlyList<Core.Alerts.SentinelAlert> GetCurrentAlerts()
    {
        // An empty list is returned when there is no snapshot or it has no active alerts.
        return _runtime.GetLastSnapshot()?.ActiveAlerts
            ?? Array.Empty<Core.Alerts.SentinelAlert>();
    }

    /// <summary>
    /// Returns every record in the crash journal, without filtering.
    /// </summary>
    private IReadOnlyList<Core.CrashJournal.UnexpectedShutdownRecord> GetCrashJournal()
    {
        return _crashJournal.Get().Records;
    }

    private void LogCrashJournal(string message)
    {
        _log.Information(message);
    }

    private bool IsGpuLoadGeneratorLicensed()
    {
        return _licenseGate.CanUse(Core.Licensing.SentinelFeature.GpuLoadGenerator, DateTimeOffset.UtcNow);
    }

    private void LogAutomation(string message)
    {
        _log.Information(message);
    }

    private void LogFan(string message)
    {
        _log.Information(message);
    }

    /// <summary>
    /// Makes the same call as GetCrashJournal, so all records are returned here too.
    /// </summary>
    private IReadOnlyList<Core.CrashJournal.UnexpectedShutdownRecord> GetCriticalCrashJournal()
    {
        return _crashJournal.Get().Records;
    }

    private void LogCriticalCrash(string message)
    {
        _log.Information(message);
    }

    private bool IsFanCurveCustomModeLicensed()
    {
        return _licenseGate.CanUse(Core.Licensing.SentinelFeature.CustomFanCurves, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Logs the transport exception together with a fixed message.
    /// </summary>
    private void OnTransportError(object? sender, IpcTransportErrorEventArgs eventArgs)
    {
        _log.Error("Erreur de transport IPC.", eventArgs.Exception);
    }

    private void ThrowIfDisposed()
    {
        // Throws ObjectDisposedException naming this host once _disposed is true.
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
