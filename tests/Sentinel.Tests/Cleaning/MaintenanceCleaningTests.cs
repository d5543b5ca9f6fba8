/*
 * Drives MaintenanceService.Analyze and MaintenanceCleaner.Execute over the same
 * MaintenanceLocations built on a TempTree, so the preview and the clean can be compared category
 * by category. Each test cleans only user temporary files and checks that other locations, and
 * files in use, are left.
 */
using Sentinel.Core.Maintenance;

namespace Sentinel.Tests.Cleaning;

public sealed class MaintenanceCleaningTests
{
    private static MaintenanceLocations Locations(TempTree tree) =>
        new(tree.Path("user-temp"), null, tree.Path("sentinel-cache"));

    [Fact]
    public void Analyse_then_clean_a_category_frees_its_files_and_leaves_the_others()
    {
        using var tree = new TempTree();
        tree.File("user-temp/a.tmp", 1000);
        tree.File("user-temp/nested/deeper/b.bin", 500);
        var cached = tree.File("sentinel-cache/c.bin", 300);

        var scan = new MaintenanceService(Locations(tree)).Analyze();

        var user = scan.Targets.Single(target => target.Category == MaintenanceCategory.UserTemporaryFiles);
        Assert.Equal((1500L, 2, true), (user.ReclaimableBytes, user.FileCount, user.CanClean));
        Assert.False(scan.Targets.Single(target => target.Category == MaintenanceCategory.WindowsTemporaryFiles).IsAvailable);
        // Worked: 1000 + 500 user temp bytes plus the 300-byte cache file give 1800.
        Assert.Equal(1800, scan.ReclaimableBytes);

        var result = new MaintenanceCleaner(Locations(tree)).Execute([MaintenanceCategory.UserTemporaryFiles]);

        // Two files and the two folders nested and deeper are removed, while user-temp itself
        // stays.
        Assert.Equal((2, 2, 1500L, 0), (result.DeletedFiles, result.DeletedDirectories, result.ReclaimedBytes, result.Errors.Count));
        Assert.True(Directory.Exists(tree.Path("user-temp")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(tree.Path("user-temp")));
        Assert.True(File.Exists(cached));
        Assert.Equal(0, new MaintenanceService(Locations(tree)).Analyze().Targets.Single(target => target.Category == MaintenanceCategory.UserTemporaryFiles).FileCount);
    }

    [Fact]
    public void A_file_in_use_is_left_and_counted_as_an_expected_skip()
    {
        using var tree = new TempTree();
        var held = tree.File("user-temp/locked/held.log", 200);
        var free = tree.File("user-temp/free.tmp", 100);

        MaintenanceCleanResult result;
        using (new FileStream(held, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            result = new MaintenanceCleaner(Locations(tree)).Execute([MaintenanceCategory.UserTemporaryFiles]);
        }

        Assert.True(File.Exists(held));
        Assert.False(File.Exists(free));
        // The single skip is the in-use file, counted as expected and not as a hard error.
        Assert.Equal((1, 1, 0), (result.InUseCount, result.ExpectedSkipCount, result.HardErrorCount));
        Assert.Equal(MaintenanceCleanErrorKind.InUse, Assert.Single(result.Errors).Kind);
        // The folder holding the locked file stays.
        Assert.True(Directory.Exists(tree.Path("user-temp", "locked")));
    }

    [Fact]
    public void A_minimum_age_keeps_recent_files_in_both_the_analysis_and_the_clean()
    {
        using var tree = new TempTree();
        var old = tree.File("user-temp/old.tmp", 400, ageDays: 10);
        var recent = tree.File("user-temp/recent.tmp", 100);

        // With a seven-day minimum only the 10-day-old file counts, giving 400 bytes and one file,
        // and the new file is kept.
        var preview = new MaintenanceService(Locations(tree)).Analyze([MaintenanceCategory.UserTemporaryFiles], TimeSpan.FromDays(7));
        var result = new MaintenanceCleaner(Locations(tree)).Execute([MaintenanceCategory.UserTemporaryFiles], TimeSpan.FromDays(7));

        Assert.Equal((400L, 1), (preview.ReclaimableBytes, preview.FileCount));
        Assert.Equal(1, result.DeletedFiles);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
    }
}
