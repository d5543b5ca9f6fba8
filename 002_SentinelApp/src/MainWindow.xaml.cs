/*
 * Runs the main window: the constructor creates the services as fields, loads user and
 * service-scheduling settings, binds the row collections to grids through filtered and sorted
 * collection views, and wires a one-second DispatcherTimer to RefreshAsync. Startup work waits for
 * the Loaded handler, which runs in a fixed order: interrupted-update recovery is awaited first;
 * then the update check, driver verification and background staging pruning are started; then a
 * first refresh is awaited before the startup page and the timers begin. Navigation handlers
 * switch pages with ShowPage and re-render from the last dashboard snapshot when one exists.
 * Remote-alert requests share one busy flag, so a configure or test call made while another is
 * pending is dropped. Scheduled cleaning runs on its own timer.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Sentinel.App.Localization;
using Sentinel.App.Updating;
using Sentinel.Core.Alerts;
using Sentinel.Core.Drivers;
using Sentinel.Core.GameMode;
using Sentinel.Core.Integrations;
using Sentinel.Core.Licensing;
using Sentinel.Core.Maintenance;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Processes;
using Sentinel.Core.ScheduledCleaning;
using Sentinel.Core.Settings;
using Sentinel.Core.Startup;
using Sentinel.Core.RemoteAlerts;
using Sentinel.Core.Services;
using Sentinel.Core.Updating;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    private readonly SentinelRemoteAlertsClient _remoteAlertsClient = new();
    private readonly SystemMonitorService _monitor = new();
    private readonly SentinelGameModeController _gameModeController = new();
    private readonly PerformanceLabAutoCalibrationController _autoCalibrationController = new();
    private readonly SentinelFanController _fanController = new();
    private readonly StreamDeckIntegrationService _streamDeckIntegration = new();
    private readonly SentinelUserSettingsService _userSettingsService = new();
    private readonly SentinelServiceConfigurationService _serviceConfiguration = new();
    private readonly ProcessActionService _processActions = new();
    /// <summary>
    /// The first constructor argument is passed as null, and only the admin client is supplied.
    /// </summary>
    private readonly StartupActionService _startupActions = new(null, new SentinelStartupAdminClient());
    private readonly StartupRepairService _startupRepair = new();
    private readonly StartupRemovalService _startupRemoval = new();
    private readonly StartupOptimizationService _startupOptimizer = new();
    private readonly StartupOptimizationHistoryService _startupOptimizationHistory = new();
    private readonly MaintenanceService _maintenance = new();
    /// <summary>
    /// Built from the shared static UpdateHttpClient and the production update options.
    /// </summary>
    private readonly SentinelUpdateRuntime _updateRuntime = new(
        UpdateHttpClient,
        SentinelUpdateProductionConfig.BuildOptions());
    /// <summary>
    /// Both update coordinators are given the same staging directory that the Loaded handler later
    /// prunes.
    /// </summary>
    private readonly SentinelUpdateInstallCoordinator _updateInstallCoordinator = new(
        SentinelUpdateProductionConfig.GetStagingDirectory(),
        new SentinelInstallerProcessLauncher());
    private readonly SentinelAtomicUpdateCoordinator _atomicUpdateCoordinator = new(
        SentinelUpdateProductionConfig.GetStagingDirectory(),
        new SentinelUpdateBootstrapperProcessLauncher());
    private readonly SentinelUpdateRecoveryService _updateRecoveryService = new(
        new SentinelUpdateBootstrapperProcessLauncher());
    private readonly ProcessSignatureReader _processSignatures = new();
    private readonly SentinelLicenseRuntime _licenseRuntime = SentinelLicenseRuntime.Create();
    private MonitoringWindow _monitoringWindow = MonitoringWindow.Sixty;
    /// <summary>
    /// Holds the copy of the user settings shown on the Settings page; the navigation and save
    /// handlers reload it from the settings service before rendering.
    /// </summary>
    private SentinelUserSettings _pendingUserSettings = SentinelUserSettings.Default;
    private SentinelServiceSchedulingSettings _pendingServiceScheduling =
        SentinelServiceSchedulingSettings.Recommended;
    private MonitoringWindow _diagnosticHistoryWindow = MonitoringWindow.OneHour;
    /// <summary>
    /// Starts as an empty array rather than null, so readers can enumerate it before any history
    /// has been fetched.
    /// </summary>
    private IReadOnlyList<SentinelAlert> _alertHistory = Array.Empty<SentinelAlert>();

    /// <summary>
    /// Each collection becomes a grid's ItemsSource in the constructor; the process, alert and
    /// startup collections are shown through their default views, which carry filters and sort
    /// orders.
    /// </summary>
    public ObservableCollection<DriveRow> Drives { get; } = new();
    public ObservableCollection<ProcessRow> Processes { get; } = new();
    public ObservableCollection<AlertRow> Alerts { get; } = new();
    public ObservableCollection<StorageRow> StorageDevices { get; } = new();
    public ObservableCollection<StartupRow> StartupItems { get; } = new();
    public ObservableCollection<MaintenanceRow> MaintenanceTargets { get; } = new();
    public ObservableCollection<DiagnosticFindingRow> DiagnosticFindings { get; } = new();

    public MainWindow()
    {
        // Must run first, because the pages and grids used below only exist after
        // InitializeComponent.
        InitializeComponent();
        // The callback reads the game mode session each time the RGB integration invokes it, and
        // copies Active, ExecutableName and DisplayName into an RgbGameState.
        _rgbIntegration = new Rgb.RgbIntegration(async () =>
        {
            var session = await _gameModeController.GetSessionAsync();
            return new Rgb.RgbGameState(session.Active, session.ExecutableName, session.DisplayName);
        });
        RgbPage.Attach(_rgbIntegration);
        // The RGB integration is started in the constructor, before the window has loaded, unlike
        // the monitoring timer.
        _rgbIntegration.Start();
        // ReadUpdateSuspension is passed as a delegate, so the coordinator reads the suspension
        // state when it needs it rather than once here.
        _startupUpdateCoordinator = new SentinelStartupUpdateCoordinator(
            _updateRuntime,
            ReadUpdateSuspension);

        // Ventilateurs holds its commands behind the licence bridge; inject the
        // runtime's feature evaluator here so the page stays independent of the
        // licensing DLL.
        VentilateursPage.FeatureAccessEvaluator =
            feature => _licenseRuntime.CanUse(feature);

        // A restored WPF window can be larger than the available desktop on a
        // 1920x1080 display; clamp the initial size before the window appears.
        ApplyDefaultWindowSize();
        // The stored tray-startup flag is reconciled with Windows right after loading, before the
        // page renders it.
        _pendingUserSettings = _userSettingsService.Load();
        _userSettingsService.ReconcileTrayStartup(_pendingUserSettings.StartTrayWithWindows);
        RenderSettingsPage();
        _pendingServiceScheduling = _serviceConfiguration.Load();
        RenderAdvancedSettings();
        UpdateCaptionState();

        DriveItems.ItemsSource = Drives;
        ProcessGrid.ItemsSource = Processes;
        // The grid binds to the same collection, so this default view is the one it displays; the
        // filter and sort set here decide what the grid shows.
        _processView = CollectionViewSource.GetDefaultView(Processes);
        _processView.Filter = FilterProcess;
        // Sorting on CpuSort in descending order puts the heaviest CPU users first.
        _processView.SortDescriptions.Add(new SortDescription(nameof(ProcessRow.CpuSort),
            ListSortDirection.Descending));
        AlertGrid.ItemsSource = Alerts;
        _alertView = CollectionViewSource.GetDefaultView(Alerts);
        _alertView.Filter = FilterAlert;
        _alertView.SortDescriptions.Add(new SortDescription(nameof(AlertRow.SeveritySort),
            ListSortDirection.Descending));
        // Severity is the primary key and last-observed time breaks ties, both descending, so
        // among equally severe alerts the most recent comes first.
        _alertView.SortDescriptions.Add(new SortDescription(nameof(AlertRow.LastObservedSort),
            ListSortDirection.Descending));
        StorageGrid.ItemsSource = StorageDevices;
        StartupGrid.ItemsSource = StartupItems;
        MaintenanceGrid.ItemsSource = MaintenanceTargets;
        DiagnosticFindingsGrid.ItemsSource = DiagnosticFindings;
        _startupView = CollectionViewSource.GetDefaultView(StartupItems);
        _startupView.Filter = FilterStartup;
        _startupView.SortDescriptions.Add(new SortDescription(
            nameof(StartupRow.ImpactSort), ListSortDirection.Descending));
        // Startup items with the highest impact come first, and items of equal impact are ordered
        // by name A to Z.
        _startupView.SortDescriptions.Add(new SortDescription(
            nameof(StartupRow.Name), ListSortDirection.Ascending));

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Each tick awaits a full RefreshAsync; the timer is only started at the end of the Loaded
        // handler.
        _timer.Tick += async (_, _) => await RefreshAsync();

        Loaded += async (_, _) =>
        {
            // Awaited before anything else, so an interrupted update is dealt with before the
            // regular update check starts.
            await CheckInterruptedUpdateRecoveryAsync();
            // Not awaited; the check runs while the rest of the Loaded work continues.
            StartupUpdateCheckAsync();

            // The handler is subscribed before verification starts, so a PostRebootVerified raised
            // during VerifyAfterRebootAsync is not missed.
            DriversPage.PostRebootVerified += OnDriversPostRebootVerified;
            DriversPage.VerifyAfterRebootAsync();
            // The Stream Deck plugin sync runs on the thread pool and is not awaited; its result
            // is discarded.
            _ = Task.Run(() => StreamDeckPluginInstaller.SyncIfNeeded());

            // Lazy retention pruning, off the UI thread, best-effort.
            _ = Task.Run(() =>
            {
                try
                {
                    // Prunes the shared staging directory relative to the current version with no
                    // failure callback; any exception is swallowed, so pruning never affects
                    // startup.
                    SentinelUpdateRetention.PruneStaging(
                        SentinelUpdateProductionConfig.GetStagingDirectory(),
                        SentinelUpdateProductionConfig.CurrentVersion,
                        failure: null);
                }
                catch (Exception)
                {
                }
            });

            // The first refresh is awaited before the startup page is chosen, so that page opens
            // with data; the one-second timer then starts, so the next refresh comes about a
            // second later.
            await RefreshAsync();
            await ApplyConfiguredStartupPageAsync();
            _timer.Start();
            // The auto-update and scheduled-cleaning timers are created only here, so before
            // Loaded they do not exist.
            StartAutoUpdateTimer();
            StartScheduledCleaning();
        };

        Closed += (_, _) =>
        {
            _timer.Stop();
            // Null-conditional because the auto-update timer is only created in the Loaded
            // handler, which may not have run.
            _autoUpdateTimer?.Stop();
            // The monitor is disposed after the refresh timer stops.
            _monitor.Dispose();
        };

        DeepCleanPage.BackRequested += () => ShowPage(AppPage.CleaningHome);

        AccueilPage.NavigationRequested += HandleAccueilNavigationRequested;
    }

    /// <summary>
    /// Stops only the one-second refresh timer; the other timers and the monitor are left as they
    /// are.
    /// </summary>
    internal void StopMonitoringForShutdown()
    {
        _timer.Stop();
    }

    /// <summary>
    /// Shrinks the window to fit the work area, never below MinWidth or MinHeight. Example: a work
    /// area 1040 high and a Height of 1100 give Height = max(MinHeight, 1040) = 1040. A zero
    /// work-area size, or one larger than the window, leaves that dimension unchanged.
    /// </summary>
    private void ApplyDefaultWindowSize()
    {
        var workWidth = SystemParameters.WorkArea.Width;
        var workHeight = SystemParameters.WorkArea.Height;
        if (workWidth > 0 && workWidth < Width)
        {
            Width = Math.Max(MinWidth, workWidth);
        }

        if (workHeight > 0 && workHeight < Height)
        {
            Height = Math.Max(MinHeight, workHeight);
        }
    }

    private void EldevoTechnologies_MouseLeftButtonUp(object sender, MouseButtonEventArgs eventArgs)
    {
        try
        {
            // UseShellExecute hands the address to the shell, which opens it in the default
            // browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor.example",
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            // If the shell launch fails, the base exception's message is shown in a localized
            // information box instead of propagating.
            MessageBox.Show(LocalizationService.Current.Format(
                    "UI.MainWindow.Impossible.d.ouvrir.EldeVo.Technologies.n.n.0",
                    exception.GetBaseException().Message),
                LocalizationService.Current.Get("UI.App.EldeVo.Sentinel"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void AccueilNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Accueil);
        // Passes the last maintenance scan, which may still be null if no analysis has run yet.
        AccueilPage.UpdateCleaningStatus(_lastMaintenanceScan);
        // v0.1.34 - sync initial du tile Contrôle Intelligent (5e tile Accueil).
        await RefreshAccueilGameModeStatusAsync();
    }

    /// <summary>
    /// v0.1.34 - Synchro initiale du GameModeStatusText au clic Accueil (avant
    /// que l'utilisateur puisse visiter l'onglet GameMode). Lit l'etat local
    /// persiste via GameModeController.GetSessionAsync(). Best-effort.
    /// </summary>
    private async Task RefreshAccueilGameModeStatusAsync()
    {
        try
        {
            var session = await _gameModeController.GetSessionAsync();
            AccueilPage.UpdateGameModeStatus(session.Active);
        }
        catch
        {
            // best-effort : le tile reste en "Desactive" par defaut.
        }
    }

    /// <summary>
    /// v0.1.35 - Le clic sur CPU/GPU/Memoire ouvre l'onglet Surveillance ;
    /// les autres tuiles ouvrent directement leur page dediee.
    /// </summary>
    private void HandleAccueilNavigationRequested(HomeNavigationTarget target)
    {
        // A target not listed here does nothing; the Storage and Processes targets re-render from
        // the last snapshot, just as their navigation buttons do.
        switch (target)
        {
            case HomeNavigationTarget.Monitoring:
            case HomeNavigationTarget.Cpu:
            case HomeNavigationTarget.Gpu:
            case HomeNavigationTarget.Memory:
                ShowPage(AppPage.Monitoring);
                // 0.1.37 - scroll vers le haut, sinon l'ouverture conserve
                // une position precedente (possiblement vers l'Historique).
                MonitoringPage.ScrollToTop();
                break;
            case HomeNavigationTarget.Storage:
                ShowPage(AppPage.Storage);
                if (_lastDashboard is not null)
                {
                    RenderStorage(_lastDashboard, force: true);
                }
                break;
            case HomeNavigationTarget.Ventilateurs:
                ShowPage(AppPage.Ventilateurs);
                // The fan page refresh is started and not awaited.
                VentilateursPage.RefreshAsync();
                break;
            case HomeNavigationTarget.Processes:
                ShowPage(AppPage.Processes);
                if (_lastDashboard is not null)
                {
                    RenderProcesses(_lastDashboard, force: true);
                }
                break;
            case HomeNavigationTarget.GameModeActive:
                ShowPage(AppPage.GameMode);
                // Not awaited, and uses force: false, unlike the forced renders for Storage and
                // Processes.
                RefreshGameModePageAsync(force: false);
                break;
            case HomeNavigationTarget.Cleaning:
                ShowPage(AppPage.CleaningHome);
                break;
        }
    }

    private void DashboardNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Dashboard);
    }

    private async void MonitoringNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        await OpenMonitoringPageAsync();
    }

    /// <summary>
    /// Scrolls to the top before the two history refreshes are awaited, then either brings the
    /// history section into view or scrolls to the top again once they are done.
    /// </summary>
    private async Task OpenMonitoringPageAsync(bool scrollToHistory = false)
    {
        ShowPage(AppPage.Monitoring);
        MonitoringPage.ScrollToTop();
        await SynchronizeMonitoringHistoryAsync();
        await HistoryPage.RefreshHistoryAsync();

        if (scrollToHistory)
        {
            HistoryPage.BringIntoView();
        }
        else
        {
            MonitoringPage.ScrollToTop();
        }
    }

    private void ProcessesNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Processes);
        if (_lastDashboard is not null)
        {
            RenderProcesses(_lastDashboard, force: true);
        }
        // Gives the search box keyboard focus so typing filters the process list straight away.
        ProcessSearchBox.Focus();
    }

    private async void AlertsNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Alerts);
        if (_lastDashboard is not null)
        {
            // The alert grid first renders from the cached snapshot, then the history is refreshed
            // with true.
            RenderAlerts(_lastDashboard);
        }
        await RefreshAlertHistoryAsync(true);
    }

    private void StorageNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Storage);
        if (_lastDashboard is not null)
        {
            RenderStorage(_lastDashboard, force: true);
        }
    }

    private void StartupNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Startup);
        if (_lastDashboard is not null)
        {
            RenderStartup(_lastDashboard, force: true);
        }
    }

    private void MaintenanceNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.CleaningHome);
    }

    private async void CleaningHomeSimpleCard_Click(object sender, MouseButtonEventArgs eventArgs)
    {
        ShowPage(AppPage.Maintenance);
        // Analysis starts automatically only the first time the page opens with no scan yet and no
        // maintenance run in progress; otherwise the existing results stay.
        if (_lastMaintenanceScan is null && !_maintenanceBusy)
        {
            await AnalyzeMaintenanceAsync();
        }
    }

    private void CleaningHomeDeepCard_Click(object sender, MouseButtonEventArgs eventArgs)
    {
        ShowPage(AppPage.DeepClean);
    }

    private void CleaningBackFromMaintenance_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.CleaningHome);
    }

    private void SettingsNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Both settings sources are reloaded from disk each time the page opens, so the page shows
        // what is stored now rather than older pending values.
        _pendingUserSettings = _userSettingsService.Load();
        _pendingServiceScheduling = _serviceConfiguration.Load();
        RenderSettingsPage();
        RenderAdvancedSettings();
        ShowPage(AppPage.Settings);
        // The remote-alert state refresh is started and not awaited, so the page appears straight
        // away.
        RefreshRemoteAlertsAsync();
    }

    private void SettingsStartupTrayToggle_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The new value is the inverse of the pending value shown on the page.
        var nextValue = !_pendingUserSettings.StartTrayWithWindows;
        // Saves a freshly loaded copy with only this flag changed, so other stored settings are
        // not replaced by the pending copy.
        _userSettingsService.Save(_userSettingsService.Load() with { StartTrayWithWindows = nextValue });
        var result = _userSettingsService.SetTrayStartup(nextValue);
        // The pending value is updated even if applying it to Windows fails; the page then shows
        // the requested state, with the failure message in the status line.
        _pendingUserSettings = _pendingUserSettings with { StartTrayWithWindows = nextValue };
        RenderSettingsPage();
        if (!result.Success)
        {
            SettingsStatusText.Text =
                LocalizationService.Current.Format("UI.MainWindow.Demarrage.Windows.non.modifie.0", result.Message);
            SettingsStatusText.Foreground = CreateBrush(Color.FromRgb(245, 196, 81));
            return;
        }
        SettingsLastSavedText.Text = LocalizationService.Current.Format(
            "UI.MainWindow.Enregistre.0.HH.mm.ss",
            DateTime.Now);
        SettingsStatusText.Text = LocalizationService.Current.Get("UI.Settings.StartupSaved");
        SettingsStatusText.Foreground = CreateBrush(Color.FromRgb(109, 215, 168));
    }

    private void SaveUserSetting(
        Func<SentinelUserSettings, SentinelUserSettings> change,
        string statusKey)
    {
        // Load, change, save, then load again, so the pending copy matches exactly what the
        // service persisted.
        _userSettingsService.Save(change(_userSettingsService.Load()));
        _pendingUserSettings = _userSettingsService.Load();
        RenderSettingsPage();
        ShowSettingsSaved(statusKey);
    }

    private void ShowSettingsSaved(string statusKey)
    {
        SettingsLastSavedText.Text = LocalizationService.Current.Format(
            "UI.MainWindow.Enregistre.0.HH.mm.ss",
            DateTime.Now);
        SettingsStatusText.Text = LocalizationService.Current.Get(statusKey);
        SettingsStatusText.Foreground = CreateBrush(Color.FromRgb(109, 215, 168));
    }

    /// <summary>
    /// Sets the toggle's localized label and its background and foreground colours from a single
    /// on/off flag.
    /// </summary>
    private void StyleRemoteAlertToggle(Button button, bool on)
    {
        button.Content = on ? Localized("UI.MainWindow.ACTIVE") :
            Localized("UI.MainWindow.DESACTIVE");
        button.Background = on
            ? CreateBrush(Color.FromRgb(27, 53, 43))
            : CreateBrush(Color.FromRgb(26, 28, 35));
        button.Foreground = on
            ? CreateBrush(Color.FromRgb(140, 240, 198))
            : CreateBrush(Color.FromRgb(185, 189, 202));
    }

    /// <summary>
    /// Returns false at once if a remote-alert request is already pending; the request is dropped,
    /// not queued. On success it renders the returned state with the optional message; on a
    /// reported error it renders the returned state with the error text. On any exception except
    /// OutOfMemoryException it keeps the last known state and shows the unavailable message. The
    /// busy flag is always cleared in finally.
    /// </summary>
    private async Task<bool> ApplyRemoteAlertChangeAsync(
        RemoteAlertConfigureRequest request,
        string? successMessage = null)
    {
        if (_remoteAlertsBusy)
        {
            return false;
        }

        _remoteAlertsBusy = true;
        try
        {
            var result = await _remoteAlertsClient.ConfigureAsync(request);
            if (result.Ok)
            {
                RenderRemoteAlerts(result.State, successMessage);
                return true;
            }

            RenderRemoteAlerts(result.State, RemoteAlertErrorText(result.ErrorCode), error: true);
            return false;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            RenderRemoteAlerts(_remoteAlertState,
                Localized("UI.RemoteAlerts.Status.Unavailable"), error: true);
            return false;
        }
        finally
        {
            _remoteAlertsBusy = false;
        }
    }

    private async void RemoteAlertsEnabledToggle_Click(object sender, RoutedEventArgs eventArgs)
    {
        // With no known state, Enabled counts as false, so the first click asks to enable; the two
        // notify toggles below default to true, so their first click asks to disable.
        var next = !(_remoteAlertState?.Enabled ?? false);
        await ApplyRemoteAlertChangeAsync(new RemoteAlertConfigureRequest(
            Enabled: next,
            Lang: CurrentRemoteAlertLanguage()));
    }

    private async void RemoteAlertsShutdownsToggle_Click(object sender, RoutedEventArgs eventArgs)
    {
        var next = !(_remoteAlertState?.NotifyShutdowns ?? true);
        await ApplyRemoteAlertChangeAsync(new RemoteAlertConfigureRequest(
            NotifyShutdowns: next,
            Lang: CurrentRemoteAlertLanguage()));
    }

    private async void RemoteAlertsAlertsToggle_Click(object sender, RoutedEventArgs eventArgs)
    {
        var next = !(_remoteAlertState?.NotifyAlerts ?? true);
        await ApplyRemoteAlertChangeAsync(new RemoteAlertConfigureRequest(
            NotifyAlerts: next,
            Lang: CurrentRemoteAlertLanguage()));
    }

    private async void RemoteAlertsSaveWebhook_Click(object sender, RoutedEventArgs eventArgs)
    {
        await SaveRemoteAlertWebhookAsync();
    }

    private async void RemoteAlertsWebhookBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs eventArgs)
    {
        if (eventArgs.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }
        // Marking Enter as handled stops it from reaching other handlers after the save starts.
        eventArgs.Handled = true;
        await SaveRemoteAlertWebhookAsync();
    }

    private async Task SaveRemoteAlertWebhookAsync()
    {
        var url = RemoteAlertsWebhookBox.Text.Trim();
        // A blank or whitespace-only address is rejected locally with the "empty" error text, and
        // no request is sent.
        if (url.Length == 0)
        {
            RenderRemoteAlerts(_remoteAlertState, RemoteAlertErrorText("empty"), error: true);
            return;
        }

        var saved = await ApplyRemoteAlertChangeAsync(new RemoteAlertConfigureRequest(
                WebhookUrl: url,
                Lang: CurrentRemoteAlertLanguage()),
            successMessage: Localized("UI.RemoteAlerts.Status.WebhookSaved"));
        // The box is cleared only after a successful save, so a rejected address stays in place to
        // be corrected.
        if (saved)
        {
            RemoteAlertsWebhookBox.Clear();
        }
    }

    private async void RemoteAlertsRemoveWebhook_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The box is cleared before the request, whatever the outcome, and the empty WebhookUrl is
        // sent as the removal.
        RemoteAlertsWebhookBox.Clear();
        await ApplyRemoteAlertChangeAsync(new RemoteAlertConfigureRequest(
            WebhookUrl: string.Empty,
            Lang: CurrentRemoteAlertLanguage()));
    }

    private async void RemoteAlertsTest_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Uses the same busy flag as ApplyRemoteAlertChangeAsync, so a test cannot overlap a
        // configure request.
        if (_remoteAlertsBusy)
        {
            return;
        }
        _remoteAlertsBusy = true;
        RemoteAlertsTestButton.IsEnabled = false;
        // The muted "sending" status is shown before the await, so it stays visible while the test
        // request is pending.
        RemoteAlertsStatusText.Foreground = (Brush)FindResource("MutedBrush");
        RemoteAlertsStatusText.Text = Localized("UI.RemoteAlerts.Status.Sending");

        try
        {
            var result = await _remoteAlertsClient.TestAsync();
            RenderRemoteAlerts(result.State,
                result.Ok ? Localized("UI.RemoteAlerts.Status.TestOk") :
                    RemoteAlertErrorText(result.ErrorCode),
                error: !result.Ok);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            RenderRemoteAlerts(_remoteAlertState,
                Localized("UI.RemoteAlerts.Status.Unavailable"), error: true);
        }
        finally
        {
            _remoteAlertsBusy = false;
        }
    }

    // ===== Nettoyage programmé =====

    private void StartScheduledCleaning()
    {
        // The licence check is passed as a delegate, so it is evaluated on each use; the game mode
        // safety check and the process start time are supplied the same way.
        _scheduledCleaning = new ScheduledCleaningCoordinator(
            new ScheduledCleaningService(new ScheduledCleaningStore(), _maintenance),
            proAllowed: () => _licenseRuntime.CanUse(SentinelFeature.CustomAutoClean),
            safeToRunAsync: SafeToCleanAsync,
            sinceStart: SinceProcessStart);
        ScheduledCleaningPage.Initialize(_scheduledCleaning);
        // The page's back event is subscribed here, and this method is only called from the Loaded
        // handler.
        ScheduledCleaningPage.BackRequested += (_, _) => ShowPage(AppPage.CleaningHome);
        _scheduledCleaningTimer = new DispatcherTimer
        {
            Interval = ScheduledCleaningPolicy.CheckInterval
        };
        // Each tick goes through ScheduledCleaningTickAsync, so a failed run is caught there and
        // retried on the next interval.
        _scheduledCleaningTimer.Tick += async (_, _) => await ScheduledCleaningTickAsync();
        _scheduledCleaningTimer.Start();
    }

    private async Task ScheduledCleaningTickAsync()
    {
        try
        {
            if (_scheduledCleaning is not null)
            {
                await _scheduledCleaning.TickAsync();
            }
        }
        catch (Exception)
        {
            // Une exécution ratée ne bloque pas le programme : relance au cycle
            // suivant.
        }
    }

    private async Task<bool?> SafeToCleanAsync()
    {
        try
        {
            // Reuses the update safety guard on the current game mode session to decide whether
            // cleaning may run now.
            var session = await _gameModeController.GetSessionAsync();
            var safety = Sentinel.App.Updating.SentinelUpdateSafetyGuard.Evaluate(session);
            return safety.SafeToInstall;
        }
        catch (Exception)
        {
            // A failure to read the session or evaluate safety returns null, a third result that
            // is neither safe nor unsafe.
            return null;
        }
    }

    private void CleaningHomeScheduledCard_Click(object sender, MouseButtonEventArgs eventArgs)
    {
        ShowPage(AppPage.ScheduledCleaning);
        // The page refreshes with true each time it is opened from its card.
        ScheduledCleaningPage.Refresh(true);
    }
}
