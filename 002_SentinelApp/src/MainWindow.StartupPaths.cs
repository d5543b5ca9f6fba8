/*
 * Repairs startup entries whose executable is missing, and supplies text and dialog helpers for
 * the startup view. The click handler splits the current rows into two sets: current-user Run and
 * RunOnce registry entries, which a background repair service tries to point at an installed path,
 * and other enabled, unprotected entries, which can only be disabled after confirmation. After
 * each change, a fresh startup snapshot is read on a worker thread, stored in the cached dashboard
 * and re-rendered. Entries the repair could not match are then offered for removal. When the
 * handler ends, the button's state is recomputed from the cached snapshot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.Core.Models;
using Sentinel.Core.Startup;
using Sentinel.App.Localization;
using Visibility = System.Windows.Visibility;

namespace Sentinel.App;

// Démarrage Sentinel : exécutables manquants et raccourcis inexploitables.
public partial class MainWindow
{
    /// <summary>
    /// Runs as async void on the UI thread, so every dialog and every Task.Run result resumes here.
    /// An exception thrown by any step inside the try is reported in a dialog instead of escaping
    /// the handler.
    /// </summary>
    private async void RepairStartupPaths_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Takes the Snapshot items, not the rows. The same StartupItem objects are later passed to
        // the repair and disable services.
        var missingItems = StartupItems.Where(static row => IsRegistryRepairableMissingPath(row.Snapshot))
            .Select(static row => row.Snapshot)
            .ToArray();
        // Disable-only means the entry has no executable, is enabled, is not a Windows service,
        // and is either a startup-folder shortcut or not scoped to the current user. It also must
        // not be protected, and if it needs the admin service, that service must not refuse it.
        // Current-user Run entries fail the source-or-scope test, so no item lands in both arrays.
        var disableOnlyItems = StartupItems.Where(static row => IsDisableOnlyMissingPath(row.Snapshot))
            .Select(static row => row.Snapshot)
            .ToArray();
        // When neither set has items there is nothing to act on, so the button is hidden. This
        // return sits before the try, so the finally block does not run.
        if (missingItems.Length == 0 && disableOnlyItems.Length == 0)
        {
            RepairStartupPathsButton.Visibility = Visibility.Collapsed;
            return;
        }

        // Disabling the button stops a second click from starting an overlapping run while the
        // awaits below hand control back to the UI thread.
        RepairStartupPathsButton.IsEnabled = false;
        RepairStartupPathsButton.Content = Localization.LocalizationService.Current.Get("UI.MainWindow.REPARATION");
        StartupRefreshText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Recherche.des.chemins.installes");
        try
        {
            // Un raccourci qui pointe vers un chemin inexistant ne peut PAS être
            // reconstruit : ce n'est pas une entrée du registre mais un fichier.
            // On le prévient avant de lancer la recherche, qui peut durer.
            if (disableOnlyItems.Length > 0)
            {
                var disableOnlyList = string.Join(Environment.NewLine,
                    disableOnlyItems.Select(static item => "• " + item.Name + " · " + item.ExecutablePath));
                // The dialog returns true only when the user confirms. Declining skips the
                // disabling, but the registry repair below still runs when missingItems is not
                // empty.
                var disableConfirmed = await ShowMaintenanceDialogAsync(
                    Localization.LocalizationService.Current.Get("UI.Startup.Missing.Title"),
                    Localization.LocalizationService.Current.Format("UI.Startup.Missing.Body", disableOnlyItems.Length)
                        + Environment.NewLine + Environment.NewLine + disableOnlyList,
                    Localization.LocalizationService.Current.Format("UI.Startup.Missing.Apply", disableOnlyItems.Length),
                    showCancel: true,
                    icon: "!");
                if (disableConfirmed)
                {
                    StartupRefreshText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Application.des.recommandations.Sentinel");
                    var actionResults = await DisableStartupItemsAsync(disableOnlyItems);
                    await ShowStartupDisableSummaryAsync(
                        Localization.LocalizationService.Current.Get("UI.Startup.Missing.Title"), actionResults);
                }

                // With only disable-only items there is nothing to repair. Returning here still
                // passes through finally, which shows or hides the button based on the refreshed
                // snapshot.
                if (missingItems.Length == 0)
                {
                    return;
                }
            }

            // The repair runs on a worker thread so the window stays responsive while installed
            // paths are searched.
            var repair = await Task.Run(() => _startupRepair.RepairMissingPaths(missingItems));

            var refreshedStartup = await Task.Run(() => _monitor.ReadStartupSnapshot(includeDetails: true));
            if (_lastDashboard is not null)
            {
                _lastDashboard = _lastDashboard with { Startup = refreshedStartup };
                // Clearing the timestamp together with force makes RenderStartup redraw,
                // even if its usual freshness check would skip it. The same pair is used after
                // every snapshot read in this file.
                _lastStartupTimestamp = null;
                RenderStartup(_lastDashboard, force: true);
            }

            // La suite ne porte que sur les entrées NOMMÉMENT irrécupérables :
            // celles qui ont échappé à la recherche restent hors proposition.
            var noCandidateIds = new HashSet<string>(StringComparer.Ordinal);
            // Results are read by position: Results[i] is taken to belong to missingItems[i]. Min
            // keeps the loop in range when fewer results come back. For example, with 3 missing
            // items and 2 results, only indexes 0 and 1 are checked.
            var attempted = Math.Min(missingItems.Length, repair.Results.Count);
            for (var index = 0; index < attempted; index++)
            {
                // Only NoCandidate marks an entry as unrecoverable. Any other status leaves the
                // entry out of the removal offer.
                if (repair.Results[index].Status == StartupRepairStatus.NoCandidate)
                {
                    noCandidateIds.Add(missingItems[index].Id);
                }
            }

            // The filter runs on the refreshed snapshot, not on missingItems. An entry that was
            // repaired, or has disappeared since the repair, drops out even if its id is in
            // noCandidateIds.
            var removableItems = refreshedStartup.Items
                .Where(item => item.ExecutableExists == false && noCandidateIds.Contains(item.Id))
                .ToArray();
            if (removableItems.Length == 0)
            {
                // Without removable entries, the repair report is the last dialog. The icon is a
                // check mark only when RemainingCount is 0.
                await ShowMaintenanceDialogAsync(
                    Localization.LocalizationService.Current.Get("UI.MainWindow.REPARATION.DU.DEMARRAGE"),
                    repair.BuildUserMessage(),
                    "FERMER",
                    showCancel: false,
                    icon: repair.RemainingCount == 0 ? "✓" : "!");
                return;
            }

            // Liste réelle des entrées concernées, source et portée :
            // le texte seul ne doit pas demander une décision sans information.
            var removableList = string.Join(Environment.NewLine,
                removableItems.Select(static item =>
                {
                    // Sources other than the Run, RunOnce and startup-folder values fall through
                    // to the unknown-source label.
                    var source = item.Source == StartupItemSource.RunRegistry
                        ? Localization.LocalizationService.Current.Get("UI.MainWindow.Registre.Run")
                        : item.Source == StartupItemSource.RunOnceRegistry
                            ? Localization.LocalizationService.Current.Get("UI.MainWindow.Registre.RunOnce")
                            : item.Source == StartupItemSource.StartupFolder
                                ? Localization.LocalizationService.Current.Get("UI.MainWindow.Dossier.Demarrage")
                                : Localization.LocalizationService.Current.Get("UI.MainWindow.Source.inconnue");
                    // Any scope other than current user or all users shows the unknown-scope
                    // label.
                    var scope = item.Scope == StartupItemScope.CurrentUser
                        ? Localization.LocalizationService.Current.Get("UI.Startup.Scope.CurrentUser")
                        : item.Scope == StartupItemScope.AllUsers
                            ? Localization.LocalizationService.Current.Get("UI.MainWindow.Tous.utilisateurs")
                            : Localization.LocalizationService.Current.Get("UI.MainWindow.Portee.inconnue");
                    return $"• {item.Name} · {source} · {scope}";
                }));
            // The arguments fill the translated template in order: the count, two French plural or
            // singular endings chosen by whether the count is above 1, line breaks, and the
            // bulleted list. For example, a count of 2 picks "s n’ont" and "s.".
            var body = Localization.LocalizationService.Current.Format("UI.MainWindow.0.entree.1.pas.pu.etre.reparee.2.3.4.5.6.7.Aucun.executabl", removableItems.Length, removableItems.Length > 1 ? "s n’ont" : " n’a", removableItems.Length > 1 ? "s." : ".", Environment.NewLine, Environment.NewLine, removableList, Environment.NewLine, Environment.NewLine, Environment.NewLine, Environment.NewLine, Environment.NewLine);
            var confirmed = await ShowMaintenanceDialogAsync(
                Localization.LocalizationService.Current.Get("UI.MainWindow.REPARATION.DU.DEMARRAGE"),
                body,
                Localization.LocalizationService.Current.Get("UI.MainWindow.SUPPRIMER.LES.ENTREES.OBSOLETES"),
                showCancel: true,
                icon: "!",
                true);
            // Cancelling keeps the obsolete entries and leaves a status message. The finally block
            // then re-enables the button if anything is still actionable.
            if (!confirmed)
            {
                StartupRefreshText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Reparation.terminee.entrees.obsoletes.conservees");
                return;
            }

            RepairStartupPathsButton.Content = Localization.LocalizationService.Current.Get("UI.MainWindow.SUPPRESSION");
            StartupRefreshText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Suppression.des.entrees.de.demarrage.obsoletes");
            // The removal is passed the items from the refreshed snapshot, not the pre-repair
            // array.
            var removal = await Task.Run(() => _startupRemoval.RemoveEntries(removableItems));

            var finalStartup = await Task.Run(() => _monitor.ReadStartupSnapshot(includeDetails: true));
            if (_lastDashboard is not null)
            {
                _lastDashboard = _lastDashboard with { Startup = finalStartup };
                _lastStartupTimestamp = null;
                RenderStartup(_lastDashboard, force: true);
            }

            await ShowMaintenanceDialogAsync(
                Localization.LocalizationService.Current.Get("UI.MainWindow.DEMARRAGE"),
                removal.BuildUserMessage(),
                "FERMER",
                showCancel: false,
                icon: removal.RemainingCount == 0 ? "✓" : "!");
        }
        catch (Exception exception)
        {
            // GetBaseException unwraps nested exceptions, so the dialog shows the innermost
            // message.
            await ShowMaintenanceDialogAsync(
                Localization.LocalizationService.Current.Get("UI.MainWindow.DEMARRAGE"),
                Localization.LocalizationService.Current.Format("UI.MainWindow.L.operation.n.a.pas.pu.etre.terminee.0.1.2", Environment.NewLine, Environment.NewLine, exception.GetBaseException().Message),
                "FERMER",
                showCancel: false,
                icon: "!");
        }
        finally
        {
            // Restores the label changed to the repairing and removing texts during the run.
            RepairStartupPathsButton.Content = Localization.LocalizationService.Current.Get("UI.MainWindow.REPARER");
            var currentStartup = _lastDashboard?.Startup;
            // If no dashboard is cached there is no snapshot to count from, and the button keeps
            // the state set at the start of the handler.
            if (currentStartup is not null)
            {
                // An item counts when either predicate holds. Because the two sets do not overlap,
                // no item is counted twice.
                var actionableMissingPaths = CountActionableMissingPaths(currentStartup.Items);
                RepairStartupPathsButton.Visibility = actionableMissingPaths > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                RepairStartupPathsButton.IsEnabled = actionableMissingPaths > 0;
            }
        }
    }

    // Libellés d'impact : définition VISIBLE de ce que chaque niveau désigne.
    private static string StartupImpactLabelText(StartupImpactLevel level) => level switch
    {
        StartupImpactLevel.Critical => Localization.LocalizationService.Current.Get("UI.MainWindow.Label.CRITIQUE"),
        StartupImpactLevel.High => Localization.LocalizationService.Current.Get("UI.MainWindow.Label.FORT"),
        StartupImpactLevel.Medium => Localization.LocalizationService.Current.Get("UI.MainWindow.Label.MOYEN"),
        StartupImpactLevel.Low => Localization.LocalizationService.Current.Get("UI.MainWindow.Label.FAIBLE"),
        _ => Localization.LocalizationService.Current.Get("UI.MainWindow.NON.MESURE"),
    };

    // Détail compact des mesures (CPU / disque) quand elles sont disponibles.
    private static string StartupMeasurementText(StartupItem item)
    {
        var parts = new List<string>();
        // Each measurement is added only when its value is present, so an item may show CPU only,
        // disk only, both, or neither.
        if (item.ImpactCpuMilliseconds is { } cpu)
        {
            parts.Add(Localization.LocalizationService.Current.Format("UI.MainWindow.CPU.0.0.ms", cpu));
        }
        if (item.ImpactDiskBytes is { } disk)
        {
            // Converts bytes to megabytes by dividing by 1024 × 1024. For example, 5242880 bytes
            // gives 5.0.
            var mb = disk / 1048576.0;
            parts.Add(Localization.LocalizationService.Current.Format("UI.MainWindow.Disque.0.0.0.Mo", mb));
        }

        // The leading separator lets callers append the result directly to a row's text. With no
        // measurements, nothing is appended.
        return parts.Count == 0 ? string.Empty : " · " + string.Join(" · ", parts);
    }

    // Raison affichée dans la ligne : le niveau d'impact y est rendu avec son
    // libellé lisible quand la raison est une clé de traduction.
    private static string StartupReasonText(StartupOptimizationAssessment entry)
    {
        // With no ReasonKey the stored Reason text is shown as it is. Otherwise the key is
        // formatted with the readable impact label as its only argument.
        return entry.ReasonKey is null
            ? entry.Reason
            : Localization.LocalizationService.Current.Format(entry.ReasonKey, StartupImpactLabelText(entry.Item.ImpactLevel));
    }

    // Un chemin manquant se RENSEIGNE par raisonnement uniquement pour une entrée
    // du registre. Un raccourci (.lnk) pointe vers un FICHIER, pas vers une entrée
    // du registre : le reconstruire indiquerait un chemin qui ne correspond pas et
    // tromperait l'utilisateur.
    private static bool IsDisableOnlyMissingPath(StartupItem item) =>
        item.ExecutableExists == false
        && item.IsEnabled == true
        && item.Source != StartupItemSource.WindowsService
        && ((item.Source is StartupItemSource.StartupFolder or StartupItemSource.StartupFolderAllUsers)
            || item.Scope != StartupItemScope.CurrentUser)
        && !StartupOptimizationService.IsProtected(item)
        // Une entrée sous HKLM réclame l'élévation : on ne propose pas la
        // désactivation à l'aveugle quand elle serait forcément refusée.
        && (!StartupAdminPolicy.NeedsService(item) || StartupAdminPolicy.ServiceRefusal(item) is null);

    /// <summary>
    /// Operator precedence matters here: "is A or B" binds as a single pattern, so the Source test
    /// applies to both RunRegistry and RunOnceRegistry while the two &amp;&amp; clauses still apply. Only
    /// current-user Run and RunOnce entries qualify, which keeps them disjoint from the
    /// disable-only set for registry sources.
    /// </summary>
    private static bool IsRegistryRepairableMissingPath(StartupItem item) =>
        item.ExecutableExists == false
        && item.Scope == StartupItemScope.CurrentUser
        && item.Source is StartupItemSource.RunRegistry or StartupItemSource.RunOnceRegistry;

    // Compte les entrées dont le chemin manquant relève d'une action possible.
    private static int CountActionableMissingPaths(IEnumerable<StartupItem> items) =>
        items.Count(item => IsRegistryRepairableMissingPath(item) || IsDisableOnlyMissingPath(item));

    /// <summary>
    /// Disables each item and pairs it with its outcome, in input order. Afterwards the startup
    /// snapshot is re-read and re-rendered, so callers see the new state before the summary
    /// appears.
    /// </summary>
    private async Task<(StartupItem Item, Sentinel.Core.Startup.StartupActionResult Result)[]> DisableStartupItemsAsync(
        IReadOnlyList<StartupItem> items)
    {
        // ToArray sits inside the Task.Run lambda. Because Select is lazy, the ToArray is what
        // makes the SetEnabled and history calls run on the worker thread rather than on the UI
        // thread.
        var results = await Task.Run(() => items.Select(item =>
        {
            var result = _startupActions.SetEnabled(item, false);
            // A failed disable is returned as it is, and nothing is written to the history.
            if (!result.Succeeded)
            {
                return (Item: item, Result: result);
            }

            // La modification seule ne suffit pas : si la trace ne s'écrit pas
            // dans l'historique Sentinel, on revient en arrière plutôt que de
            // laisser une action non signalée.
            if (!_startupOptimizationHistory.RecordDisabled(item).Success)
            {
                // If the history write fails, the entry is re-enabled. The result is always
                // reported as Failed, and the message depends on whether re-enabling worked:
                // either the entry was left enabled, or it stayed disabled without a history
                // record.
                var rollback = _startupActions.SetEnabled(item, true);
                var inconsistent = new Sentinel.Core.Startup.StartupActionResult(
                    StartupActionStatus.Failed,
                    rollback.Succeeded
                        ? Localization.LocalizationService.Current.Format("UI.MainWindow.0.n.a.pas.ete.desactive.Sentinel.n.a.pas.pu.enregistrer.l", item.Name)
                        : Localization.LocalizationService.Current.Format("UI.MainWindow.0.a.ete.desactive.mais.l.historique.Sentinel.n.a.pas.pu.et", item.Name));
                return (Item: item, Result: inconsistent);
            }

            return (Item: item, Result: result);
        }).ToArray());
        var latestStartup = await Task.Run(() => _monitor.ReadStartupSnapshot(includeDetails: true));
        if (_lastDashboard is not null)
        {
            _lastDashboard = _lastDashboard with { Startup = latestStartup };
            _lastStartupTimestamp = null;
            RenderStartup(_lastDashboard, force: true);
        }

        return results;
    }

    private async Task ShowStartupDisableSummaryAsync(
        string title,
        (StartupItem Item, Sentinel.Core.Startup.StartupActionResult Result)[] results)
    {
        // The first line is the count summary. It feeds both the status text and the dialog, and
        // the per-item lines follow it in the dialog only.
        var succeeded = results.Count(static result => result.Result.Succeeded);
        var lines = new List<string>
        {
            Localization.LocalizationService.Current.Format("UI.Startup.Apply.Summary", succeeded, results.Length),
        };
        lines.AddRange(results.Select(static result => "• " + result.Item.Name + " : " + result.Result.Message));
        StartupActionStatusText.Text = lines[0];
        // Green is used only when every item succeeded. Any failure turns the status text pink and
        // the icon to "!".
        StartupActionStatusText.Foreground = succeeded == results.Length
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(255, 157, 189));
        await ShowMaintenanceDialogAsync(
            title,
            string.Join(Environment.NewLine, lines),
            "FERMER",
            showCancel: false,
            icon: succeeded == results.Length ? "✓" : "!");
    }

    /// <summary>
    /// IsChecked is nullable, so only an explicit true counts. Unchecked or indeterminate boxes are
    /// ignored.
    /// </summary>
    private static int CountChecked(List<CheckBox> boxes) => boxes.Count(box => box.IsChecked == true);

    /// <summary>
    /// Shows the shared maintenance dialog with one checkbox per choice. It returns the indexes of
    /// the checked boxes in choice order, or null when the dialog is cancelled.
    /// </summary>
    private async Task<IReadOnlyList<int>?> ShowMaintenanceChoiceDialogAsync(
        string title,
        string body,
        IReadOnlyList<(string Label, string Detail, bool Checked)> choices,
        Func<int, string> confirmText,
        Func<IReadOnlyList<int>, string> summaryText,
        string icon)
    {
        var boxes = new List<CheckBox>();
        // The choices panel belongs to the shared dialog, so boxes left over from an earlier use
        // are removed first.
        MaintenanceDialogChoicesPanel.Children.Clear();
        // If the style resource is not found, the boxes keep the default checkbox style.
        var checkBoxStyle = TryFindResource("SentinelCheckBoxStyle") as Style;
        foreach (var (label, detail, isChecked) in choices)
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = label,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
            });
            content.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 12,
                Foreground = CreateBrush(Color.FromRgb(185, 189, 202)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
            var box = new CheckBox
            {
                IsChecked = isChecked,
                Content = content,
            };
            if (checkBoxStyle is not null)
            {
                box.Style = checkBoxStyle;
            }

            boxes.Add(box);
            MaintenanceDialogChoicesPanel.Children.Add(box);
        }

        // Shows the live checked count on the confirm button and disables confirming when nothing
        // is checked. The update only happens while the confirm button is visible.
        void RefreshState()
        {
            var count = CountChecked(boxes);
            if (MaintenanceDialogConfirmButton.IsVisible)
            {
                MaintenanceDialogConfirmButton.Content = confirmText(count);
                MaintenanceDialogConfirmButton.IsEnabled = count > 0;
            }
        }

        foreach (var box in boxes)
        {
            box.Checked += OnChoiceChanged;
            box.Unchecked += OnChoiceChanged;
        }

        // A local function can be referenced before its declaration, so the subscriptions above
        // are valid.
        void OnChoiceChanged(object sender, RoutedEventArgs eventArgs) => RefreshState();

        MaintenanceDialogChoicesPanel.Visibility = Visibility.Visible;
        MaintenanceDialogChoicesSummaryText.Visibility = Visibility.Visible;
        // The dialog task is started but not awaited yet. RefreshState runs after the dialog is
        // shown, so pre-checked boxes replace the zero-count label.
        var dialogTask = ShowMaintenanceDialogAsync(title, body, confirmText(0), showCancel: true, icon: icon);
        RefreshState();
        try
        {
            // The indexes are read after the dialog closes, so they reflect the final checkbox
            // states.
            return await dialogTask
                ? Enumerable.Range(0, boxes.Count).Where(index => boxes[index].IsChecked == true).ToArray()
                : null;
        }
        finally
        {
            // Hides and clears the choices and re-enables the confirm button, which RefreshState
            // may have disabled. This returns the shared dialog to its plain state for the next
            // caller, including after cancel or an exception.
            MaintenanceDialogChoicesPanel.Visibility = Visibility.Collapsed;
            MaintenanceDialogChoicesPanel.Children.Clear();
            MaintenanceDialogChoicesSummaryText.Visibility = Visibility.Collapsed;
            MaintenanceDialogConfirmButton.IsEnabled = true;
        }
    }
}
