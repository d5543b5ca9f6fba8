/*
 * Keeps the main window's live views current and handles page switching, monitoring-window choice
 * and on-demand diagnostic history analysis. RefreshAsync reads a dashboard snapshot, plus
 * monitoring samples when that page is shown, on a thread-pool thread. It then renders on the
 * calling context, drawing only the pages whose visibility flags ShowPage last set. The selected
 * monitoring window, the refresh and busy guards and the last diagnostic-history time are fields
 * shared by these handlers, so a click can change what the next refresh draws.
 */
using Sentinel.App.Localization;
using Sentinel.Core.Models;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Services;
using Microsoft.Win32;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NAudio.CoreAudioApi;

namespace Sentinel.App;

public partial class MainWindow
{
    /// <summary>
    /// The button's Tag is parsed as an invariant-culture integer and accepted only if it is a
    /// defined MonitoringWindow value.
    /// </summary>
    private async void MonitoringWindow_Click(object sender, RoutedEventArgs eventArgs)
    {
        // A sender that is not a Button, or a missing, non-numeric or undefined Tag, ends the
        // handler without changing the selection or syncing history.
        if (sender is not Button button ||
            !int.TryParse(button.Tag?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) ||
            !Enum.IsDefined(typeof(MonitoringWindow), minutes))
        {
            return;
        }

        var selected = (MonitoringWindow)minutes;
        var changed = selected != _monitoringWindow;
        _monitoringWindow = selected;
        // The highlight is reapplied even when the same window is clicked again, but history is
        // synchronized only when the window really changed.
        SetMonitoringWindowSelection();
        if (changed)
            await SynchronizeMonitoringHistoryAsync();
    }

    /// <summary>
    /// _refreshing drops a call that arrives while another refresh is still awaiting, instead of
    /// queuing it, so at most one refresh runs at a time.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_refreshing)
            return;

