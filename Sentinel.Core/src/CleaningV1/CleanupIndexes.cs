/*
 * Two views over a finished scan, for paged display. CleanupResultsIndex groups the items by
 * category once, sorts each group largest first with the path as tie-break, and precomputes
 * per-category totals. DuplicateGroupsIndex pairs each path of a duplicate group with the
 * Duplicates-category item for that path and tracks which copy is kept. It writes IsKeptDuplicate
 * onto those items, so CleanupPlan leaves the kept copy out. Copy rows and group summaries are
 * rebuilt on each call from the current kept path; the two classes share the PageCount and Page
 * helpers for cutting pages.
 */
using Sentinel.Core.CleaningV1.Abstractions;

namespace Sentinel.Core.CleaningV1.Models;

/// <summary>The scan items by category, largest first, for paged review.</summary>
public sealed class CleanupResultsIndex
{
    private readonly Dictionary<ScanCategory, List<CleanupItem>> _byCategory;

    private CleanupResultsIndex(Dictionary<ScanCategory, List<CleanupItem>> byCategory)
    {
        _byCategory = byCategory;
        // Summaries are fixed at construction and ordered by the enum's numeric value; a category
        // with no items gets no row.
        CategorySummaries = byCategory
            .OrderBy(pair => pair.Key)
            .Select(pair => new CategorySummary(
                pair.Key,
                pair.Value.Count,
                pair.Value.Sum(item => item.SizeBytes),
                pair.Value.Where(item => item.Risk == RiskLevel.Safe).Sum(item => item.SizeBytes)))
            .ToList();
    }

    public IReadOnlyList<CategorySummary> CategorySummaries { get; }

    public static CleanupResultsIndex Build(IEnumerable<CleanupItem> items)
    {
        // Ties in size are broken by path, ignoring case on every platform, whatever PathComparer
        // does.
        var byCategory = items
            .GroupBy(item => item.Category)
            .ToDictionary(group => group.Key, group => group
                .OrderByDescending(item => item.SizeBytes)
                .ThenBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                .ToList());
        return new CleanupResultsIndex(byCategory);
    }

    /// <summary>
    /// A category with no items reads as zero.
    /// </summary>
    public int GetItemCount(ScanCategory category) => _byCategory.TryGetValue(category, out var items) ? items.Count : 0;

    public int GetPageCount(ScanCategory category, int pageSize) => PageCount(GetItemCount(category), pageSize);

    public IReadOnlyList<CleanupItem> GetPage(ScanCategory category, int page, int pageSize) =>
        _byCategory.TryGetValue(category, out var items) ? Page(items, page, pageSize) : [];

    /// <summary>
    /// Ceiling division: 25 items with a page size of 10 give (25 + 9) / 10 = 3 pages. A zero or
    /// negative page size gives 0 pages.
    /// </summary>
    internal static int PageCount(int count, int pageSize) => pageSize <= 0 ? 0 : (count + pageSize - 1) / pageSize;

    /// <summary>
    /// Pages are zero-based, so page 2 of size 10 skips 20 items. A page past the end gives an
    /// empty list, and a negative page or a non-positive size returns empty at once.
    /// </summary>
    internal static IReadOnlyList<T> Page<T>(IReadOnlyList<T> items, int page, int pageSize) =>
        page < 0 || pageSize <= 0 ? [] : items.Skip(page * pageSize).Take(pageSize).ToList();
}

/// <summary>
/// The duplicate groups with, for each copy, the cleanup item that would delete it. One copy per
/// group is kept: the original chosen by the scan, or the one the user picks instead; the kept
/// copy's item is left out of any plan, and an original that stops being kept gets an item of its
/// own (<see cref="BuildSyntheticItemsForDemotedOriginalKeptPaths"/>).
/// </summary>
public sealed class DuplicateGroupsIndex
{
    /// <summary>
    /// Groups in display order, most recoverable bytes first.
    /// </summary>
    private readonly List<GroupState> _groups;
    /// <summary>
    /// Holds the same GroupState objects as _groups, keyed by GroupId; ToDictionary throws if two
    /// groups share an id.
    /// </summary>
    private readonly Dictionary<string, GroupState> _byId;
    private readonly IRiskClassificationService _risk;

