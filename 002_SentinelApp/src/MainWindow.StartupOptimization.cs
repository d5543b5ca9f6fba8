/*
 * Drives the startup tab of the main window. It analyses startup entries and lets the user disable
 * the recommended ones, shows the local history of those disables, restores entries the history
 * reports as restorable, rescans, and resets the selection panel. The handlers read the current
 * rows through the Snapshot of each StartupItems row. They hand the work to _startupOptimizer,
 * _startupOptimizationHistory or _startupActions, and report back through maintenance dialogs and
 * status texts. A rescan runs _monitor.ReadStartupSnapshot on a background task, replaces only the
 * Startup part of _lastDashboard, and clears _lastStartupTimestamp before a forced RenderStartup.
 */
using Sentinel.Core.Models;
using Sentinel.Core.Startup;
using Sentinel.Core.Services;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.App.Localization;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfKey = System.Windows.Input.Key;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    // Optimisation du démarrage : analyse des entrées, choix de l'utilisateur,
    // puis désactivation des entrées retenues.
    private async void OptimizeStartup_Click(object sender, System.Windows.RoutedEventArgs eventArgs)
    {
        // Snapshots are taken once, and the analysis, the options and the later index lookups all
        // use this same array, so the dialog's indexes always refer to the list that was shown.
        var currentItems = StartupItems.Select(row => row.Snapshot).ToArray();
        var assessments = _startupOptimizer.Analyze(currentItems).ToArray();
        var options = _startupOptimizer.GetDisableOptions(currentItems);
        // candidateCount counts only preselected options, while options.Count includes every
        // offered one; for example, five options with three preselected give the Intro text the
        // values 5 and 3.
        var candidateCount = options.Count(option => option.PreSelected);
        var review = assessments.Count(assessment => assessment.Category == StartupOptimizationCategory.Review);
        var protectedCount = assessments.Count(assessment => assessment.Category == StartupOptimizationCategory.Protected);
        StartupActionStatusText.Text = LocalizationService.Current.Format("UI.MainWindow.Analyse.0.recommande.s.1.a.etudier.2.protege.s", candidateCount, review, protectedCount);
        StartupActionStatusText.Foreground = CreateBrush(WpfColor.FromRgb(185, 189, 202));
        if (options.Count == 0)
        {
            // ignoredSigned counts protected entries that are not scheduled tasks, and
            // ignoredManual counts every scheduled task whatever its category, so a protected
            // scheduled task appears only in the second number.
            var ignoredSigned = assessments.Count(assessment => assessment.Category == StartupOptimizationCategory.Protected && assessment.Item.Source != StartupItemSource.ScheduledTask);
            var ignoredManual = assessments.Count(assessment => assessment.Item.Source == StartupItemSource.ScheduledTask);
            await ShowMaintenanceDialogAsync(
                LocalizationService.Current.Get("UI.MainWindow.ANALYSE.DU.DEMARRAGE"),
                LocalizationService.Current.Format("UI.Startup.Optimize.Nothing", ignoredSigned, ignoredManual),
                "FERMER", showCancel: false, icon: "⚡");
            return;
        }
        var viaService = LocalizationService.Current.Get("UI.Startup.Optimize.ViaService");
        // The choice dialog receives one tuple per option: a title made of the name, impact label
        // and measurement text, a detail line with the reason plus a via-service marker when it
        // applies, and the preselected flag. The result is read below as indexes into options, or
        // null.
        var chosen = await ShowMaintenanceChoiceDialogAsync(
            LocalizationService.Current.Get("UI.MainWindow.OPTIMISER.LE.DEMARRAGE"),
            LocalizationService.Current.Format("UI.Startup.Optimize.Intro", options.Count, candidateCount),
            options.Select(option => (
                option.Item.Name + " · " + StartupImpactLabelText(option.Item.ImpactLevel) + StartupMeasurementText(option.Item),
                StartupReasonText(option.Assessment) + (option.ViaService ? " · " + viaService : string.Empty),
                option.PreSelected)).ToArray(),
            count => LocalizationService.Current.Format("UI.Startup.Optimize.Apply", count),
            selected =>
            {
                // The summary callback receives the currently selected indexes and returns the
                // text to display; with nothing selected it returns only the count.
                var selectedText = LocalizationService.Current.Format("UI.Startup.Optimize.Selected", selected.Count);
                if (selected.Count == 0)
                {
                    return selectedText;
                }
                // DiskBytes is divided by 1048576 to show mebibytes, so 3,145,728 bytes displays
                // as 3.0. When none of the selected items has a measurement (MeasuredCount is
                // zero), the no-cost text replaces a line of zeros.
                var cost = StartupOptimizationService.EstimateCost(selected.Select(index => options[index].Item));
                return selectedText + " " + (cost.MeasuredCount == 0
                    ? LocalizationService.Current.Get("UI.Startup.Cost.None")
                    : LocalizationService.Current.Format("UI.Startup.Cost.Line",
                        cost.CpuMilliseconds.ToString("0", CultureInfo.CurrentCulture),
                        (cost.DiskBytes / 1048576d).ToString("0.0", CultureInfo.CurrentCulture),
                        cost.MeasuredCount, cost.TotalCount));
            },
            icon: "⚡");
        // A dismissed dialog (null) or an empty choice returns without touching any entry or
        // button.
        if (chosen is null || chosen.Count == 0)
        {
            return;
        }
        // Chosen indexes map back into options, the same list the dialog displayed, so exactly the
        // ticked items are disabled.
        var selectedItems = chosen.Select(index => options[index].Item).ToArray();
        // The button stays disabled while the run is in progress, and the finally block re-enables
        // it whether the disable succeeds or throws.
        OptimizeStartupButton.IsEnabled = false;
        OptimizeStartupButton.Content = LocalizationService.Current.Get("UI.MainWindow.OPTIMISATION");
        StartupRefreshText.Text = LocalizationService.Current.Get("UI.MainWindow.Application.des.recommandations.Sentinel");
        try
        {
            var results = await DisableStartupItemsAsync(selectedItems);
            await ShowStartupDisableSummaryAsync(LocalizationService.Current.Get("UI.MainWindow.OPTIMISATION.TERMINEE"), results);
        }
        catch (Exception exception)
        {
            // Only the innermost exception's message is shown, framed by two line breaks in the
            // localized text.
            await ShowMaintenanceDialogAsync(
                LocalizationService.Current.Get("UI.MainWindow.OPTIMISER.LE.DEMARRAGE"),
                LocalizationService.Current.Format("UI.MainWindow.L.optimisation.n.a.pas.pu.etre.terminee.0.1.2", Environment.NewLine, Environment.NewLine, exception.GetBaseException().Message),
                "FERMER", showCancel: false, icon: "!");
        }
        finally
        {
            OptimizeStartupButton.Content = "OPTIMISER";
            OptimizeStartupButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Sets the history button tooltip from the number of recorded events. It returns early before
    /// window initialization or while the button does not exist yet, because other handlers call
    /// it.
    /// </summary>
    private void UpdateStartupHistoryButton()
    {
        if (!IsInitialized || StartupHistoryButton is null)
        {
            return;
        }

        // The count includes every history event, active and restored alike.
        var entryCount = _startupOptimizationHistory.ReadHistory().Count;
        StartupHistoryButton.ToolTip = entryCount switch
        {
            0 => LocalizationService.Current.Get("UI.MainWindow.Aucun.evenement.d.optimisation.enregistre.915"),
            1 => LocalizationService.Current.Get("UI.MainWindow.Afficher.1.evenement.d.optimisation.Sentinel"),
            _ => LocalizationService.Current.Format("UI.MainWindow.Afficher.0.evenements.d.optimisation.Sentinel", entryCount)
        };
    }

    // Historique local : les 30 événements les plus récents sont affichés, les
    // entrées restaurées restent lisibles avec leur date de restauration.
    private async void ShowStartupHistory_Click(object sender, System.Windows.RoutedEventArgs eventArgs)
    {
        // The history is reconciled against the current snapshots before it is read, so the
        // counts, the list and both button states all come from the reconciled data.
        _startupOptimizationHistory.Reconcile(StartupItems.Select(row => row.Snapshot));
        var history = _startupOptimizationHistory.ReadHistory();
        UpdateStartupHistoryButton();
        UpdateRestoreStartupButton();
        if (history.Count == 0)
        {
            await ShowMaintenanceDialogAsync(
                LocalizationService.Current.Get("UI.MainWindow.HISTORIQUE.DES.OPTIMISATIONS"),
                LocalizationService.Current.Format("UI.MainWindow.Aucune.optimisation.Sentinel.n.a.encore.ete.enregistree.0", Environment.NewLine, Environment.NewLine),
                "FERMER", showCancel: false, icon: "H");
            return;
        }

        // Grouping by Id with ordinal comparison keeps the first snapshot when two rows share an
        // id, so ToDictionary cannot throw on duplicate keys.
        var currentById = StartupItems.Select(row => row.Snapshot)
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var visible = history.Take(30).ToArray();
        // The totals use the full history, not only the visible slice. For example, with 42 events
        // of which 40 have no restore time, the header shows 40 active and 2 restored, lists 30
        // events, and the truncation note reads 30 of 42.
        var activeCount = history.Count(entry => entry.RestoredAtUtc is null);
        var restoredCount = history.Count - activeCount;
        var lines = visible.Select(entry =>
        {
            var restoration = entry.RestoredAtUtc is null
                ? LocalizationService.Current.Get("UI.SentinelLicenseRuntime.ACTIF")
                : LocalizationService.Current.Get("UI.MainWindow.RESTAURE");
            // An entry missing from the current scan is labelled absent. A present entry gets one
            // of three labels, because IsEnabled may be true, false or unknown (null).
            var currentState = currentById.TryGetValue(entry.EntryId, out var currentItem)
                ? currentItem.IsEnabled == true ? LocalizationService.Current.Get("UI.MainWindow.ACTIVE.ACTUELLEMENT")
                    : currentItem.IsEnabled == false ? LocalizationService.Current.Get("UI.MainWindow.DESACTIVE.ACTUELLEMENT")
                    : LocalizationService.Current.Get("UI.MainWindow.ETAT.ACTUEL.INCONNU")
                : LocalizationService.Current.Get("UI.MainWindow.ENTREE.ABSENTE");
            // The restore line exists only for restored events. Both timestamps are stored in UTC
            // and converted to local time for display.
            var restorationLine = entry.RestoredAtUtc is null
                ? string.Empty
                : LocalizationService.Current.Format("UI.MainWindow.0.Restaure.1.dd.MM.yyyy.a.HH.mm.ss", Environment.NewLine, entry.RestoredAtUtc.Value.ToLocalTime());
            return LocalizationService.Current.Format("UI.MainWindow.0.1.2.Desactive.3.dd.MM.yyyy.a.HH.mm.ss.4.5.Etat.6",
                entry.Name, restoration, Environment.NewLine, entry.DisabledAtUtc.ToLocalTime(), restorationLine, Environment.NewLine, currentState);
        });
        // The truncation note is added only when the history holds more events than are shown.
        var truncated = history.Count > visible.Length
            ? LocalizationService.Current.Format("UI.MainWindow.0.1.Affichage.des.2.evenements.les.plus.recents.sur.3", Environment.NewLine, Environment.NewLine, visible.Length, history.Count)
            : string.Empty;
        var message = LocalizationService.Current.Format("UI.MainWindow.Evenements.0.ACTIFS.1.RESTAURES.2.3.4.5.6.7.8.Cet.ecran.es",
            history.Count, activeCount, restoredCount, Environment.NewLine, Environment.NewLine, string.Join(Environment.NewLine + Environment.NewLine, lines), truncated, Environment.NewLine, Environment.NewLine);
        await ShowMaintenanceDialogAsync(
            LocalizationService.Current.Get("UI.MainWindow.HISTORIQUE.DES.OPTIMISATIONS"), message,
            "FERMER", showCancel: false, icon: "H");
    }

    // Restauration : uniquement les entrées que Sentinel a lui-même
    // désactivées. La confirmation précède toute modification.
    private void UpdateRestoreStartupButton()
    {
        if (!IsInitialized || RestoreStartupButton is null)
        {
            return;
        }

        // GetRestorable decides from the history and the current snapshots. The button is enabled
        // only when at least one candidate exists, and the tooltip wording covers zero, one or
        // many.
        var candidates = _startupOptimizationHistory.GetRestorable(StartupItems.Select(row => row.Snapshot));
        RestoreStartupButton.IsEnabled = candidates.Count > 0;
        RestoreStartupButton.ToolTip = candidates.Count switch
        {
            0 => LocalizationService.Current.Get("UI.MainWindow.Aucune.desactivation.effectuee.par.OPTIMISER.n.est.a.resta"),
            1 => LocalizationService.Current.Get("UI.MainWindow.1.desactivation.effectuee.par.Sentinel.peut.etre.restauree"),
            _ => LocalizationService.Current.Format("UI.MainWindow.0.desactivations.effectuees.par.Sentinel.peuvent.etre.rest", candidates.Count)
        };
    }

    private async void RestoreStartup_Click(object sender, System.Windows.RoutedEventArgs eventArgs)
    {
        // Candidates are recomputed at click time instead of relying on the button state. If none
        // remain, the button is refreshed and an information dialog is shown.
        var candidates = _startupOptimizationHistory.GetRestorable(StartupItems.Select(row => row.Snapshot)).ToArray();
        if (candidates.Length == 0)
        {
            UpdateRestoreStartupButton();
            await ShowMaintenanceDialogAsync(
                LocalizationService.Current.Get("UI.MainWindow.RESTAURER.LE.DEMARRAGE"),
                LocalizationService.Current.Format("UI.MainWindow.Aucune.optimisation.Sentinel.n.est.actuellement.a.restaure", Environment.NewLine, Environment.NewLine),
                "FERMER", showCancel: false, icon: "↶");
            return;
        }

        // Each candidate is listed with its name and the local time at which Sentinel disabled it.
        var details = string.Join(Environment.NewLine,
            candidates.Select(candidate => LocalizationService.Current.Format("UI.MainWindow.0.desactive.par.Sentinel.le.1.dd.MM.yyyy.a.HH.mm", candidate.Item.Name, candidate.DisabledAtUtc.ToLocalTime())));
        // The plural suffix and the confirm label depend on the candidate count. Cancelling
        // returns before any entry changes.
        if (!await ShowMaintenanceDialogAsync(
                LocalizationService.Current.Get("UI.MainWindow.RESTAURER.LE.DEMARRAGE"),
                LocalizationService.Current.Format("UI.MainWindow.Sentinel.peut.restaurer.0.entree.1.2.3.4.5.6.Seules.les.de", candidates.Length, candidates.Length > 1 ? "s" : string.Empty, Environment.NewLine, Environment.NewLine, details, Environment.NewLine, Environment.NewLine),
                candidates.Length == 1 ? LocalizationService.Current.Get("UI.MainWindow.RESTAURER.1.ENTREE") : LocalizationService.Current.Format("UI.MainWindow.RESTAURER.LES.0.ENTREES", candidates.Length),
                showCancel: true, icon: "↶"))
        {
            return;
        }

        // Both buttons are locked during the restore. The finally block re-enables Optimize and
        // recomputes the Restore button from the history instead of simply enabling it.
        RestoreStartupButton.IsEnabled = false;
        OptimizeStartupButton.IsEnabled = false;
        StartupRefreshText.Text = LocalizationService.Current.Get("UI.MainWindow.Restauration.des.optimisations.Sentinel");
        try
        {
            // Candidates are re-enabled one by one on a background thread, and ToArray makes all
            // of them run inside Task.Run. An entry is marked restored in the history only when
            // SetEnabled succeeded, otherwise History is null.
            var results = await Task.Run(() => candidates
                .Select(candidate =>
                {
                    var action = _startupActions.SetEnabled(candidate.Item, true);
                    var history = action.Succeeded ? _startupOptimizationHistory.MarkRestored(candidate.Item.Id) : null;
                    return new { Candidate = candidate, Action = action, History = history };
                })
                .ToArray());
            // A fresh scan with signatures follows, and the history is reconciled with the new
            // items before the summary is built.
            var scanResult = await Task.Run(() => _monitor.ReadStartupSnapshot(includeSignatures: true));
            _startupOptimizationHistory.Reconcile(scanResult.Items);
            // The tab is redrawn only when a dashboard exists. Clearing the timestamp and passing
            // force: true make RenderStartup accept the new scan.
            if (_lastDashboard is not null)
            {
                _lastDashboard = _lastDashboard with { Startup = scanResult };
                _lastStartupTimestamp = null;
                RenderStartup(_lastDashboard, force: true);
            }
            var restored = results.Count(result => result.Action.Succeeded);
            var summary = new List<string> { LocalizationService.Current.Format("UI.MainWindow.Entrees.restaurees.0.1", restored, results.Length) };
            foreach (var result in results)
            {
                var line = "• " + result.Candidate.Item.Name + " : " + result.Action.Message;
                // A successful enable whose history update reported failure gets an extra note, so
                // the user knows the local history still needs reconciling.
                if (result.Action.Succeeded && result.History is { Success: false })
                {
                    line += LocalizationService.Current.Get("UI.MainWindow.Historique.local.a.reconcilier");
                }
                summary.Add(line);
            }
            // Green text and a check icon mean every candidate was restored. Any shortfall, for
            // example 2 of 3, switches to the partial text, a pink brush and the "!" icon.
            StartupActionStatusText.Text = restored == results.Length ? LocalizationService.Current.Format("UI.MainWindow.0.optimisation.s.Sentinel.restauree.s", restored)
                : LocalizationService.Current.Format("UI.MainWindow.0.1.optimisation.s.restauree.s", restored, results.Length);
            StartupActionStatusText.Foreground = restored == results.Length ? CreateBrush(WpfColor.FromRgb(109, 215, 168)) : CreateBrush(WpfColor.FromRgb(255, 157, 189));
            await ShowMaintenanceDialogAsync(LocalizationService.Current.Get("UI.MainWindow.RESTAURATION.TERMINEE"), string.Join(Environment.NewLine, summary), "FERMER", showCancel: false, icon: restored == results.Length ? "✓" : "!");
        }
        catch (Exception exception)
        {
            await ShowMaintenanceDialogAsync(
                LocalizationService.Current.Get("UI.MainWindow.RESTAURER.LE.DEMARRAGE"),
                LocalizationService.Current.Format("UI.MainWindow.La.restauration.n.a.pas.pu.etre.terminee.0.1.2", Environment.NewLine, Environment.NewLine, exception.GetBaseException().Message),
                "FERMER", showCancel: false, icon: "!");
        }
        finally
        {
            OptimizeStartupButton.IsEnabled = true;
            UpdateRestoreStartupButton();
        }
    }

    /// <summary>
    /// Rescans with signatures but does not reconcile the history. Without a dashboard the scan
    /// result is not stored and nothing is rendered.
    /// </summary>
    private async void RefreshStartup_Click(object sender, System.Windows.RoutedEventArgs eventArgs)
    {
        StartupRefreshText.Text = LocalizationService.Current.Get("UI.MainWindow.Analyse.en.cours");
        var scanResult = await Task.Run(() => _monitor.ReadStartupSnapshot(includeSignatures: true));
        if (_lastDashboard is not null)
        {
            _lastDashboard = _lastDashboard with { Startup = scanResult };
            _lastStartupTimestamp = null;
            RenderStartup(_lastDashboard, force: true);
        }
    }

    /// <summary>
    /// Puts the placeholder texts back in the detail panel, sets the neutral status text and
    /// disables the toggle button.
    /// </summary>
    private void ClearStartupSelection()
    {
        SelectedStartupTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Selectionne.une.application");
        SelectedStartupPublisherText.Text = LocalizationService.Current.Get("UI.MainWindow.Editeur");
        SelectedStartupCommandText.Text = LocalizationService.Current.Get("UI.MainWindow.Commande.437");
        SelectedStartupLocationText.Text = LocalizationService.Current.Get("UI.MainWindow.Emplacement");
        StartupActionStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucune.entree.n.est.supprimee.Sentinel.modifie.uniquement");
        StartupActionStatusText.Foreground = CreateBrush(WpfColor.FromRgb(103, 107, 120));
        ToggleStartupButton.Content = LocalizationService.Current.Get("UI.MainWindow.Activer.desactiver");
        ToggleStartupButton.IsEnabled = false;
    }
}
