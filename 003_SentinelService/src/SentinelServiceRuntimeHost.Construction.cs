/*
 * The constructor builds the service's whole object graph from the options and one data directory.
 * It creates the license gate, the runtime coordinator and its loop, and the game library,
 * first-run, GameBoost tuning, fan, performance lab, RGB, frame capture, driver and report
 * services. It wraps each service in an IPC handler, hands every handler to a single command
 * router, and puts a named-pipe server in front of that router. Most services persist state in
 * JSON files under subfolders of the data directory, and the history database file is shared by
 * the runtime coordinator and the history store. Several delegates read `_runtime` or `_router`
 * only when they are invoked, so the calls that run them need those fields to be assigned first.
 */
using Sentinel.Core.Automation;
using Sentinel.Core.CrashJournal;
using Sentinel.Core.RemoteAlerts;
using Sentinel.Core.GameLibrary;
using Sentinel.Core.HealthReport;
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
using Sentinel.Core.Services;
using Sentinel.Core.Startup;
using Sentinel.Core.Storage;
using Sentinel.Core.Drivers;
using Sentinel.Core.Rgb;
using Sentinel.Core.Updating;

namespace Sentinel.Service;

internal sealed partial class SentinelServiceRuntimeHost : IAsyncDisposable
{
    public SentinelServiceRuntimeHost(
        SentinelServiceOptions options,
        SentinelServiceLog log,
        Action? requestSelfStop = null)
    {
        // Both arguments are checked before anything else because `_log` is used by later steps of
        // this constructor and `options` supplies the data directory.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        string dataDirectory = options.GetDataDirectory();
        // This creates only the root folder, along with any missing parents, and does nothing if
        // it already exists; the subfolders named in the paths below are not created here.
        Directory.CreateDirectory(dataDirectory);
        // The device id is passed as a delegate, so `ResolveLicenseDeviceId` runs only when the
        // gate asks for it, not during construction.
        _licenseGate = new SentinelServiceLicenseGate(
            Path.Combine(dataDirectory, "Licensing", "service-license-envelope.json"),
            () => ResolveLicenseDeviceId(dataDirectory));
        var licenseHandler = new SentinelLicenseIpcHandler(_licenseGate);
        // The same database file is opened again further down by `SentinelHistoryStore`, which
        // feeds the crash journal and the health report.
        var historyDatabasePath = Path.Combine(dataDirectory, "sentinel-history.db");
        _runtime = SentinelRuntimeCoordinator.CreateDefault(
            options.CreateAlertThresholds(),
            options.CreateGameModeOptions(),
            historyDatabasePath);
        _loop = new SentinelRuntimeServiceLoop(_runtime);

        string gameLibraryDirectory = Path.Combine(dataDirectory, "GameLibrary");
        // The installed-game cache and the identity mappings both live in the `GameLibrary`
        // subfolder, each in its own JSON file.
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
        // The log's methods are passed as delegates, so the game library writes its messages to
        // the service log without holding the log object.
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

        // The same profile service instance is passed to the tuning engine, every CPU smoke and
        // reconciliation service, and the performance lab, so they all see the same stored
        // profiles.
        SentinelProfileService profileService = new(null, new SentinelProfileStore(
            Path.Combine(dataDirectory, "Profiles", "performance-profiles.json")));
        // Discovery is given two NVIDIA factories and returns a selection with the chosen
        // provider, a reason and any errors. Its `Provider` is used as is below, even when it is
        // an unsupported one.
        GameBoostTuningProviderSelection gpuProviderSelection = GameBoostTuningProviderDiscovery.Select(
        [
            new NvidiaNvmlPowerLimitTuningProviderFactory(),
            new NvidiaLibreHardwareMonitorTuningProviderFactory(),
        ]);
        _log.Information($"GameBoost GPU provider: {gpuProviderSelection.Provider.Name}. {gpuProviderSelection.Reason}");
        // GPU discovery errors are logged as errors, while CPU discovery errors further down go
        // out as information.
        foreach (string discoveryError in gpuProviderSelection.Errors)
        {
            _log.Error($"GameBoost GPU discovery: {discoveryError}");
        }
        GameBoostTuningProviderSelection cpuProviderSelection = GameBoostTuningProviderDiscovery.Select(
        [
            new PawnIoAmdCpuTuningProviderFactory()
        ]);
        // Unlike the GPU side, an unsupported CPU provider is turned into null, so the combined
        // provider gets no CPU part at all instead of a placeholder.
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
        // This combined provider is the one shared by the tuning engine, the write-test, smoke,
        // diagnostic and reconciliation services, and the performance lab.
        _gameBoostTuningProvider = new CombinedGpuCpuTuningProvider(gpuProviderSelection.Provider, cpuProvider);
        _log.Information($"GameBoost provider combine : {_gameBoostTuningProvider.Name}");
        // Two separate `GameBoostTuningRecoveryJournal` objects are built on this one path, one
        // for the tuning engine and one for the reconciliation service, so both work on the same
        // file.
        string recoveryJournalPath = Path.Combine(dataDirectory, "GameMode", "gameboost-recovery.json");
        _gameBoostTuning = new GameBoostTuningSessionEngine(
            profileService,
            _gameBoostTuningProvider,
            new GameBoostTuningRecoveryJournal(recoveryJournalPath));
        // The controlled write test and both CPU smoke tests share the profile service, the
        // combined provider and the tuning engine, so their writes go through the same session
        // engine as game mode.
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
        var cpuRecoveryJournalReconciliationHandler = new CpuRecoveryJournalReconciliationIpcHandler(
            new CpuRecoveryJournalReconciliationService(
                _gameBoostTuningProvider,
                new GameBoostTuningRecoveryJournal(recoveryJournalPath),
                profileService));
        // The temperature reader returns the CPU and GPU values from the runtime's latest
        // snapshot, and both are null until the runtime has produced one.
        _fanGameBoostService = new FanGameBoostService(
            new LibreHardwareMonitorFanControlSource(),
            () => {
                var snapshot = _runtime.GetLastSnapshot()?.System;
                return (snapshot?.CpuTemperatureC, snapshot?.GpuTemperatureC);
            },
            Path.Combine(dataDirectory, "Fans"));
        var fanGameBoostHandler = new FanGameBoostIpcHandler(_fanGameBoostService);
        // The license check is a delegate taking the current UTC time at each call, so a license
        // that expires while the service runs is seen on the next check.
        var gameModeSession = new GameModeSessionManager(
            _runtime,
            _gameBoostTuning,
            new GameModeGameProfileStore(Path.Combine(dataDirectory, "GameMode", "game-profiles.json")),
            _fanGameBoostService,
            feature => _licenseGate.CanUse(feature, DateTimeOffset.UtcNow));
        // The GPU temperature and CPU frequency readers give null when there is no snapshot yet or
        // the snapshot has no system part.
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
        // The alert thresholds and game-mode options are built again from the options here; from
        // the game-mode options only the critical-temperature collection interval is kept.
        _performanceLabOrchestrator = new PerformanceLabServiceOrchestrator(
            _performanceLab,
            new SentinelRuntimePerformanceLabTelemetrySource(_runtime),
            new WindowsPerformanceLabStabilitySource(),
            new SentinelRuntimePerformanceLabCadenceSource(
                _runtime,
                MonitoringWindow.OneMinute),
            options.CreateAlertThresholds(),
            options.CreateGameModeOptions().CriticalTemperatureCollectionInterval,
            () => {
                // The hardware-names callback reads CPU and GPU names from the latest snapshot and
                // passes nulls before the first snapshot exists.
                SystemSnapshot? system = _runtime.GetLastSnapshot()?.System;
                return new PerformanceLabHardwareNames(
                    system?.CpuName,
                    system?.GpuName);
            });
        // The GPU progression engine shares the validation service and the orchestrator's preview
        // policy, but gets its own telemetry and stability source instances.
        _performanceLabGpuProgressionEngine = new PerformanceLabGpuProgressionEngine(
            _performanceLab,
            new SentinelRuntimePerformanceLabTelemetrySource(_runtime),
            new WindowsPerformanceLabStabilitySource(),
            new PerformanceLabGpuProgressionStore(
                Path.Combine(dataDirectory, "PerformanceLab", "gpu-progression.json")),
            _performanceLabOrchestrator.PreviewPolicy,
            settings: options.PerformanceLab);

        _gpuLoadGenerator = new GpuComputeLoadGenerator();
        // The load generator's availability and diagnostics are only logged here, and the try
        // block lets a failure while reading them be logged without stopping construction.
        try
        {
            bool gpuLoadAvailable = _gpuLoadGenerator.IsAvailable;
            GpuLoadGeneratorDiagnostics gpuLoadDiagnostics = _gpuLoadGenerator.GetDiagnostics();
            // Missing values print as "--". Vendor and device ids print as four hex digits, and
            // the HResult prints as "0x" plus eight hex digits, so -1 shows as 0xFFFFFFFF.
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
        // Auto-calibration gets the GPU load generator as its stress source and the licensing
        // check as a method group, which is evaluated each time the engine asks.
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
            operatorNotifier: message => _log.Information(message),
            settings: options.PerformanceLab,
            gpuLoadGeneratorLicensed: IsGpuLoadGeneratorLicensed);

        // The watchdog is given the orchestrator and both the progression and auto-calibration
        // engines; its errors go to the service log.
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
        // The probe handler uses the same generator instance as auto-calibration and the same
        // licensing check.
        var gpuLoadGeneratorProbeHandler = new GpuLoadGeneratorProbeIpcHandler(
            _gpuLoadGenerator,
            _runtime,
            licensed: IsGpuLoadGeneratorLicensed);

        // One availability checker is shared by the RGB supervisor and by each install
        // coordinator, so both read the same PawnIO state.
        var pawnIoAvailability = new PawnIoAvailabilityChecker();
        // The lighting executable is found under an `App` folder beside the service's base
        // directory, with `GetFullPath` resolving the "..". The PawnIO install coordinator and its
        // downloader, signature verifier and launcher are built anew on each install call.
        _rgbEngine = new RgbEngineSupervisor(
            new OpenRgbEngine(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "App", "OpenRGB", "EldeVo.Sentinel.Lighting.exe")), Path.Combine(dataDirectory, "Rgb", "engine-config")),
            pawnIoAvailability,
            installPawnIoAsync: async cancellationToken => await new PawnIoOfficialInstallCoordinator(new PawnIoHttpInstallerDownloader(), new AuthenticodeSignatureVerifier(), new PawnIoSilentInstallerLauncher(), pawnIoAvailability).InstallAsync(cancellationToken),
            rgbProfileDirectory: Path.Combine(dataDirectory, "Rgb"),
            conflictGuard: new RgbConflictGuard(new RgbConflictHost(), RgbConflictCatalog.Apps, dataDirectory: Path.Combine(dataDirectory, "Rgb")));
        var rgbEngineHandler = new RgbEngineIpcHandler(_rgbEngine);

        // The frame-capture executable and its launcher are shared by the performance test service
        // and the live FPS service.
        string captureEngineExe = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "..", "App", "PresentMon", "EldeVo.Sentinel.FrameCapture.exe"));
        PresentMonProcessLauncher captureLauncher = new();
        _performanceTest = new PerformanceTestService(
            captureEngineExe,
            Path.Combine(dataDirectory, "PerformanceTests"),
            captureLauncher,
            contextProbe: GetPerformanceTestContext,
            selectedGameProductExecutableReader: GetPerformanceTestGameExecutable,
            log: LogPerformanceTest);

        AutoRecordSettings autoRecordSettings = new(
            Path.Combine(dataDirectory, "PerformanceTests", "auto-record.json"));
        // Auto-saved live sessions are written into the performance test service's own store,
        // using the settings read from `auto-record.json`.
        AutoSessionSaver autoSessionSaver = new(_performanceTest.Store, autoRecordSettings);

        // Whether auto-recording is on is read from the settings at each call, so a change made
        // through the performance test handler takes effect without rebuilding this service.
        _liveFps = new LiveFpsService(captureEngineExe, captureLauncher,
            selectedGameProductExecutableReader: GetDetectedGameExecutableForPerformanceTest,
            liveSessionRecorder: new LiveSessionRecorder(
                contextProbe: GetPerformanceTestContextForLiveFps),
            liveSessionSaver: capture => autoSessionSaver.Save(capture),
            autoRecordEnabled: () => autoRecordSettings.Enabled,
            captureDirectory: Path.Combine(dataDirectory, "PerformanceTests", "live"),
            gameModeEnabled: IsGameModeEnabledForLiveFps,
            gameDetected: HasDetectedGameExecutableForLiveFps,
            log: LogLiveFps);

        var performanceTestHandler = new PerformanceTestIpcHandler(_performanceTest, _liveFps, autoRecordSettings);

        var startupAdminHandler = new StartupAdminIpcHandler(new StartupAdminActionService());

        // This client is used only by the catalog client here, with a 30-second timeout and a
        // fixed user-agent on every request.
        HttpClient httpClient = new();
        httpClient.Timeout = TimeSpan.FromSeconds(30);
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("EldeVo-Sentinel");
        SystemProcessRunner driverProcessRunner = new();
        WmiRestorePointApi restorePointApi = new(message => _log.Information(message));
        WindowsUpdateInstallApi windowsUpdateApi = new();
        PnpUtilDriverStoreReader driverStoreReader = new();
        // This reads `_router` when invoked, and `_router` is assigned only near the end of this
        // constructor, so the driver services must not call it during construction.
        Func<bool> hasActiveGame = () => _router.GetDetectedGameExecutable() is not null;
        string driverBackupDirectory = DriverAdminService.DefaultStateDirectory();
        MicrosoftCatalogClient catalogClient = new(httpClient);
        WmiDriverSource installedDriverSource = new();
        // The downloader accepts only URIs that the catalog client's `IsOfficialDownloadUrl` check
        // returns true for.
        HttpInstallerDownloader installerDownloader = new(uri => MicrosoftCatalogClient.IsOfficialDownloadUrl(uri.ToString()));
        // This does the same check as `hasActiveGame`; the catalog install API gets its own copy.
        Func<bool> gameRunning = () => _router.GetDetectedGameExecutable() is not null;
        string catalogStagingDirectory = CatalogInstallApi.DefaultStagingDirectory();
        CatalogInstallApi catalogInstallApi = new(
            catalogClient,
            installedDriverSource,
            installerDownloader,
            driverProcessRunner,
            gameRunning,
            catalogStagingDirectory);
        // The driver admin uses the catalog install API and the process runner shared with it, and
        // blocks work based on `hasActiveGame`.
        _driverAdmin = new DriverAdminService(
            restorePointApi,
            windowsUpdateApi,
            driverProcessRunner,
            driverStoreReader,
            hasActiveGame,
            driverBackupDirectory,
            catalogApi: catalogInstallApi);
        var driverAdminHandler = new DriverAdminIpcHandler(_driverAdmin);

        // The crash journal, remote alerts, automation and health report, wired to SentinelServiceRuntimeHost.cs's
        // helpers. The automation's alerts go out with the runtime's through the remote alerts.
        SentinelHistoryStore history = new(historyDatabasePath);
        _crashJournal = new CrashJournalService(
            Path.Combine(dataDirectory, "CrashJournal", "unexpected-shutdowns.json"),
            new WindowsEventLogShutdownSource(),
            history);
        // The scheduler's callbacks are method groups of this class, so the fan curve and
        // licensing state are read each time the scheduler asks.
        _automationScheduler = new AutomationScheduler(
            Path.Combine(dataDirectory, "Automation", "automation-rules.json"),
            BuildAutomationInputs,
            IsProThermalNamespaceLicensed,
            GetFanCurveProfiles,
            SetFanCurveProfileOverride,
            IsFanCurveCustomModeActive,
            IsFanCurveCustomModeLicensed,
            LogAutomation,
            LogFan);
        _remoteAlertTransport = new HttpRemoteAlertTransport();
        // At each call the alert list is rebuilt, with the runtime's current alerts first and then
        // the automation's active alerts.
        _remoteAlertScheduler = new RemoteAlertScheduler(
            _remoteAlertTransport,
            Path.Combine(dataDirectory, "RemoteAlerts", "remote-alerts.json"),
            () => [.. GetCurrentAlerts(), .. _automationScheduler.ActiveAlerts],
            ReadFanReadings,
            GetCriticalCrashJournal,
            LogCriticalCrash);
        // The report handlers are not given named router parameters; they reach the router through
        // its generic `handlers` list, together with the system monitor handler.
        ISentinelIpcCommandHandler[] reportHandlers =
        [
            new CrashJournalIpcHandler(_crashJournal, IsProThermalNamespaceLicensed),
            new RemoteAlertsIpcHandler(_remoteAlertScheduler),
            new AutomationIpcHandler(_automationScheduler),
            new HealthReportIpcHandler(new HealthReportService(history, GetCrashJournal, IsProThermalNamespaceLicensed))
        ];

        // The router gets every handler, the license gate and the self-stop callback; once it is
        // assigned, the game-detection delegates used by the driver services can run.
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
            driverAdminHandler: driverAdminHandler,
            gameModeSession: gameModeSession,
            handlers: [.. reportHandlers, new SystemMonitorIpcHandler(_runtime, new StorageInventoryService(new SmartStorageDeviceSource()))]);
        // The server listens on the configured pipe name, allows only service clients and the
        // authorized user SIDs from the options, and hands each request to `_router.HandleAsync`.
        _ipcServer = new SentinelIpcServer(
            options.PipeName,
            _router.HandleAsync,
            SentinelIpcAccessPolicy.ServiceClients,
            options.GetAuthorizedUserSids());
        // Transport errors from the pipe server are raised as an event and handled by
        // `OnTransportError`, rather than being thrown to callers.
        _ipcServer.TransportError += OnTransportError;
        // The stop source of each background task SentinelServiceRuntimeHost.cs starts.
        _fanLearningStop = new CancellationTokenSource();
        _updateBackupCleanupStop = new CancellationTokenSource();
        _crashJournalStop = new CancellationTokenSource();
        _remoteAlertsStop = new CancellationTokenSource();
        _automationStop = new CancellationTokenSource();
    }
}