        _refreshing = true;
        try
        {
            // The flag is copied before the await so the background read and the later drawing
            // agree even if ShowPage hides the page meanwhile; when hidden, an empty array is used
            // and no samples are read.
            var includeMonitoring = _monitoringPageVisible;
            var (dashboard, samples) = await Task.Run(() =>
            {
                var snapshot = _monitor.ReadDashboardSnapshot();
                var monitoringSamples = includeMonitoring
                    ? _monitor.GetMonitoringSamples(_monitoringWindow)
                    : Array.Empty<MonitoringSample>();
                return (snapshot, monitoringSamples);
            });
            // Render always runs; each page renderer below runs only if its flag is set, and the
            // alerts page also reloads its history.
            Render(dashboard);
            if (_processPageVisible) RenderProcesses(dashboard);
            if (_alertsPageVisible)
            {
                RenderAlerts(dashboard);
                await RefreshAlertHistoryAsync();
            }
            if (_storagePageVisible) RenderStorage(dashboard);
            if (_startupPageVisible) RenderStartup(dashboard);
            if (_diagnosticPageVisible) RenderDiagnosticPage(dashboard.Diagnostic, dashboard.IsServiceBacked);
            if (_gameModePageVisible) await RefreshGameModePageAsync();
            // Uses the captured flag, not the current one, so an empty array fetched while the
            // page was hidden is never drawn as real data.
            if (includeMonitoring)
                RenderMonitoring(samples, dashboard.System, dashboard.IsServiceBacked);
        }
        catch (Exception exception)
        {
            // Any failure in reading or drawing puts the localized error titles in the header and
            // diagnostic panel and shows the exception message verbatim.
            OverallStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Erreur.de.lecture");
            DiagnosticTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Capteur.indisponible");
            DiagnosticDetailText.Text = exception.Message;
        }
        finally
        {
            // Cleared in finally so a failed refresh does not block every later one.
            _refreshing = false;
        }
    }

    /// <summary>
    /// Caches the snapshot in _lastDashboard, passes sensor values to the RGB integration when one
    /// exists, and updates the home page before filling the dashboard texts.
    /// </summary>
    private void Render(DashboardSnapshot dashboard)
    {
        _lastDashboard = dashboard;
        _rgbIntegration?.UpdateSensors(dashboard.System);
        AccueilPage.UpdateSnapshot(dashboard);
        var snapshot = dashboard.System;
        CpuNameText.Text = snapshot.CpuName;
        CpuValueText.Text = Percent(snapshot.CpuLoadPercent);
        CpuTempText.Text = Temperature(snapshot.CpuTemperatureC);
        GpuNameText.Text = snapshot.GpuName;
        GpuValueText.Text = Percent(snapshot.GpuLoadPercent);
        GpuTempText.Text = Temperature(snapshot.GpuTemperatureC);
        RamValueText.Text = $"{snapshot.MemoryLoadPercent:0}%";
        RamDetailText.Text = LocalizationService.Current.Format("UI.MainWindow.0.0.0.1.0.0.GB", snapshot.UsedMemoryGb, snapshot.TotalMemoryGb);
        DownloadText.Text = "↓ " + Rate(snapshot.DownloadBytesPerSecond);
        UploadText.Text = "↑ " + Rate(snapshot.UploadBytesPerSecond);

        // The drive list is rebuilt on every refresh; the bar width is UsedPercent × 3.4 clamped
        // to 0–340, so 50% gives 170 and 120% gives 340.
        Drives.Clear();
        foreach (var drive in snapshot.Drives)
            Drives.Add(new DriveRow(drive.Name, drive.Label, LocalizationService.Current.Format("UI.MainWindow.0.0.GB.libres.1.0.utilise", drive.FreeGb, drive.UsedPercent), Math.Clamp(drive.UsedPercent * 3.4, 0d, 340d)));
        // The singular text is used only for exactly one drive; zero drives falls to the plural
        // format.
        DriveCountText.Text = snapshot.Drives.Count == 1 ? LocalizationService.Current.Get("UI.MainWindow.1.disque") : LocalizationService.Current.Format("UI.MainWindow.0.disques", snapshot.Drives.Count);
        RenderHealth(dashboard);
        // The timestamp label says whether the reading came from the service or was taken locally.
        LastUpdateText.Text = dashboard.IsServiceBacked
            ? LocalizationService.Current.Format("UI.MainWindow.Derniere.mesure.service.0.HH.mm.ss", snapshot.Timestamp)
            : LocalizationService.Current.Format("UI.MainWindow.Derniere.mesure.locale.0.HH.mm.ss", snapshot.Timestamp);
    }

    /// <summary>
    /// The window is read before Task.Run so a later click cannot change which window this call
    /// synchronizes.
    /// </summary>
    private async Task SynchronizeMonitoringHistoryAsync()
    {
        var window = _monitoringWindow;
        await Task.Run(() => _monitor.SynchronizeMonitoringSamples(window));
    }

    private void RenderMonitoring(IReadOnlyList<MonitoringSample> samples, SystemSnapshot? current, bool serviceBacked)
    {
        // The chart time axis ends at the local current time and starts the selected window's
        // TimeSpan earlier.
        var end = DateTime.Now;
        var start = end - _monitoringWindow.ToTimeSpan();

        // All four charts share the same start and end. CPU pairs the 0–100 percent scale with a
        // second scale starting at 0 with no upper bound, shown in megahertz; GPU and RAM have no
        // second scale.
        CpuMonitoringChart.SetData(
            samples,
            CpuSeries,
            start,
            end,
            PercentScale,
            new MonitoringChartScale(0d, null, MonitoringChartValueFormat.Megahertz));
        GpuMonitoringChart.SetData(samples, GpuSeries, start, end, PercentScale, null);
        RamMonitoringChart.SetData(samples, RamSeries, start, end, PercentScale, null);
        NetworkMonitoringChart.SetData(
            samples,
            NetworkSeries,
            start,
            end,
            new MonitoringChartScale(0d, null, MonitoringChartValueFormat.DataRate),
            null);

        // With no current snapshot the charts still update, but the live value texts keep whatever
        // they showed before.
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

        // Any window other than one or five minutes is labelled as thirty minutes.
        var windowLabel = _monitoringWindow switch
        {
            MonitoringWindow.OneMinute => LocalizationService.Current.Get("UI.MainWindow.1.minute"),
            MonitoringWindow.FiveMinutes => LocalizationService.Current.Get("UI.MainWindow.5.minutes"),
            _ => LocalizationService.Current.Get("UI.MainWindow.30.minutes")
        };
        // The source line reports how many samples were drawn and over which window, worded by
        // whether the service supplied them.
        MonitoringSourceText.Text = serviceBacked
            ? LocalizationService.Current.Format("UI.MainWindow.Service.Sentinel.0.mesure.s.sur.1", samples.Count, windowLabel)
            : LocalizationService.Current.Format("UI.MainWindow.Collecte.locale.0.mesure.s.sur.1", samples.Count, windowLabel);
    }

    /// <summary>
    /// Exactly one page ends up visible. The flags set here decide what RefreshAsync draws; pages
    /// without a flag are only shown or collapsed.
    /// </summary>
    private void ShowPage(AppPage page)
    {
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

        AccueilPage.Visibility = page == AppPage.Accueil ? Visibility.Visible : Visibility.Collapsed;
        DashboardPage.Visibility = page == AppPage.Dashboard ? Visibility.Visible : Visibility.Collapsed;
        MonitoringPage.Visibility = _monitoringPageVisible ? Visibility.Visible : Visibility.Collapsed;
        VentilateursPage.Visibility = page == AppPage.Ventilateurs ? Visibility.Visible : Visibility.Collapsed;
        DriversPage.Visibility = page == AppPage.Drivers ? Visibility.Visible : Visibility.Collapsed;
        RgbPage.Visibility = page == AppPage.Rgb ? Visibility.Visible : Visibility.Collapsed;
        ProcessesPage.Visibility = _processPageVisible ? Visibility.Visible : Visibility.Collapsed;
        AlertsPage.Visibility = _alertsPageVisible ? Visibility.Visible : Visibility.Collapsed;
        StoragePage.Visibility = _storagePageVisible ? Visibility.Visible : Visibility.Collapsed;
        StartupPage.Visibility = _startupPageVisible ? Visibility.Visible : Visibility.Collapsed;
        CleaningHomePage.Visibility = page == AppPage.CleaningHome ? Visibility.Visible : Visibility.Collapsed;
        MaintenancePage.Visibility = _maintenancePageVisible ? Visibility.Visible : Visibility.Collapsed;
        DeepCleanPage.Visibility = page == AppPage.DeepClean ? Visibility.Visible : Visibility.Collapsed;
        DiagnosticPage.Visibility = _diagnosticPageVisible ? Visibility.Visible : Visibility.Collapsed;
        GameModePage.Visibility = _gameModePageVisible ? Visibility.Visible : Visibility.Collapsed;
        IntegrationsPage.Visibility = _integrationsPageVisible ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = _settingsPageVisible ? Visibility.Visible : Visibility.Collapsed;

        // Each nav button is highlighted only when its page is the current one; the maintenance
        // button maps to CleaningHome.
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
                     (DriversNavButton, AppPage.Drivers),
                     (GameModeNavButton, AppPage.GameMode),
                     (VentilateursNavButton, AppPage.Ventilateurs),
                     (RgbNavButton, AppPage.Rgb),
                     (IntegrationsNavButton, AppPage.Integrations),
                     (SettingsNavButton, AppPage.Settings)
                 })
        {
            var selected = buttonPage == page;
            button.Background = selected ? CreateBrush(Color.FromRgb(39, 21, 34)) : Brushes.Transparent;
            button.Foreground = selected ? Brushes.White : CreateBrush(Color.FromRgb(185, 189, 202));
        }

        // Maintenance and DeepClean have no button of their own, so the maintenance button is
        // highlighted for them too, overriding the transparent background the loop just set.
        if (page is AppPage.Maintenance or AppPage.DeepClean)
        {
            MaintenanceNavButton.Background = CreateBrush(Color.FromRgb(39, 21, 34));
            MaintenanceNavButton.Foreground = Brushes.White;
        }
    }

    /// <summary>
    /// An unusable combo-box selection keeps the previous history window, yet the analysis still
    /// runs, forced past the one-minute throttle.
    /// </summary>
    private async void AnalyzeDiagnosticHistory_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (DiagnosticHistoryWindowComboBox.SelectedItem is ComboBoxItem item &&
            int.TryParse(item.Tag?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) &&
            Enum.IsDefined(typeof(MonitoringWindow), minutes))
        {
            _diagnosticHistoryWindow = (MonitoringWindow)minutes;
        }

        await RefreshDiagnosticHistoryAsync(true);
    }

    /// <summary>
    /// The busy flag drops overlapping runs; unforced calls are also skipped if the last start was
    /// under a minute ago.
    /// </summary>
    private async Task RefreshDiagnosticHistoryAsync(bool force)
    {
        if (_diagnosticHistoryBusy)
            return;
        if (!force && _lastDiagnosticHistoryRefreshUtc is { } lastRefresh &&
            DateTime.UtcNow - lastRefresh < TimeSpan.FromMinutes(1))
        {
            return;
        }

        _diagnosticHistoryBusy = true;
        // The start time is stored before the work, so a failed analysis also counts toward the
        // one-minute throttle.
        _lastDiagnosticHistoryRefreshUtc = DateTime.UtcNow;
        DiagnosticHistoryAnalyzeButton.IsEnabled = false;
        DiagnosticHistoryAnalyzeButton.Content = LocalizationService.Current.Get("UI.MainWindow.Analyse.769");
        DiagnosticHistoryStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Lecture.des.mesures.historiques");

        try
        {
            var window = _diagnosticHistoryWindow;
            // Synchronize, read, then analyze, all off the UI thread, in that order so the
            // analysis sees the samples just synchronized; both results return as a tuple.
            var result = await Task.Run(() =>
            {
                var synchronizedSamples = _monitor.SynchronizeMonitoringSamples(window);
                var samples = _monitor.GetMonitoringSamples(window);
                return (synchronizedSamples, AnalyzeDiagnosticHistory(samples, window));
            });
            RenderDiagnosticHistory(result.Item2, result.synchronizedSamples);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception exception)
        {
            // An ObjectDisposedException above is ignored without touching the UI. Any other
            // failure is unwrapped to its innermost exception, and its message is shown as the
            // recommendation, while real-time diagnostics stay untouched.
            var error = exception.GetBaseException();
            DiagnosticHistoryConclusionTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Analyse.historique.indisponible");
            DiagnosticHistoryConclusionText.Text = LocalizationService.Current.Get("UI.MainWindow.Le.diagnostic.temps.reel.reste.actif");
            DiagnosticHistoryRecommendationText.Text = error.Message;
            DiagnosticHistoryStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Historique.non.charge");
        }
        finally
        {
            // Runs on success, failure or disposal, so the analyze button is always re-enabled and
            // relabelled.
            _diagnosticHistoryBusy = false;
            DiagnosticHistoryAnalyzeButton.IsEnabled = true;
            DiagnosticHistoryAnalyzeButton.Content = LocalizationService.Current.Get("UI.DeepCleanPageControl.Analyser");
        }
    }

    /// <summary>
    /// Fixed 0–100 percent scale shared by the CPU, GPU and RAM charts as their first scale.
    /// </summary>
    private static readonly MonitoringChartScale PercentScale = new(0d, 100d, MonitoringChartValueFormat.Percentage);

    /// <summary>
    /// Each series pairs a label and unit with a selector over MonitoringSample and a color; the
    /// load series uses the same dark color as a selected nav button.
    /// </summary>
    private static readonly IReadOnlyList<MonitoringChartSeries> CpuSeries =
    [
        new("Charge", "%", static sample => sample.CpuLoadPercent, Color.FromRgb(39, 21, 34)),
        new("Température", "°C", static sample => sample.CpuTemperatureC, Color.FromRgb(198, 24, 116), 24, "Température indisponible"),
        new("Fréquence", "MHz", static sample => sample.CpuFrequencyMhz, Color.FromRgb(217, 154, 77), 24)
    ];

    /// <summary>
    /// Same layout as the CPU series, with VRAM use as the third series, taken as a percentage from
    /// the sample.
    /// </summary>
    private static readonly IReadOnlyList<MonitoringChartSeries> GpuSeries =
    [
        new("Charge", "%", static sample => sample.GpuLoadPercent, Color.FromRgb(39, 21, 34)),
        new("Température", "°C", static sample => sample.GpuTemperatureC, Color.FromRgb(198, 24, 116), 24, "Température indisponible"),
        new("VRAM utilisée", "%", static sample => sample.GpuMemoryUsagePercent, Color.FromRgb(217, 154, 77), 24)
    ];

    /// <summary>
    /// RAM has a single series, drawn on the percent scale.
    /// </summary>
    private static readonly IReadOnlyList<MonitoringChartSeries> RamSeries =
    [
        new("RAM", "%", static sample => sample.MemoryLoadPercent, Color.FromRgb(39, 21, 34))
    ];

    /// <summary>
    /// Units are empty here because RenderMonitoring gives the network chart a data-rate scale that
    /// formats the values.
    /// </summary>
    private static readonly IReadOnlyList<MonitoringChartSeries> NetworkSeries =
    [
        new("Réception", "", static sample => sample.DownloadBytesPerSecond, Color.FromRgb(17, 124, 143)),
        new("Envoi", "", static sample => sample.UploadBytesPerSecond, Color.FromRgb(198, 24, 116))
    ];

}
