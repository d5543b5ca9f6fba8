/*
 * Runs the maintenance-cleaning flow and the monitoring-history refresh for the main window.
 * Cleaning needs a previous scan. It takes the selected categories, asks for confirmation, runs
 * the cleaner off the UI thread, then rescans and redraws. It reports what was actually reclaimed,
 * kept or failed. While this runs, the shared _maintenanceBusy flag and the disabled analyze and
 * clean buttons block a second run. History refresh follows the same guard-flag pattern with
 * _synchronizingHistory and redraws only while the monitoring page is visible.
 */
using Sentinel.App.Localization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using WpfApplication = System.Windows.Application;
using Sentinel.Core.Models;
using Sentinel.Core.Processes;
using Sentinel.Core.Drivers;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Services;
using Sentinel.Core.Ipc;
using Sentinel.Core.Maintenance;
using System.Windows.Threading;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    internal enum AppPage
    {
        Accueil,
        Dashboard,
        Monitoring,
        Processes,
        Alerts,
        Storage,
        Startup,
        CleaningHome,
        Maintenance,
        DeepClean,
        Diagnostic,
        Drivers,
        GameMode,
        Ventilateurs,
        Rgb,
        Integrations,
        Settings,
        Automation,
        CrashJournal,
        Health,
        ScheduledCleaning
    }

    private enum DashboardHealthTone { Healthy, Attention, Critical, Partial }

    /// <summary>
    /// The click handler only starts the flow; because the called method is async void, the click
    /// returns at its first await and nothing observes its completion.
    /// </summary>
    private void MaintenanceClean_Click(object sender, RoutedEventArgs eventArgs) => FinishMaintenanceCleaningAsync();

    private async void FinishMaintenanceCleaningAsync()
    {
        // A click while a clean is running, or before any scan exists, does nothing, so there is
        // never a second overlapping run and never a clean without scan data.
        if (_maintenanceBusy || _lastMaintenanceScan is null)
        {
            return;
        }

        // Distinct ensures a category reached through several selected rows is passed to the
        // cleaner only once; rows whose snapshot cannot be cleaned never contribute.
        var categories = MaintenanceTargets
            .Where(row => row.IsSelected && row.Snapshot.CanClean)
            .Select(row => row.Snapshot.Category)
            .Distinct()
            .ToArray();
        if (categories.Length == 0)
        {
            _ = await ShowMaintenanceDialogAsync(
                LocalizationService.Current.Get("UI.MainWindow.Rien.a.nettoyer"),
                LocalizationService.Current.Get("UI.MainWindow.Selectionne.au.moins.une.categorie.contenant.des.elements"),
                "OK",
                false,
                "!");
            return;
        }

        // These targets feed only the confirmation text and totals, while the cleaner receives
        // categories; a target with zero reclaimable bytes, such as one of two targets in a
        // selected category next to a 300 MB one, is left out of the list.
        var targets = _lastMaintenanceScan.Targets
            .Where(target => target.CanClean && target.ReclaimableBytes > 0 && categories.Contains(target.Category))
            .ToArray();
        // These totals are scan estimates shown before cleaning; the figures reported afterwards
        // come from the cleaner's result instead.
        var bytes = targets.Sum(target => target.ReclaimableBytes);
        var itemCount = targets.Sum(target => target.FileCount);
        var summary = string.Join(Environment.NewLine, targets.Select(target => $"• {target.DisplayName}  ·  {FormatMaintenanceBytes(target.ReclaimableBytes)}"));
        var dialogResult = await ShowMaintenanceDialogAsync(
            LocalizationService.Current.Get("UI.DeepCleanPageControl.Confirmer.le.nettoyage"),
            LocalizationService.Current.Format("UI.MainWindow.Sentinel.va.nettoyer.0.1.2.3.4.Environ.5.et.6.N0.element.s", Environment.NewLine, Environment.NewLine, summary, Environment.NewLine, Environment.NewLine, FormatMaintenanceBytes(bytes), itemCount, Environment.NewLine),
            "Nettoyer",
            true,
            icon: "◇");
        if (!dialogResult)
        {
            return;
        }

        // The flag and both buttons are set before the first await below, so neither a new
        // analysis nor a second clean can start while work is in flight; the finally block
        // restores them.
        _maintenanceBusy = true;
        MaintenanceAnalyzeButton.IsEnabled = false;
        MaintenanceCleanButton.IsEnabled = false;
        MaintenanceStatusTitleText.Text = LocalizationService.Current.Get("UI.DeepCleanPageControl.Nettoyage.en.cours");
        MaintenanceStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Sentinel.supprime.uniquement.les.elements.disponibles.Les");

        try
        {
            // The cleaner runs on the thread pool and the code resumes on the UI thread
            // afterwards; the fresh scan makes the page and the home status show the disk as it is
            // after deletion.
            var result = await Task.Run(() => _maintenanceCleaner.Execute(categories));
            var (scan, duration) = await MeasureMaintenanceScanAsync();
            _lastMaintenanceScan = scan;
            RenderMaintenance(scan, duration);
            AccueilPage.UpdateCleaningStatus(_lastMaintenanceScan);

            // The title picks the most serious outcome first. With hard errors 0 and expected
            // skips 3, the "active files kept" title is chosen; with any hard error, the anomaly
            // title wins regardless of skips.
            var inUseCount = result.InUseCount;
            var allowedSkips = result.ExpectedSkipCount;
            var unexpected = result.HardErrorCount;
            MaintenanceStatusTitleText.Text = unexpected > 0
                ? LocalizationService.Current.Get("UI.MainWindow.Nettoyage.termine.avec.une.anomalie")
                : allowedSkips > 0
                    ? LocalizationService.Current.Get("UI.MainWindow.Nettoyage.termine.fichiers.actifs.conserves")
                    : LocalizationService.Current.Get("UI.DeepCleanPageControl.Nettoyage.termine");
            MaintenanceStatusText.Text = LocalizationService.Current.Format("UI.MainWindow.0.N0.fichier.s.1.N0.dossier.s.2.reellement.recuperes.3.Nou", result.DeletedFiles, result.DeletedDirectories, FormatMaintenanceBytes(result.ReclaimedBytes), inUseCount > 0 ? LocalizationService.Current.Format("Cleaning.LockedFiles", inUseCount) : string.Empty, FormatMaintenanceDuration(duration));
            // The detail dialog appears only when something was skipped or failed; a clean run
            // shows its result in the status text alone.
            if (allowedSkips > 0 || unexpected > 0)
            {
                var summaryBuilder = new StringBuilder();
                summaryBuilder.Append(LocalizationService.Current.Format("UI.MainWindow.0.ont.ete.reellement.recuperes.1.2", FormatMaintenanceBytes(result.ReclaimedBytes), Environment.NewLine, Environment.NewLine));
                if (inUseCount > 0)
                {
                    summaryBuilder.Append(LocalizationService.Current.Format("UI.MainWindow.0.N0.fichier.s.etaient.encore.utilises.par.Windows.ou.une", inUseCount, Environment.NewLine, Environment.NewLine));
                }
                var protectedCount = result.Errors.Count(error => error.Kind == MaintenanceCleanErrorKind.Protected);
                if (protectedCount > 0)
                {
                    summaryBuilder.Append(LocalizationService.Current.Format("UI.MainWindow.0.N0.element.s.protege.s.par.Windows.ont.ete.ignores.1.2", protectedCount, Environment.NewLine, Environment.NewLine));
                }
                if (unexpected > 0)
                {
                    // At most four unexpected locations are listed, while the count shown is
                    // HardErrorCount, so six errors give six in the text but four bullets.
                    var details = string.Join(Environment.NewLine, result.Errors
                        .Where(error => error.Kind == MaintenanceCleanErrorKind.Unexpected)
                        .Take(4)
                        .Select(error => $"• {error.Location}"));
                    summaryBuilder.Append(LocalizationService.Current.Format("UI.MainWindow.0.N0.anomalie.s.inhabituelle.s.restent.a.verifier.1.2", unexpected, Environment.NewLine, details));
                }
                else
                {
                    summaryBuilder.Append(LocalizationService.Current.Get("UI.MainWindow.Aucune.suppression.forcee.n.a.ete.tentee.Les.fichiers.rest"));
                }

                _ = await ShowMaintenanceDialogAsync(
                    unexpected > 0 ? LocalizationService.Current.Get("UI.MainWindow.Nettoyage.partiel") : LocalizationService.Current.Get("UI.DeepCleanPageControl.Nettoyage.termine"),
                    summaryBuilder.ToString(),
                    "Compris",
                    false,
                    icon: unexpected > 0 ? "!" : "✓");
            }
        }
        catch (Exception ex)
        {
            // A thrown exception leaves _lastMaintenanceScan as it was, because the rescan
            // assignment above is never reached, and the innermost exception's message is shown.
            MaintenanceStatusTitleText.Text = LocalizationService.Current.Get("UI.DeepCleanPageControl.Nettoyage.impossible");
            MaintenanceStatusText.Text = ex.GetBaseException().Message;
            _ = await ShowMaintenanceDialogAsync(
                LocalizationService.Current.Get("UI.DeepCleanPageControl.Nettoyage.impossible"),
                LocalizationService.Current.Format("UI.MainWindow.Sentinel.a.interrompu.l.operation.sans.forcer.la.suppressi", Environment.NewLine, Environment.NewLine, ex.GetBaseException().Message),
                LocalizationService.Current.Get("UI.SentinelDeviceManagerWindow.Fermer"),
                false,
                icon: "!");
        }
        finally
        {
            _maintenanceBusy = false;
            MaintenanceAnalyzeButton.IsEnabled = true;
            // The comparison with true turns a null scan into false, so the button stays disabled
            // until a scan has a cleanable target with bytes left.
            MaintenanceCleanButton.IsEnabled = _lastMaintenanceScan?.Targets.Any(target => target.CanClean && target.ReclaimableBytes > 0) == true;
        }
    }

    private async Task SynchronizeMonitoringHistoryAsync()
    {
        // A call while another refresh is in flight returns immediately; the finally block clears
        // the flag, so a failed refresh does not block later ones.
        if (_synchronizingHistory)
        {
            return;
        }

        _synchronizingHistory = true;
        MonitoringSourceText.Text = LocalizationService.Current.Get("UI.MainWindow.Chargement.de.l.historique.du.service");
        try
        {
            // Synchronizing and reading both run together on the thread pool, in that order, using
            // the same _monitoringWindow.
            var (synchronized, history) = await Task.Run(() =>
            {
                var synchronized = _monitor.SynchronizeMonitoringSamples(_monitoringWindow);
                var history = _monitor.GetMonitoringSamples(_monitoringWindow);
                return (synchronized, history);
            });

            // Results that arrive after the page is hidden are dropped. The data counts as
            // service-backed if the sync reported success or the last dashboard already was.
            if (_monitoringPageVisible)
            {
                RenderMonitoring(history, _lastDashboard?.System, synchronized || _lastDashboard?.IsServiceBacked == true);
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            // Other failures leave their message in the source text, while an
            // ObjectDisposedException above ends the refresh silently.
            MonitoringSourceText.Text = LocalizationService.Current.Format("UI.HistoryPageControl.Historique.indisponible.0", ex.Message);
        }
        finally
        {
            _synchronizingHistory = false;
        }
    }
}
