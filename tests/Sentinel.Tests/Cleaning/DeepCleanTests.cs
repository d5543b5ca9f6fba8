/*
 * Runs deep clean from scan to deletion on a TempTree. Services wires a DeepScanCoordinator, a
 * CleanupExecutionService and a RiskClassificationService around one SystemProtectionPolicy, and
 * points the temporary-files analysis at the tree's Temp folder. The scan summary feeds
 * CleanupResultsIndex and DuplicateGroupsIndex, and the user's choice of kept copy adds synthetic
 * items for the demoted original. CleanupPlan.FromScanResults keeps only the selected items before
 * ExecuteAsync deletes them. The other tests build plans by hand to check selection, a file held
 * open and a protected location.
 */
using Sentinel.Core.CleaningV1.Models;
using Sentinel.Core.CleaningV1.Services;

namespace Sentinel.Tests.Cleaning;

public sealed class DeepCleanTests
{
    /// <summary>Built as the deep clean page builds it, with the temporary folder pointed into the test tree.</summary>
    private static (DeepScanCoordinator Scan, CleanupExecutionService Clean, RiskClassificationService Risk) Services(TempTree tree)
    {
        var policy = new SystemProtectionPolicy();
        var risk = new RiskClassificationService(policy);
        var scan = new DeepScanCoordinator(
            new FileEnumerationService(policy),
            () => new DuplicateDetectionService(),
            new LargeFileAnalysisService(risk),
            () => new TempCacheAnalysisService(policy, risk, [tree.Path("Temp")]),
            new AppResidueAnalysisService(policy),
            new RecycleBinAnalysisService(),
            new WindowsLeftoversAnalysisService(),
            risk,
            policy);
        return (scan, new CleanupExecutionService(policy), risk);
    }

    [Fact]
    public async Task Deep_scan_finds_duplicates_and_cleaning_them_keeps_the_chosen_copy()
    {
        using var tree = new TempTree();
        // Same size and seed give identical bytes, so these three files are duplicates; seed 5
        // makes unique.bin differ in content though not in size.
        var original = tree.File("docs/report.bin", 8192, seed: 3);
        var copy = tree.File("docs/backup/report.bin", 8192, seed: 3);
        var third = tree.File("other/report-copy.bin", 8192, seed: 3);
        var unique = tree.File("docs/unique.bin", 8192, seed: 5);
        var temporary = tree.File("Temp/session.dat", 100, ageDays: 3);
        var (scanner, cleaner, risk) = Services(tree);

        var summary = await scanner.RunAsync(new DeepScanOptions { RootPaths = [tree.Root] }, null, CancellationToken.None);

        var group = Assert.Single(summary.DuplicateGroups);
        Assert.Equal(3, group.Paths.Count);
        Assert.Equal(original, group.OriginalKeptPath);
        Assert.False(summary.WasCancelled);
        // Three copies give two duplicate items, one for every path but the kept original.
        Assert.Equal(2, summary.Items.Count(item => item.Category == ScanCategory.Duplicates));
        Assert.Equal(RiskLevel.Safe, Assert.Single(summary.Items, item => item.Category == ScanCategory.TemporaryFiles).Risk);
        var results = CleanupResultsIndex.Build(summary.Items);
        Assert.Equal(2, results.GetItemCount(ScanCategory.Duplicates));

        // The user keeps the backup copy instead of the original, then selects everything found.
        var groups = DuplicateGroupsIndex.Build(summary.DuplicateGroups, summary.Items, risk);
        // Moving the kept path to the backup demotes the original, which must then still have an
        // item id and is covered by the synthetic items added below.
        groups.SetKeptPath(group.GroupId, copy);
        var copies = groups.GetGroupCopies(group.GroupId, 0, 200);
        Assert.Equal(copy, copies.Single(row => row.IsKept).Path);
        Assert.NotNull(copies.Single(row => row.Path == group.OriginalKeptPath).ItemId);
        var all = summary.Items.Concat(groups.BuildSyntheticItemsForDemotedOriginalKeptPaths()).ToList();
        all.ForEach(item => item.IsSelectedByUser = true);
        var plan = CleanupPlan.FromScanResults(all);

        // Unlike the single safe item in the next test, this selection of duplicates and a temp
        // file needs a second confirmation.
        Assert.True(plan.RequiresDoubleConfirmation);
        // The kept copy stays out of the plan even though every item was selected.
        Assert.DoesNotContain(plan.SelectedItems, item => item.Path == copy);
        var execution = await cleaner.ExecuteAsync(plan, null, CancellationToken.None);

        Assert.Equal(0, execution.FailedCount);
        Assert.True(File.Exists(copy));
        Assert.False(File.Exists(original));
        Assert.False(File.Exists(third));
        Assert.False(File.Exists(temporary));
        Assert.True(File.Exists(unique));
        // Worked: original and third at 8192 bytes each plus the 100-byte temp file make 16484
        // bytes over three deletions.
        Assert.Equal(8192L * 2 + 100, execution.BytesFreed);
        Assert.StartsWith("3 item(s) deleted", new CleanupReport { ScanSummary = summary, ExecutionResult = execution }.BuildReadableSummary());
    }

