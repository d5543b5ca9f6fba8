using Sentinel.Core.GameLibrary;
using Sentinel.Core.GameLibrary.Identity;
using Sentinel.Core.GameLibrary.Providers;
using Sentinel.Core.GameLibrary.Runtime;
using Sentinel.Core.GameMode;
using Sentinel.Core.GameMode.PawnIo;
using Sentinel.Core.Hardware.FirstRun;
using Sentinel.Core.Hardware.Identity;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.Licensing;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Models;
using Sentinel.Core.PerformanceLab;
using Sentinel.Core.PerformanceLab.LoadGenerator;
using Sentinel.Core.PerformanceTest;
using Sentinel.Core.Ipc;
using Sentinel.Core.Runtime;
using Sentinel.Core.Startup;
using Sentinel.Core.Drivers;
using Sentinel.Core.Rgb;
using Sentinel.Core.Updating;

namespace Sentinel.Service;

/// <summary>
/// Owns every long-lived service component, wires them into the IPC router, and drives startup
/// recovery, orderly shutdown and disposal. StartAsync is accepted once, StopAsync is a no-op
/// unless started, and DisposeAsync calls StopAsync before releasing resources.
/// </summary>
internal sealed class SentinelServiceRuntimeHost : IAsyncDisposable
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
    private readonly SentinelServiceLicenseGate _licenseGate;
    private readonly CancellationTokenSource _fanLearningStop = new();
    private Task? _fanLearning;
    private Task? _fanStartupAutomatic;
    private readonly CancellationTokenSource _updateBackupCleanupStop = new();
    private Task? _updateBackupCleanup;
    private readonly PerformanceLabValidationService _performanceLab;
    private readonly PerformanceLabServiceOrchestrator _performanceLabOrchestrator;
    private readonly PerformanceLabGpuProgressionEngine _performanceLabGpuProgressionEngine;
    private readonly PerformanceLabAutoCalibrationEngine _performanceLabAutoCalibrationEngine;
    private readonly IGpuLoadGenerator _gpuLoadGenerator;
    private readonly PerformanceLabValidationWatchdog _performanceLabWatchdog;
    private bool _started;
    private bool _disposed;

    public SentinelServiceRuntimeHost(
        SentinelServiceOptions options,
        SentinelServiceLog log,
        Action? requestSelfStop = null)
    {
        // The data directory is created before any store path is built beneath it.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        string dataDirectory = options.GetDataDirectory();
        Directory.CreateDirectory(dataDirectory);
        _licenseGate = new SentinelServiceLicenseGate(
            Path.Combine(dataDirectory, "Licensing", "service-license-envelope.json"),
            () => ResolveLicenseDeviceId(dataDirectory));
        var licenseHandler = new SentinelLicenseIpcHandler(_licenseGate);
        var historyDatabasePath = Path.Combine(dataDirectory, "sentinel-history.db");
        _runtime = SentinelRuntimeCoordinator.CreateDefault(
            options.CreateAlertThresholds(),
            options.CreateGameModeOptions(),
            historyDatabasePath);
        _loop = new SentinelRuntimeServiceLoop(_runtime);

        string gameLibraryDirectory = Path.Combine(dataDirectory, "GameLibrary");
        GameLibraryCacheStore cacheStore = new(Path.Combine(gameLibraryDirectory, "installed-games.json"));
        GameIdentityMappingStore identityMappingStore = new(Path.Combine(gameLibraryDirectory, "identity-mappings.json"));
        IGameLibraryProvider[] providers =
        [
            new SteamGameLibraryProvider(),
            new EpicGameLibraryProvider(),
            new RockstarGameLibraryProvider(),
            new EaGameLibraryProvider(),
            new UbisoftGameLibraryProvider(),
            new GogGameLibraryProvider(),
            new BattleNetGameLibraryProvider(),
            new WindowsStoreGameLibraryProvider()
        ];
        _gameLibrary = new GameLibraryRuntimeService(
            providers,
            cacheStore,
            identityMappingStore,
            _log.Information,
            _log.Error);

        _firstRun = new FirstRunRuntimeService(
            SentinelFirstRunCoordinator.CreateForDataDirectory(dataDirectory));
        var gameLibraryHandler = new GameLibraryIpcHandler(_gameLibrary);
        var firstRunHandler = new FirstRunIpcHandler(_firstRun);

        SentinelProfileService profileService = new(null, new SentinelProfileStore(
            Path.Combine(dataDirectory, "Profiles", "performance-profiles.json")));
        GameBoostTuningProviderSelection gpuProviderSelection = GameBoostTuningProviderDiscovery.Select(
        [
            new NvidiaNvmlPowerLimitTuningProviderFactory(),
            new NvidiaLibreHardwareMonitorTuningProviderFactory(),
        ]);
        _log.Information($"GameBoost GPU provider: {gpuProviderSelection.Provider.Name}. {gpuProviderSelection.Reason}");
        foreach (string discoveryError in gpuProviderSelection.Errors)
        {
            _log.Error($"GameBoost GPU discovery: {discoveryError}");
        }
        GameBoostTuningProviderSelection cpuProviderSelection = GameBoostTuningProviderDiscovery.Select(
        [
            new PawnIoAmdCpuTuningProviderFactory()
        ]);
        // An unsupported CPU provider becomes null, so the combined provider is built with only a
        // GPU side. The GPU selection is kept even when it is unsupported.
        IGameBoostTuningProvider? cpuProvider = cpuProviderSelection.Provider is UnsupportedGameBoostTuningProvider
            ? null
            : cpuProviderSelection.Provider;
        _log.Information(
            cpuProvider is null
                ? $"GameBoost CPU provider: indisponible. {cpuProviderSelection.Reason}"
                : $"GameBoost CPU provider: {cpuProvider.Name}. {cpuProviderSelection.Reason}");
        foreach (string discoveryError in cpuProviderSelection.Errors)
        {
            _log.Information($"GameBoost CPU discovery: {discoveryError}");
        }
        _gameBoostTuningProvider = new CombinedGpuCpuTuningProvider(gpuProviderSelection.Provider, cpuProvider);
        _log.Information($"GameBoost provider combine : {_gameBoostTuningProvider.Name}");
        string recoveryJournalPath = Path.Combine(dataDirectory, "GameMode", "gameboost-recovery.json");
        _gameBoostTuning = new GameBoostTuningSessionEngine(
            profileService,
            _gameBoostTuningProvider,
            new GameBoostTuningRecoveryJournal(recoveryJournalPath));
        var controlledGameBoostHandler = new ControlledGameBoostWriteIpcHandler(
            new ControlledGameBoostWriteTestService(
                profileService,
                _gameBoostTuningProvider,
                _gameBoostTuning));
        var cpuSameValueSmokeHandler = new CpuSameValueWriteSmokeIpcHandler(
            new CpuSameValueWriteSmokeService(
                profileService,
                _gameBoostTuningProvider,
                _gameBoostTuning));
        var cpuChangedValueSmokeHandler = new CpuChangedValueWriteSmokeIpcHandler(
            new CpuChangedValueWriteSmokeService(
                profileService,
                _gameBoostTuningProvider,
                _gameBoostTuning));
        var cpuDiagnosticHandler = new CpuPmTableServiceDiagnosticIpcHandler(
            new CpuPmTableServiceDiagnosticService(_gameBoostTuningProvider));
        // This is a second journal instance over the same file the tuning engine uses, so
        // reconciliation reads the state the engine persisted.
        var cpuRecoveryJournalReconciliationHandler = new CpuRecoveryJournalReconciliationIpcHandler(
            new CpuRecoveryJournalReconciliationService(
                _gameBoostTuningProvider,
                new GameBoostTuningRecoveryJournal(recoveryJournalPath),
                profileService));
        _fanGameBoostService = new FanGameBoostService(
            new LibreHardwareMonitorFanControlSource(),
            () => {
                // Both temperatures are null until the runtime has produced its first snapshot.
                var snapshot = _runtime.GetLastSnapshot()?.System;
                return (snapshot?.CpuTemperatureC, snapshot?.GpuTemperatureC);
            });
        var fanGameBoostHandler = new FanGameBoostIpcHandler(_fanGameBoostService);
        _performanceLab = new PerformanceLabValidationService(
            profileService,
            _gameBoostTuningProvider,
            new PerformanceLabStore(
                Path.Combine(dataDirectory, "PerformanceLab", "validation-sessions.json")),
            gameBoostTuningEngine: _gameBoostTuning,
            currentGpuTemperatureReader: () =>
                _runtime.GetLastSnapshot()?.System?.GpuTemperatureC,
            currentActualCpuFrequencyReader: () =>
                _runtime.GetLastSnapshot()?.System?.CpuFrequencyMhz);
        _performanceLabOrchestrator = new PerformanceLabServiceOrchestrator(
            _performanceLab,
            new SentinelRuntimePerformanceLabTelemetrySource(_runtime),
            new WindowsPerformanceLabStabilitySource(),
            new SentinelRuntimePerformanceLabCadenceSource(
                _runtime,
                MonitoringWindow.Last60Seconds),
            options.CreateAlertThresholds(),
            options.CreateGameModeOptions().CriticalTemperatureCollectionInterval,
            () => {
                SystemSnapshot? system = _runtime.GetLastSnapshot()?.System;
                return new PerformanceLabHardwareNames(
                    system?.CpuName,
                    system?.GpuName);
            });
        _performanceLabGpuProgressionEngine = new PerformanceLabGpuProgressionEngine(
            _performanceLab,
            new SentinelRuntimePerformanceLabTelemetrySource(_runtime),
            new WindowsPerformanceLabStabilitySource(),
            new PerformanceLabGpuProgressionStore(
                Path.Combine(dataDirectory, "PerformanceLab", "gpu-progression.json")),
            _performanceLabOrchestrator.PreviewPolicy);

        _gpuLoadGenerator = new GpuComputeLoadGenerator();
        // Probing the GPU load generator is diagnostic only. An exception is logged and
        // construction continues with the same generator instance.
        try
        {
            bool gpuLoadAvailable = _gpuLoadGenerator.IsAvailable;
            GpuLoadGeneratorDiagnostics gpuLoadDiagnostics = _gpuLoadGenerator.GetDiagnostics();
            // Vendor and device ids are printed as 4 hex digits and HResult as 8, for example 5
            // becomes "0005" and "0x00000005". Missing values print "--".
            _log.Information(
                "Generateur de charge GPU interne : IsAvailable=" + gpuLoadAvailable +
                " Stage=" + gpuLoadDiagnostics.Stage +
                " Adapter=" + (gpuLoadDiagnostics.AdapterDescription ?? "--") +
                " VendorId=" + (gpuLoadDiagnostics.VendorId?.ToString("X4") ?? "--") +
                " DeviceId=" + (gpuLoadDiagnostics.DeviceId?.ToString("X4") ?? "--") +
                " Software=" + (gpuLoadDiagnostics.IsSoftwareAdapter?.ToString() ?? "--") +
                " FeatureLevel=" + (gpuLoadDiagnostics.FeatureLevel ?? "--") +
                " HResult=" + (gpuLoadDiagnostics.HResult is int hResult ? "0x" + hResult.ToString("X8") : "--") +
                " Exception=" + (gpuLoadDiagnostics.ExceptionType ?? "--") +
                " Reason=" + gpuLoadDiagnostics.Reason);
        }
        catch (Exception gpuDiagnosticEx)
        {
            _log.Error("Diagnostic initial du generateur de charge GPU impossible.", gpuDiagnosticEx);
        }
        _performanceLabAutoCalibrationEngine = new PerformanceLabAutoCalibrationEngine(
            _performanceLab,
            new SentinelRuntimePerformanceLabTelemetrySource(_runtime),
            new WindowsPerformanceLabStabilitySource(),
            new PerformanceLabAutoCalibrationStore(
                Path.Combine(
                    dataDirectory,
                    "PerformanceLab",
                    "auto-calibration.json")),
            _performanceLabOrchestrator.PreviewPolicy,
            gpuStressGenerator: _gpuLoadGenerator,
            operatorNotifier: message => _log.Information(message));

        _performanceLabWatchdog = new PerformanceLabValidationWatchdog(
            _performanceLabOrchestrator,
            errorReporter: message => _log.Error(message),
            gpuProgressionEngine: _performanceLabGpuProgressionEngine,
            autoCalibrationEngine: _performanceLabAutoCalibrationEngine);

        var performanceLabHandler = new PerformanceLabIpcHandler(_performanceLabOrchestrator);
        var performanceLabGpuProgressionHandler =
            new PerformanceLabGpuProgressionIpcHandler(
                _performanceLabGpuProgressionEngine);
        var performanceLabAutoCalibrationHandler =
            new PerformanceLabAutoCalibrationIpcHandler(
                _performanceLabAutoCalibrationEngine);
        var gpuLoadGeneratorProbeHandler = new GpuLoadGeneratorProbeIpcHandler(
            _gpuLoadGenerator,
            _runtime);

        var pawnIoAvailability = new PawnIoAvailabilityChecker();
        _rgbEngine = new RgbEngineSupervisor(
            new OpenRgbEngine(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "App", "OpenRGB", "EldeVo.Sentinel.Lighting.exe")), Path.Combine(dataDirectory, "Rgb", "engine-config")),
            pawnIoAvailability,
            installPawnIoAsync: async cancellationToken => await new PawnIoOfficialInstallCoordinator(new PawnIoHttpInstallerDownloader(), new AuthenticodeSignatureVerifier(), new PawnIoSilentInstallerLauncher(), pawnIoAvailability).InstallAsync(cancellationToken),
            rgbProfileDirectory: Path.Combine(dataDirectory, "Rgb"),
            conflictGuard: new RgbConflictGuard(new RgbConflictHost(), RgbConflictCatalog.Apps, dataDirectory: Path.Combine(dataDirectory, "Rgb")));
        var rgbEngineHandler = new RgbEngineIpcHandler(_rgbEngine);

        string captureEngineExe = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "..", "App", "PresentMon", "EldeVo.Sentinel.FrameCapture.exe"));
        PresentMonProcessLauncher captureLauncher = new();
        _performanceTest = new PerformanceTestService(
            captureEngineExe,
            Path.Combine(dataDirectory, "PerformanceTests"),
            captureLauncher,
            contextProbe: () => _router?.GetPerformanceTestContext()
                ?? new PerformanceTestContext(false, false, null),
            selectedGameProductExecutableReader: () => _router?.GetDetectedGameExecutable());

        AutoRecordSettings autoRecordSettings = new(
            Path.Combine(dataDirectory, "PerformanceTests", "auto-record.json"));
        AutoSessionSaver autoSessionSaver = new(_performanceTest.Store, autoRecordSettings);

        _liveFps = new LiveFpsService(captureEngineExe, captureLauncher,
            selectedGameProductExecutableReader: () => _router?.GetDetectedGameExecutable(),
            liveSessionRecorder: new LiveSessionRecorder(
                contextProbe: () => _router?.GetPerformanceTestContext()
                    ?? new PerformanceTestContext(false, false, null)),
            liveSessionSaver: capture => autoSessionSaver.Save(capture),
            autoRecordEnabled: () => autoRecordSettings.Enabled);

        var performanceTestHandler = new PerformanceTestIpcHandler(_performanceTest, _liveFps, autoRecordSettings);

        var startupAdminHandler = new StartupAdminIpcHandler(new StartupAdminActionService());

        HttpClient httpClient = new();
        // Every request made through the shared client gets a 30 second timeout and this user
        // agent.
        httpClient.Timeout = TimeSpan.FromSeconds(30);
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("EldeVo-Sentinel");
        SystemProcessRunner driverProcessRunner = new();
        WmiRestorePointApi restorePointApi = new(message => _log.Information(message));
        WindowsUpdateInstallApi windowsUpdateApi = new();
        // Driver administration and catalog installs share one process runner instance.
        SystemProcessRunner processRunner = driverProcessRunner;
        PnpUtilDriverStoreReader driverStoreReader = new();
        Func<bool> hasActiveGame = () => _router.GetDetectedGameExecutable() is not null;
        string driverBackupDirectory = DriverAdminService.DefaultStateDirectory();
        MicrosoftCatalogClient catalogClient = new(httpClient);
        WmiDriverSource installedDriverSource = new();
        // The downloader receives a predicate that checks each URI with
        // MicrosoftCatalogClient.IsOfficialDownloadUrl.
        HttpInstallerDownloader installerDownloader = new(uri => MicrosoftCatalogClient.IsOfficialDownloadUrl(uri.ToString()));
        Func<bool> autoInstall = () => _router.GetDetectedGameExecutable() is not null;
        string catalogStagingDirectory = CatalogInstallApi.DefaultStagingDirectory();
        CatalogInstallApi catalogInstallApi = new(
            catalogClient,
            installedDriverSource,
            installerDownloader,
            driverProcessRunner,
            autoInstall,
            catalogStagingDirectory);
        _driverAdmin = new DriverAdminService(
            restorePointApi,
            windowsUpdateApi,
            processRunner,
            driverStoreReader,
            hasActiveGame,
            driverBackupDirectory,
            catalogApi: catalogInstallApi);
        var driverAdminHandler = new DriverAdminIpcHandler(_driverAdmin);

        _router = new SentinelIpcCommandRouter(
            _runtime,
            _loop,
            gameLibraryHandler: gameLibraryHandler,
            firstRunHandler: firstRunHandler,
            gameBoostTuningEngine: _gameBoostTuning,
            controlledGameBoostHandler: controlledGameBoostHandler,
            cpuSameValueSmokeHandler: cpuSameValueSmokeHandler,
            cpuChangedValueSmokeHandler: cpuChangedValueSmokeHandler,
            cpuDiagnosticHandler: cpuDiagnosticHandler,
            cpuRecoveryJournalReconciliationHandler: cpuRecoveryJournalReconciliationHandler,
            fanGameBoostHandler: fanGameBoostHandler,
            fanGameBoostService: _fanGameBoostService,
            performanceLabHandler: performanceLabHandler,
            performanceLabGpuProgressionHandler: performanceLabGpuProgressionHandler,
            performanceLabAutoCalibrationHandler: performanceLabAutoCalibrationHandler,
            licenseGate: _licenseGate,
            licenseHandler: licenseHandler,
            requestSelfStop: requestSelfStop,
            gpuLoadGeneratorProbeHandler: gpuLoadGeneratorProbeHandler,
            rgbEngineHandler: rgbEngineHandler,
            performanceTestHandler: performanceTestHandler,
            startupAdminHandler: startupAdminHandler,
            driverAdminHandler: driverAdminHandler);
        // Pipe access is limited by the service-client policy and the authorized user SIDs from
        // the options.
        _ipcServer = new SentinelIpcServer(
            options.PipeName,
            _router.HandleAsync,
            SentinelIpcAccessPolicy.ServiceClients,
            options.GetAuthorizedUserSids());
        _ipcServer.TransportError += OnTransportError;
    }

    /// <summary>
    /// Any missing fingerprint or any exception yields null rather than throwing, so building the
    /// license gate never fails on hardware identity. The gate is handed null in those cases.
    /// </summary>
    private static string? ResolveLicenseDeviceId(string dataDirectory)
    {
        try
        {
            string? fingerprint = new HardwareIdentityService(
                    new HardwareIdentityStore(Path.Combine(
                        dataDirectory,
                        "Hardware",
                        "hardware-profile.json")))
                .LoadState()
                .State.Fingerprint?.CriticalSha256;
            // Blank or whitespace-only fingerprints are treated like a missing one.
            if (string.IsNullOrWhiteSpace(fingerprint))
            {
                return null;
            }

            return SentinelDeviceIdentityService
                .Create(fingerprint!, Environment.MachineName)
                .DeviceId;
        }
        catch
        {
            return null;
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Once disposed, the host cannot be restarted. A second start on a live host throws
        // instead of starting components twice.
        ThrowIfDisposed();

        if (_started)
        {
            throw new InvalidOperationException("L'hôte Sentinel Service est déjà démarré.");
        }

        // Pending GameBoost state from the recovery journal is recovered before the IPC server,
        // watchdog or runtime loop start. This keeps recovery from interleaving with new tuning
        // commands. Only Restored and RecoveryBlocked are logged; any other status passes
        // silently.
        GameBoostTuningRecoveryResult gpuRecoveryResult = _gameBoostTuning.RecoverPendingState();
        if (gpuRecoveryResult.Status == GameBoostTuningRecoveryStatus.Restored)
        {
            _log.Information($"GameBoost recovery: {gpuRecoveryResult.Reason}");
        }
        else if (gpuRecoveryResult.Status == GameBoostTuningRecoveryStatus.RecoveryBlocked)
        {
            _log.Error($"GameBoost recovery bloque: {gpuRecoveryResult.Reason}" +
                (string.IsNullOrWhiteSpace(gpuRecoveryResult.Error)
                    ? string.Empty
                    : $" | {gpuRecoveryResult.Error}"));
        }

        // Fan recovery runs on every start. A failure is logged and startup continues.
        FanGameBoostRestoreResult fanRecoveryResult = _fanGameBoostService.Restore();
        if (fanRecoveryResult.Success)
        {
            _log.Information($"Fan GameBoost recovery: {fanRecoveryResult.Reason}");
        }
        else
        {
            _log.Error($"Fan GameBoost recovery incomplete: {fanRecoveryResult.Reason}" +
                (string.IsNullOrWhiteSpace(fanRecoveryResult.Error) ? string.Empty : $" | {fanRecoveryResult.Error}"));
        }

        // These background tasks are not awaited here. They run until their token is cancelled in
        // DisposeAsync. Both fan schedulers share _fanLearningStop, so one cancellation stops
        // both.
        _fanLearning = Task.Run(async () => {
            FanMaxRpmLearningScheduler scheduler = new(
                () => _licenseGate.CanUse(
                    SentinelFeature.PerformanceBoosterProfessional,
                    DateTimeOffset.UtcNow),
                () => _router.GetDetectedGameExecutable() is not null,
                () => _fanGameBoostService.LearnMaxRpm(),
                delay: Task.Delay,
                informationReporter: message => _log.Information(message));
            await scheduler.RunAsync(_fanLearningStop.Token).ConfigureAwait(false);
        });

        _fanStartupAutomatic = Task.Run(async () => {
            FanStartupAutomaticScheduler startup = new(
                () => _licenseGate.CanUse(
                    SentinelFeature.PerformanceBoosterProfessional,
                    DateTimeOffset.UtcNow),
                () => _router.GetDetectedGameExecutable() is not null,
                () => _fanGameBoostService.ReassertAutomaticAfterStartup(),
                delay: Task.Delay,
                informationReporter: message => _log.Information(message));
            await startup.RunAsync(_fanLearningStop.Token).ConfigureAwait(false);
        });

        _updateBackupCleanup = Task.Run(async () => {
            SentinelUpdateBackupCleanupScheduler scheduler = new(
                () => SentinelUpdateRetention.PruneBackupsOfSuccessfulUpdate(
                    SentinelUpdateRetention.GetDefaultBackupsRoot(),
                    SentinelUpdateCheckpointStore.GetDefaultCheckpointPath()),
                Task.Delay,
                message => _log.Information(message));
            await scheduler.RunAsync(_updateBackupCleanupStop.Token)
                .ConfigureAwait(false);
        });

        PerformanceLabLoadResult performanceLabRecovery =
            _performanceLab.RecoverInterruptedSessions();
        if (performanceLabRecovery.Status == PerformanceLabStoreStatus.InvalidFile)
        {
            _log.Error(
                "Performance Lab recovery store invalide: " +
                (performanceLabRecovery.Warning ?? "raison inconnue"));
        }

        // A reconciliation failure is logged with its base exception message and does not block
        // startup. The auto-calibration reconciliation below follows the same rule.
        try
        {
            _performanceLabGpuProgressionEngine.ReconcileAfterRestart();
        }
        catch (Exception gpuReconcileEx)
        {
            _log.Error(
                "Reconciliation de la progression GPU au demarrage impossible: " +
                gpuReconcileEx.GetBaseException().Message);
        }

        try
        {
            _performanceLabAutoCalibrationEngine.ReconcileAfterRestart();
        }
        catch (Exception autoReconcileEx)
        {
            _log.Error(
                "Reconciliation de la calibration automatique au demarrage impossible: " +
                autoReconcileEx.GetBaseException().Message);
        }
        await _performanceLabWatchdog.StartAsync(cancellationToken)
            .ConfigureAwait(false);

        // IPC starts before the runtime loop. If the loop fails to start, the catch below stops
        // IPC and the watchdog again and rethrows.
        await _ipcServer.StartAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            await _loop.StartAsync(cancellationToken).ConfigureAwait(false);
            // _started is set only after the loop is running. If the loop fails to start,
            // StopAsync returns immediately and the catch below performs the partial teardown.
            _started = true;

            // These components are started only after the loop is running and _started is set.
            _rgbEngine.Start();
            _performanceTest.RecoverLeftovers();
            _liveFps.RecoverLeftovers();
            _liveFps.Start();

            _log.Information($"Service runtime démarré. Pipe={_options.PipeName}");
        }
        catch
        {
            await _ipcServer.StopAsync().ConfigureAwait(false);
            await _performanceLabWatchdog.StopAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Each step sits in its own try block, so one failure does not skip the later steps. All
    /// failures are rethrown together at the end as one AggregateException.
    /// </summary>
    public async Task StopAsync()
    {
        if (!_started)
        {
            return;
        }

        List<Exception> errors = [];

        try
        {
            // IPC stops first so that no client command can start new work while the session and
            // game mode are being torn down.
            await _ipcServer.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }

        try
        {
            // The detected game session is restored, and game mode is turned off, while the
            // runtime loop is still running; the loop is stopped later.
            _router.RestoreDetectedGameSessionForShutdown();
            if (_runtime.GetGameModePolicy().IsEnabled)
            {
                _runtime.SetGameMode(false);
            }
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }

        try
        {
            // The watchdog is stopped before candidates are restored, so it cannot act on a
            // session while that session is being rolled back.
            await _performanceLabWatchdog.StopAsync().ConfigureAwait(false);
            IReadOnlyList<string> watchdogCandidates =
                _performanceLabWatchdog.TryRestoreActiveCandidatesOnShutdown();
            if (watchdogCandidates.Count > 0)
            {
                _log.Information(
                    $"Performance Lab watchdog : {watchdogCandidates.Count} session(s) changed-value " +
                    "restauree(s) a l'arret du Service.");
            }
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }

        try
        {
            await _loop.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }

        try
        {
            await _firstRun.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }

        try
        {
            await _gameLibrary.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }

        // The host is marked stopped even when some steps failed. A second StopAsync therefore
        // returns early instead of repeating the teardown.
        _started = false;

        // The loop status is read after the loop has stopped, so the cycle count and last error
        // are final.
        SentinelServiceLoopStatus status = _loop.GetStatus();
        if (status.LastError is not null)
        {
            _log.Error(
                $"Dernière erreur de boucle à {status.LastErrorUtc:O} : {status.LastError}");
        }

        _log.Information($"Service runtime arrêté après {status.CompletedCycleCount} cycle(s).");

        if (errors.Count > 0)
        {
            throw new AggregateException("Une erreur est survenue pendant l'arrêt du service.", errors);
        }
    }


    /// <summary>
    /// Stop errors are held back so that disposal still runs in full. Afterwards they are rethrown
    /// with their original stack through ExceptionDispatchInfo.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        Exception? stopError = null;
        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            stopError = exception;
        }

        // The handler is detached before the server is disposed, so no transport error raised
        // during disposal reaches the log through this host.
        _ipcServer.TransportError -= OnTransportError;
        _rgbEngine.Dispose();
        _liveFps.Dispose();
        _performanceTest.Dispose();
        await _ipcServer.DisposeAsync().ConfigureAwait(false);
        if (_gameBoostTuningProvider is IDisposable disposableGameBoostTuningProvider)
        {
            disposableGameBoostTuningProvider.Dispose();
        }
        // Cancellation is signalled and then each task is given up to 3 seconds. Wait returns
        // false on timeout and disposal continues regardless. The three waits together can block
        // for up to 9 seconds.
        _fanLearningStop.Cancel();
        _updateBackupCleanupStop.Cancel();
        try
        {
            _fanLearning?.Wait(TimeSpan.FromSeconds(3));
            _fanStartupAutomatic?.Wait(TimeSpan.FromSeconds(3));
            _updateBackupCleanup?.Wait(TimeSpan.FromSeconds(3));
        }
        catch (AggregateException)
        {
        }

        _driverAdmin.Dispose();
        _fanGameBoostService.Dispose();
        await _firstRun.DisposeAsync().ConfigureAwait(false);
        await _gameLibrary.DisposeAsync().ConfigureAwait(false);
        await _performanceLabWatchdog.DisposeAsync().ConfigureAwait(false);
        _gpuLoadGenerator.Dispose();
        await _loop.DisposeAsync().ConfigureAwait(false);
        _runtime.Dispose();

        // The flag is set only after every component has been released. Until then, a repeated
        // call will run the disposal again.
        _disposed = true;

        if (stopError is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(stopError).Throw();
        }
    }

    private void OnTransportError(object? sender, IpcTransportErrorEventArgs eventArgs)
    {
        _log.Error("Erreur de transport IPC.", eventArgs.Exception);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

}
