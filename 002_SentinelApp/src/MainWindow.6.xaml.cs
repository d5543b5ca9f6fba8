/*
 * Runs the startup-entry maintenance flow of the main window. A button handler splits startup
 * entries whose executable is missing into two groups: registry entries to repair, and entries
 * that can only be disabled. It confirms each step through the shared maintenance dialog, and runs
 * the repair, disable and removal work on worker threads. Whenever a dashboard is held, each
 * change is followed by a forced rescan: the new snapshot is copied into `_lastDashboard`,
 * `_lastStartupTimestamp` is cleared, and `RenderStartup` rebuilds the view. Static helpers turn
 * impact levels, measurements and reasons into localized text. A checkbox variant of the dialog
 * returns the chosen indexes, or null on cancel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using Sentinel.Core.AI;
using Sentinel.Core.Alerts;
using Sentinel.Core.Licensing;
using Sentinel.Core.Localization;
using Sentinel.Core.Models;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Network;
using Sentinel.Core.OpenHardware;
using Sentinel.Core.Runtime;
using Sentinel.Core.Storage;
using Sentinel.Core.Startup;
using Sentinel.Core.Simulation;
using Sentinel.Core.Services;
using Sentinel.Core.Security;
using Sentinel.Core.ThermalForge;
using Sentinel.App.Localization;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    private async void RepairStartupPaths_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Selects current-user Run/RunOnce entries whose executable is missing; only these go to
        // `_startupRepair`.
        var missingItems = StartupItems
            .Where(row => IsRegistryRepairableMissingPath(row.Snapshot))
            .Select(row => row.Snapshot)
            .ToArray();
        // The predicates make the two groups disjoint. A current-user Run/RunOnce entry fails the
        // disable-only test, so no entry is both repaired and disabled.
        var disableOnlyItems = StartupItems
            .Where(row => IsDisableOnlyMissingPath(row.Snapshot))
            .Select(row => row.Snapshot)
            .ToArray();
        // With nothing actionable the button is hidden, which clears any visibility left over from
        // an earlier render.
        if (missingItems.Length == 0 && disableOnlyItems.Length == 0)
        {
            RepairStartupPathsButton.Visibility = Visibility.Collapsed;
            return;
        }

        // The button stays disabled for the whole async run, so a second click cannot start an
        // overlapping repair; the finally block decides its final state.
        RepairStartupPathsButton.IsEnabled = false;
        RepairStartupPathsButton.Content = LocalizationService.Current.Get("UI.MainWindow.REPARATION");
        StartupRefreshText.Text = LocalizationService.Current.Get("UI.MainWindow.Recherche.des.chemins.installes");

        try
        {
            // Disable-only entries are offered first in their own confirmation. Declining it still
            // lets the registry repair below proceed.
            if (disableOnlyItems.Length > 0)
            {
                var choices = disableOnlyItems
                    .Select(item => "• " + item.Name + " · " + item.ExecutablePath)
                    .ToArray();
                var decision = await ShowMaintenanceDialogAsync(
                    LocalizationService.Current.Get("UI.Startup.Missing.Title"),
                    LocalizationService.Current.Format("UI.Startup.Missing.Body", disableOnlyItems.Length)
                    + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, choices),
                    LocalizationService.Current.Format("UI.Startup.Missing.Apply", disableOnlyItems.Length),
                    true,
                    "!");
                if (decision)
                {
                    StartupRefreshText.Text = LocalizationService.Current.Get("UI.MainWindow.Application.des.recommandations.Sentinel");
                    var results = await DisableStartupItemsAsync(disableOnlyItems);
                    await ShowStartupDisableSummaryAsync(LocalizationService.Current.Get("UI.Startup.Missing.Title"), results);
                }
                // If there was nothing to repair, stop here; the finally block still recomputes
                // the button from the latest snapshot.
                if (missingItems.Length == 0)
                {
                    return;
                }
            }

            // Repair and rescan run on the thread pool; the awaits bring execution back to the UI
            // thread before any control is touched.
            var repair = await Task.Run(() => _startupRepair.RepairMissingPaths(missingItems));

            // Recalculer en arrière-plan après la réparation pour ne pas geler l’UI.
            var freshScan = await Task.Run(() => _monitor.ReadStartupSnapshot(forceRefresh: true));
            // The field is read into a local before the null check. The `with` expression makes a
            // copy of the record with only `Startup` replaced.
            var lastDashboard = _lastDashboard;
            if (lastDashboard is not null)
            {
                _lastDashboard = lastDashboard with { Startup = freshScan };
                _lastStartupTimestamp = null;
                RenderStartup(_lastDashboard, forceRefresh: true);
            }

            // Repair results are matched to `missingItems` by position. `resultCount` stops at the
            // shorter list: with 3 missing items and 2 results, only indexes 0 and 1 are checked,
            // and the third item can never be offered for removal. IDs must match exactly, case
            // included.
            var noCandidateIds = new HashSet<string>(StringComparer.Ordinal);
            var resultCount = Math.Min(missingItems.Length, repair.Results.Count);
            for (var index = 0; index < resultCount; index++)
            {
                if (repair.Results[index].Status == StartupRepairStatus.NoCandidate)
                {
                    noCandidateIds.Add(missingItems[index].Id);
                }
            }

            // Only entries that are still missing in the fresh scan and had no repair candidate
            // are offered for removal. An entry whose executable reappeared drops out here.
            var removableItems = freshScan.Items
                .Where(item => item.ExecutableExists == false && noCandidateIds.Contains(item.Id))
                .ToArray();
            // When nothing is removable, the repair summary is the last dialog. Its icon is "✓"
            // only when `RemainingCount` is 0.
            if (removableItems.Length == 0)
            {
                await ShowMaintenanceDialogAsync(
                    LocalizationService.Current.Get("UI.MainWindow.REPARATION.DU.DEMARRAGE"),
                    repair.BuildUserMessage(),
                    "FERMER",
                    false,
                    repair.RemainingCount == 0 ? "✓" : "!");
                return;
            }

            var removalChoices = removableItems
                .Select(item =>
                {
                    // Any source or scope not listed falls back to the "unknown" label instead of
                    // throwing.
                    var sourceLabel = item.Source switch
                    {
                        StartupItemSource.Run => LocalizationService.Current.Get("UI.MainWindow.Registre.Run"),
                        StartupItemSource.RunOnce => LocalizationService.Current.Get("UI.MainWindow.Registre.RunOnce"),
                        StartupItemSource.StartupFolder => LocalizationService.Current.Get("UI.MainWindow.Dossier.Demarrage"),
                        _ => LocalizationService.Current.Get("UI.MainWindow.Source.inconnue")
                    };
                    var scopeLabel = item.Scope switch
                    {
                        StartupItemScope.CurrentUser => LocalizationService.Current.Get("UI.Startup.Scope.CurrentUser"),
                        StartupItemScope.AllUsers => LocalizationService.Current.Get("UI.MainWindow.Tous.utilisateurs"),
                        _ => LocalizationService.Current.Get("UI.MainWindow.Portee.inconnue")
                    };
                    return $"• {item.Name} · {sourceLabel} · {scopeLabel}";
                })
                .ToArray();
            // The count fills the first placeholder. Two plural fragments follow, chosen by
            // whether the count exceeds 1. The newline and list arguments then fill the remaining
            // placeholders in order.
            var body = LocalizationService.Current.Format(
                "UI.MainWindow.0.entree.1.pas.pu.etre.reparee.2.3.4.5.6.7.Aucun.executabl",
                removableItems.Length,
                removableItems.Length > 1 ? "s n’ont" : " n’a",
                removableItems.Length > 1 ? "s." : ".",
                Environment.NewLine,
                Environment.NewLine,
                string.Join(Environment.NewLine, removalChoices),
                Environment.NewLine,
                Environment.NewLine,
                Environment.NewLine,
                Environment.NewLine,
                Environment.NewLine);

            // This confirmation is marked destructive. Declining keeps the obsolete entries and
            // ends the flow with a status message.
            var proceed = await ShowMaintenanceDialogAsync(
                LocalizationService.Current.Get("UI.MainWindow.REPARATION.DU.DEMARRAGE"),
                body,
                LocalizationService.Current.Get("UI.MainWindow.SUPPRIMER.LES.ENTREES.OBSOLETES"),
                true,
                "!",
                isDestructive: true);
            if (!proceed)
            {
                StartupRefreshText.Text = LocalizationService.Current.Get("UI.MainWindow.Reparation.terminee.entrees.obsoletes.conservees");
                return;
            }

            RepairStartupPathsButton.Content = LocalizationService.Current.Get("UI.MainWindow.SUPPRESSION");
            StartupRefreshText.Text = LocalizationService.Current.Get("UI.MainWindow.Suppression.des.entrees.de.demarrage.obsoletes");

            // Removal runs before the rescan, so the rendered list and the final dialog reflect
            // the entries that are actually left.
            var removal = await Task.Run(() => _startupRemoval.RemoveEntries(removableItems));
            var postRepairScan = await Task.Run(() => _monitor.ReadStartupSnapshot(forceRefresh: true));
            var current = _lastDashboard;
            if (current is not null)
            {
                _lastDashboard = current with { Startup = postRepairScan };
                _lastStartupTimestamp = null;
                RenderStartup(_lastDashboard, forceRefresh: true);
            }

            await ShowMaintenanceDialogAsync(
                LocalizationService.Current.Get("UI.MainWindow.DEMARRAGE"),
                removal.BuildUserMessage(),
                "FERMER",
                false,
                removal.RemainingCount == 0 ? "✓" : "!");
        }
        catch (Exception exception)
        {
            // Any failure in the steps above is reported with the innermost exception's message;
            // the finally block still runs.
            await ShowMaintenanceDialogAsync(
                LocalizationService.Current.Get("UI.MainWindow.DEMARRAGE"),
                LocalizationService.Current.Format(
                    "UI.MainWindow.L.operation.n.a.pas.pu.etre.terminee.0.1.2",
                    Environment.NewLine,
                    Environment.NewLine,
                    exception.GetBaseException().Message),
                "FERMER",
                false,
                "!");
        }
        finally
        {
            // If no dashboard is held, the button keeps the disabled state set at the start.
            // Otherwise it is shown and enabled only while at least one entry still qualifies
            // under either predicate.
            RepairStartupPathsButton.Content = LocalizationService.Current.Get("UI.MainWindow.REPARER");
            var fresh = _lastDashboard?.Startup;
            if (fresh is not null)
            {
                var actionable = CountActionableMissingPaths(fresh.Items);
                RepairStartupPathsButton.Visibility = actionable > 0 ? Visibility.Visible : Visibility.Collapsed;
                RepairStartupPathsButton.IsEnabled = actionable > 0;
            }
        }
    }

    /// <summary>
    /// Every value not listed falls to the "not measured" label.
    /// </summary>
    private static string StartupImpactLabelText(StartupImpactLevel level)
        => level switch
        {
            StartupImpactLevel.Critical => LocalizationService.Current.Get("UI.MainWindow.Label.CRITIQUE"),
            StartupImpactLevel.High => LocalizationService.Current.Get("UI.MainWindow.Label.FORT"),
            StartupImpactLevel.Medium => LocalizationService.Current.Get("UI.MainWindow.Label.MOYEN"),
            StartupImpactLevel.Low => LocalizationService.Current.Get("UI.MainWindow.Label.FAIBLE"),
            _ => LocalizationService.Current.Get("UI.MainWindow.NON.MESURE")
        };

    /// <summary>
    /// Builds a suffix such as " · CPU … · Disk …", or an empty string when neither measurement
    /// exists. Disk bytes become mebibytes: 5242880 bytes divided by 1048576 gives 5.
    /// </summary>
    private static string StartupMeasurementText(StartupItem item)
    {
        var parts = new List<string>();
        if (item.ImpactCpuMilliseconds is { } cpu)
        {
            parts.Add(LocalizationService.Current.Format("UI.MainWindow.CPU.0.0.ms", cpu));
        }

        if (item.ImpactDiskBytes is { } disk)
        {
            var megabytes = disk / (1024d * 1024d);
            parts.Add(LocalizationService.Current.Format("UI.MainWindow.Disque.0.0.0.Mo", megabytes));
        }

        return parts.Count == 0 ? string.Empty : " · " + string.Join(" · ", parts);
    }

    /// <summary>
    /// Without a `ReasonKey` the stored `Reason` text is used as is. Otherwise the key is formatted
    /// with the item's localized impact label.
    /// </summary>
    private static string StartupReasonText(StartupOptimizationAssessment entry)
        => entry.ReasonKey is null
            ? entry.Reason
            : LocalizationService.Current.Format(entry.ReasonKey, StartupImpactLabelText(entry.Item.ImpactLevel));

    /// <summary>
    /// An entry qualifies for disable only when all of these hold. It is missing and still enabled.
    /// It is not a service. It comes from the startup folder or a scheduled task, or it lies
    /// outside the current-user scope. It is not protected. Finally, it either needs no service or
    /// the admin policy gives no refusal for it.
    /// </summary>
    private static bool IsDisableOnlyMissingPath(StartupItem item)
        => item.ExecutableExists == false && item.IsEnabled == true && item.Source != StartupItemSource.Service
           && ((item.Source is StartupItemSource.StartupFolder or StartupItemSource.ScheduledTask) || item.Scope != StartupItemScope.CurrentUser)
           && !StartupOptimizationService.IsProtected(item)
           && (!StartupAdminPolicy.NeedsService(item) || StartupAdminPolicy.ServiceRefusal(item) is null);

    /// <summary>
    /// The `is Run or RunOnce` pattern tests `Source` alone, so the earlier conditions still apply
    /// to both sources.
    /// </summary>
    private static bool IsRegistryRepairableMissingPath(StartupItem item)
        => item.ExecutableExists == false
            && item.Scope == StartupItemScope.CurrentUser
            && item.Source is StartupItemSource.Run or StartupItemSource.RunOnce;

    /// <summary>
    /// Used after the run to decide whether the repair button stays visible.
    /// </summary>
    private static int CountActionableMissingPaths(IEnumerable<StartupItem> items)
        => items.Count(item => IsRegistryRepairableMissingPath(item) || IsDisableOnlyMissingPath(item));

    /// <summary>
    /// Items are processed one after another on a single worker thread, so results come back in
    /// input order. Each item is disabled first and then recorded in the optimization history.
    /// </summary>
    private async Task<(StartupItem Item, StartupActionResult Result)[]> DisableStartupItemsAsync(IReadOnlyList<StartupItem> items)
    {
        var results = await Task.Run(() => items
            .Select(item =>
            {
                var actionResult = _startupActions.SetEnabled(item, false);
                if (!actionResult.Succeeded)
                {
                    return (item, actionResult);
                }

                // If the history cannot be written, the disable is undone. The item is reported as
                // failed either way, with a message that depends on whether the undo worked.
                var record = _startupOptimizationHistory.RecordDisabled(item);
                if (record.Success)
                {
                    return (item, actionResult);
                }

                var undo = _startupActions.SetEnabled(item, true);
                var failureMessage = undo.Succeeded
                    ? LocalizationService.Current.Format("UI.MainWindow.0.n.a.pas.ete.desactive.Sentinel.n.a.pas.pu.enregistrer.l", item.Name)
                    : LocalizationService.Current.Format("UI.MainWindow.0.a.ete.desactive.mais.l.historique.Sentinel.n.a.pas.pu.et", item.Name);
                return (
                    item,
                    new StartupActionResult(StartupActionStatus.Failed, failureMessage));
            })
            .ToArray());
        // The rescan and render happen here, so callers see the view updated before the summary is
        // shown.
        var freshScan = await Task.Run(() => _monitor.ReadStartupSnapshot(forceRefresh: true));
        var lastDashboard = _lastDashboard;
        if (lastDashboard is not null)
        {
            _lastDashboard = lastDashboard with { Startup = freshScan };
            _lastStartupTimestamp = null;
            RenderStartup(_lastDashboard, forceRefresh: true);
        }
        return results;
    }

    /// <summary>
    /// The first line is the success/total summary, and it also goes to `StartupActionStatusText`.
    /// All succeeding, including an empty result list where 0 equals 0, gives the green colour and
    /// "✓". Two successes out of three give pink and "!".
    /// </summary>
    private async Task ShowStartupDisableSummaryAsync(string title, (StartupItem Item, StartupActionResult Result)[] results)
    {
        var successCount = results.Count(result => result.Result.Succeeded);
        var lines = new List<string>
        {
            LocalizationService.Current.Format("UI.Startup.Apply.Summary", successCount, results.Length)
        };
        lines.AddRange(results.Select(result => "• " + result.Item.Name + " : " + result.Result.Message));
        StartupActionStatusText.Text = lines[0];
        StartupActionStatusText.Foreground = successCount == results.Length
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(255, 157, 189));
        await ShowMaintenanceDialogAsync(title, string.Join(Environment.NewLine, lines), "FERMER", false, successCount == results.Length ? "✓" : "!");
    }

    /// <summary>
    /// Fills the shared choices panel with one checkbox per choice, shows the maintenance dialog,
    /// and returns the checked positions on confirm or null on cancel.
    /// </summary>
    private async Task<IReadOnlyList<int>?> ShowMaintenanceChoiceDialogAsync(string title, string body, IReadOnlyList<(string Label, string Detail, bool Default)> choices, Func<int, string> confirmText, Func<IReadOnlyList<int>, string> summaryText, string icon)
    {
        var boxes = new List<CheckBox>();
        MaintenanceDialogChoicesPanel.Children.Clear();
        // If the style resource cannot be found, the boxes keep the default checkbox style.
        var style = TryFindResource("SentinelCheckBoxStyle") as Style;
        foreach (var choice in choices)
        {
            var label = choice.Label;
            var detail = choice.Detail;
            var isChecked = choice.Default;
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
            content.Children.Add(new TextBlock { Text = detail, FontSize = 12, Foreground = CreateBrush(Color.FromRgb(185, 189, 202)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            var box = new CheckBox { IsChecked = isChecked, Content = content };
            if (style is not null)
            {
                box.Style = style;
            }
            boxes.Add(box);
            MaintenanceDialogChoicesPanel.Children.Add(box);
        }

        // Indexes are positions in `choices`, because the boxes were added in the same order.
        IReadOnlyList<int> SelectedIndexes()
            => boxes
                .Select((box, index) => (box, index))
                .Where(entry => entry.box.IsChecked == true)
                .Select(entry => entry.index)
                .ToArray();

        // Runs on every toggle to refresh the summary and the confirm label. Confirm stays enabled
        // at zero selections, so confirming then returns an empty list rather than null.
        void UpdateState()
        {
            var selected = boxes.Count(box => box.IsChecked == true);
            MaintenanceDialogChoicesSummaryText.Text = summaryText(SelectedIndexes());
            MaintenanceDialogConfirmButton.Content = confirmText(selected);
            MaintenanceDialogConfirmButton.IsEnabled = true;
        }

        foreach (var box in boxes)
        {
            box.Checked += (_, _) => UpdateState();
            box.Unchecked += (_, _) => UpdateState();
        }
        MaintenanceDialogChoicesPanel.Visibility = Visibility.Visible;
        MaintenanceDialogChoicesSummaryText.Visibility = Visibility.Visible;
        // The dialog is opened with the label for zero selections. `UpdateState` then replaces it
        // with text for the checkboxes ticked by default.
        var confirmation = ShowMaintenanceDialogAsync(title, body, confirmText(0), true, icon);
        UpdateState();
        try
        {
            // Cancelling yields null, which callers can tell apart from an empty selection.
            return await confirmation ? SelectedIndexes() : null;
        }
        finally
        {
            // The panel is hidden and emptied even on exceptions, so later plain maintenance
            // dialogs show no leftover checkboxes.
            MaintenanceDialogChoicesPanel.Visibility = Visibility.Collapsed;
            MaintenanceDialogChoicesPanel.Children.Clear();
            MaintenanceDialogChoicesSummaryText.Visibility = Visibility.Collapsed;
            MaintenanceDialogConfirmButton.IsEnabled = true;
        }
    }
}