    [Fact]
    public void A_plan_holds_only_what_the_user_selected()
    {
        var safe = new CleanupItem { Id = "1", Path = "/x/a", Risk = RiskLevel.Safe, SizeBytes = 10, IsSelectedByUser = true };
        var review = new CleanupItem { Id = "2", Path = "/x/b", Risk = RiskLevel.ToReview, SizeBytes = 20 };

        // Item 3 repeats item 1's path; the plan holds that path once, and the unselected review
        // item is dropped.
        var plan = CleanupPlan.FromScanResults([safe, review, new CleanupItem { Id = "3", Path = "/x/a", IsSelectedByUser = true }]);
        var empty = CleanupPlan.FromScanResults([review]);

        // One item of 10 bytes, and it is safe, so no second confirmation is needed.
        Assert.Equal((1, 10L, false), (plan.SelectedItems.Count, plan.TotalBytesToRecover, plan.RequiresDoubleConfirmation));
        Assert.Empty(empty.SelectedItems);
    }

    [Fact]
    public async Task Cleaning_leaves_a_file_in_use_and_refuses_a_protected_place()
    {
        using var tree = new TempTree();
        var held = tree.File("Temp/held.tmp", 50, ageDays: 2);
        var free = tree.File("Temp/free.tmp", 60, ageDays: 2);
        // Placed in the test assembly's own folder, which the cleaner refuses as protected; the
        // unique name avoids clashes between runs.
        var own = Path.Combine(AppContext.BaseDirectory, "sentinel-protected-" + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(own, "x");
        try
        {
            var (_, cleaner, _) = Services(tree);
            var items = new[] { held, free, own }.Select((path, index) => new CleanupItem { Id = index.ToString(), Path = path, IsSelectedByUser = true });

            CleanupExecutionResult result;
            // FileShare.None holds the file exclusively while the clean runs, so its deletion
            // fails as in use.
            using (new FileStream(held, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                result = await cleaner.ExecuteAsync(CleanupPlan.FromScanResults(items), null, CancellationToken.None);
            }

            // The held file and the protected file fail; only free.tmp is deleted.
            Assert.Equal(2, result.FailedCount);
            Assert.True(File.Exists(held));
            Assert.True(File.Exists(own));
            Assert.False(File.Exists(free));
            Assert.Contains("In use", result.ItemResults.Single(item => item.Path == held).ErrorMessage);
            Assert.Contains("Protected", result.ItemResults.Single(item => item.Path == own).ErrorMessage);
        }
        finally
        {
            // The cleaner leaves the protected file in place, so the test removes it itself.
            File.Delete(own);
        }
    }
}
