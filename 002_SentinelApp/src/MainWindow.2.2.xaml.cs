/*
 * Hosts the main window: it builds the long-lived services, binds the row collections to their
 * grids, switches pages and saves the settings page. Filtered, sorted views sit over those
 * collections. The constructor wires everything but does not start the one-second refresh timer.
 * The Loaded handler runs update recovery, background upkeep, a first refresh and the configured
 * start page, and only then starts the timer. Navigation handlers re-render from the last
 * dashboard snapshot so a page shows data without waiting for the next tick. User settings follow
 * one loop each time: load from disk, change one field, save, reload into the pending copy,
 * re-render.
 */
using Sentinel.App.Updating;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Processes;
using Sentinel.Core.Registry;
using Sentinel.Core.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DataView = System.Windows.Data.CollectionViewSource;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    private readonly SystemMonitorService _monitor = new();
    private readonly Sentinel.Core.Services.SentinelGameModeController _gameModeController = new();
    private readonly Sentinel.Core.Services.PerformanceLabAutoCalibrationController _autoCalibrationController = new();
    private readonly Sentinel.Core.Services.SentinelFanController _fanController = new();
    private readonly Sentinel.Core.Integrations.StreamDeckIntegrationService _streamDeckIntegration = new();
    private readonly Sentinel.Core.Settings.SentinelUserSettingsService _userSettingsService = new();
    private readonly Sentinel.Core.Settings.SentinelServiceConfigurationService _serviceConfiguration = new();
    private readonly ProcessActionService _processActions = new();
    private readonly Sentinel.Core.Startup.StartupActionService _startupActions = new(null, new Sentinel.Core.Services.SentinelStartupAdminClient());
    private readonly Sentinel.Core.Startup.StartupRepairService _startupRepair = new();
    private readonly Sentinel.Core.Startup.StartupRemovalService _startupRemoval = new();
    private readonly Sentinel.Core.Startup.StartupOptimizationService _startupOptimizer = new();
    private readonly Sentinel.Core.Startup.StartupOptimizationHistoryService _startupOptimizationHistory = new();
    private readonly Sentinel.Core.Maintenance.MaintenanceService _maintenance = new();
    /// <summary>
    /// Built from the shared update HTTP client and the production options. The constructor also
    /// hands this instance to the startup update coordinator.
    /// </summary>
    private readonly Sentinel.App.Updating.SentinelUpdateRuntime _updateRuntime =
        new(UpdateHttpClient, Sentinel.App.Updating.SentinelUpdateProductionConfig.BuildOptions());
    /// <summary>
    /// This coordinator and the atomic one below share the staging directory that the Loaded
    /// handler prunes. They differ only in which launcher they receive.
    /// </summary>
    private readonly Sentinel.App.Updating.SentinelUpdateInstallCoordinator _updateInstallCoordinator =
        new(
            Sentinel.App.Updating.SentinelUpdateProductionConfig.GetStagingDirectory(),
            new Sentinel.App.Updating.SentinelInstallerProcessLauncher());

    private readonly Sentinel.App.Updating.SentinelAtomicUpdateCoordinator _atomicUpdateCoordinator =
        new(
            Sentinel.App.Updating.SentinelUpdateProductionConfig.GetStagingDirectory(),
            new Sentinel.App.Updating.SentinelUpdateBootstrapperProcessLauncher());

    private readonly Sentinel.App.Updating.SentinelUpdateRecoveryService _updateRecoveryService =
        new(new Sentinel.App.Updating.SentinelUpdateBootstrapperProcessLauncher());
    /// <summary>
    /// The live monitoring view defaults to sixty seconds, while diagnostic history further down
    /// defaults to one hour.
    /// </summary>
    private Sentinel.Core.Monitoring.MonitoringWindow _monitoringWindow = Sentinel.Core.Monitoring.MonitoringWindow.SixtySeconds;
    /// <summary>
    /// In-memory copy of the user settings. It starts as Default and is replaced by the saved
    /// settings in the constructor. Settings handlers compare new input against it to skip saves
    /// that change nothing.
    /// </summary>
    private Sentinel.Core.Settings.SentinelUserSettings _pendingUserSettings = Sentinel.Core.Settings.SentinelUserSettings.Default;
    /// <summary>
    /// Scheduling values shown on the advanced settings panel. The Recommended button can change
    /// them without saving; only the Apply button sends them to the service.
    /// </summary>
    private Sentinel.Core.Settings.SentinelServiceSchedulingSettings _pendingServiceScheduling =
        Sentinel.Core.Settings.SentinelServiceSchedulingSettings.Recommended;
    private Sentinel.Core.Monitoring.MonitoringWindow _diagnosticHistoryWindow = Sentinel.Core.Monitoring.MonitoringWindow.OneHour;
    /// <summary>
    /// Starts as an empty array rather than null, so code that reads alert history can enumerate it
    /// before the first fetch.
    /// </summary>
    private IReadOnlyList<Sentinel.Core.Alerts.SentinelAlert> _alertHistory = Array.Empty<Sentinel.Core.Alerts.SentinelAlert>();
    /// <summary>
    /// Each collection is assigned as a grid's ItemsSource in the constructor. Filters and sorts
    /// are added to the views over them, so the collections themselves stay unsorted.
    /// </summary>
    public ObservableCollection<DriveRow> Drives { get; } = new();
    public ObservableCollection<ProcessRow> Processes { get; } = new();
    public ObservableCollection<AlertRow> Alerts { get; } = new();
    public ObservableCollection<StorageRow> StorageDevices { get; } = new();
    public ObservableCollection<StartupRow> StartupItems { get; } = new();
    public ObservableCollection<MaintenanceRow> MaintenanceTargets { get; } = new();
    public ObservableCollection<DiagnosticFindingRow> DiagnosticFindings { get; } = new();
    private readonly ProcessSignatureReader _processSignatures = new();
    private readonly SentinelLicenseRuntime _licenseRuntime = SentinelLicenseRuntime.Create();

    /// <summary>
    /// InitializeComponent must run first because every later step touches named elements. Settings
    /// are loaded before the settings page is rendered, and views are taken after ItemsSource is
    /// set.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // The RGB integration gets a delegate instead of a flag. Each call awaits the game mode
        // session and reports whether it is active.
        _rgbIntegration = new Sentinel.App.Rgb.RgbIntegration(
            async () =>
            {
                var session = await _gameModeController.GetSessionAsync();
                return session.Active;
            });
        RgbPage.Attach(_rgbIntegration);
        _rgbIntegration.Start();
        _startupUpdateCoordinator = new SentinelStartupUpdateCoordinator(_updateRuntime);
        // The fans page asks the license runtime about each feature when it needs to, rather than
        // reading a fixed list.
        VentilateursPage.FeatureAccessEvaluator = feature => _licenseRuntime.CanUse(feature);
        ApplyDefaultWindowSize();
        _pendingUserSettings = _userSettingsService.Load();
        // Brings Windows tray startup in line with the saved preference at each launch.
        _userSettingsService.ReconcileTrayStartup(_pendingUserSettings.StartTrayWithWindows);
        RenderSettingsPage();
        _pendingServiceScheduling = _serviceConfiguration.Load();
        RenderAdvancedSettings();
        UpdateCaptionState();
        DriveItems.ItemsSource = Drives;
        ProcessGrid.ItemsSource = Processes;
        // GetDefaultView returns the same view the grid displays, so the filter and sort set here
        // show up in the grid.
        _processView = DataView.GetDefaultView(Processes);
        _processView.Filter = FilterProcess;
        // CPU descending puts the heaviest processes at the top.
        _processView.SortDescriptions.Add(new SortDescription(nameof(ProcessRow.CpuSort), ListSortDirection.Descending));
        AlertGrid.ItemsSource = Alerts;
        _alertView = DataView.GetDefaultView(Alerts);
        _alertView.Filter = FilterAlert;
        // Sorted by severity first; within one severity level, the most recently observed alert
        // comes first.
        _alertView.SortDescriptions.Add(new SortDescription(nameof(AlertRow.SeveritySort), ListSortDirection.Descending));
        _alertView.SortDescriptions.Add(new SortDescription(nameof(AlertRow.LastObservedSort), ListSortDirection.Descending));
        StorageGrid.ItemsSource = StorageDevices;
        StartupGrid.ItemsSource = StartupItems;
        MaintenanceGrid.ItemsSource = MaintenanceTargets;
        DiagnosticFindingsGrid.ItemsSource = DiagnosticFindings;
        _startupView = DataView.GetDefaultView(StartupItems);
        _startupView.Filter = FilterStartup;
        // Highest impact first; items with equal impact are ordered by name from A to Z.
        _startupView.SortDescriptions.Add(new SortDescription(nameof(StartupRow.ImpactSort), ListSortDirection.Descending));
        _startupView.SortDescriptions.Add(new SortDescription(nameof(StartupRow.Name), ListSortDirection.Ascending));
        // The timer is created here but started only at the end of the Loaded handler.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += async (_, _) => await RefreshAsync();
        Loaded += async (_, _) =>
        {
            // Recovery from an interrupted update is awaited before anything else starts on load.
            await CheckInterruptedUpdateRecoveryAsync();
            // Called without await, so loading continues while the update check runs.
            StartupUpdateCheckAsync();
            // The Stream Deck plugin sync runs on the thread pool, and its task is discarded.
            _ = Task.Run(() => Sentinel.Core.Integrations.StreamDeckPluginInstaller.SyncIfNeeded());
            // Staging pruning also runs on the thread pool. The empty catch means a pruning error
            // cannot reach the window or stop loading.
            _ = Task.Run(() =>
            {
                try
                {
                    Core.Updating.SentinelUpdateRetention.PruneStaging(
                        SentinelUpdateProductionConfig.GetStagingDirectory(),
                        "0.1.41");
                }
                catch (Exception)
                {
                }
            });
            // The first refresh finishes before the start page is chosen and before the timer
            // starts, so the first tick comes after initial data exists.
            await RefreshAsync();
            await ApplyConfiguredStartupPageAsync();
            _timer.Start();
        };
        Closed += (_, _) =>
        {
            // The timer stops before the monitor is disposed, so no later tick calls RefreshAsync
            // against a disposed monitor.
            _timer.Stop();
            _monitor.Dispose();
        };
        DeepCleanPage.BackRequested += () => ShowPage(AppPage.CleaningHome);
        AccueilPage.NavigationRequested += HandleAccueilNavigationRequested;
    }

    /// <summary>
    /// Stops periodic refresh without closing the window, and leaves the monitor undisposed.
    /// </summary>
    internal void StopMonitoringForShutdown() => _timer.Stop();

    /// <summary>
    /// Shrinks the window only when the work area is smaller, and never below the minimum size.
    /// Example: Width 1400 with a 1280 work area becomes 1280; with MinWidth 1300 it becomes 1300.
    /// A zero work area leaves the size unchanged.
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

    /// <summary>
    /// Opens the web page through the shell. If that fails, it shows the base exception message in
    /// an information box instead of throwing.
    /// </summary>
    private void EldevoTechnologies_MouseLeftButtonUp(object sender, MouseButtonEventArgs eventArgs)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor-site.example",
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                Localization.LocalizationService.Current.Format(
                    "UI.MainWindow.Impossible.d.ouvrir.EldeVo.Technologies.n.n.0",
                    new object[] { exception.GetBaseException().Message }),
                Localization.LocalizationService.Current.Get("UI.App.EldeVo.Sentinel"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
    /// <summary>
    /// Async void because it is a click handler. The cleaning card uses the last scan, which may be
    /// null if no analysis has run.
    /// </summary>
    private async void AccueilNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Accueil);
        // Met à jour la carte de nettoyage sur l'Accueil avec le dernier scan connu.
        AccueilPage.UpdateCleaningStatus(_lastMaintenanceScan);
        // Reflète l'état réel du Mode Jeu.
        await RefreshAccueilGameModeStatusAsync();
    }

    /// <summary>
    /// Reads the live game mode session. Any failure is swallowed so the home toggle keeps what it
    /// already shows.
    /// </summary>
    private async Task RefreshAccueilGameModeStatusAsync()
    {
        try
        {
            var session = await _gameModeController.GetSessionAsync();
            AccueilPage.UpdateGameModeStatus(session.Active);
        }
        catch { /* état indisponible : le toggle garde l'état d'affichage courant */ }
    }

    /// <summary>
    /// Four targets share the Monitoring page. Storage and Processes force a render only when a
    /// dashboard snapshot exists. Fans and GameMode start their refresh without awaiting it. A
    /// target not listed here does nothing.
    /// </summary>
    private void HandleAccueilNavigationRequested(Core.Alerts.HomeNavigationTarget target)
    {
        switch (target)
        {
            case Core.Alerts.HomeNavigationTarget.Health:
            case Core.Alerts.HomeNavigationTarget.Disk:
            case Core.Alerts.HomeNavigationTarget.NetworkPath:
            case Core.Alerts.HomeNavigationTarget.SensorsMissing:
                ShowPage(AppPage.Monitoring);
                MonitoringPage.ScrollToTop();
                break;
            case Core.Alerts.HomeNavigationTarget.Storage:
                ShowPage(AppPage.Storage);
                if (_lastDashboard is not null) RenderStorage(_lastDashboard, force: true);
                break;
            case Core.Alerts.HomeNavigationTarget.Fans:
                ShowPage(AppPage.Ventilateurs);
                VentilateursPage.RefreshAsync();
                break;
            case Core.Alerts.HomeNavigationTarget.Processes:
                ShowPage(AppPage.Processes);
                if (_lastDashboard is not null) RenderProcesses(_lastDashboard, force: true);
                break;
            case Core.Alerts.HomeNavigationTarget.GameMode:
                ShowPage(AppPage.GameMode);
                RefreshGameModePageAsync(false);
                break;
            case Core.Alerts.HomeNavigationTarget.Maintenance:
            {
                ShowPage(AppPage.CleaningHome);
                break;
            }
        }
    }
    private void DashboardNavigation_Click(object sender, RoutedEventArgs eventArgs) => ShowPage(AppPage.Dashboard);
    private async void MonitoringNavigation_Click(object sender, RoutedEventArgs eventArgs) => await OpenMonitoringPageAsync();

    /// <summary>
    /// Scrolls to top before the awaited history loads. After they finish it either brings history
    /// into view or scrolls to top again, since loading may have moved the page.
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
    /// <summary>
    /// Renders with force so the grid is filled right away, then focuses the search box so typing
    /// filters at once.
    /// </summary>
    private void ProcessesNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Processes);
        if (_lastDashboard is not null) RenderProcesses(_lastDashboard, force: true);
        ProcessSearchBox.Focus();
    }
    /// <summary>
    /// Shows alerts from the current snapshot first, then awaits the history refresh.
    /// </summary>
    private async void AlertsNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Alerts);
        if (_lastDashboard is not null) RenderAlerts(_lastDashboard);
        await RefreshAlertHistoryAsync(true);
    }
    private void StorageNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Storage);
        if (_lastDashboard is not null) RenderStorage(_lastDashboard, force: true);
    }
    private void StartupNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Startup);
        if (_lastDashboard is not null) RenderStartup(_lastDashboard, force: true);
    }
    private void MaintenanceNavigation_Click(object sender, RoutedEventArgs eventArgs) => ShowPage(AppPage.CleaningHome);
    /// <summary>
    /// Starts an analysis only when no scan exists yet and none is running, so reopening the page
    /// does not start a second scan.
    /// </summary>
    private async void CleaningHomeSimpleCard_Click(object sender, MouseButtonEventArgs eventArgs)
    {
        // Carte « Nettoyage simple » : ouvre la page Nettoyage et lance
        // l'analyse si aucune n'est encore disponible.
        ShowPage(AppPage.Maintenance);
        if (_lastMaintenanceScan is null && !_maintenanceBusy)
        {
            await AnalyzeMaintenanceAsync();
        }
    }

    private void CleaningHomeDeepCard_Click(object sender, MouseButtonEventArgs eventArgs)
    {
        // Carte « Nettoyage radical » : ouvre la page Deep Clean.
        ShowPage(AppPage.DeepClean);
    }

    private void CleaningBackFromMaintenance_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.CleaningHome);
    }
    /// <summary>
    /// Reloads both settings sources from disk each time the page opens, so changes made outside
    /// the window are shown.
    /// </summary>
    private void SettingsNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        _pendingUserSettings = _userSettingsService.Load();
        _pendingServiceScheduling = _serviceConfiguration.Load();
        RenderSettingsPage();
        RenderAdvancedSettings();
        ShowPage(AppPage.Settings);
    }
    /// <summary>
    /// Flips the pending value and saves it onto freshly loaded settings. It then applies it to
    /// Windows startup. The pending copy is updated even if that call fails; a failure shows an
    /// amber message and skips the saved-time label.
    /// </summary>
    private void SettingsStartupTrayToggle_Click(object sender, RoutedEventArgs eventArgs)
    {
        var enabled = !_pendingUserSettings.StartTrayWithWindows;
        _userSettingsService.Save(_userSettingsService.Load() with { StartTrayWithWindows = enabled });
        var startResult = _userSettingsService.SetTrayStartup(enabled);
        _pendingUserSettings = _pendingUserSettings with { StartTrayWithWindows = enabled };
        RenderSettingsPage();
        if (!startResult.Success)
        {
            SettingsStatusText.Text =
                Localization.LocalizationService.Current.Format("UI.MainWindow.Demarrage.Windows.non.modifie.0", new object[] { startResult.Message });
            SettingsStatusText.Foreground = CreateBrush(Color.FromRgb(245, 196, 81));
            return;
        }
        SettingsLastSavedText.Text = Localization.LocalizationService.Current.Format("UI.MainWindow.Enregistre.0.HH.mm.ss", new object[] { DateTime.Now });
        SettingsStatusText.Text = Localization.LocalizationService.Current.Get("UI.Settings.StartupSaved");
        SettingsStatusText.Foreground = CreateBrush(Color.FromRgb(109, 215, 168));
    }


    /// <summary>
    /// Loads the latest saved settings before applying the change, so fields changed on disk since
    /// the last load are kept. It reloads afterwards so the pending copy matches what was written.
    /// </summary>
    private void SaveUserSetting(
        Func<Sentinel.Core.Settings.SentinelUserSettings, Sentinel.Core.Settings.SentinelUserSettings> change,
        string statusKey)
    {
        _userSettingsService.Save(change(_userSettingsService.Load()));
        _pendingUserSettings = _userSettingsService.Load();
        RenderSettingsPage();
        ShowSettingsSaved(statusKey);
    }

    private void ShowSettingsSaved(string statusKey)
    {
        SettingsLastSavedText.Text = Localization.LocalizationService.Current.Format("UI.MainWindow.Enregistre.0.HH.mm.ss", new object[] { DateTime.Now });
        SettingsStatusText.Text = Localization.LocalizationService.Current.Get(statusKey);
        SettingsStatusText.Foreground = CreateBrush(Color.FromRgb(109, 215, 168));
    }

    private void SettingsImportantNotificationsToggle_Click(object sender, RoutedEventArgs eventArgs)
    {
        var enabled = !_pendingUserSettings.ImportantTrayNotifications;
        SaveUserSetting(
            settings => settings with { ImportantTrayNotifications = enabled },
            "UI.MainWindow.Preferences.enregistrees.Le.Tray.prend.les.notifications.e");
    }

    /// <summary>
    /// Ignores changes raised while the page is being rendered, items without a string Tag, and a
    /// page equal to the current one. So programmatic selection never triggers a save.
    /// </summary>
    private void SettingsStartupPage_SelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
    {
        if (_renderingSettings ||
            SettingsStartupPageComboBox.SelectedItem is not ComboBoxItem item ||
            item.Tag is not string page ||
            string.Equals(page, _pendingUserSettings.StartupPage, StringComparison.Ordinal))
        {
            return;
        }
        SaveUserSetting(settings => settings with { StartupPage = page }, "UI.Settings.Saved");
    }

    /// <summary>
    /// Debounced save: each keystroke restarts the 700 ms timer. Example: three characters typed
    /// 200 ms apart give one save 700 ms after the third.
    /// </summary>
    private void SettingsDisplayName_TextChanged(object sender, TextChangedEventArgs eventArgs)
    {
        if (_renderingSettings)
        {
            return;
        }
        // Created lazily on the first edit and reused afterwards.
        _displayNameSaveTimer ??= CreateDisplayNameSaveTimer();
        _displayNameSaveTimer.Stop();
        _displayNameSaveTimer.Start();
    }

    private DispatcherTimer CreateDisplayNameSaveTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        timer.Tick += (_, _) => SaveDisplayNameNow();
        return timer;
    }

    /// <summary>
    /// Losing focus saves at once instead of waiting for the debounce.
    /// </summary>
    private void SettingsDisplayName_LostFocus(object sender, RoutedEventArgs eventArgs) => SaveDisplayNameNow();

    /// <summary>
    /// Enter saves at once. Handled stops the key from travelling further.
    /// </summary>
    private void SettingsDisplayName_KeyDown(object sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key == Key.Enter)
        {
            SaveDisplayNameNow();
            eventArgs.Handled = true;
        }
    }

    /// <summary>
    /// Stopping the timer first prevents a pending tick from running the same save again. The
    /// normalized name is compared ordinally, and an unchanged name writes nothing. An empty name
    /// is saved too, with its own status message.
    /// </summary>
    private void SaveDisplayNameNow()
    {
        _displayNameSaveTimer?.Stop();
        var displayName = Sentinel.Core.Settings.SentinelUserSettingsService.NormalizeDisplayName(SettingsDisplayNameTextBox.Text);
        if (string.Equals(displayName, _pendingUserSettings.DisplayName, StringComparison.Ordinal))
        {
            return;
        }
        _userSettingsService.Save(_userSettingsService.Load() with { DisplayName = displayName });
        _pendingUserSettings = _userSettingsService.Load();
        SettingsLastSavedText.Text = Localization.LocalizationService.Current.Format("UI.MainWindow.Enregistre.0.HH.mm.ss", new object[] { DateTime.Now });
        SettingsStatusText.Text = string.IsNullOrEmpty(displayName)
            ? Localization.LocalizationService.Current.Get("UI.MainWindow.Nom.efface.Accueil.redemandera.un.nom.au.prochain.lancemen")
            : Localization.LocalizationService.Current.Get("UI.MainWindow.Nom.mis.a.jour.Le.nouveau.Bonjour.apparaitra.au.prochain.l");
        SettingsStatusText.Foreground = CreateBrush(Color.FromRgb(109, 215, 168));
    }

    /// <summary>
    /// Restores defaults but keeps the saved tray startup choice. Because that value does not
    /// change, SetTrayStartup is not needed here.
    /// </summary>
    private void SettingsReset_Click(object sender, RoutedEventArgs eventArgs)
    {
        var startupPreference = _userSettingsService.Load().StartTrayWithWindows;
        SaveUserSetting(
            _ => Sentinel.Core.Settings.SentinelUserSettings.Default with { StartTrayWithWindows = startupPreference },
            "UI.Settings.ResetDone");
    }

    /// <summary>
    /// Puts recommended values into the controls only. Nothing is written until Apply, which is why
    /// the status is amber.
    /// </summary>
    private void SettingsRecommendedAdvanced_Click(object sender, RoutedEventArgs eventArgs)
    {
        _pendingServiceScheduling = Sentinel.Core.Settings.SentinelServiceSchedulingSettings.Recommended;
        RenderAdvancedSettings();
        SettingsAdvancedStatusText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Valeurs.recommandees.chargees.Clique.sur.Appliquer.au.serv");
        SettingsAdvancedStatusText.Foreground = CreateBrush(Color.FromRgb(245, 196, 81));
    }

    /// <summary>
    /// Validation runs before the button is disabled, so an invalid value gives an immediate error.
    /// Apply runs on the thread pool. On success the values are reloaded from the service
    /// configuration, and after a 700 ms wait the dashboard is refreshed. The finally block
    /// re-enables the button on every path, including the early return on failure.
    /// </summary>
    private async void SettingsApplyAdvanced_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!TryReadAdvancedSettings(out var settings, out var error))
        {
            SettingsAdvancedStatusText.Text = error;
            SettingsAdvancedStatusText.Foreground = CreateBrush(Color.FromRgb(255, 90, 157));
            return;
        }

        SettingsAdvancedApplyButton.IsEnabled = false;
        SettingsAdvancedApplyButton.Content = Localization.LocalizationService.Current.Get("UI.MainWindow.Application.632");
        SettingsAdvancedStatusText.Text =
            Localization.LocalizationService.Current.Get("UI.MainWindow.Mise.a.jour.de.la.configuration.et.redemarrage.du.service");
        SettingsAdvancedStatusText.Foreground = CreateBrush(Color.FromRgb(245, 196, 81));
        try
        {
            var result = await Task.Run(() => _serviceConfiguration.Apply(settings));
            if (!result.Success)
            {
                SettingsAdvancedStatusText.Text = result.Message;
                SettingsAdvancedStatusText.Foreground = CreateBrush(Color.FromRgb(255, 90, 157));
                return;
            }
            _pendingServiceScheduling = _serviceConfiguration.Load();
            RenderAdvancedSettings();
            SettingsAdvancedStatusText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Configuration.appliquee.Service.Sentinel.reconnecte");
            SettingsAdvancedStatusText.Foreground = CreateBrush(Color.FromRgb(109, 215, 168));
            await Task.Delay(700);
            await RefreshAsync();
        }
        catch (Exception)
        {
            SettingsAdvancedStatusText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Application.impossible.une.erreur.inattendue.est.survenue");
            SettingsAdvancedStatusText.Foreground = CreateBrush(Color.FromRgb(255, 90, 157));
        }
        finally
        {
            SettingsAdvancedApplyButton.IsEnabled = true;
            SettingsAdvancedApplyButton.Content = Localization.LocalizationService.Current.Get("UI.MainWindow.Appliquer.au.service");
        }
    }

    /// <summary>
    /// Selects each combo item whose numeric Tag matches the pending value, and shows the
    /// configuration file path.
    /// </summary>
    private void RenderAdvancedSettings()
    {
        SelectComboByNumericTag(SettingsNormalCollectionComboBox, _pendingServiceScheduling.NormalCollectionSeconds);
        SelectComboByNumericTag(SettingsGameCollectionComboBox, _pendingServiceScheduling.GameModeCollectionSeconds);
        SelectComboByNumericTag(SettingsNormalHistoryComboBox, _pendingServiceScheduling.NormalHistoryFlushSeconds);
        SelectComboByNumericTag(SettingsGameHistoryComboBox, _pendingServiceScheduling.GameModeHistoryFlushSeconds);
        SettingsServiceConfigPathText.Text = _serviceConfiguration.SettingsPath;
    }

    /// <summary>
    /// The out value starts as Recommended so it is defined on failure. A combo that cannot be read
    /// gives one generic message. An exception from Validate gives its base message instead.
    /// </summary>
    private bool TryReadAdvancedSettings(out Sentinel.Core.Settings.SentinelServiceSchedulingSettings settings, out string error)
    {
        settings = Sentinel.Core.Settings.SentinelServiceSchedulingSettings.Recommended;
        error = string.Empty;
        if (!TryReadComboDouble(SettingsNormalCollectionComboBox, out var normalCollection) ||
            !TryReadComboDouble(SettingsGameCollectionComboBox, out var gameCollection) ||
            !TryReadComboDouble(SettingsNormalHistoryComboBox, out var normalHistory) ||
            !TryReadComboDouble(SettingsGameHistoryComboBox, out var gameHistory))
        {
            error = Localization.LocalizationService.Current.Get("UI.MainWindow.Une.valeur.de.cadence.est.invalide");
            return false;
        }
        settings = new Sentinel.Core.Settings.SentinelServiceSchedulingSettings(normalCollection, gameCollection, normalHistory, gameHistory);
        try
        {
            _serviceConfiguration.Validate(settings);
            return true;
        }
        catch (Exception exception)
        {
            error = exception.GetBaseException().Message;
            return false;
        }
    }

    /// <summary>
    /// Tags are parsed with invariant culture, so a tag such as "0.5" reads the same in any locale.
    /// No selected ComboBoxItem, or a null Tag, returns false with value 0.
    /// </summary>
    private static bool TryReadComboDouble(ComboBox comboBox, out double value)
    {
        value = 0;
        return comboBox.SelectedItem is ComboBoxItem item &&
            double.TryParse(item.Tag?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}