    private DuplicateGroupsIndex(List<GroupState> groups, IRiskClassificationService risk)
    {
        _groups = groups;
        _byId = groups.ToDictionary(group => group.Group.GroupId);
        _risk = risk;
    }

    public int TotalGroups => _groups.Count;

    /// <summary>
    /// Counts every copy, kept ones included.
    /// </summary>
    public int TotalFilesConcerned => _groups.Sum(group => group.Group.Paths.Count);

    /// <summary>
    /// Each of these totals summarizes every group again, which rebuilds and sorts that group's
    /// copy rows on each read.
    /// </summary>
    public long TotalPotentialRecoverableBytes => _groups.Sum(group => Summarize(group).PotentialRecoverableBytes);

    public long TotalSafeRecoverableBytes => _groups.Sum(group => Summarize(group).SafeRecoverableBytes);

    public long TotalToReviewRecoverableBytes => _groups.Sum(group => Summarize(group).ToReviewRecoverableBytes);

    public static DuplicateGroupsIndex Build(IEnumerable<DuplicateGroup> groups, IEnumerable<CleanupItem> items, IRiskClassificationService risk)
    {
        // Only Duplicates-category items are matched, keyed by path with the platform comparer;
        // when two items share a path, the first one wins.
        var itemsByPath = new Dictionary<string, CleanupItem>(CleanupPlan.PathComparer);
        foreach (var item in items.Where(item => item.Category == ScanCategory.Duplicates))
        {
            itemsByPath.TryAdd(item.Path, item);
        }

        // Each path maps to its item, or to null when it has none; the coordinator in this
        // document makes no item for a group's original. ToDictionary throws if a group lists the
        // same path twice under PathComparer. Groups are ordered by the bytes freed when all but
        // one copy go, so 4 copies of 5 MB (15 MB) come before 2 copies of 10 MB (10 MB).
        var states = groups
            .Select(group => new GroupState(group, group.Paths.ToDictionary(path => path, path => itemsByPath.GetValueOrDefault(path), CleanupPlan.PathComparer)))
            .OrderByDescending(state => state.Group.SizeBytes * (state.Group.Paths.Count - 1))
            .ToList();
        var index = new DuplicateGroupsIndex(states, risk);
        // Sets each item's flag to whether its path is the kept path, which at this point is the
        // original.
        foreach (var state in states)
        {
            index.ApplyKept(state);
        }

        return index;
    }

    public int GetGroupPageCount(int pageSize) => CleanupResultsIndex.PageCount(_groups.Count, pageSize);

    public IReadOnlyList<DuplicateGroupSummary> GetGroupPage(int page, int pageSize) =>
        CleanupResultsIndex.Page(_groups, page, pageSize).Select(Summarize).ToList();

    public DuplicateGroupSummary? TryGetGroupSummary(string groupId) =>
        _byId.TryGetValue(groupId, out var state) ? Summarize(state) : null;

    public int GetGroupCopyPageCount(string groupId, int pageSize) =>
        _byId.TryGetValue(groupId, out var state) ? CleanupResultsIndex.PageCount(state.Group.Paths.Count, pageSize) : 0;

    public IReadOnlyList<DuplicateCopyRow> GetGroupCopies(string groupId, int page, int pageSize)
    {
        if (!_byId.TryGetValue(groupId, out var state))
        {
            return [];
        }

        // All rows are built and sorted before paging, so the kept copy sorts ahead of the others
        // on the first page.
        return CleanupResultsIndex.Page(Copies(state).ToList(), page, pageSize);
    }

    /// <summary>Makes another copy of the group the one kept; a path outside the group is ignored.</summary>
    public void SetKeptPath(string groupId, string keptPath)
    {
        // Membership uses the dictionary's PathComparer, so on Windows a path that differs only in
        // case still matches.
        if (!_byId.TryGetValue(groupId, out var state) || !state.Items.ContainsKey(keptPath))
        {
            return;
        }

        // Stores the group's own spelling of the path rather than the caller's, so later
        // comparisons and the summaries use the listed form.
        state.KeptPath = state.Items.Keys.First(path => CleanupPlan.PathComparer.Equals(path, keptPath));
        // Rewrites the flag on every item in the group: the newly kept copy's item drops out of
        // plans, and the copy kept before can be selected again.
        ApplyKept(state);
    }

