/*
 * Runs a deep-clean workflow in WPF. The user picks volumes, a scan runs through the core
 * coordinator with live progress, the results are reviewed by category and by duplicate group in
 * pages, a cleanup plan is confirmed and executed, and a report is shown. Each step is a Grid, and
 * ShowStep keeps exactly one of them visible. The screens share _lastScanSummary, the two result
 * indexes and _selectionByItemId, which keeps checkbox state across pages; the row classes write
 * back into it through callbacks. A finished scan must set the summary and the indexes before the
 * review and paging handlers do anything. ProceedToConfirm builds _pendingPlan, which ConfirmClean
 * consumes, and Restart clears all of this state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Sentinel.App.Localization;
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Diagnostics;
using Sentinel.Core.CleaningV1.Models;
using Sentinel.Core.CleaningV1.Services;

namespace Sentinel.App;

/// <summary>
/// Vue WPF de Deep Clean :
/// ecran de choix des disques, analyse, revue hierarchisee des resultats,
/// confirmation, nettoyage progressif, rapport final. Tout le nettoyage de
/// donnees est delegue aux services Sentinel.Core, ce controle ne manipule
/// aucun fichier directement.
/// </summary>
public partial class DeepCleanPageControl : UserControl
{
    /// <summary>
    /// Raised after any running scan has been cancelled. What happens next is up to the subscriber.
    /// </summary>
    public event Action? BackRequested;

    /// <summary>
    /// One policy instance is passed to the classification service, the execution service, the
    /// coordinator and several analysis services, so the whole graph works with the same object.
    /// </summary>
    private readonly ISystemProtectionPolicy _protectionPolicy;
    private readonly IRiskClassificationService _riskClassificationService;
    private readonly IVolumeDiscoveryService _volumeDiscoveryService;
    private readonly IDeepScanCoordinator _deepScanCoordinator;
    private readonly ICleanupExecutionService _cleanupExecutionService;

    // Ecran 1 - disques
    private readonly ObservableCollection<VolumeRow> _volumes = new();

    // Ecran 3 - revue des categories.
    private readonly ObservableCollection<CategorySummaryRow> _categories = new();

    // Ecran 4 - detail d'une categorie (pagine).
    private ObservableCollection<CleanupItemRow> _items = new();

    // Ecran 4bis - groupes de doublons (pagines comme les categories).
    private readonly ObservableCollection<DuplicateGroupSummaryRow> _duplicateGroups = new();

    // Ecran 4ter - copies d'un groupe de doublons en cours de consultation.
    private ObservableCollection<DuplicateCopyItemRow> _duplicateGroupCopies = new();

    // Etat de selection transverse aux pages : un CleanupItem n'apparait que dans une
    // categorie-page a la fois, donc son etat est conserve ici entre les affichages.
    private readonly Dictionary<string, bool> _selectionByItemId = new();

    /// <summary>
    /// Set only while a scan is running. It is created in StartScanButton_Click and disposed and
    /// nulled in its finally block, so the Back and Cancel handlers do nothing when no scan is in
    /// progress. Cleanup execution uses its own local token source, not this field.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    /// <summary>
    /// The full item list of the last scan, including items that were never rendered. Select-all
    /// and the confirmation plan read it so that they cover every page.
    /// </summary>
    private DeepScanSummary? _lastScanSummary;
    /// <summary>
    /// Built from the last scan's items; it supplies the category summaries and each category's
    /// pages and counts.
    /// </summary>
    private CleanupResultsIndex? _resultsIndex;
    /// <summary>
    /// When non-null, opening the Duplicates category goes to the group screen instead of the
    /// generic list. It also records the user's choice of kept copy for each group.
    /// </summary>
    private DuplicateGroupsIndex? _duplicateGroupsIndex;
    /// <summary>
    /// Set when the confirmation overlay opens; cleared on cancel, or taken by
    /// ConfirmCleanButton_Click before execution.
    /// </summary>
    private CleanupPlan? _pendingPlan;
    /// <summary>
    /// Null whenever no category detail is shown; the category paging and selection handlers return
    /// early in that case.
    /// </summary>
    private ScanCategory? _currentCategory;
    /// <summary>
    /// Zero-based page indices. With a page size of 200, _currentPage = 2 shows items 401 to 600.
    /// </summary>
    private int _currentPage;
    private int _currentGroupPage;
    private string? _currentGroupId;
    private int _currentGroupCopyPage;
    /// <summary>
    /// Page sizes used both to fetch slices from the indexes and to compute the range and page
    /// labels.
    /// </summary>
    private const int CategoryPageSize = 200;
    private const int DuplicateGroupPageSize = 100;
    private const int DuplicateGroupCopyPageSize = 200;

    public DeepCleanPageControl()
    {
        InitializeComponent();

        // The service graph is built by hand here. DuplicateDetectionService and
        // TempCacheAnalysisService are passed as factories rather than instances, so when and how
        // often they are created is decided by the coordinator.
        _protectionPolicy = new SystemProtectionPolicy();
        _riskClassificationService = new RiskClassificationService(_protectionPolicy);
        _volumeDiscoveryService = new VolumeDiscoveryService();
        _cleanupExecutionService = new CleanupExecutionService(_protectionPolicy);
        _deepScanCoordinator = new DeepScanCoordinator(
            new FileEnumerationService(_protectionPolicy),
            () => new DuplicateDetectionService(),
            new LargeFileAnalysisService(_riskClassificationService),
            () => new TempCacheAnalysisService(_protectionPolicy, _riskClassificationService),
            new AppResidueAnalysisService(_protectionPolicy),
            new RecycleBinAnalysisService(),
            new WindowsLeftoversAnalysisService(),
            _riskClassificationService,
            _protectionPolicy);

        // _items and _duplicateGroupCopies are later replaced by new collections, so their render
        // methods assign ItemsSource again; the other three collections stay bound for the whole
        // lifetime of the control.
        VolumesGrid.ItemsSource = _volumes;
        CategoriesGrid.ItemsSource = _categories;
        ItemsGrid.ItemsSource = _items;
        DuplicateGroupsGrid.ItemsSource = _duplicateGroups;
        DuplicateGroupCopiesGrid.ItemsSource = _duplicateGroupCopies;

        // Runs last so that the discovery service and the grid binding already exist.
        LoadVolumes();
    }

    /// <summary>
    /// Rebuilds the volume list from scratch, so any earlier checkbox choices are dropped.
    /// </summary>
    private void LoadVolumes()
    {
        _volumes.Clear();
        foreach (DiskVolumeInfo volume in _volumeDiscoveryService.GetAvailableVolumes())
        {
            // Only a ready system volume starts checked. A ready data drive and an unavailable
            // system drive both start unchecked.
            _volumes.Add(new VolumeRow(volume, preselect: volume.IsSystemVolume && volume.IsReady));
        }
    }

    /// <summary>
    /// Cancels first so a running scan is told to stop before the host navigates away.
    /// </summary>
    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _operationCts?.Cancel();
        BackRequested?.Invoke();
    }

    /// <summary>
    /// Compares by reference against the eight step grids. An element outside that list collapses
    /// them all. ConfirmOverlay is not in the list and is shown or hidden separately.
    /// </summary>
    private void ShowStep(FrameworkElement step)
    {
        foreach (Grid grid in new[] { VolumesStep, ScanningStep, ReviewStep, CategoryDetailStep, DuplicateGroupsStep, DuplicateGroupDetailStep, CleaningStep, ReportStep })
        {
            grid.Visibility = ReferenceEquals(grid, step) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Async void event handler. Every failure of the scan is caught below, so no exception escapes
    /// to the dispatcher from the awaited scan.
    /// </summary>
    private async void StartScanButton_Click(object sender, RoutedEventArgs e)
    {
        List<string> selectedRoots = _volumes.Where(v => v.IsSelected).Select(v => v.Volume.RootPath).ToList();
        // With no volume checked, the scan does not start; the user stays on the volume screen and
        // sees a hint.
        if (selectedRoots.Count == 0)
        {
            VolumesHintText.Text = LocalizationService.Current.Get("UI.DeepCleanPageControl.Selectionne.au.moins.un.disque.avant.de.lancer.l.analyse");
            return;
        }

        // Resets every scanning label, so text left from an earlier scan is not shown before the
        // first progress report arrives.
        ShowStep(ScanningStep);
        ScanPhaseText.Text = LocalizationService.Current.Get("UI.DeepCleanPageControl.Preparation.de.l.analyse");
        ScanCountersText.Text = LocalizationService.Current.Get("UI.DeepCleanPageControl.0.element.analyse");
        ScanCurrentFileText.Text = string.Empty;
        ScanCurrentFileText.Visibility = Visibility.Collapsed;
        ScanPercentText.Text = string.Empty;
        ScanPercentText.Visibility = Visibility.Collapsed;
        // Pas de pourcentage tant que l'assiette du scan n'est pas connue (les fichiers ne sont pas prealablement comptes).
        ScanProgressBar.IsIndeterminate = true;

        // Created just before the scan so that CancelScanButton_Click and BackButton_Click have a
        // token to cancel.
        _operationCts = new CancellationTokenSource();
        // Progress<T> captures the synchronization context when it is constructed. Because this
        // happens in a UI event handler, each callback runs on the UI thread and may touch
        // controls directly.
        IProgress<DeepScanProgress> progress = new Progress<DeepScanProgress>(p =>
        {
            ScanPhaseText.Text = p.CurrentPhase;
            // Two counter formats: files processed out of a known total once FilesToProcess is
            // known, otherwise files and directories seen so far. An ignored-errors suffix is
            // added only when ErrorsEncountered is above zero.
            ScanCountersText.Text = p.FilesToProcess.HasValue
                ? LocalizationService.Current.Format("UI.DeepCleanPageControl.0.N0.1.N0.fichiers.analyses.2", p.FilesScanned, p.FilesToProcess.Value, p.ErrorsEncountered > 0 ? LocalizationService.Current.Format("Cleaning.IgnoredErrors", p.ErrorsEncountered) : string.Empty)
                : LocalizationService.Current.Format("UI.DeepCleanPageControl.0.N0.fichier.s.1.N0.dossier.s.2", p.FilesScanned, p.DirectoriesScanned, p.ErrorsEncountered > 0 ? LocalizationService.Current.Format("Cleaning.IgnoredErrors", p.ErrorsEncountered) : string.Empty);

            // Progression interne du gros fichier en cours d'exploration, pour montrer un
            // avancement tant que le compteur global de fichiers reste inchange.
            if (!string.IsNullOrEmpty(p.CurrentPath))
            {
                string fileLine = LocalizationService.Current.Format("UI.DeepCleanPageControl.Analyse.0", Path.GetFileName(p.CurrentPath));
                // A byte suffix is added only when both values are known and the total is
                // positive. For example, 1.5 GiB read out of 4 GiB gives two FormatBytes results
                // in parentheses after the file name.
                if (p.CurrentFileBytesProcessed.HasValue && p.CurrentFileTotalBytes.HasValue && p.CurrentFileTotalBytes.Value > 0)
                {
                    fileLine += $" ({FormatBytes(p.CurrentFileBytesProcessed.Value)} / {FormatBytes(p.CurrentFileTotalBytes.Value)})";
                }
                ScanCurrentFileText.Text = fileLine;
                ScanCurrentFileText.Visibility = Visibility.Visible;
            }
            else
            {
                ScanCurrentFileText.Text = string.Empty;
                ScanCurrentFileText.Visibility = Visibility.Collapsed;
            }

            // The percentage is clamped, so a reported 103.2 is shown as 100.0 %. A report with no
            // percentage switches the bar back to indeterminate, even if earlier reports had one.
            if (p.PercentComplete.HasValue)
            {
                double percent = Math.Clamp(p.PercentComplete.Value, 0d, 100d);
                ScanProgressBar.IsIndeterminate = false;
                ScanProgressBar.Value = percent;
                ScanPercentText.Text = $"{percent:0.0} %";
                ScanPercentText.Visibility = Visibility.Visible;
            }
            else
            {
                ScanProgressBar.IsIndeterminate = true;
                ScanPercentText.Text = string.Empty;
                ScanPercentText.Visibility = Visibility.Collapsed;
            }
        });

        // Only the selected root paths are set; every other scan option keeps its default.
        DeepScanOptions options = new()
        {
            RootPaths = selectedRoots
        };

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the following lines need
            // because they write to controls and fields the UI reads.
            DeepScanSummary summary =
                await _deepScanCoordinator.RunAsync(options, progress, _operationCts.Token).ConfigureAwait(true);

            _lastScanSummary = summary;
            await RenderScanResultsAsync(summary).ConfigureAwait(true);
            ShowStep(ReviewStep);
        }
        catch (Exception ex)
        {
            // Whatever the exception type, the user is sent back to the volume screen with the
            // innermost exception message.
            VolumesHintText.Text = LocalizationService.Current.Format("UI.DeepCleanPageControl.L.analyse.a.echoue.0", ex.GetBaseException().Message);
            ShowStep(VolumesStep);
        }
        finally
        {
            // Disposing and nulling here makes later Cancel and Back clicks no-ops until the next
            // scan.
            _operationCts?.Dispose();
            _operationCts = null;
        }
    }

    private void CancelScanButton_Click(object sender, RoutedEventArgs e)
    {
        _operationCts?.Cancel();
    }

    /// <summary>
    /// Called on the UI thread after a scan. It builds both indexes off the UI thread and then
    /// fills the review screen.
    /// </summary>
    private async Task RenderScanResultsAsync(DeepScanSummary summary)
    {
        // Instrumentation : mesure du temps de chaque etape de construction de l'affichage
        // (index des categories puis injection des lignes).
        DeepCleanDiagnosticLog.Log("RenderScanResults:start", $"totalItems={summary.Items.Count} duplicateGroups={summary.DuplicateGroups.Count}");
        Stopwatch clock = Stopwatch.StartNew();

        // Item ids from an earlier scan mean nothing here, so every selection starts again from
        // the Safe default.
        _selectionByItemId.Clear();

        // Construction de l'index hors thread UI, puis assignation des proprietes a l'UI thread.
        CleanupResultsIndex index = await Task.Run(() => CleanupResultsIndex.Build(summary.Items)).ConfigureAwait(true);
        _resultsIndex = index;

        // The duplicate index is built after the category index, not in parallel with it. It needs
        // the raw groups, all items and the classification service.
        DuplicateGroupsIndex groupsIndex = await Task.Run(() => DuplicateGroupsIndex.Build(summary.DuplicateGroups, summary.Items, _riskClassificationService)).ConfigureAwait(true);
        _duplicateGroupsIndex = groupsIndex;
        DeepCleanDiagnosticLog.Log("RenderScanResults:indexBuilt", $"elapsedMs={clock.Elapsed.TotalMilliseconds:0} categories={index.CategorySummaries.Count} " +
            $"duplicateGroups={groupsIndex.TotalGroups}");

        // Liste complete construite avant l'injection dans la collection observable.
        List<CategorySummaryRow> injectRows = new(index.CategorySummaries.Count);
        foreach (CategorySummary summaryCategory in index.CategorySummaries)
        {
            injectRows.Add(new CategorySummaryRow(summaryCategory));
        }
        // Each Add raises its own collection-change notification for the bound grid.
        _categories.Clear();
        foreach (CategorySummaryRow row in injectRows)
        {
            _categories.Add(row);
        }

        SafeSpaceText.Text = FormatBytes(summary.SafeToCleanBytes);
        PotentialSpaceText.Text = FormatBytes(summary.PotentialToReviewBytes);
        // A cancelled scan still returns a summary, and the review screen then says its results
        // are partial.
        ReviewHintText.Text = summary.WasCancelled
            ? LocalizationService.Current.Get("UI.DeepCleanPageControl.Analyse.annulee.resultats.partiels.affiches.ci.dessous")
            : LocalizationService.Current.Get("UI.DeepCleanPageControl.Les.elements.verts.sont.preselectionnes.automatiquement.Ou");

        DeepCleanDiagnosticLog.Log("RenderScanResults:end", $"elapsedMs={clock.Elapsed.TotalMilliseconds:0} categoryRowsInjected={injectRows.Count}");
    }

    /// <summary>
    /// The clicked button's DataContext is the category row that the grid generated for it.
    /// </summary>
    private void OpenCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not CategorySummaryRow row) return;

        // Ecran dedie a la revue des doublons quand l'index des groupes est disponible,
        // sinon sous-page generique de la categorie.
        if (row.Summary.Category == ScanCategory.Duplicates && _duplicateGroupsIndex is not null)
        {
            _currentGroupPage = 0;
            RenderDuplicateGroupsPage();
            ShowStep(DuplicateGroupsStep);
            return;
        }

        // Opening a category always starts at its first page; selections survive because they live
        // in _selectionByItemId and not in the rows.
        _currentCategory = row.Summary.Category;
        _currentPage = 0;

        CategoryDetailTitleText.Text = row.CategoryDisplay;
        RenderCategoryPage();

        ShowStep(CategoryDetailStep);
    }

    private void BackToCategoriesButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the category turns the category paging and select-all handlers into no-ops
        // until a category is opened again.
        _currentCategory = null;
        ShowStep(ReviewStep);
    }

    private void PreviousPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPage > 0)
        {
            _currentPage--;
            RenderCategoryPage();
        }
    }

    /// <summary>
    /// Checked against the page count, so a click past the last page is ignored even if the button
    /// is still enabled.
    /// </summary>
    private void NextPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentCategory is null || _resultsIndex is null) return;
        int totalPages = _resultsIndex.GetPageCount(_currentCategory.Value, CategoryPageSize);
        if (_currentPage + 1 < totalPages)
        {
            _currentPage++;
            RenderCategoryPage();
        }
    }

    /// <summary>
    /// Rebuilds the visible page from the index. Each row takes its checkbox state from
    /// _selectionByItemId, or, for an item not seen yet, checks it only when its risk is Safe. That
    /// default is written back to the dictionary.
    /// </summary>
    private void RenderCategoryPage()
    {
        if (_currentCategory is null || _resultsIndex is null) return;

        Stopwatch clock = Stopwatch.StartNew();
        IReadOnlyList<CleanupItem> pageItems = _resultsIndex.GetPage(_currentCategory.Value, _currentPage, CategoryPageSize);

        // Construction complete hors collection observable (voir RenderScanResultsAsync).
        List<CleanupItemRow> rowsToInject = new(pageItems.Count);
        foreach (CleanupItem item in pageItems)
        {
            // For example, a Safe item seen for the first time starts checked. If the user
            // unchecks it, the stored false is used when the page is shown again.
            bool preselected = _selectionByItemId.TryGetValue(item.Id, out bool known) ? known : item.Risk == RiskLevel.Safe;
            _selectionByItemId[item.Id] = preselected;
            rowsToInject.Add(new CleanupItemRow(item, preselected, OnItemSelectionChanged));
        }
        // A new collection is bound instead of clearing the old one, so the grid receives the
        // whole page in one reset instead of one notification per row.
        _items = new ObservableCollection<CleanupItemRow>(rowsToInject);
        ItemsGrid.ItemsSource = _items;

        int totalCount = _resultsIndex.GetItemCount(_currentCategory.Value);
        // Math.Max keeps an empty category at "page 1 of 1" instead of page 1 of 0.
        int totalPages = Math.Max(1, _resultsIndex.GetPageCount(_currentCategory.Value, CategoryPageSize));
        // With 450 items on page index 2, the range is 2*200+1 = 401 to min(450, 600) = 450.
        int firstVisible = totalCount == 0 ? 0 : _currentPage * CategoryPageSize + 1;
        int lastVisible = Math.Min(totalCount, (_currentPage + 1) * CategoryPageSize);
        CategoryDetailRangeText.Text = totalCount == 0
            ? LocalizationService.Current.Get("UI.DeepCleanPageControl.Aucun.element.dans.cette.categorie")
            : LocalizationService.Current.Format("UI.DeepCleanPageControl.0.N0.1.N0.sur.2.N0.elements", firstVisible, lastVisible, totalCount);

        CategoryPageIndicatorText.Text = LocalizationService.Current.Format("UI.DeepCleanPageControl.Page.0.1", _currentPage + 1, totalPages);
        PreviousPageButton.IsEnabled = _currentPage > 0;
        NextPageButton.IsEnabled = _currentPage + 1 < totalPages;

        DeepCleanDiagnosticLog.Log(nameof(RenderCategoryPage), $"category={_currentCategory} page={_currentPage} rowsInjected={rowsToInject.Count} elapsedMs={clock.Elapsed.TotalMilliseconds:0}");
    }

    /// <summary>
    /// Handed to the row objects and called on every checkbox write; the last value written for an
    /// id wins.
    /// </summary>
    private void OnItemSelectionChanged(string itemId, bool isSelected)
    {
        _selectionByItemId[itemId] = isSelected;
    }

    private void SelectAllInCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        SetCurrentCategorySelection(selected: true);
    }

    private void DeselectAllInCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        SetCurrentCategorySelection(selected: false);
    }

    /// <summary>
    /// Goes through the whole scan summary, not the visible page, so every item of the category on
    /// every page changes. Rendering the page again afterwards makes the visible rows show the new
    /// state.
    /// </summary>
    private void SetCurrentCategorySelection(bool selected)
    {
        if (_currentCategory is null || _lastScanSummary is null) return;
        // Impact uniquement la categorie affichee, sur tous ses items (pas seulement la page visible).
        foreach (CleanupItem item in _lastScanSummary.Items)
        {
            if (item.Category == _currentCategory.Value)
            {
                _selectionByItemId[item.Id] = selected;
            }
        }
        RenderCategoryPage();
    }

    private void DuplicateGroupsPreviousPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentGroupPage > 0)
        {
            _currentGroupPage--;
            RenderDuplicateGroupsPage();
        }
    }

    private void DuplicateGroupsNextPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_duplicateGroupsIndex is null) return;
        int totalPages = _duplicateGroupsIndex.GetGroupPageCount(DuplicateGroupPageSize);
        if (_currentGroupPage + 1 < totalPages)
        {
            _currentGroupPage++;
            RenderDuplicateGroupsPage();
        }
    }

    /// <summary>
    /// Unlike the category page, this clears and refills the bound collection in place. The page
    /// label and the button states are recomputed on each call.
    /// </summary>
    private void RenderDuplicateGroupsPage()
    {
        if (_duplicateGroupsIndex is null) return;

        Stopwatch clock = Stopwatch.StartNew();
        IReadOnlyList<DuplicateGroupSummary> pageGroups = _duplicateGroupsIndex.GetGroupPage(_currentGroupPage, DuplicateGroupPageSize);

        _duplicateGroups.Clear();
        foreach (DuplicateGroupSummary group in pageGroups)
        {
            _duplicateGroups.Add(new DuplicateGroupSummaryRow(group));
        }

        // Le resume agrege et le total couvrent TOUS les groupes, pas seulement la page affichee.
        DuplicateGroupsSummaryText.Text = LocalizationService.Current.Format("UI.DeepCleanPageControl.0.N0.groupe.s.de.doublons.1.N0.fichier.s.concerne.s.2.3.po",
            _duplicateGroupsIndex.TotalGroups,
            _duplicateGroupsIndex.TotalFilesConcerned,
            Environment.NewLine,
            FormatBytes(_duplicateGroupsIndex.TotalPotentialRecoverableBytes),
            FormatBytes(_duplicateGroupsIndex.TotalSafeRecoverableBytes),
            FormatBytes(_duplicateGroupsIndex.TotalToReviewRecoverableBytes));

        // With 250 groups on page index 2, the range shown is 201 to 250 and the total is 3 pages.
        int totalPages = Math.Max(1, _duplicateGroupsIndex.GetGroupPageCount(DuplicateGroupPageSize));
        int firstVisible = _duplicateGroupsIndex.TotalGroups == 0 ? 0 : _currentGroupPage * DuplicateGroupPageSize + 1;
        int lastVisible = Math.Min(_duplicateGroupsIndex.TotalGroups, (_currentGroupPage + 1) * DuplicateGroupPageSize);
        DuplicateGroupsRangeText.Text = _duplicateGroupsIndex.TotalGroups == 0
            ? LocalizationService.Current.Get("UI.DeepCleanPageControl.Aucun.groupe.de.doublons")
            : LocalizationService.Current.Format("UI.DeepCleanPageControl.0.N0.1.N0.sur.2.N0.groupes", firstVisible, lastVisible, _duplicateGroupsIndex.TotalGroups);

        DuplicateGroupsPageIndicatorText.Text = LocalizationService.Current.Format("UI.DeepCleanPageControl.Page.0.1", _currentGroupPage + 1, totalPages);
        DuplicateGroupsPreviousPageButton.IsEnabled = _currentGroupPage > 0;
        DuplicateGroupsNextPageButton.IsEnabled = _currentGroupPage + 1 < totalPages;

        DeepCleanDiagnosticLog.Log(nameof(RenderDuplicateGroupsPage), $"page={_currentGroupPage} rowsInjected={pageGroups.Count} elapsedMs={clock.Elapsed.TotalMilliseconds:0}");
    }

    /// <summary>
    /// Stores the group id that the copy paging and kept-copy callbacks depend on, and starts at
    /// that group's first page of copies.
    /// </summary>
    private void OpenDuplicateGroupButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not DuplicateGroupSummaryRow row) return;

        _currentGroupId = row.Summary.GroupId;
        _currentGroupCopyPage = 0;
        RenderDuplicateGroupCopiesPage();

        ShowStep(DuplicateGroupDetailStep);
    }

    private void BackToDuplicateGroupsButton_Click(object sender, RoutedEventArgs e)
    {
        _currentGroupId = null;
        // The group list is rendered again from the index's current state, which may have changed
        // while the user chose a different kept copy.
        RenderDuplicateGroupsPage();
        ShowStep(DuplicateGroupsStep);
    }

    private void DuplicateGroupCopiesPreviousPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentGroupCopyPage > 0)
        {
            _currentGroupCopyPage--;
            RenderDuplicateGroupCopiesPage();
        }
    }

    private void DuplicateGroupCopiesNextPageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentGroupId is null || _duplicateGroupsIndex is null) return;
        int totalPages = _duplicateGroupsIndex.GetGroupCopyPageCount(_currentGroupId, DuplicateGroupCopyPageSize);
        if (_currentGroupCopyPage + 1 < totalPages)
        {
            _currentGroupCopyPage++;
            RenderDuplicateGroupCopiesPage();
        }
    }

    /// <summary>
    /// A group with no header gives an empty subtitle. A copy with no ItemId is never checked and
    /// never enters _selectionByItemId. Other copies use the stored state or the Safe default, like
    /// category items.
    /// </summary>
    private void RenderDuplicateGroupCopiesPage()
    {
        if (_currentGroupId is null || _duplicateGroupsIndex is null) return;

        Stopwatch clock = Stopwatch.StartNew();
        DuplicateGroupSummary? groupHeader = _duplicateGroupsIndex.TryGetGroupSummary(_currentGroupId);
        IReadOnlyList<DuplicateCopyRow> copyRows = _duplicateGroupsIndex.GetGroupCopies(_currentGroupId, _currentGroupCopyPage, DuplicateGroupCopyPageSize);

        List<DuplicateCopyItemRow> rowsToInject = new(copyRows.Count);
        foreach (DuplicateCopyRow copy in copyRows)
        {
            bool selected = false;
            if (copy.ItemId is not null)
            {
                selected = _selectionByItemId.TryGetValue(copy.ItemId, out bool known) ? known : copy.Risk == RiskLevel.Safe;
                _selectionByItemId[copy.ItemId] = selected;
            }
            rowsToInject.Add(new DuplicateCopyItemRow(copy, selected, OnItemSelectionChanged, OnGroupKeptPathChanged));
        }
        // Replaced and bound again, as in RenderCategoryPage, so the rows are rebuilt from the
        // current kept state.
        _duplicateGroupCopies = new ObservableCollection<DuplicateCopyItemRow>(rowsToInject);
        DuplicateGroupCopiesGrid.ItemsSource = _duplicateGroupCopies;

        int totalPages = Math.Max(1, _duplicateGroupsIndex.GetGroupCopyPageCount(_currentGroupId, DuplicateGroupCopyPageSize));
        DuplicateGroupDetailSubtitleText.Text = groupHeader is null
            ? string.Empty
            : LocalizationService.Current.Format("UI.DeepCleanPageControl.0.N0.copie.s.1.chacune.2.potentiellement.recuperable.s.au",
                groupHeader.CopyCount,
                FormatBytes(groupHeader.SizeEachBytes),
                FormatBytes(groupHeader.PotentialRecoverableBytes));
        DuplicateGroupCopiesPageIndicatorText.Text = LocalizationService.Current.Format("UI.DeepCleanPageControl.Page.0.1", _currentGroupCopyPage + 1, totalPages);
        DuplicateGroupCopiesPreviousPageButton.IsEnabled = _currentGroupCopyPage > 0;
        DuplicateGroupCopiesNextPageButton.IsEnabled = _currentGroupCopyPage + 1 < totalPages;

        DeepCleanDiagnosticLog.Log(nameof(RenderDuplicateGroupCopiesPage), $"groupId={_currentGroupId} page={_currentGroupCopyPage} rowsInjected={rowsToInject.Count} elapsedMs={clock.Elapsed.TotalMilliseconds:0}");
    }

    /// <summary>
    /// The rows read Copy.IsKept and raise no change notifications, so after the index changes, the
    /// page is rendered again to refresh the radio labels and checkbox visibility.
    /// </summary>
    private void OnGroupKeptPathChanged(string newKeptPath)
    {
        if (_currentGroupId is null || _duplicateGroupsIndex is null) return;
        // Changement de la copie conservee : on re-rend immediatement la page des copies
        // pour que le nouvel etat prenne effet a l'ecran.
        _duplicateGroupsIndex.SetKeptPath(_currentGroupId, newKeptPath);
        RenderDuplicateGroupCopiesPage();
    }

    /// <summary>
    /// Builds the plan from all scanned items plus synthetic items that the duplicate index creates
    /// for originally kept copies the user has replaced. Each item gets its stored selection, or
    /// the Safe default if it never appeared on screen.
    /// </summary>
    private void ProceedToConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastScanSummary is null) return;

        // Plan de nettoyage bati sur tous les elements, meme ceux jamais affiches dans l'UI,
        // plus les elements synthetiques des anciennes copies conservees remplacees par l'utilisateur.
        IReadOnlyList<CleanupItem> syntheticItems = _duplicateGroupsIndex?.BuildSyntheticItemsForDemotedOriginalKeptPaths() ?? Array.Empty<CleanupItem>();
        List<CleanupItem> allItems = new(_lastScanSummary.Items.Count + syntheticItems.Count);
        allItems.AddRange(_lastScanSummary.Items);
        allItems.AddRange(syntheticItems);

        foreach (CleanupItem item in allItems)
        {
            // Writes the choice onto the CleanupItem objects themselves; the plan's SelectedItems
            // comes from FromScanResults over this list.
            item.IsSelectedByUser = _selectionByItemId.TryGetValue(item.Id, out bool selected)
                ? selected
                : item.Risk == RiskLevel.Safe;
        }

        CleanupPlan plan = CleanupPlan.FromScanResults(allItems);
        // With nothing selected, no plan is kept and the overlay stays hidden.
        if (plan.SelectedItems.Count == 0)
        {
            ReviewHintText.Text = LocalizationService.Current.Get("UI.DeepCleanPageControl.Selectionne.au.moins.un.element.avant.de.continuer");
            return;
        }

        _pendingPlan = plan;

        // One line per category with its total selected size. Two selected Caches items of 300 and
        // 700 bytes give one line ending in "1000 o".
        string summaryLines = string.Join(Environment.NewLine, plan.SelectedItems
            .GroupBy(item => item.Category)
            .Select(group => $"• {CleanupItemRow.CategoryLabel(group.Key)} · {FormatBytes(group.Sum(i => i.SizeBytes))}"));

        ConfirmBodyText.Text = LocalizationService.Current.Format("UI.DeepCleanPageControl.Sentinel.va.nettoyer.0.1.2.3.4.Environ.5.au.total.6.Les.el",
            Environment.NewLine,
            Environment.NewLine,
            summaryLines,
            Environment.NewLine,
            Environment.NewLine,
            FormatBytes(plan.TotalBytesToRecover),
            Environment.NewLine);

        // Whether a second confirmation is needed is decided by the plan, not by this control.
        if (plan.RequiresDoubleConfirmation)
        {
            // Double confirmation : le bouton reste grise tant que la case n'est pas cochee.
            ConfirmAcknowledgeCheckBox.Visibility = Visibility.Visible;
            ConfirmAcknowledgeCheckBox.IsChecked = false;
            ConfirmCleanButton.IsEnabled = false;
        }
        else
        {
            ConfirmAcknowledgeCheckBox.Visibility = Visibility.Collapsed;
            ConfirmCleanButton.IsEnabled = true;
        }

        ConfirmOverlay.Visibility = Visibility.Visible;
    }

    private void ConfirmAcknowledgeCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool; only an explicit true enables the clean button.
        ConfirmCleanButton.IsEnabled = ConfirmAcknowledgeCheckBox.IsChecked == true;
    }

    private void ConfirmCancelButton_Click(object sender, RoutedEventArgs e)
    {
        ConfirmOverlay.Visibility = Visibility.Collapsed;
        // Discarding the plan means the next Proceed builds a new one from the selections as they
        // stand then.
        _pendingPlan = null;
    }

    /// <summary>
    /// Async void handler that runs the pending plan and then shows the report step.
    /// </summary>
    private async void ConfirmCleanButton_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingPlan is null) return;

        ConfirmOverlay.Visibility = Visibility.Collapsed;
        ShowStep(CleaningStep);
        CleaningPhaseText.Text = LocalizationService.Current.Get("UI.DeepCleanPageControl.Nettoyage.en.cours");
        CleaningCountersText.Text = string.Empty;
        CleaningProgressBar.Value = 0;

        // The field is cleared before the await, so a second click during execution finds null and
        // returns at once.
        CleanupPlan plan = _pendingPlan;
        _pendingPlan = null;

        IProgress<DeepScanProgress> progress = new Progress<DeepScanProgress>(p =>
        {
            // FilesScanned is shown as the count of processed items against the number of selected
            // items in the plan; the percentage is applied without clamping.
            CleaningCountersText.Text = LocalizationService.Current.Format("UI.DeepCleanPageControl.0.N0.1.N0.element.s", p.FilesScanned, plan.SelectedItems.Count);
            if (p.PercentComplete.HasValue)
            {
                CleaningProgressBar.Value = p.PercentComplete.Value;
            }
        });

        using CancellationTokenSource cts = new();
        CleanupExecutionResult execution;
        CleanupReport report;
        try
        {
            execution =
                await _cleanupExecutionService.ExecuteAsync(plan, progress, cts.Token).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ReportTitleText.Text = LocalizationService.Current.Get("UI.DeepCleanPageControl.Nettoyage.impossible");
            ReportSummaryText.Text = ex.GetBaseException().Message;
            ReportErrorsText.Visibility = Visibility.Collapsed;
            ShowStep(ReportStep);
            return;
        }

        // The report combines the scan summary with the execution result to build its readable
        // summary.
        report = new CleanupReport
        {
            ScanSummary = _lastScanSummary,
            ExecutionResult = execution
        };

        ReportTitleText.Text = execution.FailedCount > 0
            ? LocalizationService.Current.Get("UI.DeepCleanPageControl.Nettoyage.termine.avec.des.anomalies")
            : LocalizationService.Current.Get("UI.DeepCleanPageControl.Nettoyage.termine");
        ReportSummaryText.Text = report.BuildReadableSummary();

        if (execution.FailedCount > 0)
        {
            // At most the first 8 failed items are listed, each with its path and error message.
            string details = string.Join(Environment.NewLine, execution.ItemResults
                .Where(r => !r.Succeeded)
                .Take(8)
                .Select(r => $"• {r.Path} : {r.ErrorMessage}"));
            ReportErrorsText.Text = details;
            ReportErrorsText.Visibility = Visibility.Visible;
        }
        else
        {
            ReportErrorsText.Visibility = Visibility.Collapsed;
        }

        ShowStep(ReportStep);
    }

    /// <summary>
    /// Resets every field and collection to the state right after construction. The volume list is
    /// reloaded, so the system-volume preselection applies again.
    /// </summary>
    private void RestartButton_Click(object sender, RoutedEventArgs e)
    {
        _lastScanSummary = null;
        _resultsIndex = null;
        _duplicateGroupsIndex = null;
        _pendingPlan = null;
        _currentCategory = null;
        _currentPage = 0;
        _currentGroupId = null;
        _currentGroupPage = 0;
        _currentGroupCopyPage = 0;
        _selectionByItemId.Clear();
        _categories.Clear();
        // _items is whichever collection was last bound to ItemsGrid, so the rows shown there are
        // cleared too.
        _items.Clear();
        _duplicateGroups.Clear();
        _duplicateGroupCopies.Clear();
        LoadVolumes();
        VolumesHintText.Text = LocalizationService.Current.Get("UI.DeepCleanPageControl.Selectionne.au.moins.un.disque.Le.disque.systeme.est.prese");
        ShowStep(VolumesStep);
    }

    /// <summary>
    /// Picks the unit by 1024-based thresholds. Zero and negative values both return "0 o". 512
    /// gives "512 o", 1536 gives 1.5 through the next unit's format, and 1073741824 gives 1 through
    /// the largest unit's format.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 o";
        double value = bytes;
        if (value >= 1024d * 1024 * 1024) return LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.00.Go", value / (1024d * 1024 * 1024));
        if (value >= 1024d * 1024) return LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.0.Mo", value / (1024d * 1024));
        if (value >= 1024d) return LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.Ko", value / 1024d);
        return $"{value:0} o";
    }

    /// <summary>
    /// Ligne d'un disque de l'ecran de choix. Expose les libellés utilisés par le tableau XAML.
    /// </summary>
    public sealed class VolumeRow
    {
        public VolumeRow(DiskVolumeInfo volume, bool preselect)
        {
            Volume = volume;
            IsSelected = preselect;
        }

        public DiskVolumeInfo Volume { get; }
        /// <summary>
        /// A plain property with no change notification; StartScanButton_Click reads it when
        /// collecting the root paths.
        /// </summary>
        public bool IsSelected { get; set; }
        /// <summary>
        /// Falls back to the bare root path when the volume label is empty or whitespace.
        /// </summary>
        public string Label => string.IsNullOrWhiteSpace(Volume.VolumeLabel)
            ? Volume.RootPath
            : $"{Volume.VolumeLabel} ({Volume.RootPath})";
        /// <summary>
        /// A volume that is not ready is shown as unavailable even if it is the system volume.
        /// </summary>
        public string StateText => Volume.IsReady
            ? (Volume.IsSystemVolume ? LocalizationService.Current.Get("UI.DeepCleanPageControl.Systeme") : LocalizationService.Current.Get("UI.DeepCleanPageControl.Pret"))
            : LocalizationService.Current.Get("UI.DeepCleanPageControl.Indisponible");
        public string FreeText => FormatBytes(Volume.FreeSizeBytes);
        public string TotalText => FormatBytes(Volume.TotalSizeBytes);
    }

    /// <summary>
    /// Ligne d'un element de nettoyage. Expose les libellés utilisés par le tableau XAML.
    /// </summary>
    public sealed class CleanupItemRow
    {
        /// <summary>
        /// Receives the item id and the new value on every write to IsSelected.
        /// </summary>
        private readonly Action<string, bool>? _onSelectionChanged;
        private bool _isSelected;

        public CleanupItemRow(CleanupItem item, bool isSelected, Action<string, bool>? onSelectionChanged = null)
        {
            Item = item;
            _isSelected = isSelected;
            _onSelectionChanged = onSelectionChanged;
        }

        public CleanupItem Item { get; }

        public bool IsSelected
        {
            get => _isSelected;
            // Every set, even one that repeats the current value, is forwarded to the callback, so
            // _selectionByItemId always matches the last checkbox write.
            set
            {
                _isSelected = value;
                _onSelectionChanged?.Invoke(Item.Id, value);
            }
        }

        public string CategoryDisplay => CategoryLabel(Item.Category);
        public string PathText => Item.Path;
        /// <summary>
        /// An item whose size is unknown shows a dash, not "0 o".
        /// </summary>
        public string SizeText => Item.SizeKnown ? FormatBytes(Item.SizeBytes) : "—";
        public string ReasonText => Item.DetectionReason;
        public string RiskText => Item.Risk switch
        {
            RiskLevel.Safe => LocalizationService.Current.Get("UI.DeepCleanPageControl.Sur"),
            RiskLevel.ToReview => LocalizationService.Current.Get("UI.DeepCleanPageControl.A.verifier"),
            RiskLevel.HighRisk => LocalizationService.Current.Get("UI.DeepCleanPageControl.Risque.eleve"),
            _ => "?"
        };

        /// <summary>
        /// Shared by category rows, item rows and the confirmation summary. An enum value missing
        /// from the switch falls back to its name.
        /// </summary>
        public static string CategoryLabel(ScanCategory category) => category switch
        {
            ScanCategory.Duplicates => "Doublons",
            ScanCategory.LargeFiles => LocalizationService.Current.Get("UI.DeepCleanPageControl.Gros.fichiers"),
            ScanCategory.TemporaryFiles => LocalizationService.Current.Get("UI.DeepCleanPageControl.Fichiers.temporaires"),
            ScanCategory.Cache => "Caches",
            ScanCategory.Logs => LocalizationService.Current.Get("UI.DeepCleanPageControl.Journaux.non.critiques"),
            ScanCategory.OldFiles => LocalizationService.Current.Get("UI.DeepCleanPageControl.Anciens.fichiers.a.examiner"),
            ScanCategory.OldDownloads => LocalizationService.Current.Get("UI.DeepCleanPageControl.Anciens.telechargements"),
            ScanCategory.AppResidue => LocalizationService.Current.Get("UI.DeepCleanPageControl.Residus.d.applications"),
            ScanCategory.OldDirectories => LocalizationService.Current.Get("UI.DeepCleanPageControl.Anciens.dossiers.a.examiner"),
            ScanCategory.RecycleBin => "Corbeille",
            ScanCategory.WindowsLeftovers => LocalizationService.Current.Get("UI.DeepCleanPageControl.Restes.Windows"),
            _ => category.ToString()
        };
    }

    /// <summary>
    /// Vue d'une categorie pour la revue hierarchisee :
    /// expose les libelles utilises par le tableau XAML.
    /// </summary>
    public sealed class CategorySummaryRow
    {
        public CategorySummaryRow(CategorySummary summary)
        {
            Summary = summary;
        }

        /// <summary>
        /// The wrapped summary; OpenCategoryButton_Click reads its Category to decide which screen
        /// opens.
        /// </summary>
        public CategorySummary Summary { get; }

        public string CategoryDisplay => CleanupItemRow.CategoryLabel(Summary.Category);
        /// <summary>
        /// "N0" adds thousands separators, so 12345 items show as 12,345 under an English culture.
        /// </summary>
        public string CountText => Summary.ItemCount.ToString("N0");
        public string SizeText => FormatBytes(Summary.TotalBytes);
    }

    /// <summary>
    /// Ligne d'un groupe de doublons :
    /// expose les libelles utilises par le tableau XAML.
    /// </summary>
    public sealed class DuplicateGroupSummaryRow
    {
        public DuplicateGroupSummaryRow(DuplicateGroupSummary summary)
        {
            Summary = summary;
        }

        public DuplicateGroupSummary Summary { get; }

        /// <summary>
        /// The copy count goes through a localized format; the other texts use FormatBytes on the
        /// summary's byte totals.
        /// </summary>
        public string CopyCountText => LocalizationService.Current.Format("UI.DeepCleanPageControl.0.N0.copies", Summary.CopyCount);
        public string SizeEachText => FormatBytes(Summary.SizeEachBytes);
        public string PotentialText => FormatBytes(Summary.PotentialRecoverableBytes);
        public string SafeText => FormatBytes(Summary.SafeRecoverableBytes);
        public string ToReviewText => FormatBytes(Summary.ToReviewRecoverableBytes);
    }

    /// <summary>
    /// Ligne d'une copie de doublon. Combine bouton radio (conserver) et case a cocher
    /// (supprimer) : la copie conservee ne peut pas etre cochee, sa case est masquee
    /// et son libelle devient "CONSERVER".
    /// </summary>
    public sealed class DuplicateCopyItemRow
    {
        private readonly Action<string, bool>? _onSelectionChanged;
        private readonly Action<string>? _onKeepChanged;
        private bool _isSelected;

        public DuplicateCopyItemRow(DuplicateCopyRow copy, bool isSelected, Action<string, bool>? onSelectionChanged = null, Action<string>? onKeepChanged = null)
        {
            Copy = copy;
            _isSelected = isSelected;
            _onSelectionChanged = onSelectionChanged;
            _onKeepChanged = onKeepChanged;
        }

        public DuplicateCopyRow Copy { get; }

        /// <summary>
        /// Only a true value does anything: it reports this copy's path as the new kept copy. The
        /// false written when another radio is chosen is ignored, and Copy itself is not changed
        /// here.
        /// </summary>
        public bool IsKept
        {
            get => Copy.IsKept;
            set
            {
                if (!value) return;
                _onKeepChanged?.Invoke(Copy.Path);
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // A kept copy, or a copy with no ItemId, ignores checkbox writes, so neither can
                // be marked for deletion from this row.
                if (Copy.IsKept || Copy.ItemId is null) return;
                _isSelected = value;
                _onSelectionChanged?.Invoke(Copy.ItemId, value);
            }
        }

        /// <summary>
        /// The kept copy's label is the literal shown here; the other copies use a localized label.
        /// </summary>
        public string KeepRadioLabel => Copy.IsKept ? "CONSERVER" : LocalizationService.Current.Get("UI.DeepCleanPageControl.Conserver.cette.copie");

        /// <summary>
        /// Hides the delete checkbox on the kept copy; this matches the guard in the IsSelected
        /// setter.
        /// </summary>
        public Visibility CheckboxVisibility => Copy.IsKept ? Visibility.Collapsed : Visibility.Visible;
        public string PathText => Copy.Path;
        public string SizeText => FormatBytes(Copy.SizeBytes);
        public string RiskText => Copy.Risk switch
        {
            RiskLevel.Safe => LocalizationService.Current.Get("UI.DeepCleanPageControl.Sur"),
            RiskLevel.ToReview => LocalizationService.Current.Get("UI.DeepCleanPageControl.A.verifier"),
            RiskLevel.HighRisk => LocalizationService.Current.Get("UI.DeepCleanPageControl.Risque.eleve"),
            _ => "—"
        };
        public string RecommendationText => Copy.Recommendation;
    }
}
