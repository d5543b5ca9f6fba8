/*
 * Runs the maintenance scan panel and fills in the dashboard health summary. A scan starts from
 * the analyse button. AnalyzeMaintenanceAsync guards against re-entry, runs the timed scan on the
 * thread pool through MeasureMaintenanceScanAsync, stores the result in _lastMaintenanceScan,
 * renders it and passes it to the home page. A modal overlay is exposed as a Task<bool> that the
 * confirm and cancel buttons complete through the shared _maintenanceDialogCompletion field.
 * RenderHealth shows a single status chosen by priority: active alerts, then collection errors,
 * then the service diagnostic, then locally computed issues, and otherwise a healthy message.
 */
using Sentinel.App.Accessibility;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.Core.Alerts;
using Sentinel.Core.Audio;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Maintenance;
using Sentinel.Core.Models;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Runtime;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The async void signature is required for a WPF event handler. Scan failures are caught
    /// inside AnalyzeMaintenanceAsync, so they do not reach this handler.
    /// </summary>
    private async void AnalyzeMaintenance_Click(object sender, RoutedEventArgs eventArgs)
    {
        await AnalyzeMaintenanceAsync();
    }

    private async Task AnalyzeMaintenanceAsync()
    {
        // Re-entry guard: a second click while a scan runs returns at once. The flag and buttons
        // are set before the first await, on the dispatcher thread, so no second call can slip in
        // between.
        if (_maintenanceBusy) return;
        _maintenanceBusy = true;
        MaintenanceAnalyzeButton.IsEnabled = false;
        // Clean stays disabled while scanning. Afterwards only RenderMaintenance enables it again,
        // so after a failed scan it remains disabled.
        MaintenanceCleanButton.IsEnabled = false;
        MaintenanceStatusTitleText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Analyse.en.cours");
        MaintenanceStatusText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Sentinel.parcourt.uniquement.les.emplacements.de.maintenan");
        try
        {
            // Without ConfigureAwait, the code after this await resumes on the dispatcher thread,
            // which the control updates below need.
            var measurement = await MeasureMaintenanceScanAsync();
            // The result is stored before rendering, so any later reader of _lastMaintenanceScan
            // sees the scan that is on screen.
            _lastMaintenanceScan = measurement.Scan;
            RenderMaintenance(measurement.Scan, measurement.Elapsed);
            AccueilPage.UpdateCleaningStatus(_lastMaintenanceScan);
        }
        catch (Exception error)
        {
            MaintenanceStatusTitleText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Analyse.impossible");
            // GetBaseException follows InnerException to the innermost exception, so the message
            // shown is the root cause rather than a wrapper's.
            MaintenanceStatusText.Text = error.GetBaseException().Message;
            MaintenanceAnalysisStateText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Erreur");
            MaintenanceAnalysisStateText.Foreground = CreateBrush(Color.FromRgb(255, 157, 189));
        }
        finally
        {
            // Runs on success and failure alike, so the analyse button always comes back. The
            // clean button keeps whatever state RenderMaintenance or the start of the scan gave
            // it.
            _maintenanceBusy = false;
            MaintenanceAnalyzeButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Rebuilds the bound row collection from scratch, one MaintenanceRow per target, then fills in
    /// the totals. The analysis state is colored green when the scan is complete and amber when it
    /// is partial.
    /// </summary>
    private void RenderMaintenance(MaintenanceScanResult scan, TimeSpan elapsed)
    {
        MaintenanceTargets.Clear();
        foreach (var target in scan.Targets)
            MaintenanceTargets.Add(new MaintenanceRow(target));
        MaintenanceSpaceText.Text = FormatMaintenanceBytes(scan.ReclaimableBytes);
        MaintenanceFilesText.Text = scan.FileCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        MaintenanceLastScanText.Text = Localization.LocalizationService.Current.Format(
            "UI.MainWindow.Derniere.analyse.0.HH.mm.ss.1",
            scan.Timestamp, FormatMaintenanceDuration(elapsed));
        // Counts targets that cannot be cleaned; the value is only shown in the partial branch.
        // For example, 5 targets with 2 not cleanable passes 2 to the title format.
        var protectedCount = scan.Targets.Count(target => !target.CanClean);
        if (scan.IsComplete)
        {
            MaintenanceAnalysisStateText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Complete");
            MaintenanceAnalysisStateText.Foreground = CreateBrush(Color.FromRgb(109, 215, 168));
            MaintenanceStatusTitleText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Analyse.reelle.terminee");
            MaintenanceStatusText.Text = Localization.LocalizationService.Current.Format(
                "UI.MainWindow.Duree.mesuree.0.1.N0.element.s.comptes.Selectionne.les.cat",
                FormatMaintenanceDuration(elapsed), scan.FileCount);
        }
        else
        {
            MaintenanceAnalysisStateText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Partielle");
            MaintenanceAnalysisStateText.Foreground = CreateBrush(Color.FromRgb(245, 196, 81));
            MaintenanceStatusTitleText.Text = Localization.LocalizationService.Current.Format("UI.MainWindow.0.categorie.s.protegee.s", protectedCount);
            MaintenanceStatusText.Text = Localization.LocalizationService.Current.Format(
                "UI.MainWindow.Duree.mesuree.0.1.N0.element.s.comptes.Les.categories.dont",
                FormatMaintenanceDuration(elapsed), scan.FileCount);
        }
        // Enabled when at least one target is cleanable, whether or not the scan was complete.
        MaintenanceCleanButton.IsEnabled = scan.Targets.Any(target => target.CanClean);
    }

    /// <summary>
    /// Only one dialog can be pending. A dialog still open is first resolved as false, so its
    /// awaiting caller continues as if cancelled. The destructive flag switches the confirm button
    /// and icon to the red palette, and a null cancelText falls back to the localized default.
    /// </summary>
    private Task<bool> ShowMaintenanceDialogAsync(string title, string body, string primaryText, bool showCancel, string icon, bool destructive = false, string? cancelText = null)
    {
        _maintenanceDialogCompletion?.TrySetResult(false);
        MaintenanceDialogTitleText.Text = title;
        MaintenanceDialogBodyText.Text = body;
        MaintenanceDialogConfirmButton.Content = primaryText;
        MaintenanceDialogCancelButton.Content = cancelText ?? Localization.LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Annuler");
        MaintenanceDialogCancelButton.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
        MaintenanceDialogIconText.Text = icon;
        MaintenanceDialogConfirmButton.Background = CreateBrush(destructive ? Color.FromRgb(53, 23, 25) : Color.FromRgb(58, 24, 35));
        MaintenanceDialogConfirmButton.Foreground = CreateBrush(destructive ? Color.FromRgb(255, 107, 107) : Color.FromRgb(255, 177, 205));
        MaintenanceDialogConfirmButton.BorderBrush = CreateBrush(destructive ? Color.FromRgb(122, 48, 48) : Color.FromRgb(122, 45, 77));
        MaintenanceDialogIconText.Foreground = CreateBrush(destructive ? Color.FromRgb(255, 107, 107) : Color.FromRgb(255, 90, 157));
        MaintenanceDialogOverlay.Visibility = Visibility.Visible;
        // RunContinuationsAsynchronously keeps the awaiting caller from running inline inside the
        // button's click handler when TrySetResult is called.
        _maintenanceDialogCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _maintenanceDialogCompletion.Task;
    }

    private void MaintenanceDialogConfirm_Click(object sender, RoutedEventArgs eventArgs) => CloseMaintenanceDialog(true);
    private void MaintenanceDialogCancel_Click(object sender, RoutedEventArgs eventArgs) => CloseMaintenanceDialog(false);

    /// <summary>
    /// The field is cleared before completing, so a second click on the same dialog finds null and
    /// does nothing. TrySetResult also tolerates a task that is already completed.
    /// </summary>
    private void CloseMaintenanceDialog(bool result)
    {
        MaintenanceDialogOverlay.Visibility = Visibility.Collapsed;
        var completion = _maintenanceDialogCompletion;
        _maintenanceDialogCompletion = null;
        completion?.TrySetResult(result);
    }

    /// <summary>
    /// Task.Run keeps the file-system scan off the UI thread. The stopwatch starts inside the task,
    /// so only Analyze itself is timed and thread-pool scheduling delay is excluded.
    /// CancellationToken.None means a started scan always runs to the end.
    /// </summary>
    private async Task<(MaintenanceScanResult Scan, TimeSpan Elapsed)> MeasureMaintenanceScanAsync()
    {
        return await Task.Run(() =>
        {
            var timer = Stopwatch.StartNew();
            var result = _maintenance.Analyze(CancellationToken.None);
            timer.Stop();
            return (result, timer.Elapsed);
        });
    }

    /// <summary>
    /// From one second up, the time is shown in seconds with two decimals, for example 1.234 s
    /// becomes "1.23 s". Below that it is shown in milliseconds, floored at 0.01 so a near-zero
    /// duration never shows as zero.
    /// </summary>
    private static string FormatMaintenanceDuration(TimeSpan elapsed) =>
        elapsed.TotalSeconds >= 1
            ? $"{elapsed.TotalSeconds:0.00} s"
            : Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.00.ms", Math.Max(0.01, elapsed.TotalMilliseconds));

    /// <summary>
    /// Uses binary 1024 steps. For example, 1,572,864 bytes is 1.5 × 1024², so it takes the Mo
    /// branch with the value 1.5. Zero and negative counts return "0 o", and values under 1024 are
    /// printed as whole bytes.
    /// </summary>
    private static string FormatMaintenanceBytes(long bytes)
    {
        if (bytes <= 0) return "0 o";
        double value = bytes;
        if (value >= 1024 * 1024 * 1024) return Localization.LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.00.Go", value / 1024 / 1024 / 1024);
        if (value >= 1024 * 1024) return Localization.LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.0.Mo", value / 1024 / 1024);
        if (value >= 1024) return Localization.LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.Ko", value / 1024);
        return $"{value:0} o";
    }

    // Fenêtre de surveillance

    private void SetMonitoringWindowSelection()
    {
        // Each button's Tag is parsed as minutes with the invariant culture and compared with the
        // current window. A missing or non-integer Tag leaves that button unselected; for example,
        // Tag "5" with a five-minute window gets highlighted.
        foreach (var button in new[] { OneMinuteButton, FiveMinutesButton, ThirtyMinutesButton })
        {
            var selected = int.TryParse(button.Tag?.ToString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var minutes) && minutes == (int)_monitoringWindow;
            button.Background = selected ? CreateBrush(Color.FromRgb(39, 21, 34)) : Brushes.Transparent;
            button.Foreground = selected ? Brushes.White : CreateBrush(Color.FromRgb(185, 189, 202));
        }
    }

    // Tableau de bord

    private void RenderHealth(DashboardSnapshot dashboard)
    {
        // Severity is sorted descending, then oldest alert first, so alerts[0] is the most severe
        // and longest-standing one. Each branch below returns as soon as it matches, giving the
        // priority order.
        var alerts = dashboard.ActiveAlerts.OrderByDescending(alert => alert.Severity).ThenBy(alert => alert.FirstObserved).ToArray();
        if (alerts.Length > 0)
        {
            var primary = alerts[0];
            // The singular key is used for exactly one alert. The critical tone applies only when
            // the top alert is Critical; every other severity shows the attention tone.
            SetOverallStatus(alerts.Length == 1 ? Localization.LocalizationService.Current.Get("UI.MainWindow.1.point.a.surveiller") : Localization.LocalizationService.Current.Format("UI.MainWindow.0.points.a.surveiller", alerts.Length), primary.Severity == AlertSeverity.Critical ? DashboardHealthTone.Critical : DashboardHealthTone.Attention);
            DiagnosticTitleText.Text = Translate(primary.Severity) + " · " + primary.Message;
            DiagnosticDetailText.Text = FormatAlertDetail(primary);
            return;
        }

        // Only reached with no active alerts. Just the first collection error is described, as a
        // friendly message for its component.
        if (dashboard.CollectionErrors.Count > 0)
        {
            var primary = dashboard.CollectionErrors[0];
            SetOverallStatus(Localization.LocalizationService.Current.Get("UI.MainWindow.Donnees.partielles"), DashboardHealthTone.Partial);
            DiagnosticTitleText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Collecte.incomplete");
            DiagnosticDetailText.Text = HardwareCollectionErrorPresentation.FriendlyMessage(primary.Component);
            return;
        }

        // When the service supplies a diagnostic, it takes precedence over the local threshold
        // checks below.
        if (dashboard.Diagnostic is { } diagnostic)
        {
            RenderDiagnostic(diagnostic);
            return;
        }

        var issues = EvaluateLocalIssues(dashboard.System);
        if (issues.Count > 0)
        {
            SetOverallStatus(issues.Count == 1 ? Localization.LocalizationService.Current.Get("UI.MainWindow.1.point.a.surveiller") : Localization.LocalizationService.Current.Format("UI.MainWindow.0.points.a.surveiller", issues.Count), DashboardHealthTone.Attention);
            DiagnosticTitleText.Text = issues[0].Title;
            DiagnosticDetailText.Text = issues[0].Detail;
            return;
        }

        SetOverallStatus(Localization.LocalizationService.Current.Get("UI.MainWindow.PC.OK"), DashboardHealthTone.Healthy);
        DiagnosticTitleText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Aucune.alerte.immediate");
        DiagnosticDetailText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Les.principaux.releves.sont.dans.une.zone.normale");
    }

    /// <summary>
    /// A Healthy status returns early. Any other status maps to a label and tone, and a status not
    /// listed falls back to Partial.
    /// </summary>
    private void RenderDiagnostic(DiagnosticResult diagnostic)
    {
        if (diagnostic.Status == DiagnosticStatus.Healthy)
        {
            SetOverallStatus(Localization.LocalizationService.Current.Get("UI.MainWindow.PC.OK"), DashboardHealthTone.Healthy);
            DiagnosticTitleText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Aucune.alerte.immediate");
            DiagnosticDetailText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Le.service.Sentinel.ne.detecte.actuellement.aucune.anomali");
            return;
        }

        // Null when the diagnostic has no findings; that case shows the unavailable components,
        // comma-joined, or a generic message when there are none.
        var primary = diagnostic.Findings.FirstOrDefault();
        var label = diagnostic.Status switch
        {
            DiagnosticStatus.Critical => Localization.LocalizationService.Current.Get("UI.MainWindow.Etat.critique"),
            DiagnosticStatus.Attention => Localization.LocalizationService.Current.Get("UI.MainWindow.Attention.requise"),
            _ => Localization.LocalizationService.Current.Get("UI.MainWindow.Donnees.partielles")
        };
        var tone = diagnostic.Status switch
        {
            DiagnosticStatus.Critical => DashboardHealthTone.Critical,
            DiagnosticStatus.Attention => DashboardHealthTone.Attention,
            _ => DashboardHealthTone.Partial
        };
        SetOverallStatus(label, tone);
        if (primary is null)
        {
            DiagnosticTitleText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Diagnostic.incomplet");
            DiagnosticDetailText.Text = diagnostic.UnavailableComponents.Count > 0
                ? Localization.LocalizationService.Current.Format("UI.MainWindow.Donnees.indisponibles.0", string.Join(", ", diagnostic.UnavailableComponents))
                : Localization.LocalizationService.Current.Get("UI.MainWindow.Certaines.verifications.n.ont.pas.pu.etre.terminees");
            return;
        }

        DiagnosticTitleText.Text = primary.Message;
        // A blank recommended action shows the source alone; otherwise the source and the action
        // share one format.
        DiagnosticDetailText.Text = string.IsNullOrWhiteSpace(primary.RecommendedAction)
            ? Localization.LocalizationService.Current.Format("UI.MainWindow.Source.0", primary.Source)
            : Localization.LocalizationService.Current.Format("UI.MainWindow.Source.0.1.981", primary.Source, primary.RecommendedAction);
    }

    /// <summary>
    /// Builds issues in a fixed order (CPU, GPU, memory, disk), and RenderHealth displays the first
    /// one. A CPU reading that is null, non-finite or outside 5–125 °C counts as unavailable rather
    /// than high, so 130 reports "unavailable". A valid reading of 85 or more reports "high".
    /// </summary>
    private static List<Issue> EvaluateLocalIssues(SystemSnapshot s)
    {
        var issues = new List<Issue>();
        if (!IsValidTemperature(s.CpuTemperatureC))
            issues.Add(new Issue(Localization.LocalizationService.Current.Get("UI.MainWindow.Temperature.CPU.indisponible"), Localization.LocalizationService.Current.Get("UI.MainWindow.Sentinel.ne.peut.pas.confirmer.l.etat.thermique.du.CPU")));
        else if (s.CpuTemperatureC is >= 85)
            issues.Add(new Issue(Localization.LocalizationService.Current.Get("UI.MainWindow.Temperature.CPU.elevee"), Localization.LocalizationService.Current.Format("UI.MainWindow.Le.CPU.est.actuellement.a.0.0.C", s.CpuTemperatureC)));
        // A missing GPU temperature is only an issue when a GPU name is present and does not
        // contain "non détect". Otherwise the check falls through to the 85-degree test, which is
        // false for null.
        if (!string.IsNullOrWhiteSpace(s.GpuName) && !s.GpuName.Contains("non détect", StringComparison.OrdinalIgnoreCase) && !IsValidTemperature(s.GpuTemperatureC))
            issues.Add(new Issue(Localization.LocalizationService.Current.Get("UI.MainWindow.Temperature.GPU.indisponible"), Localization.LocalizationService.Current.Get("UI.MainWindow.Sentinel.ne.peut.pas.confirmer.l.etat.thermique.du.GPU")));
        else if (s.GpuTemperatureC is >= 85)
            issues.Add(new Issue(Localization.LocalizationService.Current.Get("UI.MainWindow.Temperature.GPU.elevee"), Localization.LocalizationService.Current.Format("UI.MainWindow.Le.GPU.est.actuellement.a.0.0.C", s.GpuTemperatureC)));
        // Memory load of 90 percent or more is flagged.
        if (s.MemoryLoadPercent >= 90)
            issues.Add(new Issue(Localization.LocalizationService.Current.Get("UI.MainWindow.RAM.tres.utilisee"), Localization.LocalizationService.Current.Format("UI.MainWindow.La.memoire.est.utilisee.a.0.0", s.MemoryLoadPercent)));
        // Only the fullest drive at or above 90 percent is reported. For example, drives at 92 and
        // 95 percent give the 95 percent drive.
        var disk = s.Drives.OrderByDescending(d => d.UsedPercent).FirstOrDefault(d => d.UsedPercent >= 90);
        if (disk is not null) issues.Add(new Issue(Localization.LocalizationService.Current.Get("UI.MainWindow.Stockage.presque.plein"), Localization.LocalizationService.Current.Format("UI.MainWindow.Le.disque.0.est.utilise.a.1.0", disk.Name, disk.UsedPercent)));
        return issues;
    }

    /// <summary>
    /// An acknowledged alert is still displayed while its condition lasts, with an extra note.
    /// Otherwise the fourth format argument is empty.
    /// </summary>
    private static string FormatAlertDetail(SentinelAlert alert)
    {
        var metric = FormatAlertMetric(alert);
        var acknowledged = alert.IsAcknowledged ? Localization.LocalizationService.Current.Get("UI.MainWindow.Alerte.acquittee.mais.condition.toujours.active") : string.Empty;
        return Localization.LocalizationService.Current.Format("UI.MainWindow.Source.0.1.2.3", alert.Source, metric, alert.RecommendedAction, acknowledged);
    }

    private static string FormatAlertMetric(SentinelAlert alert)
    {
        // With no value or a non-finite one, no metric is shown. With no usable threshold, only
        // the measured value is shown.
        if (alert.Value is not { } value || !double.IsFinite(value)) return string.Empty;
        var current = FormatMetric(value, alert.Unit);
        if (alert.Threshold is not { } threshold || !double.IsFinite(threshold)) return Localization.LocalizationService.Current.Format("UI.MainWindow.Mesure.0", current);
        var limit = FormatMetric(threshold, alert.Unit);
        return Localization.LocalizationService.Current.Format("UI.MainWindow.Mesure.0.seuil.1", current, limit);
    }

    private static string FormatMetric(double value, string? unit)
    {
        // Byte values of 1 GiB or more use Go with two decimals, and anything smaller uses Mo. For
        // example, 536,870,912 bytes gives 512 Mo.
        if (string.Equals(unit, "octets", StringComparison.OrdinalIgnoreCase))
            return value >= 1024 * 1024 * 1024 ? Localization.LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.00.Go", value / 1024 / 1024 / 1024) : Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.Mo", value / 1024 / 1024);
        // Other units are printed with at most two decimals, followed by the unit when there is
        // one.
        return string.IsNullOrWhiteSpace(unit) ? value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : $"{value:0.##} {unit}";
    }

    /// <summary>
    /// Information and Warning return fixed strings, while Major and Critical are localized. An
    /// unlisted value falls back to the enum name.
    /// </summary>
    private static string Translate(AlertSeverity severity) => severity switch
    {
        AlertSeverity.Information => "Information",
        AlertSeverity.Warning => "Attention",
        AlertSeverity.Major => Localization.LocalizationService.Current.Get("UI.MainWindow.Important"),
        AlertSeverity.Critical => Localization.LocalizationService.Current.Get("UI.MainWindow.Critique"),
        _ => severity.ToString()
    };

    private void SetOverallStatus(string text, DashboardHealthTone tone)
    {
        // Each tone maps to four colors: badge background, border, dot and text. Healthy, and any
        // tone not listed, gets the green set.
        var (background, border, dot, foreground) = tone switch
        {
            DashboardHealthTone.Attention => (
                Color.FromRgb(42, 33, 18),
                Color.FromRgb(90, 66, 29),
                Color.FromRgb(245, 196, 81),
                Color.FromRgb(255, 217, 122)),
            DashboardHealthTone.Critical => (
                Color.FromRgb(42, 21, 24),
                Color.FromRgb(92, 37, 43),
                Color.FromRgb(255, 107, 118),
                Color.FromRgb(255, 160, 168)),
            DashboardHealthTone.Partial => (
                Color.FromRgb(32, 34, 43),
                Color.FromRgb(53, 56, 70),
                Color.FromRgb(168, 173, 188),
                Color.FromRgb(207, 210, 220)),
            _ => (
                Color.FromRgb(21, 34, 29),
                Color.FromRgb(36, 69, 54),
                Color.FromRgb(109, 215, 168),
                Color.FromRgb(167, 231, 200))
        };
        OverallStatusText.Text = text;
        OverallStatusBadge.Background = CreateBrush(background);
        OverallStatusBadge.BorderBrush = CreateBrush(border);
        OverallStatusDot.Fill = CreateBrush(dot);
        OverallStatusText.Foreground = CreateBrush(foreground);
    }

    private static SolidColorBrush CreateBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable, so WPF skips change tracking and the brush can be
        // used from other threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A temperature is valid only when it is present, finite and between 5 and 125 inclusive.
    /// </summary>
    private static bool IsValidTemperature(double? value) => value is { } t && double.IsFinite(t) && t is >= 5 and <= 125;
    /// <summary>
    /// Requires both values, both finite, used at least 0 and total above 0 so the division is
    /// defined. The result is clamped, so 9000 of 8000 MB gives 112.5, which becomes 100.
    /// </summary>
    private static double? GpuMemoryPercent(MonitoringSample sample) => sample.GpuMemoryUsedMb is { } used && sample.GpuMemoryTotalMb is { } total && double.IsFinite(used) && double.IsFinite(total) && used >= 0 && total > 0 ? Math.Clamp(used / total * 100, 0, 100) : null;
    /// <summary>
    /// Returns the original value unchanged when it lies in 0–100, otherwise null.
    /// </summary>
    private static double? ValidPercent(double? value) => value is { } percent && double.IsFinite(percent) && percent is >= 0 and <= 100 ? value : null;
    private static double? ValidTemperature(double? value) => IsValidTemperature(value) ? value : null;
    /// <summary>
    /// Frequencies are accepted from 1 to 10000 inclusive; anything else becomes null.
    /// </summary>
    private static double? ValidFrequency(double? value) => value is { } frequency && double.IsFinite(frequency) && frequency is >= 1 and <= 10000 ? value : null;
}