    /// <summary>One item per group whose original copy is no longer the kept one, so that copy can be deleted too.</summary>
    public IReadOnlyList<CleanupItem> BuildSyntheticItemsForDemotedOriginalKeptPaths() => _groups
        .Where(state => !IsOriginalKept(state) && state.Items[state.Group.OriginalKeptPath] is null)
        .Select(SyntheticItem)
        .ToList();

    private static bool IsOriginalKept(GroupState state) => CleanupPlan.PathComparer.Equals(state.KeptPath, state.Group.OriginalKeptPath);

    /// <summary>
    /// Paths that map to null are skipped; a demoted original among them is covered by the
    /// synthetic item instead.
    /// </summary>
    private void ApplyKept(GroupState state)
    {
        foreach (var (path, item) in state.Items)
        {
            if (item is not null)
            {
                item.IsKeptDuplicate = CleanupPlan.PathComparer.Equals(path, state.KeptPath);
            }
        }
    }

    /// <summary>
    /// The Id is built from the group id, so it equals the ItemId that Copies shows on the demoted
    /// original's row.
    /// </summary>
    private CleanupItem SyntheticItem(GroupState state) => new()
    {
        Id = "duplicate-original:" + state.Group.GroupId,
        Path = state.Group.OriginalKeptPath,
        Category = ScanCategory.Duplicates,
        Risk = _risk.Classify(state.Group.OriginalKeptPath, ScanCategory.Duplicates),
        SizeBytes = state.Group.SizeBytes,
        DetectionReason = "Original copy; you chose to keep " + state.KeptPath
    };

    private IEnumerable<DuplicateCopyRow> Copies(GroupState state)
    {
        // A demoted original with no item gets that synthetic id on its row ahead of time; a kept
        // original gets null.
        var originalDemoted = !IsOriginalKept(state);
        return state.Group.Paths
            .Select(path =>
            {
                var kept = CleanupPlan.PathComparer.Equals(path, state.KeptPath);
                var item = state.Items[path];
                var isOriginal = CleanupPlan.PathComparer.Equals(path, state.Group.OriginalKeptPath);
                var itemId = item?.Id ?? (isOriginal && originalDemoted ? "duplicate-original:" + state.Group.GroupId : null);
                // Copies without an item are classified again on each call.
                var risk = item?.Risk ?? _risk.Classify(path, ScanCategory.Duplicates);
                return new DuplicateCopyRow(path, state.Group.SizeBytes, kept, itemId, risk, Recommendation(kept, risk));
            })
            .OrderByDescending(row => row.IsKept)
            .ThenBy(row => row.Path, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// HighRisk, or any other value, recommends keeping even an extra copy.
    /// </summary>
    private static string Recommendation(bool kept, RiskLevel risk) => kept
        ? "Kept copy"
        : risk switch
        {
            RiskLevel.Safe => "Extra copy, can be deleted",
            RiskLevel.ToReview => "Extra copy, check before deleting",
            _ => "Keep: system or application file"
        };

    private DuplicateGroupSummary Summarize(GroupState state)
    {
        long safe = 0, toReview = 0;
        // Only copies that are not kept count, and HighRisk copies add to neither sum. For 3
        // copies of 10 MB, with one extra rated Safe and one HighRisk, the summary is 20 MB
        // potential, 10 MB safe and 0 to review.
        foreach (var copy in Copies(state).Where(copy => !copy.IsKept))
        {
            if (copy.Risk == RiskLevel.Safe) safe += copy.SizeBytes;
            else if (copy.Risk == RiskLevel.ToReview) toReview += copy.SizeBytes;
        }

        var size = state.Group.SizeBytes;
        return new DuplicateGroupSummary(state.Group.GroupId, state.Group.Paths.Count, size, size * (state.Group.Paths.Count - 1), safe, toReview, state.KeptPath);
    }

    private sealed class GroupState(DuplicateGroup group, Dictionary<string, CleanupItem?> items)
    {
        public DuplicateGroup Group { get; } = group;
        public Dictionary<string, CleanupItem?> Items { get; } = items;
        /// <summary>
        /// Starts as the scan's original, so a fresh index reports no demoted originals.
        /// </summary>
        public string KeptPath { get; set; } = group.OriginalKeptPath;
    }
}
