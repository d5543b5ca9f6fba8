/*
 * Runs the maintenance scan on a worker thread and renders its result, shows a reusable in-window
 * confirmation overlay whose answer is awaited as a Task, and picks the dashboard health badge and
 * diagnostic text. Health sources are tried in a fixed order: active alerts, then collection
 * errors, then the service diagnostic, then thresholds checked locally on the system snapshot. The
 * first source with something to report sets the badge and both text lines, and later sources are
 * skipped. Shared state includes the busy flag, the last scan result, the pending dialog
 * completion and the selected monitoring window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sentinel.App.Localization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Maintenance;
using Sentinel.Core.Models;
using Sentinel.Core.Monitoring;

namespace Sentinel.App;

public partial class MainWindow
{
    // ── Maintenance ──────────────────────────────────────────────

    private async void AnalyzeMaintenance_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The handler only awaits the Task-returning method; failures of the scan itself are
        // caught inside that method.
        await AnalyzeMaintenanceAsync();
    }

    private async Task AnalyzeMaintenanceAsync()
    {
        // Re-entrancy guard: a second click while a scan is running returns at once. The flag is
        // read and written only on the UI thread, before and after the await.
        if (_maintenanceBusy)
        {
            return;
        }

        // Both buttons are disabled during the scan. Only the analyse button is re-enabled in
        // finally; the clean button's state is set by RenderMaintenance on success, so after a
        // failed scan it stays disabled.
        _maintenanceBusy = true;
        MaintenanceAnalyzeButton.IsEnabled = false;
        MaintenanceCleanButton.IsEnabled = false;
        MaintenanceStatusTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Analyse.en.cours");
        MaintenanceStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Sentinel.parcourt.uniquement.les.emplacements.de.maintenan");

        try
        {
            // The scan runs on a worker thread. The await resumes on the UI thread, so the
            // controls below can be touched directly.
            var result = await MeasureMaintenanceScanAsync();
            // The result is stored before rendering, and the home page status is updated from this
            // same object.
            _lastMaintenanceScan = result.Scan;
            RenderMaintenance(result.Scan, result.Elapsed);
            // Update the home page cleaning status with the same scan result
            AccueilPage.UpdateCleaningStatus(_lastMaintenanceScan);
        }
        catch (Exception ex)
        {
            MaintenanceStatusTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Analyse.impossible");
            // GetBaseException shows the innermost exception's message, not that of a wrapping
            // exception.
            MaintenanceStatusText.Text = ex.GetBaseException().Message;
            MaintenanceAnalysisStateText.Text = LocalizationService.Current.Get("UI.MainWindow.Erreur");
            MaintenanceAnalysisStateText.Foreground = CreateBrush(Color.FromRgb(255, 157, 189));
        }
        finally
        {
            // Runs on success and failure alike, so the guard can never stay set.
            _maintenanceBusy = false;
            MaintenanceAnalyzeButton.IsEnabled = true;
        }
    }

    private void RenderMaintenance(MaintenanceScanResult scan, TimeSpan elapsed)
    {
        // The rows are rebuilt from scratch, so they reflect only the latest scan.
        MaintenanceTargets.Clear();
        foreach (var target in scan.Targets)
        {
            MaintenanceTargets.Add(new MaintenanceRow(target));
        }

        MaintenanceSpaceText.Text = FormatMaintenanceBytes(scan.ReclaimableBytes);
        MaintenanceFilesText.Text = scan.FileCount.ToString("N0", CultureInfo.CurrentCulture);
        MaintenanceLastScanText.Text = LocalizationService.Current.Format("UI.MainWindow.Derniere.analyse.0.HH.mm.ss.1", scan.Timestamp, FormatMaintenanceDuration(elapsed));
        // Counts targets that cannot be cleaned; this count is used only in the partial-scan
        // message.
        var protectedCategories = scan.Targets.Count(target => !target.CanClean);
        // A complete scan gets a green state label; a partial one gets amber, and its title
        // reports the number of protected categories.
        if (scan.IsComplete)
        {
            MaintenanceAnalysisStateText.Text = LocalizationService.Current.Get("UI.MainWindow.Complete");
            MaintenanceAnalysisStateText.Foreground = CreateBrush(Color.FromRgb(109, 215, 168));
            MaintenanceStatusTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Analyse.reelle.terminee");
            MaintenanceStatusText.Text = LocalizationService.Current.Format("UI.MainWindow.Duree.mesuree.0.1.N0.element.s.comptes.Selectionne.les.cat", FormatMaintenanceDuration(elapsed), scan.FileCount);
        }
        else
        {
            MaintenanceAnalysisStateText.Text = LocalizationService.Current.Get("UI.MainWindow.Partielle");
            MaintenanceAnalysisStateText.Foreground = CreateBrush(Color.FromRgb(245, 196, 81));
            MaintenanceStatusTitleText.Text = LocalizationService.Current.Format("UI.MainWindow.0.categorie.s.protegee.s", protectedCategories);
            MaintenanceStatusText.Text = LocalizationService.Current.Format("UI.MainWindow.Duree.mesuree.0.1.N0.element.s.comptes.Les.categories.dont", FormatMaintenanceDuration(elapsed), scan.FileCount);
        }
        // Cleaning is offered only if at least one target can be cleaned. With zero targets the
        // button stays disabled.
        MaintenanceCleanButton.IsEnabled = scan.Targets.Any(target => target.CanClean);
    }

    // ── Maintenance dialog ───────────────────────────────────────

    private Task<bool> ShowMaintenanceDialogAsync(string title, string body, string primaryText, bool showCancel, string icon, bool destructive = false, string? cancelText = null)
    {
        // If an earlier dialog is still open, its awaiting caller receives false before the
        // overlay is reused, so that caller does not wait forever.
        _maintenanceDialogCompletion?.TrySetResult(false);

        MaintenanceDialogTitleText.Text = title;
        MaintenanceDialogBodyText.Text = body;
        MaintenanceDialogConfirmButton.Content = primaryText;
        // Without an explicit cancel caption, the shared localized cancel text is used.
        MaintenanceDialogCancelButton.Content = cancelText ?? LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Annuler");
        MaintenanceDialogCancelButton.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
        MaintenanceDialogIconText.Text = icon;
        // Destructive actions get a red palette for the button and icon; other actions get the
        // pink accent palette.
        MaintenanceDialogConfirmButton.Background = destructive
            ? CreateBrush(Color.FromRgb(53, 23, 25))
            : CreateBrush(Color.FromRgb(58, 24, 35));
        MaintenanceDialogConfirmButton.Foreground = destructive
            ? CreateBrush(Color.FromRgb(255, 107, 107))
            : CreateBrush(Color.FromRgb(255, 177, 205));
        MaintenanceDialogConfirmButton.BorderBrush = destructive
            ? CreateBrush(Color.FromRgb(122, 48, 48))
            : CreateBrush(Color.FromRgb(122, 45, 77));
        MaintenanceDialogIconText.Foreground = destructive
            ? CreateBrush(Color.FromRgb(255, 107, 107))
            : CreateBrush(Color.FromRgb(255, 90, 157));
        MaintenanceDialogOverlay.Visibility = Visibility.Visible;

        // RunContinuationsAsynchronously keeps the caller's code after its await from running
        // inline inside the button click that completes the task.
        _maintenanceDialogCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _maintenanceDialogCompletion.Task;
    }

    private void MaintenanceDialogConfirm_Click(object sender, RoutedEventArgs eventArgs) => CloseMaintenanceDialog(true);
    private void MaintenanceDialogCancel_Click(object sender, RoutedEventArgs eventArgs) => CloseMaintenanceDialog(false);

    private void CloseMaintenanceDialog(bool result)
    {
        // The field is cleared before the task is completed, so a second click finds no pending
        // dialog and does nothing.
        MaintenanceDialogOverlay.Visibility = Visibility.Collapsed;
        var completion = _maintenanceDialogCompletion;
        _maintenanceDialogCompletion = null;
        completion?.TrySetResult(result);
    }

    private async Task<(MaintenanceScanResult Scan, TimeSpan Elapsed)> MeasureMaintenanceScanAsync()
    {
        return await Task.Run(() =>
        {
            // The stopwatch covers only the Analyze call on the worker thread, not the time spent
            // rendering.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var scan = _maintenance.Analyze();
            stopwatch.Stop();
            return (scan, stopwatch.Elapsed);
        });
    }

    // ── Misc helpers ─────────────────────────────────────────────

    private static string FormatMaintenanceDuration(TimeSpan elapsed)
    {
        // One second or more shows seconds with two decimals, e.g. 2.345 s becomes 2.35 s. The
        // interpolation uses the current culture's decimal separator.
        if (elapsed.TotalSeconds >= 1)
        {
            return $"{elapsed.TotalSeconds:0.00} s";
        }

        // Below one second, milliseconds are shown with a floor of 0.01, so a zero elapsed time
        // never displays as zero.
        return LocalizationService.Current.Format("UI.MainWindow.0.0.00.ms", Math.Max(0.01, elapsed.TotalMilliseconds));
    }

    private static string FormatMaintenanceBytes(long bytes)
    {
        // Zero or negative sizes short-circuit to a fixed zero label.
        if (bytes <= 0)
        {
            return "0 o";
        }

        // Binary units are used. For example, 1,610,612,736 bytes is at least 1024³, so it is
        // shown as 1.5 in the gigabyte format. 5,242,880 bytes is divided by 1024² and gives 5 in
        // the megabyte format.
        double value = bytes;
        if (value >= 1024 * 1024 * 1024)
        {
            return LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.00.Go", value / (1024 * 1024 * 1024));
        }

        if (value >= 1024 * 1024)
        {
            return LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.0.Mo", value / (1024 * 1024));
        }

        if (value >= 1024)
        {
            return LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.Ko", value / 1024);
        }

        // Values under 1024 are shown as whole bytes.
        return $"{value:0} o";
    }

    // ── Settings / monitoring window ─────────────────────────────

    private void SetMonitoringWindowSelection()
    {
        // Each button's Tag holds a window length in seconds. A button is highlighted when its
        // parsed Tag equals _monitoringWindow converted to int. A missing or non-numeric Tag
        // leaves the button unselected.
        foreach (var button in new[] { OneMinuteButton, FiveMinutesButton, ThirtyMinutesButton })
        {
            var selected = int.TryParse(button.Tag?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
                && seconds == (int)_monitoringWindow;
            button.Background = selected ? CreateBrush(Color.FromRgb(39, 21, 34)) : Brushes.Transparent;
            button.Foreground = selected ? Brushes.White : CreateBrush(Color.FromRgb(185, 189, 202));
        }
    }

    // ── Dashboard health ─────────────────────────────────────────

    private void RenderHealth(DashboardSnapshot dashboard)
    {
        // Active alerts always win: the most severe, then the oldest, is shown.
        var activeAlerts = dashboard.ActiveAlerts
            .OrderByDescending(alert => alert.Severity)
            .ThenBy(alert => alert.FirstObserved)
            .ToArray();

        // With one alert a singular text is used; with several, the count is shown. The tone is
        // Critical only if the top alert is Critical, so Major and lower alerts all show as
        // Attention.
        if (activeAlerts.Length > 0)
        {
            var alert = activeAlerts[0];
            SetOverallStatus(
                activeAlerts.Length == 1
                    ? LocalizationService.Current.Get("UI.MainWindow.1.point.a.surveiller")
                    : LocalizationService.Current.Format("UI.MainWindow.0.points.a.surveiller", activeAlerts.Length),
                alert.Severity == AlertSeverity.Critical ? DashboardHealthTone.Critical : DashboardHealthTone.Attention);
            // The severity label and the translated alert message form the title.
            DiagnosticTitleText.Text = Translate(alert.Severity) + " · " + LocalizationService.Current.Translate(alert.Message);
            DiagnosticDetailText.Text = FormatAlertDetail(alert);
            // Returning here skips collection errors, the diagnostic and local checks.
            return;
        }

        // An incomplete collection is not a health verdict.
        if (dashboard.CollectionErrors.Count > 0)
        {
            // Only the first collection error is described, by component.
            var error = dashboard.CollectionErrors[0];
            SetOverallStatus(LocalizationService.Current.Get("UI.MainWindow.Donnees.partielles"), DashboardHealthTone.Partial);
            DiagnosticTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Collecte.incomplete");
            DiagnosticDetailText.Text = HardwareCollectionErrorPresentation.FriendlyMessage(error.Component);
            return;
        }

        // A service diagnostic, when present, takes over from local evaluation.
        var diagnostic = dashboard.Diagnostic;
        if (diagnostic is not null)
        {
            RenderDiagnostic(diagnostic);
            return;
        }

        // Last resort: thresholds checked directly on the system snapshot.
        var localIssues = EvaluateLocalIssues(dashboard.System);
        if (localIssues.Count > 0)
        {
            SetOverallStatus(
                localIssues.Count == 1
                    ? LocalizationService.Current.Get("UI.MainWindow.1.point.a.surveiller")
                    : LocalizationService.Current.Format("UI.MainWindow.0.points.a.surveiller", localIssues.Count),
                DashboardHealthTone.Attention);
            // Issues are listed in the order CPU, GPU, RAM, storage, so the first one found is the
            // one displayed.
            DiagnosticTitleText.Text = localIssues[0].Title;
            DiagnosticDetailText.Text = localIssues[0].Detail;
        }
        else
        {
            SetOverallStatus(LocalizationService.Current.Get("UI.MainWindow.PC.OK"), DashboardHealthTone.Healthy);
            DiagnosticTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucune.alerte.immediate");
            DiagnosticDetailText.Text = LocalizationService.Current.Get("UI.MainWindow.Les.principaux.releves.sont.dans.une.zone.normale");
        }
    }

    private void RenderDiagnostic(DiagnosticResult diagnostic)
    {
        // Normal status shows the same healthy badge as the local fallback, with service-specific
        // detail text.
        if (diagnostic.Status == DiagnosticStatus.Normal)
        {
            SetOverallStatus(LocalizationService.Current.Get("UI.MainWindow.PC.OK"), DashboardHealthTone.Healthy);
            DiagnosticTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucune.alerte.immediate");
            DiagnosticDetailText.Text = LocalizationService.Current.Get("UI.MainWindow.Le.service.Sentinel.ne.detecte.actuellement.aucune.anomali");
            return;
        }

        // Only the first finding is shown; it may be null when the diagnostic has no findings.
        var finding = diagnostic.Findings.FirstOrDefault();
        // Any non-Normal status other than Attention or Critical is shown as partial data, with
        // the matching grey tone chosen below.
        var label = diagnostic.Status switch
        {
            DiagnosticStatus.Attention => LocalizationService.Current.Get("UI.MainWindow.Attention.requise"),
            DiagnosticStatus.Critical => LocalizationService.Current.Get("UI.MainWindow.Etat.critique"),
            _ => LocalizationService.Current.Get("UI.MainWindow.Donnees.partielles")
        };
        var tone = diagnostic.Status switch
        {
            DiagnosticStatus.Attention => DashboardHealthTone.Attention,
            DiagnosticStatus.Critical => DashboardHealthTone.Critical,
            _ => DashboardHealthTone.Partial
        };
        SetOverallStatus(label, tone);

        // Without a finding, the detail names the unavailable components if any were listed,
        // otherwise it shows a generic incomplete-check text.
        if (finding is null)
        {
            DiagnosticTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Diagnostic.incomplet");
            DiagnosticDetailText.Text = diagnostic.UnavailableComponents.Count > 0
                ? LocalizationService.Current.Format("UI.MainWindow.Donnees.indisponibles.0", string.Join(", ", diagnostic.UnavailableComponents))
                : LocalizationService.Current.Get("UI.MainWindow.Certaines.verifications.n.ont.pas.pu.etre.terminees");
        }
        else
        {
            DiagnosticTitleText.Text = finding.Message;
            // A blank recommended action leaves only the source in the detail line.
            DiagnosticDetailText.Text = string.IsNullOrWhiteSpace(finding.RecommendedAction)
                ? LocalizationService.Current.Format("UI.MainWindow.Source.0", finding.Source)
                : LocalizationService.Current.Format("UI.MainWindow.Source.0.1.981", finding.Source, finding.RecommendedAction);
        }
    }

    private static List<Issue> EvaluateLocalIssues(SystemSnapshot s)
    {
        var issues = new List<Issue>();

        // A missing, non-finite or out-of-range CPU reading (outside 5–125 °C) is reported as
        // unavailable rather than as hot. A valid reading of 85 °C or more is flagged as high; for
        // example, 91.2 is flagged and 130 is reported as unavailable.
        if (!IsValidTemperature(s.CpuTemperatureC))
        {
            issues.Add(new Issue(
                LocalizationService.Current.Get("UI.MainWindow.Temperature.CPU.indisponible"),
                LocalizationService.Current.Get("UI.MainWindow.Sentinel.ne.peut.pas.confirmer.l.etat.thermique.du.CPU")));
        }
        else if (s.CpuTemperatureC is >= 85)
        {
            issues.Add(new Issue(
                LocalizationService.Current.Get("UI.MainWindow.Temperature.CPU.elevee"),
                LocalizationService.Current.Format("UI.MainWindow.Le.CPU.est.actuellement.a.0.0.C", s.CpuTemperatureC)));
        }

        // The GPU is treated as unavailable only when a GPU name is known and does not contain
        // "non détect". The else branch runs whenever that condition fails, including when no name
        // is known, and flags any reading of 85 or more.
        if (!string.IsNullOrWhiteSpace(s.GpuName)
            && !s.GpuName.Contains("non détect", StringComparison.OrdinalIgnoreCase)
            && !IsValidTemperature(s.GpuTemperatureC))
        {
            issues.Add(new Issue(
                LocalizationService.Current.Get("UI.MainWindow.Temperature.GPU.indisponible"),
                LocalizationService.Current.Get("UI.MainWindow.Sentinel.ne.peut.pas.confirmer.l.etat.thermique.du.GPU")));
        }
        else if (s.GpuTemperatureC is >= 85)
        {
            issues.Add(new Issue(
                LocalizationService.Current.Get("UI.MainWindow.Temperature.GPU.elevee"),
                LocalizationService.Current.Format("UI.MainWindow.Le.GPU.est.actuellement.a.0.0.C", s.GpuTemperatureC)));
        }

        // Memory load of 90 % or more is flagged.
        if (s.MemoryLoadPercent >= 90)
        {
            issues.Add(new Issue(
                LocalizationService.Current.Get("UI.MainWindow.RAM.tres.utilisee"),
                LocalizationService.Current.Format("UI.MainWindow.La.memoire.est.utilisee.a.0.0", s.MemoryLoadPercent)));
        }

        // Only the fullest drive at 90 % or more yields an issue. For drives at 95, 92 and 40 %,
        // one issue is added, for the 95 % drive.
        var fullestDrive = s.Drives.OrderByDescending(d => d.UsedPercent).FirstOrDefault(d => d.UsedPercent >= 90);
        if (fullestDrive is not null)
        {
            issues.Add(new Issue(
                LocalizationService.Current.Get("UI.MainWindow.Stockage.presque.plein"),
                LocalizationService.Current.Format("UI.MainWindow.Le.disque.0.est.utilise.a.1.0", fullestDrive.Name, fullestDrive.UsedPercent)));
        }

        return issues;
    }

    private static string FormatAlertDetail(SentinelAlert alert)
    {
        // Either part may be empty: the measurement when there is no usable value, and the
        // acknowledgement when the alert is not acknowledged.
        var measurement = FormatAlertMetric(alert);
        var acknowledgement = alert.IsAcknowledged
            ? LocalizationService.Current.Get("UI.MainWindow.Alerte.acquittee.mais.condition.toujours.active")
            : string.Empty;
        return LocalizationService.Current.Format("UI.MainWindow.Source.0.1.2.3", LocalizationService.Current.Translate(alert.Source), measurement, LocalizationService.Current.Translate(alert.RecommendedAction), acknowledgement);
    }

    private static string FormatAlertMetric(SentinelAlert alert)
    {
        // A missing or non-finite value yields no measurement text at all.
        if (alert.Value is not { } value || !double.IsFinite(value))
        {
            return string.Empty;
        }

        var measured = FormatMetric(value, alert.Unit);
        // Without a finite threshold, only the measured value is shown.
        if (alert.Threshold is not { } threshold || !double.IsFinite(threshold))
        {
            return LocalizationService.Current.Format("UI.MainWindow.Mesure.0", measured);
        }

        var limit = FormatMetric(threshold, alert.Unit);
        return LocalizationService.Current.Format("UI.MainWindow.Mesure.0.seuil.1", measured, limit);
    }

    private static string FormatMetric(double value, string unit)
    {
        // Byte units ("octets", case-insensitive) switch to gigabytes from 1024³ and otherwise to
        // megabytes; for example, 536,870,912 becomes 512 in the megabyte format.
        if (string.Equals(unit, "octets", StringComparison.OrdinalIgnoreCase))
        {
            return value >= 1024d * 1024d * 1024d
                ? LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.00.Go", value / (1024d * 1024d * 1024d))
                : LocalizationService.Current.Format("UI.MainWindow.0.0.Mo", value / (1024d * 1024d));
        }

        // Other units use up to two decimals, e.g. 12.345 with unit "°C" gives "12.35 °C". A blank
        // unit yields the bare number.
        return string.IsNullOrWhiteSpace(unit) ? value.ToString("0.##", CultureInfo.CurrentCulture) : $"{value:0.##} {unit}";
    }

    /// <summary>
    /// The Information and Warning labels are fixed literals, not localized. Unknown enum values
    /// fall back to the enum name.
    /// </summary>
    private static string Translate(AlertSeverity severity) => severity switch
    {
        AlertSeverity.Information => "Information",
        AlertSeverity.Warning => "Attention",
        AlertSeverity.Major => LocalizationService.Current.Get("UI.MainWindow.Important"),
        AlertSeverity.Critical => LocalizationService.Current.Get("UI.MainWindow.Critique"),
        _ => severity.ToString()
    };

    private void SetOverallStatus(string text, DashboardHealthTone tone)
    {
        // Each tone maps to a background, border, dot and text color. The default branch covers
        // Healthy and any other value.
        var (background, border, dot, foreground) = tone switch
        {
            DashboardHealthTone.Attention => (Color.FromRgb(42, 33, 18), Color.FromRgb(90, 66, 29), Color.FromRgb(245, 196, 81), Color.FromRgb(255, 217, 122)),
            DashboardHealthTone.Critical => (Color.FromRgb(42, 21, 24), Color.FromRgb(92, 37, 43), Color.FromRgb(255, 107, 118), Color.FromRgb(255, 160, 168)),
            DashboardHealthTone.Partial => (Color.FromRgb(32, 34, 43), Color.FromRgb(53, 56, 70), Color.FromRgb(168, 173, 188), Color.FromRgb(207, 210, 220)),
            _ => (Color.FromRgb(21, 34, 29), Color.FromRgb(36, 69, 54), Color.FromRgb(109, 215, 168), Color.FromRgb(167, 231, 200))
        };
        OverallStatusText.Text = text;
        OverallStatusBadge.Background = CreateBrush(background);
        OverallStatusBadge.BorderBrush = CreateBrush(border);
        OverallStatusDot.Fill = CreateBrush(dot);
        OverallStatusText.Foreground = CreateBrush(foreground);
    }

    /// <summary>
    /// A new brush is created on every call.
    /// </summary>
    private static SolidColorBrush CreateBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable, so WPF skips change tracking and the brush can be
        // used from other threads.
        brush.Freeze();
        return brush;
    }

    // ── Validation helpers ───────────────────────────────────────

    // Temperature-only validation: keeps a 0 °C or -1 °C sensor reading out of the UI.
    private static bool IsValidTemperature(double? value) => value is { } temperature
        && double.IsFinite(temperature)
        && temperature is >= 5 and <= 125;

    /// <summary>
    /// Returns null when either GPU memory figure is missing or non-finite, when used is negative,
    /// or when total is zero or less, which avoids dividing by zero.
    /// </summary>
    private static double? GpuMemoryPercent(MonitoringSample sample)
    {
        if (sample.GpuMemoryUsedMb is not { } used || sample.GpuMemoryTotalMb is not { } total
            || !double.IsFinite(used) || !double.IsFinite(total) || used < 0 || total <= 0)
        {
            return null;
        }

        // The result is clamped so that used above total shows as 100. For example, 6144 of 8192
        // MB gives 75.
        return Math.Clamp(used / total * 100, 0, 100);
    }

    /// <summary>
    /// Out-of-range percentages become null rather than being clamped, unlike GpuMemoryPercent.
    /// </summary>
    private static double? ValidPercent(double? value) => value is { } percent
        && double.IsFinite(percent) && percent is >= 0 and <= 100 ? value : null;

    /// <summary>
    /// Uses the same 5–125 °C rule as IsValidTemperature, but returns null instead of false.
    /// </summary>
    private static double? ValidTemperature(double? value) => IsValidTemperature(value) ? value : null;

    /// <summary>
    /// Frequencies outside 1–10,000 MHz are treated as invalid readings and become null.
    /// </summary>
    private static double? ValidFrequency(double? value) => value is { } megahertz
        && double.IsFinite(megahertz) && megahertz is >= 1 and <= 10_000 ? value : null;
}
