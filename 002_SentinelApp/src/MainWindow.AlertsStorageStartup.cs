/*
 * Drives three panels of the main window: alert acknowledgement, the physical-disk summary and the
 * startup-item inventory. The two render methods read a DashboardSnapshot and rebuild the bound
 * row collections from it. They skip the redraw when the snapshot's timestamp equals the cached
 * one unless forced, and they restore the previous grid selection by a stable key. The user
 * actions do their work on the thread pool, patch the cached _lastDashboard with record copies and
 * then re-render with force, so the screen shows the accepted change without waiting for the next
 * collection cycle.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Sentinel.App.Localization;
using Sentinel.Core.Alerts;
using Sentinel.Core.Models;
using Sentinel.Core.Services;
using Sentinel.Core.Startup;
using Sentinel.Core.Storage;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only a selected AlertRow whose IsAcknowledged is false passes the pattern. A null selection,
    /// another item type or an already acknowledged row returns before anything changes.
    /// </summary>
    private async void AcknowledgeAlert_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (AlertGrid.SelectedItem is not AlertRow { IsAcknowledged: false } row)
        {
            return;
        }

        // Disabling the button before the await keeps a second click from starting another
        // acknowledgement while this one runs.
        AcknowledgeAlertButton.IsEnabled = false;
        AlertsLastRefreshText.Text = LocalizationService.Current.Get("UI.MainWindow.Acquittement.en.cours");

        // The out parameter cannot leave the lambda, so it is packed into a tuple. The
        // continuation resumes on the UI thread, so the controls below can be touched directly.
        var (succeeded, message) = await Task.Run(() =>
        {
            var result = _monitor.TryAcknowledgeAlert(row.Alert.Id, out var actionMessage);
            return (result, actionMessage);
        });
        if (!succeeded)
        {
            // On failure nothing local is patched and the button is re-enabled so the user can
            // retry; the monitor's message explains the refusal.
            AlertsLastRefreshText.Text = LocalizationService.Current.Format("UI.MainWindow.Acquittement.impossible.0", message);
            AcknowledgeAlertButton.IsEnabled = true;
            return;
        }

        // Commit the visual state only after the action-store operation has actually been
        // accepted. On a failed or cancelled operation, leave the row active.
        _alertHistory = _alertHistory
            .Select(alert => alert.Id == row.Alert.Id
                ? alert with { IsAcknowledged = true }
                : alert)
            .ToArray();

        // The active list in the cached snapshot gets the same record copy as the history, so
        // RenderAlerts shows the row as acknowledged straight away. The `with` expressions build
        // new records and leave the previous arrays untouched.
        if (_lastDashboard is not null)
        {
            var acknowledgedActive = _lastDashboard.ActiveAlerts
                .Select(alert => alert.Id == row.Alert.Id
                    ? alert with { IsAcknowledged = true }
                    : alert)
                .ToArray();
            _lastDashboard = _lastDashboard with { ActiveAlerts = acknowledgedActive };
            RenderAlerts(_lastDashboard);
        }

        // Resetting the last-refresh time together with force: true asks RefreshAlertHistoryAsync
        // for a reload regardless of when it last ran.
        _lastAlertHistoryRefreshUtc = null;
        await RefreshAlertHistoryAsync(force: true);
    }

    /// <summary>
    /// Manual refresh uses the same reset-and-force pair as a successful acknowledgement.
    /// </summary>
    private async void RefreshAlerts_Click(object sender, RoutedEventArgs eventArgs)
    {
        _lastAlertHistoryRefreshUtc = null;
        await RefreshAlertHistoryAsync(force: true);
    }

    /// <summary>
    /// Puts the detail panel back to placeholders and disables the acknowledge button, so no action
    /// is possible without a selected alert.
    /// </summary>
    private void ClearAlertSelection()
    {
        SelectedAlertTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Selectionne.une.alerte");
        SelectedAlertMetricText.Text = LocalizationService.Current.Get("UI.MainWindow.Mesure.392");
        SelectedAlertPeriodText.Text = LocalizationService.Current.Get("UI.MainWindow.Periode");
        SelectedAlertActionText.Text = LocalizationService.Current.Get("UI.MainWindow.Action.recommandee");
        AcknowledgeAlertButton.Content = "Acquitter";
        AcknowledgeAlertButton.IsEnabled = false;
    }

    /// <summary>
    /// Rebuilds StorageDevices from dashboard.Storage and derives the count, hottest temperature,
    /// SMART ratio and overall health from those rows. The grid selection is kept by drive number
    /// across the rebuild.
    /// </summary>
    private void RenderStorage(DashboardSnapshot dashboard, bool force = false)
    {
        var storage = dashboard.Storage;
        // With no storage data every figure is reset to a placeholder. The source line still
        // differs depending on whether the dashboard is service-backed.
        if (storage is null)
        {
            StorageDevices.Clear();
            PhysicalDiskCountText.Text = "0";
            StorageHealthText.Text = LocalizationService.Current.Get("UI.DeepCleanPageControl.Indisponible");
            StorageTemperatureText.Text = "-- °C";
            SmartAvailabilityText.Text = "--";
            StorageSourceText.Text = dashboard.IsServiceBacked
                ? LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.collecte.en.attente")
                : LocalizationService.Current.Get("UI.MainWindow.Collecte.locale.indisponible");
            StorageRefreshText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucune.donnee.de.disque.physique");
            ClearStorageSelection();
            return;
        }

        // An unchanged timestamp means the same measurement, so the rebuild and any selection
        // reset are skipped unless force is set.
        if (!force && _lastStorageTimestamp == storage.Timestamp)
        {
            return;
        }

        // The drive number is read before Clear, because clearing the collection drops the grid's
        // selected item.
        var selectedDrive = (StorageGrid.SelectedItem as StorageRow)?.DriveNumber;
        _lastStorageTimestamp = storage.Timestamp;
        StorageDevices.Clear();
        foreach (var device in storage.Devices)
        {
            StorageDevices.Add(new StorageRow(device));
        }

        PhysicalDiskCountText.Text = StorageDevices.Count.ToString(CultureInfo.CurrentCulture);
        // DefaultIfEmpty(NaN) keeps Max from throwing when no disk reports a temperature. NaN then
        // fails IsFinite and "-- °C" is shown. Example: readings 41.6 and 38 give 41.6, which
        // formats as "42 °C".
        var temperatures = StorageDevices
            .Where(row => row.Snapshot.TemperatureCelsius.HasValue)
            .Select(row => row.Snapshot.TemperatureCelsius!.Value)
            .DefaultIfEmpty(double.NaN);
        var maximumTemperature = temperatures.Max();
        StorageTemperatureText.Text = double.IsFinite(maximumTemperature)
            ? $"{maximumTemperature:0} °C"
            : "-- °C";

        // Example: three disks, two with SMART data, gives "2/3". With no disks, "--" is shown
        // instead of "0/0".
        var smartAvailable = StorageDevices.Count(row => row.HasSmartData);
        SmartAvailabilityText.Text = StorageDevices.Count == 0
            ? "--"
            : $"{smartAvailable}/{StorageDevices.Count}";

        // Critical outranks Warning whatever the other disks report. Healthy needs at least one
        // disk and every disk Healthy. An empty list, or any status outside these three, falls
        // through to the last branch.
        if (StorageDevices.Any(row => row.Snapshot.HealthStatus == StorageHealthStatus.Critical))
        {
            StorageHealthText.Text = LocalizationService.Current.Get("UI.MainWindow.Critique");
            StorageHealthText.Foreground = CreateBrush(Color.FromRgb(0xFF, 0x6B, 0x76));
        }
        else if (StorageDevices.Any(row => row.Snapshot.HealthStatus == StorageHealthStatus.Warning))
        {
            StorageHealthText.Text = LocalizationService.Current.Get("UI.MainWindow.Attention");
            StorageHealthText.Foreground = CreateBrush(Color.FromRgb(0xF5, 0xC4, 0x51));
        }
        else if (StorageDevices.Count > 0 && StorageDevices.All(row => row.Snapshot.HealthStatus == StorageHealthStatus.Healthy))
        {
            StorageHealthText.Text = LocalizationService.Current.Get("UI.MainWindow.Sain");
            StorageHealthText.Foreground = CreateBrush(Color.FromRgb(0x6D, 0xD7, 0xA8));
        }
        else
        {
            StorageHealthText.Text = LocalizationService.Current.Get("UI.MainWindow.Partiel");
            StorageHealthText.Foreground = CreateBrush(Color.FromRgb(0xB9, 0xBD, 0xCA));
        }

        StorageSourceText.Text = dashboard.IsServiceBacked
            ? LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.lecture.seule")
            : LocalizationService.Current.Get("UI.MainWindow.Collecte.locale.lecture.seule");
        StorageRefreshText.Text = LocalizationService.Current.Format("UI.MainWindow.Derniere.mesure.0.HH.mm.ss", storage.Timestamp);
        // A collection error appends a marker to the refresh line and exposes the raw error as a
        // tooltip. The tooltip is cleared otherwise, so an earlier error does not linger on a
        // clean measurement.
        if (!string.IsNullOrWhiteSpace(storage.Error))
        {
            StorageRefreshText.Text += LocalizationService.Current.Get("UI.MainWindow.donnees.partielles");
            StorageRefreshText.ToolTip = storage.Error;
        }
        else
        {
            StorageRefreshText.ToolTip = null;
        }

        // If the previously selected drive is no longer present, the selection becomes null and
        // the detail panel is reset explicitly.
        var selected = selectedDrive is null
            ? null
            : StorageDevices.FirstOrDefault(row => row.DriveNumber == selectedDrive.Value);
        StorageGrid.SelectedItem = selected;
        if (selected is null)
        {
            ClearStorageSelection();
        }
    }

    /// <summary>
    /// SelectionChanged can fire while the XAML is still loading, before the named detail elements
    /// exist. The IsInitialized and null check skip those calls.
    /// </summary>
    private void StorageGrid_SelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
    {
        if (!IsInitialized || SelectedStorageTitleText is null)
        {
            return;
        }

        if (StorageGrid.SelectedItem is not StorageRow row)
        {
            ClearStorageSelection();
            return;
        }

        SelectedStorageTitleText.Text = LocalizationService.Current.Format("UI.MainWindow.Disque.0.1", row.DriveNumber, row.Model);
        SelectedStorageIdentityText.Text = LocalizationService.Current.Format("UI.MainWindow.Firmware.0.Chemin.1", row.Firmware, row.DevicePath);
        SelectedStorageUsageText.Text = LocalizationService.Current.Format("UI.MainWindow.Fonctionnement.0.Demarrages.1", row.PowerOnText, row.PowerCycleText);
        SelectedStorageVolumesText.Text = LocalizationService.Current.Format("UI.MainWindow.Volumes.0", row.VolumeDetails);
        SelectedStorageStatusText.Text = row.StatusDetail;
        // The status line takes the second brush only when the disk snapshot carries a read error.
        SelectedStorageStatusText.Foreground = string.IsNullOrWhiteSpace(row.Snapshot.ReadError)
            ? CreateBrush(Color.FromRgb(0x67, 0x6B, 0x78))
            : CreateBrush(Color.FromRgb(0xF5, 0xC4, 0x51));
    }

    /// <summary>
    /// Placeholder texts and the neutral brush for when no disk is selected.
    /// </summary>
    private void ClearStorageSelection()
    {
        SelectedStorageTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Selectionne.un.disque");
        SelectedStorageIdentityText.Text = LocalizationService.Current.Get("UI.MainWindow.Firmware.Chemin");
        SelectedStorageUsageText.Text = LocalizationService.Current.Get("UI.MainWindow.Fonctionnement");
        SelectedStorageVolumesText.Text = LocalizationService.Current.Get("UI.MainWindow.Volumes.412");
        SelectedStorageStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Les.valeurs.SMART.indisponibles.restent.affichees");
        SelectedStorageStatusText.Foreground = CreateBrush(Color.FromRgb(0x67, 0x6B, 0x78));
    }

    /// <summary>
    /// Follows the same pattern as RenderStorage for startup items, keyed by Snapshot.Id. It also
    /// recomputes the counters and the repair button and reconciles the optimization history.
    /// </summary>
    private void RenderStartup(DashboardSnapshot dashboard, bool force = false)
    {
        var snapshotResult = dashboard.Startup;
        if (snapshotResult is null)
        {
            StartupItems.Clear();
            StartupTotalText.Text = "0";
            StartupEnabledText.Text = "0";
            StartupDisabledText.Text = "0";
            StartupMissingText.Text = "0";
            RepairStartupPathsButton.Visibility = Visibility.Collapsed;
            StartupSourceText.Text = LocalizationService.Current.Get("UI.MainWindow.Inventaire.indisponible");
            StartupRefreshText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucune.donnee.de.demarrage");
            ClearStartupSelection();
            return;
        }

        if (!force && _lastStartupTimestamp == snapshotResult.Timestamp)
        {
            return;
        }

        // The selected item's Id is captured before the collection is cleared, for the same reason
        // as the drive number above.
        var selectedId = (StartupGrid.SelectedItem as StartupRow)?.Snapshot.Id;
        _lastStartupTimestamp = snapshotResult.Timestamp;
        StartupItems.Clear();
        foreach (var item in snapshotResult.Items)
        {
            StartupItems.Add(new StartupRow(item));
        }

        StartupTotalText.Text = StartupItems.Count.ToString(CultureInfo.CurrentCulture);
        // IsEnabled is nullable, so items of unknown state count as neither enabled nor disabled.
        // Example: 10 items, 6 true, 3 false and 1 null show 10, 6 and 3.
        StartupEnabledText.Text = StartupItems.Count(row => row.Snapshot.IsEnabled == true).ToString(CultureInfo.CurrentCulture);
        StartupDisabledText.Text = StartupItems.Count(row => row.Snapshot.IsEnabled == false).ToString(CultureInfo.CurrentCulture);
        // Only a known-missing executable (false) is counted; null is not. The repair button
        // depends on CountActionableMissingPaths instead, which can report fewer, and it is shown
        // and enabled only when that count is above zero.
        var missingCount = StartupItems.Count(row => row.Snapshot.ExecutableExists == false);
        StartupMissingText.Text = missingCount.ToString(CultureInfo.CurrentCulture);
        var actionableMissingCount = CountActionableMissingPaths(StartupItems.Select(row => row.Snapshot));
        RepairStartupPathsButton.Visibility = actionableMissingCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        RepairStartupPathsButton.IsEnabled = actionableMissingCount > 0;

        StartupSourceText.Text = LocalizationService.Current.Get("UI.MainWindow.Session.Windows.actuelle.lecture.locale");
        // When some locations failed to read, the refresh line shows the number of failures
        // instead of the scan time. The tooltip then lists each failing location and its error on
        // its own line.
        StartupRefreshText.Text = snapshotResult.Errors.Count == 0
            ? LocalizationService.Current.Format("UI.MainWindow.Derniere.analyse.0.HH.mm.ss", snapshotResult.Timestamp)
            : LocalizationService.Current.Format("UI.MainWindow.0.emplacement.s.incomplet.s", snapshotResult.Errors.Count);
        StartupRefreshText.ToolTip = snapshotResult.Errors.Count == 0
            ? null
            : string.Join(Environment.NewLine, snapshotResult.Errors.Select(error => error.Location + " : " + error.Error));

        var selected = selectedId is null
            ? null
            : StartupItems.FirstOrDefault(row => row.Snapshot.Id == selectedId);
        StartupGrid.SelectedItem = selected;
        // The history is reconciled with the freshly built items before the restore and history
        // buttons are updated.
        _startupOptimizationHistory.Reconcile(StartupItems.Select(row => row.Snapshot));
        UpdateRestoreStartupButton();
        UpdateStartupHistoryButton();
        if (selected is null)
        {
            ClearStartupSelection();
        }
    }

    /// <summary>
    /// Filter predicate for _startupView. Non-rows are hidden, a blank or whitespace-only query
    /// shows everything, and otherwise a case-insensitive substring match in any of name,
    /// publisher, command or source keeps the row. Example: "upd" matches a Name of "Updater".
    /// </summary>
    private bool FilterStartup(object item)
    {
        if (item is not StartupRow row)
        {
            return false;
        }

        var query = StartupSearchBox.Text.Trim();
        if (query.Length == 0)
        {
            return true;
        }

        return row.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || row.Publisher.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || row.Command.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || row.SourceText.Contains(query, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Each keystroke re-runs FilterStartup over all items. The null-conditional covers text
    /// changes that happen before the view exists.
    /// </summary>
    private void StartupSearchBox_TextChanged(object sender, TextChangedEventArgs eventArgs)
    {
        _startupView?.Refresh();
    }

    /// <summary>
    /// Same initialization guard as the storage grid.
    /// </summary>
    private void StartupGrid_SelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
    {
        if (!IsInitialized || SelectedStartupTitleText is null)
        {
            return;
        }

        if (StartupGrid.SelectedItem is not StartupRow row)
        {
            ClearStartupSelection();
            return;
        }

        SelectedStartupTitleText.Text = row.Name + " · " + row.StateText;
        SelectedStartupPublisherText.Text = LocalizationService.Current.Format("UI.MainWindow.Editeur.0", row.Publisher);
        SelectedStartupCommandText.Text = LocalizationService.Current.Format("UI.MainWindow.Commande.0", row.Command);
        SelectedStartupLocationText.Text = LocalizationService.Current.Format("UI.MainWindow.Emplacement.0", row.Snapshot.Location);

        // Toggling is blocked for Windows services, for items that need the service when
        // StartupAdminPolicy reports a refusal, and for items whose enabled state is unknown.
        var isService = row.Snapshot.Source == StartupItemSource.WindowsService;
        var needsService = StartupAdminPolicy.NeedsService(row.Snapshot);
        var serviceRefused = needsService
            && StartupAdminPolicy.ServiceRefusal(row.Snapshot) is not null;
        var toggleEnabled = !isService
            && !serviceRefused
            && row.Snapshot.IsEnabled is not null;
        ToggleStartupButton.IsEnabled = toggleEnabled;
        ToggleStartupButton.Content = row.Snapshot.IsEnabled is true
            ? LocalizationService.Current.Get("UI.MainWindow.Desactiver")
            : row.Snapshot.IsEnabled is false
                ? LocalizationService.Current.Get("UI.MainWindow.Activer")
                : LocalizationService.Current.Get("UI.MainWindow.Etat.inconnu");
        // The status text follows the same order of cases: service, refused, toggleable but
        // needing the service (scheduled task or another entry), toggleable without it, and
        // unknown state.
        StartupActionStatusText.Text = isService
            ? LocalizationService.Current.Get("UI.Startup.Status.Service")
            : serviceRefused
                ? LocalizationService.Current.Get("UI.Startup.Status.Protected")
                : toggleEnabled && needsService
                    ? row.Snapshot.Source == StartupItemSource.ScheduledTask
                        ? LocalizationService.Current.Get("UI.Startup.Status.TaskAdministrator")
                        : LocalizationService.Current.Get("UI.MainWindow.Entree.tous.utilisateurs.une.action.administrateur.dediee")
                : toggleEnabled
                    ? LocalizationService.Current.Get("UI.MainWindow.Aucune.entree.n.est.supprimee.Sentinel.modifie.uniquement")
                    : LocalizationService.Current.Get("UI.MainWindow.Windows.n.a.pas.fourni.un.etat.assez.fiable.pour.agir");
    }

    /// <summary>
    /// Flips the selected item's enabled state. Disabling asks for confirmation first, and the
    /// dialog's default answer is No.
    /// </summary>
    private async void ToggleStartup_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (StartupGrid.SelectedItem is not StartupRow row || row.Snapshot.IsEnabled is null)
        {
            return;
        }

        // IsEnabled is known to be non-null here, so the target is simply the opposite of the
        // current state.
        var targetEnabled = row.Snapshot.IsEnabled != true;
        if (!targetEnabled)
        {
            var result = System.Windows.MessageBox.Show(
                LocalizationService.Current.Format("UI.MainWindow.Desactiver.0.au.demarrage.L.entree.ne.sera.pas.supprimee.e", row.Name),
                LocalizationService.Current.Get("UI.MainWindow.Confirmer.la.desactivation"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
        }

        ToggleStartupButton.IsEnabled = false;
        // SetEnabled runs on the thread pool. Its message is shown in both outcomes, with the
        // brush chosen by success.
        var actionResult = await Task.Run(() => _startupActions.SetEnabled(row.Snapshot, targetEnabled));
        StartupActionStatusText.Text = actionResult.Message;
        StartupActionStatusText.Foreground = actionResult.Succeeded
            ? CreateBrush(Color.FromRgb(0x6D, 0xD7, 0xA8))
            : CreateBrush(Color.FromRgb(0xFF, 0x9D, 0xBD));

        // On failure the message is also shown in a dialog and the button is re-enabled for a
        // retry. The inventory is not re-read.
        if (!actionResult.Succeeded)
        {
            System.Windows.MessageBox.Show(actionResult.Message, LocalizationService.Current.Get("UI.App.EldeVo.Sentinel"), MessageBoxButton.OK, MessageBoxImage.Information);
            ToggleStartupButton.IsEnabled = true;
            return;
        }

        // Only re-enabling an item marks it as restored in the optimization history, by its Id.
        if (targetEnabled)
        {
            _startupOptimizationHistory.MarkRestored(row.Snapshot.Id);
        }

        // The startup inventory is read again with history and patched into the cached dashboard.
        // Clearing the timestamp and forcing the render ensure the new state replaces the old
        // rows.
        var startup = await Task.Run(() => _monitor.ReadStartupSnapshot(includeHistory: true));
        if (_lastDashboard is not null)
        {
            _lastDashboard = _lastDashboard with { Startup = startup };
            _lastStartupTimestamp = null;
            RenderStartup(_lastDashboard, force: true);
        }
    }
}
