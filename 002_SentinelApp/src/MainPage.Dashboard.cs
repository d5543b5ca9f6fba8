/*
 * Feeds the process and alert panels of the main window from dashboard snapshots. RenderProcesses
 * and RenderAlerts rebuild the bound Processes and Alerts collections, then try to reselect the
 * row that was selected before, and clear the detail pane if they cannot. FilterProcess and
 * FilterAlert are the predicates behind _processView and _alertView, and the search-box handlers
 * refresh those views. Selecting a process fills the detail pane, starts a background signature
 * read and enables or disables the action buttons; actions go through _processActions and report
 * through ShowProcessActionResult. Alert history is read off the UI thread, at most once every
 * five seconds unless forced.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Sentinel.App.Localization;
using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Models;
using Sentinel.Core.Processes;

namespace Sentinel.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns the colour for one of the four named statuses, and a fifth colour for any other
    /// value.
    /// </summary>
    private static Brush DiagnosticStatusBrush(DiagnosticStatus status)
    {
        return status switch
        {
            DiagnosticStatus.Resolved => CreateBrush(Color.FromRgb(109, 215, 168)),
            DiagnosticStatus.Warning => CreateBrush(Color.FromRgb(245, 196, 81)),
            DiagnosticStatus.Critical => CreateBrush(Color.FromRgb(255, 90, 157)),
            DiagnosticStatus.NotChecked => CreateBrush(Color.FromRgb(185, 189, 202)),
            _ => CreateBrush(Color.FromRgb(135, 202, 255))
        };
    }

    /// <summary>
    /// Unless forced, the rebuild is skipped when the snapshot's process timestamp equals the last
    /// rendered one. Two null timestamps also count as unchanged.
    /// </summary>
    private void RenderProcesses(DashboardSnapshot dashboard, bool force = false)
    {
        if (!force && dashboard.ProcessDataTimestampUtc == _lastProcessDataTimestampUtc)
        {
            return;
        }

        // The selection is read before Clear, because clearing the collection drops the grid's
        // selected item. Both the PID and the start time are kept so that a reused PID belonging
        // to a different process is not reselected.
        var selected = ProcessGrid.SelectedItem as ProcessRow;
        var selectedProcessId = selected?.ProcessId;
        var selectedStartTime = selected?.Snapshot.StartTime;
        _lastProcessDataTimestampUtc = dashboard.ProcessDataTimestampUtc;
        Processes.Clear();
        foreach (var process in dashboard.Processes)
        {
            Processes.Add(new ProcessRow(process));
        }

        UpdateProcessCount();
        // Shows the local time when the data has a timestamp. Without one, it shows a waiting
        // message if the service backs the data, or the local-collection label otherwise.
        ProcessRefreshText.Text = dashboard.ProcessDataTimestampUtc is { } processTimestamp
            ? LocalizationService.Current.Format("UI.MainWindow.Mesure.service.0.HH.mm.ss", processTimestamp.ToLocalTime())
            : dashboard.IsServiceBacked
                ? LocalizationService.Current.Get("UI.MainWindow.Mesure.processus.en.attente")
                : LocalizationService.Current.Get("UI.MainWindow.Collecte.locale");

        // A row is restored only when both the PID and the start time match. If either was
        // missing, nothing is reselected.
        var restoredSelection = selectedProcessId is null || selectedStartTime is null
            ? null
            : Processes.FirstOrDefault(row => row.ProcessId == selectedProcessId.Value && row.Snapshot.StartTime == selectedStartTime.Value);
        ProcessGrid.SelectedItem = restoredSelection;
        // Resetting the pane explicitly keeps it consistent even when assigning the selection
        // raises no selection event.
        if (restoredSelection is null)
        {
            ClearProcessSelection();
        }
    }

    /// <summary>
    /// An empty or whitespace-only filter passes every row. Text fields are matched
    /// case-insensitively in the current culture. The PID is matched as an invariant digit
    /// substring, so "12" matches both 312 and 1205.
    /// </summary>
    private bool FilterProcess(object item)
    {
        if (item is not ProcessRow row)
        {
            return false;
        }

        var filter = ProcessSearchBox.Text.Trim();
        return filter.Length == 0
            || row.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
            || row.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(filter, StringComparison.OrdinalIgnoreCase)
            || row.UserName.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
            || row.Publisher.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
            || row.ExecutablePath.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
            || row.FileDescription.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
            || row.ProductName.Contains(filter, StringComparison.CurrentCultureIgnoreCase);
    }

    private void ProcessSearchBox_TextChanged(object sender, TextChangedEventArgs eventArgs)
    {
        // Guards against text events raised while the XAML is still being built, before the
        // placeholder exists.
        if (!IsInitialized || ProcessSearchPlaceholder is null)
        {
            return;
        }

        // The placeholder checks the untrimmed text, so typing only spaces hides it even though
        // the filter still treats the box as empty.
        ProcessSearchPlaceholder.Visibility = string.IsNullOrEmpty(ProcessSearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        _processView?.Refresh();
        UpdateProcessCount();
    }

    private void UpdateProcessCount()
    {
        // Counts what the view currently exposes after filtering, so _processView must already be
        // assigned.
        var visible = _processView.Cast<object>().Count();
        // Uses the same whitespace rule as the trim in FilterProcess to decide whether a filter is
        // active.
        var filtered = !string.IsNullOrWhiteSpace(ProcessSearchBox.Text);
        // Chooses among four strings: singular or plural, each with or without the "shown"
        // wording. Counts of 0 and 2 both use the plural format, filled with the count.
        ProcessCountText.Text = visible == 1
            ? filtered ? LocalizationService.Current.Get("UI.MainWindow.1.processus.affiche") : LocalizationService.Current.Get("UI.MainWindow.1.processus")
            : filtered ? LocalizationService.Current.Format("UI.MainWindow.0.processus.affiches", visible) : LocalizationService.Current.Format("UI.MainWindow.0.processus", visible);
    }

    private void ProcessGrid_SelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
    {
        // Skips selection events raised during window construction, before the detail controls
        // exist.
        if (!IsInitialized || SelectedProcessTitleText is null)
        {
            return;
        }

        if (ProcessGrid.SelectedItem is not ProcessRow row)
        {
            ClearProcessSelection();
            return;
        }

        SelectedProcessTitleText.Text = LocalizationService.Current.Format("UI.MainWindow.0.PID.1", row.Name, row.ProcessId);
        SelectedProcessUserText.Text = LocalizationService.Current.Format("UI.MainWindow.Utilisateur.0", row.UserName);
        // The parent is looked up by PID alone among the current rows. If no row matches, only the
        // parent PID is shown; with no parent ID at all, "--" stays.
        var parentText = "--";
        if (row.Snapshot.ParentProcessId is { } parentId)
        {
            var parent = Processes.FirstOrDefault(item => item.ProcessId == parentId);
            parentText = parent is null
                ? LocalizationService.Current.Format("UI.MainWindow.PID.0", parentId)
                : LocalizationService.Current.Format("UI.MainWindow.0.PID.1.832", parent.Name, parentId);
        }

        SelectedProcessParentText.Text = LocalizationService.Current.Format("UI.MainWindow.Parent.0", parentText);
        SelectedProcessStartedText.Text = LocalizationService.Current.Format("UI.MainWindow.Demarrage.0", row.StartTimeText);
        SelectedProcessPublisherText.Text = LocalizationService.Current.Format("UI.MainWindow.Editeur.0", row.Publisher);

        // Not awaited: the signature text updates later, and only if this row is still selected.
        ShowSelectedProcessSignature(row);
        SelectedProcessDescriptionText.Text = LocalizationService.Current.Format("UI.MainWindow.Description.0", row.FileDescription);
        SelectedProcessProductText.Text = LocalizationService.Current.Format("UI.MainWindow.Produit.0", row.ProductName);
        SelectedProcessVersionText.Text = LocalizationService.Current.Format("UI.MainWindow.Version.0", row.FileVersion);
        SelectedProcessPathText.Text = LocalizationService.Current.Format("UI.MainWindow.Chemin.0", row.ExecutablePath);
        SelectedProcessCpuRamText.Text = LocalizationService.Current.Format("UI.MainWindow.CPU.0.RAM.1", row.CpuText, row.MemoryText);
        SelectedProcessPrivateMemoryText.Text = LocalizationService.Current.Format("UI.MainWindow.Memoire.privee.0", row.PrivateMemoryText);
        SelectedProcessDiskText.Text = LocalizationService.Current.Format("UI.MainWindow.Disque.L.0.E.1.Total.2", row.DiskReadText, row.DiskWriteText, row.DiskText);
        SelectedProcessRuntimeText.Text = LocalizationService.Current.Format("UI.MainWindow.Threads.0.Priorite.1.Reseau.2", row.ThreadCountText, row.PriorityText, row.NetworkText);

        // The location and properties buttons need a non-blank path that exists on disk.
        var hasLocation = !string.IsNullOrWhiteSpace(row.Snapshot.ExecutablePath) && File.Exists(row.Snapshot.ExecutablePath);
        OpenProcessLocationButton.IsEnabled = hasLocation;
        ShowProcessPropertiesButton.IsEnabled = hasLocation;
        // The assessment receives this app's own process ID along with the snapshot. Only a
        // Protected decision disables the button; any other decision leaves it enabled and shows
        // its reason in grey.
        var assessment = _processActions.AssessTermination(row.Snapshot, Environment.ProcessId);
        var blocked = assessment.Decision == ProcessTerminationDecision.Protected;
        TerminateProcessButton.IsEnabled = !blocked;
        TerminateProcessButton.Content = blocked ? LocalizationService.Current.Get("UI.MainWindow.Protege") : "Terminer";
        ProcessActionStatusText.Text = blocked
            ? LocalizationService.Current.Format("UI.MainWindow.Processus.protege.0", assessment.Reason)
            : assessment.Reason;
        ProcessActionStatusText.Foreground = CreateBrush(blocked ? Color.FromRgb(255, 157, 189) : Color.FromRgb(103, 107, 120));
    }

    private void OpenProcessLocation_Click(object sender, RoutedEventArgs eventArgs)
    {
        RunProcessAction(_processActions.OpenLocation);
    }

    private void ShowProcessProperties_Click(object sender, RoutedEventArgs eventArgs)
    {
        RunProcessAction(_processActions.ShowProperties);
    }

    /// <summary>
    /// Termination is reassessed at click time, because the data may have changed since the row was
    /// selected. A Protected decision is shown as a Blocked result and no dialog appears.
    /// </summary>
    private void TerminateProcess_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (ProcessGrid.SelectedItem is not ProcessRow row)
        {
            return;
        }

        var assessment = _processActions.AssessTermination(row.Snapshot, Environment.ProcessId);
        if (assessment.Decision == ProcessTerminationDecision.Protected)
        {
            ShowProcessActionResult(new ProcessActionResult(ProcessActionStatus.Blocked, assessment.Reason));
            return;
        }

        // The confirmation dialog defaults to No, so dismissing it or pressing Enter does not
        // terminate.
        var confirmation = MessageBox.Show(
            LocalizationService.Current.Format("UI.MainWindow.Terminer.0.PID.1.Les.donnees.non.enregistrees.de.cette.app", row.Name, row.ProcessId, assessment.Reason),
            LocalizationService.Current.Get("UI.MainWindow.Confirmer.la.terminaison"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // Reached only after an explicit Yes, which is why confirmed is passed as true.
        var result = _processActions.Terminate(row.Snapshot, Environment.ProcessId, confirmed: true);
        ShowProcessActionResult(result);
        if (result.Succeeded)
        {
            // Clearing the stored timestamp forces the next render to rebuild the list, even if
            // the service reports the same timestamp. RefreshAsync is not awaited.
            _lastProcessDataTimestampUtc = null;
            RefreshAsync();
        }
    }

    /// <summary>
    /// Does nothing without a selected row. Otherwise it runs the action synchronously on the UI
    /// thread against the row's snapshot.
    /// </summary>
    private void RunProcessAction(Func<ProcessSnapshot, ProcessActionResult> action)
    {
        if (ProcessGrid.SelectedItem is not ProcessRow row)
        {
            return;
        }

        ShowProcessActionResult(action(row.Snapshot));
    }

    private void ShowProcessActionResult(ProcessActionResult result)
    {
        // Success only tints the status line green. A failure also opens a message box, with a
        // warning icon for Blocked and an information icon for any other status.
        ProcessActionStatusText.Text = result.Message;
        ProcessActionStatusText.Foreground = CreateBrush(result.Succeeded ? Color.FromRgb(109, 215, 168) : Color.FromRgb(255, 157, 189));
        if (!result.Succeeded)
        {
            MessageBox.Show(
                result.Message,
                LocalizationService.Current.Get("UI.App.EldeVo.Sentinel"),
                MessageBoxButton.OK,
                result.Status == ProcessActionStatus.Blocked ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// The localization, path and PID are captured before the await so the stale-result check
    /// compares against the values the read started with.
    /// </summary>
    private async void ShowSelectedProcessSignature(ProcessRow row)
    {
        var localization = LocalizationService.Current;
        var path = row.Snapshot.ExecutablePath;
        var processId = row.ProcessId;
        SelectedProcessSignatureText.Text = localization.Get("UI.Processes.Signature.Checking");
        SelectedProcessSignatureText.Foreground = (Brush)FindResource("MutedBrush");

        ProcessSignatureResult signature;
        try
        {
            // The read runs on the thread pool. Any exception it throws is turned into an
            // Unreadable result.
            signature = await Task.Run(() => _processSignatures.Read(path));
        }
        catch (Exception)
        {
            signature = new ProcessSignatureResult(ProcessSignatureStatus.Unreadable, null, null);
        }

        // The result is discarded if the selection changed while reading: no row is selected, the
        // PID differs, or the path differs, ignoring case.
        if (ProcessGrid.SelectedItem is not ProcessRow current
            || current.ProcessId != processId
            || !string.Equals(current.Snapshot.ExecutablePath, path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A Valid result shows the signer when one is present. Unsigned and Untrusted get their
        // own text and colour. Unreadable and any other status fall to the muted unknown text.
        var (text, brush) = signature.Status switch
        {
            ProcessSignatureStatus.Valid when !string.IsNullOrWhiteSpace(signature.Signer) => (localization.Format("UI.Processes.Signature.Valid", signature.Signer), CreateBrush(Color.FromRgb(65, 215, 157))),
            ProcessSignatureStatus.Valid => (localization.Get("UI.Processes.Signature.ValidNoSigner"), CreateBrush(Color.FromRgb(65, 215, 157))),
            ProcessSignatureStatus.Unsigned => (localization.Get("UI.Processes.Signature.Unsigned"), CreateBrush(Color.FromRgb(185, 189, 202))),
            ProcessSignatureStatus.Untrusted => (localization.Get("UI.Processes.Signature.Untrusted"), CreateBrush(Color.FromRgb(255, 179, 71))),
            _ => (localization.Get("UI.Processes.Signature.Unknown"), (Brush)FindResource("MutedBrush"))
        };
        SelectedProcessSignatureText.Text = text;
        SelectedProcessSignatureText.Foreground = brush;
    }

    /// <summary>
    /// Restores the placeholder labels and disables all three action buttons, so no action can
    /// target a missing row.
    /// </summary>
    private void ClearProcessSelection()
    {
        SelectedProcessTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Selectionne.un.processus");
        SelectedProcessUserText.Text = LocalizationService.Current.Get("UI.MainWindow.Utilisateur.361");
        SelectedProcessParentText.Text = LocalizationService.Current.Get("UI.MainWindow.Parent");
        SelectedProcessStartedText.Text = LocalizationService.Current.Get("UI.MainWindow.Demarrage.363");
        SelectedProcessPublisherText.Text = LocalizationService.Current.Get("UI.MainWindow.Editeur");
        SelectedProcessSignatureText.Text = LocalizationService.Current.Get("UI.Processes.Signature.Placeholder");
        SelectedProcessSignatureText.Foreground = (Brush)FindResource("MutedBrush");
        SelectedProcessDescriptionText.Text = LocalizationService.Current.Get("UI.MainWindow.Description");
        SelectedProcessProductText.Text = LocalizationService.Current.Get("UI.MainWindow.Produit");
        SelectedProcessVersionText.Text = LocalizationService.Current.Get("UI.MainWindow.Version");
        SelectedProcessPathText.Text = LocalizationService.Current.Get("UI.MainWindow.Chemin");
        SelectedProcessCpuRamText.Text = LocalizationService.Current.Get("UI.MainWindow.CPU.RAM");
        SelectedProcessPrivateMemoryText.Text = LocalizationService.Current.Get("UI.MainWindow.Memoire.privee");
        SelectedProcessDiskText.Text = LocalizationService.Current.Get("UI.MainWindow.Disque");
        SelectedProcessRuntimeText.Text = LocalizationService.Current.Get("UI.MainWindow.Threads.Priorite.Reseau");
        ProcessActionStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Les.actions.s.executent.avec.les.autorisations.de.ta.sessi");
        ProcessActionStatusText.Foreground = CreateBrush(Color.FromRgb(103, 107, 120));
        OpenProcessLocationButton.IsEnabled = false;
        ShowProcessPropertiesButton.IsEnabled = false;
        TerminateProcessButton.IsEnabled = false;
        TerminateProcessButton.Content = "Terminer";
    }

    private async Task RefreshAlertHistoryAsync(bool force = false)
    {
        // The refresh is skipped while one is already running, and also within five seconds of the
        // last success unless forced. Force never overrides a refresh in progress. For example, a
        // call three seconds after the last success returns early.
        if (_refreshingAlertHistory || !force && _lastAlertHistoryRefreshUtc is { } last && DateTime.UtcNow - last < TimeSpan.FromSeconds(5))
        {
            return;
        }

        _refreshingAlertHistory = true;
        AlertsLastRefreshText.Text = LocalizationService.Current.Get("UI.MainWindow.Actualisation.de.l.historique");
        try
        {
            // The history read uses a seven-day span and the value 250, and runs off the UI
            // thread.
            _alertHistory = await Task.Run(() => _monitor.GetAlertHistory(TimeSpan.FromDays(7), 250));
            _lastAlertHistoryRefreshUtc = DateTime.UtcNow;
            // The alert list is only re-rendered when the alerts page is visible and a dashboard
            // has been received.
            if (_alertsPageVisible && _lastDashboard is not null)
            {
                RenderAlerts(_lastDashboard);
            }
        }
        catch (ObjectDisposedException)
        {
            // La fenêtre a été fermée pendant la lecture du stockage local.
        }
        catch (Exception ex)
        {
            // On failure the refresh time is left unchanged, so the throttle still counts from the
            // last successful read.
            AlertsLastRefreshText.Text = LocalizationService.Current.Format("UI.HistoryPageControl.Historique.indisponible.0", ex.Message);
        }
        finally
        {
            // Resetting the flag in finally means a failed read does not block later refreshes.
            _refreshingAlertHistory = false;
        }
    }

    private void RenderAlerts(DashboardSnapshot dashboard)
    {
        var selectedAlertId = (AlertGrid.SelectedItem as AlertRow)?.Alert.Id;
        // These active IDs mark which rows are still active, whichever scope is selected.
        var activeIds = dashboard.ActiveAlerts.Select(alert => alert.Id).ToHashSet(StringComparer.Ordinal);
        IEnumerable<SentinelAlert> source;
        // Index 1 is the history scope. History is keyed by ID, and each active alert replaces its
        // history entry, so the active version wins. History IDs must be unique, or ToDictionary
        // throws.
        if (AlertScopeComboBox.SelectedIndex == 1)
        {
            var mergedAlerts = _alertHistory.ToDictionary(alert => alert.Id, StringComparer.Ordinal);
            foreach (var alert in dashboard.ActiveAlerts)
            {
                mergedAlerts[alert.Id] = alert;
            }

            source = mergedAlerts.Values;
        }
        else
        {
            source = dashboard.ActiveAlerts;
        }

        Alerts.Clear();
        foreach (var alert in source)
        {
            Alerts.Add(new AlertRow(alert, activeIds.Contains(alert.Id)));
        }

        // Counts active alerts that are unacknowledged with severity Warning or higher.
        var importantCount = dashboard.ActiveAlerts.Count(alert => !alert.IsAcknowledged && alert.Severity >= AlertSeverity.Warning);
        // History and active alerts are deduplicated by ID, keeping the latest LastObserved. For
        // example, an alert acknowledged at 10:00 in history but unacknowledged at 10:05 in the
        // active list is not counted.
        var acknowledgedCount = _alertHistory.Concat(dashboard.ActiveAlerts)
            .GroupBy(alert => alert.Id, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(alert => alert.LastObserved).First())
            .Count(alert => alert.IsAcknowledged);
        ActiveAlertCountText.Text = dashboard.ActiveAlerts.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
        ImportantAlertCountText.Text = importantCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
        AcknowledgedAlertCountText.Text = acknowledgedCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
        AlertsSourceText.Text = dashboard.IsServiceBacked ? LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.stockage.local") : LocalizationService.Current.Get("UI.MainWindow.Collecte.locale.historique.indisponible");
        // Shows a waiting message until the first successful history read, and after that the
        // local time of the last read.
        AlertsLastRefreshText.Text = _lastAlertHistoryRefreshUtc is null
            ? LocalizationService.Current.Get("UI.MainWindow.Historique.en.attente.379")
            : LocalizationService.Current.Format("UI.MainWindow.Historique.actualise.a.0.HH.mm.ss", _lastAlertHistoryRefreshUtc.Value.ToLocalTime());

        // The selection is restored by alert ID alone. If no row has that ID, the detail pane is
        // cleared.
        var restored = selectedAlertId is null ? null : Alerts.FirstOrDefault(row => row.Alert.Id == selectedAlertId);
        AlertGrid.SelectedItem = restored;
        if (restored is null)
        {
            ClearAlertSelection();
        }
    }

    /// <summary>
    /// Same rules as the process filter: a blank filter passes everything, and matching is
    /// case-insensitive in the current culture across the four text fields.
    /// </summary>
    private bool FilterAlert(object item)
    {
        if (item is not AlertRow row)
        {
            return false;
        }

        var filter = AlertSearchBox.Text.Trim();
        return filter.Length == 0
            || row.Message.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
            || row.Source.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
            || row.RecommendedAction.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
            || row.SeverityText.Contains(filter, StringComparison.CurrentCultureIgnoreCase);
    }

    private void AlertSearchBox_TextChanged(object sender, TextChangedEventArgs eventArgs)
    {
        // Only the view is refreshed; the alert counters come from the dashboard, not from the
        // filter.
        _alertView?.Refresh();
    }

    private void AlertFilter_Changed(object sender, SelectionChangedEventArgs eventArgs)
    {
        // Pendant la construction de la fenêtre, certains événements peuvent arriver
        // avant la lecture du tableau de bord ou avant la fin de la création des contrôles.
        if (IsInitialized && _lastDashboard is not null)
        {
            RenderAlerts(_lastDashboard);
        }
    }

    private void AlertGrid_SelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
    {
        // Skips selection events raised during window construction, before the detail controls
        // exist.
        if (!IsInitialized || SelectedAlertTitleText is null)
        {
            return;
        }

        if (AlertGrid.SelectedItem is not AlertRow row)
        {
            ClearAlertSelection();
            return;
        }

        SelectedAlertTitleText.Text = row.SeverityText + " · " + row.Message;
        SelectedAlertMetricText.Text = LocalizationService.Current.Format("UI.MainWindow.Source.0.1", row.Source, row.MetricText);
        SelectedAlertPeriodText.Text = LocalizationService.Current.Format("UI.MainWindow.Periode.0.1", row.FirstObservedText, row.LastObservedText);
        SelectedAlertActionText.Text = LocalizationService.Current.Format("UI.MainWindow.Action.recommandee.0", row.RecommendedAction);
        // Acknowledging is disabled for an already acknowledged alert, and the button label
        // changes to say so.
        AcknowledgeAlertButton.IsEnabled = !row.IsAcknowledged;
        AcknowledgeAlertButton.Content = row.IsAcknowledged ? LocalizationService.Current.Get("UI.MainWindow.Acquittee") : "Acquitter";
    }
}
