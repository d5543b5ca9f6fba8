/*
 * Refreshes the main window's pages. A dashboard snapshot, plus monitoring history when the
 * monitoring page is shown, is read on the thread pool. It is then rendered into the shared
 * dashboard controls, the drive list and the page currently shown. ShowPage sets the visibility
 * flags that RefreshAsync reads to decide which page renderers to call. The flags _refreshing and
 * _diagnosticHistoryBusy make overlapping calls return at once instead of queueing them.
 * Diagnostic history analysis also runs on the thread pool and is throttled to once per minute
 * unless the analyze button forces it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.Core.Models;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Services;
using Sentinel.App.Localization;
using Sentinel.App.Rgb;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    private async void MonitoringWindow_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The button's Tag holds the window length in minutes, parsed with invariant culture. Any
        // Tag that is missing, is not an integer, or is not a defined MonitoringWindow value makes
        // the click do nothing.
        if (sender is not Button button ||
            !int.TryParse(button.Tag?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) ||
            !Enum.IsDefined(typeof(MonitoringWindow), minutes))
        {
            return;
        }

        var selectedWindow = (MonitoringWindow)minutes;
        var windowChanged = selectedWindow != _monitoringWindow;
        _monitoringWindow = selectedWindow;
        // The selection display is refreshed even when the current window is clicked again, but
        // history is resynchronized only when the window actually changed.
        SetMonitoringWindowSelection();

        if (windowChanged)
        {
            await SynchronizeMonitoringHistoryAsync();
        }
    }

    private async Task RefreshAsync()
    {
        // If an earlier refresh is still awaiting, this call is skipped outright, not queued
        // behind it.
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            // Read once, so the background read and the later RenderMonitoring call agree even if
            // the user changes page while the task runs.
            var includeMonitoring = _monitoringPageVisible;
            // Both reads run on the thread pool and only the tuple comes back. When called from
            // the UI thread, the rendering after the await resumes on the dispatcher.
            var (dashboard, samples) = await Task.Run(() =>
            {
                var snapshot = _monitor.ReadDashboardSnapshot();
                // With the monitoring page hidden, no history is read and an empty array stands
                // in.
                IReadOnlyList<MonitoringSample> history = includeMonitoring
                    ? _monitor.GetMonitoringSamples(_monitoringWindow)
                    : Array.Empty<MonitoringSample>();
                return (snapshot, history);
            });
            // Render runs on every refresh. The page renderers below use the same snapshot but
            // only run for the page that is visible.
            Render(dashboard);
            if (_processPageVisible)
            {
                RenderProcesses(dashboard, force: false);
            }

            if (_alertsPageVisible)
            {
                RenderAlerts(dashboard);
                // This is awaited inside the guard, so _refreshing stays set until the alert
                // history refresh finishes.
                await RefreshAlertHistoryAsync(force: false);
            }

            if (_storagePageVisible)
            {
                RenderStorage(dashboard, force: false);
            }

            if (_startupPageVisible)
            {
                RenderStartup(dashboard, force: false);
            }

            if (_diagnosticPageVisible)
            {
                RenderDiagnosticPage(dashboard.Diagnostic, dashboard.IsServiceBacked);
            }

            if (_gameModePageVisible)
            {
                await RefreshGameModePageAsync(force: false);
            }

            if (includeMonitoring)
            {
                RenderMonitoring(samples, dashboard.System, dashboard.IsServiceBacked);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including one from the awaited page refreshes, replaces the status with
            // a read-error text and puts the exception message in the diagnostic detail. Other
            // controls keep their previous values.
            OverallStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Erreur.de.lecture");
            DiagnosticTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Capteur.indisponible");
            DiagnosticDetailText.Text = ex.Message;
        }
        finally
        {
            // Cleared in finally, so one failed refresh does not block every later one.
            _refreshing = false;
        }
    }

    private void Render(DashboardSnapshot dashboard)
    {
        // Stored before any control is touched, so it holds the new snapshot even if a later line
        // throws.
        _lastDashboard = dashboard;
        // When there is no RGB integration, the sensor update is skipped.
        _rgbIntegration?.UpdateSensors(dashboard.System);
        AccueilPage.UpdateSnapshot(dashboard);

        var system = dashboard.System;

        CpuNameText.Text = system.CpuName;
        CpuValueText.Text = Percent(system.CpuLoadPercent);
        CpuTempText.Text = Temperature(system.CpuTemperatureC);

        GpuNameText.Text = system.GpuName;
        GpuValueText.Text = Percent(system.GpuLoadPercent);
        GpuTempText.Text = Temperature(system.GpuTemperatureC);

        RamValueText.Text = $"{system.MemoryLoadPercent:0}%";
        RamDetailText.Text = LocalizationService.Current.Format("UI.MainWindow.0.0.0.1.0.0.GB", system.UsedMemoryGb, system.TotalMemoryGb);

        DownloadText.Text = "↓ " + Rate(system.DownloadBytesPerSecond);
        UploadText.Text = "↑ " + Rate(system.UploadBytesPerSecond);

        // The drive rows are cleared and rebuilt on every refresh, so their count always matches
        // the snapshot's drive list.
        Drives.Clear();
        foreach (var drive in system.Drives)
        {
            // The last argument maps used percent onto 0–340 at 3.4 per percent, so 50% gives 170.
            // Out-of-range percentages clamp to 0 or 340.
            Drives.Add(new DriveRow(
                drive.Name,
                drive.Label,
                LocalizationService.Current.Format("UI.MainWindow.0.0.GB.libres.1.0.utilise", drive.FreeGb, drive.UsedPercent),
                Math.Clamp(drive.UsedPercent * 3.4, 0, 340)));
        }

        // The singular text is used only for exactly one drive; zero drives and two or more use
        // the plural format.
        DriveCountText.Text = system.Drives.Count == 1
            ? LocalizationService.Current.Get("UI.MainWindow.1.disque")
            : LocalizationService.Current.Format("UI.MainWindow.0.disques", system.Drives.Count);
        RenderHealth(dashboard);
        // The footer text tells a service-backed snapshot apart from a locally collected one.
        LastUpdateText.Text = dashboard.IsServiceBacked
            ? LocalizationService.Current.Format("UI.MainWindow.Derniere.mesure.service.0.HH.mm.ss", system.Timestamp)
            : LocalizationService.Current.Format("UI.MainWindow.Derniere.mesure.locale.0.HH.mm.ss", system.Timestamp);
    }

    private void RenderMonitoring(IReadOnlyList<MonitoringSample> samples, SystemSnapshot? current, bool serviceBacked)
    {
        // The chart range ends at local time and starts one window length earlier; a five-minute
        // window at 12:00:00 starts at 11:55:00.
        var now = DateTime.Now;
        var start = now - _monitoringWindow.ToTimeSpan();

        // The CPU chart gets a second scale with a zero floor, no fixed top and megahertz
        // formatting. The network chart uses the same open-ended scale with data-rate formatting,
        // while the GPU and RAM charts use PercentScale only.
        CpuMonitoringChart.SetData(samples, CpuSeries, start, now, PercentScale,
            new MonitoringChartScale(0d, null, MonitoringChartValueFormat.Megahertz));
        GpuMonitoringChart.SetData(samples, GpuSeries, start, now, PercentScale);
        RamMonitoringChart.SetData(samples, RamSeries, start, now, PercentScale);
        NetworkMonitoringChart.SetData(samples, NetworkSeries, start, now,
            new MonitoringChartScale(0d, null, MonitoringChartValueFormat.DataRate));

        // Charts are redrawn even when current is null; only the live value texts then keep their
        // previous content.
        if (current is not null)
        {
            MonitoringCpuValueText.Text = $"{Percent(current.CpuLoadPercent)} · {Temperature(current.CpuTemperatureC)}";
            MonitoringCpuFrequencyText.Text = LocalizationService.Current.Format("UI.MainWindow.Frequence.0", Frequency(current.CpuFrequencyMhz));
            MonitoringGpuValueText.Text = $"{Percent(current.GpuLoadPercent)} · {Temperature(current.GpuTemperatureC)}";
            MonitoringGpuMemoryText.Text = LocalizationService.Current.Format("UI.MainWindow.VRAM.0.1", GpuMemory(current.GpuMemoryUsedMb), GpuMemory(current.GpuMemoryTotalMb));
            MonitoringRamValueText.Text = $"{current.MemoryLoadPercent:0}%";
            MonitoringRamDetailText.Text = LocalizationService.Current.Format("UI.MainWindow.0.0.0.1.0.0.Go", current.UsedMemoryGb, current.TotalMemoryGb);
            MonitoringNetworkValueText.Text = $"↓ {Rate(current.DownloadBytesPerSecond)}  ·  " +
                                              $"↑ {Rate(current.UploadBytesPerSecond)}";
            MonitoringLastUpdateText.Text = LocalizationService.Current.Format("UI.MainWindow.Derniere.mesure.0.HH.mm.ss", current.Timestamp);
        }

        // Any window other than one or five minutes gets the 30-minute label.
        var rangeLabel = _monitoringWindow switch
        {
            MonitoringWindow.OneMinute => LocalizationService.Current.Get("UI.MainWindow.1.minute"),
            MonitoringWindow.FiveMinutes => LocalizationService.Current.Get("UI.MainWindow.5.minutes"),
            _ => LocalizationService.Current.Get("UI.MainWindow.30.minutes")
        };
        // The source line names where the samples came from and how many were drawn over the
        // labelled range.
        MonitoringSourceText.Text = serviceBacked
            ? LocalizationService.Current.Format("UI.MainWindow.Service.Sentinel.0.mesure.s.sur.1", samples.Count, rangeLabel)
            : LocalizationService.Current.Format("UI.MainWindow.Collecte.locale.0.mesure.s.sur.1", samples.Count, rangeLabel);
    }

    private void ShowPage(AppPage page)
    {
        // These flags are what RefreshAsync checks. At most one is true after this, and pages
        // without a flag leave them all false.
        _monitoringPageVisible = page == AppPage.Monitoring;
        _processPageVisible = page == AppPage.Processes;
        _alertsPageVisible = page == AppPage.Alerts;
        _storagePageVisible = page == AppPage.Storage;
        _startupPageVisible = page == AppPage.Startup;
        _maintenancePageVisible = page == AppPage.Maintenance;
        _diagnosticPageVisible = page == AppPage.Diagnostic;
        _gameModePageVisible = page == AppPage.GameMode;
        _integrationsPageVisible = page == AppPage.Integrations;
        _settingsPageVisible = page == AppPage.Settings;

        // Pages without a refresh flag have their visibility set straight from page.
        AccueilPage.Visibility = page == AppPage.Accueil ? Visibility.Visible : Visibility.Collapsed;
        DashboardPage.Visibility = page == AppPage.Dashboard ? Visibility.Visible : Visibility.Collapsed;
        MonitoringPage.Visibility = _monitoringPageVisible ? Visibility.Visible : Visibility.Collapsed;
        VentilateursPage.Visibility = page == AppPage.Ventilateurs ? Visibility.Visible : Visibility.Collapsed;
        DriversPage.Visibility = page == AppPage.Drivers ? Visibility.Visible : Visibility.Collapsed;
        CrashJournalPage.Visibility = page == AppPage.CrashJournal ? Visibility.Visible : Visibility.Collapsed;
        HealthPage.Visibility = page == AppPage.Health ? Visibility.Visible : Visibility.Collapsed;
        AutomationPage.Visibility = page == AppPage.Automation ? Visibility.Visible : Visibility.Collapsed;
        RgbPage.Visibility = page == AppPage.Rgb ? Visibility.Visible : Visibility.Collapsed;
        ProcessesPage.Visibility = _processPageVisible ? Visibility.Visible : Visibility.Collapsed;
        AlertsPage.Visibility = _alertsPageVisible ? Visibility.Visible : Visibility.Collapsed;
        StoragePage.Visibility = _storagePageVisible ? Visibility.Visible : Visibility.Collapsed;
        StartupPage.Visibility = _startupPageVisible ? Visibility.Visible : Visibility.Collapsed;
        CleaningHomePage.Visibility = page == AppPage.CleaningHome ? Visibility.Visible : Visibility.Collapsed;
        MaintenancePage.Visibility = _maintenancePageVisible ? Visibility.Visible : Visibility.Collapsed;
        DeepCleanPage.Visibility = page == AppPage.DeepClean ? Visibility.Visible : Visibility.Collapsed;
        ScheduledCleaningPage.Visibility = page == AppPage.ScheduledCleaning ? Visibility.Visible : Visibility.Collapsed;
        DiagnosticPage.Visibility = _diagnosticPageVisible ? Visibility.Visible : Visibility.Collapsed;
        GameModePage.Visibility = _gameModePageVisible ? Visibility.Visible : Visibility.Collapsed;
        IntegrationsPage.Visibility = _integrationsPageVisible ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = _settingsPageVisible ? Visibility.Visible : Visibility.Collapsed;

        // Each nav button is paired with the page it highlights; MaintenanceNavButton is paired
        // with CleaningHome.
        foreach (var (button, buttonPage) in new[]
        {
            (AccueilNavButton, AppPage.Accueil),
            (DashboardNavButton, AppPage.Dashboard),
            (MonitoringNavButton, AppPage.Monitoring),
            (ProcessesNavButton, AppPage.Processes),
            (AlertsNavButton, AppPage.Alerts),
            (StorageNavButton, AppPage.Storage),
            (StartupNavButton, AppPage.Startup),
            (MaintenanceNavButton, AppPage.CleaningHome),
            (DiagnosticNavButton, AppPage.Diagnostic),
            (CrashJournalNavButton, AppPage.CrashJournal),
            (HealthNavButton, AppPage.Health),
            (DriversNavButton, AppPage.Drivers),
            (GameModeNavButton, AppPage.GameMode),
            (VentilateursNavButton, AppPage.Ventilateurs),
            (AutomationNavButton, AppPage.Automation),
            (RgbNavButton, AppPage.Rgb),
            (IntegrationsNavButton, AppPage.Integrations),
            (SettingsNavButton, AppPage.Settings)
        })
        {
            var active = buttonPage == page;
            // A new brush is created for the active background and the inactive foreground on
            // every pass.
            button.Background = active
                ? CreateBrush(Color.FromRgb(39, 21, 34))
                : Brushes.Transparent;
            button.Foreground = active
                ? Brushes.White
                : CreateBrush(Color.FromRgb(185, 189, 202));
        }

        // DeepClean and ScheduledCleaning have no button of their own in the loop, so the
        // maintenance button is highlighted again for all three cleaning pages.
        if (page is AppPage.CleaningHome or AppPage.DeepClean or AppPage.ScheduledCleaning)
        {
            MaintenanceNavButton.Background = CreateBrush(Color.FromRgb(39, 21, 34));
            MaintenanceNavButton.Foreground = Brushes.White;
        }
    }

    private async void AnalyzeDiagnosticHistory_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Without a valid selection, the previous _diagnosticHistoryWindow is kept. The analysis
        // still runs, forced past the one-minute throttle.
        if (DiagnosticHistoryWindowComboBox.SelectedItem is ComboBoxItem selectedItem &&
            int.TryParse(selectedItem.Tag?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) &&
            Enum.IsDefined(typeof(MonitoringWindow), minutes))
        {
            _diagnosticHistoryWindow = (MonitoringWindow)minutes;
        }

        // Forcing skips only the throttle; a run already in progress still turns this call away.
        await RefreshDiagnosticHistoryAsync(force: true);
    }

    private async Task RefreshDiagnosticHistoryAsync(bool force)
    {
        // While an analysis runs, every further call returns at once, forced or not.
        if (_diagnosticHistoryBusy)
        {
            return;
        }

        // An unforced call within one minute of the last start is skipped. For example, a start at
        // 10:00:00 turns away an unforced call at 10:00:40.
        if (!force && _lastDiagnosticHistoryRefreshUtc.HasValue &&
            DateTime.UtcNow - _lastDiagnosticHistoryRefreshUtc.Value < TimeSpan.FromMinutes(1))
        {
            return;
        }

        _diagnosticHistoryBusy = true;
        // The time is recorded at the start, so a failed analysis still counts toward the
        // one-minute throttle.
        _lastDiagnosticHistoryRefreshUtc = DateTime.UtcNow;
        DiagnosticHistoryAnalyzeButton.IsEnabled = false;
        DiagnosticHistoryAnalyzeButton.Content = LocalizationService.Current.Get("UI.MainWindow.Analyse.769");
        DiagnosticHistoryStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Lecture.des.mesures.historiques");

        try
        {
            // Copied to a local, so the background task keeps the window chosen at the start even
            // if the selection changes meanwhile.
            var window = _diagnosticHistoryWindow;
            var result = await Task.Run(() =>
            {
                // Samples are synchronized before they are read, so the analysis runs on the
                // synchronized set. The synchronization result is passed to the renderer along
                // with the analysis.
                var synchronized = _monitor.SynchronizeMonitoringSamples(window);
                var analysis = AnalyzeDiagnosticHistory(_monitor.GetMonitoringSamples(window), window);
                return (synchronized, analysis);
            });

            RenderDiagnosticHistory(result.analysis, result.synchronized);
        }
        catch (ObjectDisposedException)
        {
            // La fenêtre peut se fermer pendant une analyse longue. L'analyse n'a aucun effet à ce moment-là.
        }
        catch (Exception exception)
        {
            // GetBaseException unwraps nested exceptions, so the recommendation line shows the
            // innermost cause's message.
            var baseException = exception.GetBaseException();
            DiagnosticHistoryConclusionTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Analyse.historique.indisponible");
            DiagnosticHistoryConclusionText.Text = LocalizationService.Current.Get("UI.MainWindow.Le.diagnostic.temps.reel.reste.actif");
            DiagnosticHistoryRecommendationText.Text = baseException.Message;
            DiagnosticHistoryStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Historique.non.charge");
        }
        finally
        {
            // Runs on every exit path, including the silent ObjectDisposedException case, so the
            // button is always re-enabled and its label restored.
            _diagnosticHistoryBusy = false;
            DiagnosticHistoryAnalyzeButton.IsEnabled = true;
            DiagnosticHistoryAnalyzeButton.Content = LocalizationService.Current.Get("UI.DeepCleanPageControl.Analyser");
        }
    }
}
