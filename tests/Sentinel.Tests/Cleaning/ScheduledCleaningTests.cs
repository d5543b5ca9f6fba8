/*
 * Tests ScheduledCleaningPolicy and ScheduledCleaningService without the coordinator. Create
 * builds a service over a TempTree, together with a closure that reads the saved settings and
 * history on each call and passes them to Evaluate with a fixed licence flag. The weekly test
 * calls the policy directly on settings, with no service.
 */
using Sentinel.Core.Maintenance;
using Sentinel.Core.ScheduledCleaning;

namespace Sentinel.Tests.Cleaning;

/// <summary>Through the policy and the service the app's ScheduledCleaningCoordinator joins; the licence is as the app reads it (none ships).</summary>
public sealed class ScheduledCleaningTests
{
    private static readonly DateTime EnabledAt = new(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    private static readonly CleaningScheduleSettings Daily = new()
    {
        Enabled = true,
        Frequency = CleaningFrequency.Daily,
        TimeMinutes = 10 * 60,
        MinimumAgeDays = 1,
        WindowsTemporaryFiles = false,
        SentinelCache = false
    };

    private static (ScheduledCleaningService Service, Func<DateTime, ScheduledCleaningVerdict> Evaluate) Create(TempTree tree, Func<DateTime> clock, bool pro)
    {
        var maintenance = new MaintenanceService(new MaintenanceLocations(tree.Path("user-temp"), null, tree.Path("cache")));
        var service = new ScheduledCleaningService(new ScheduledCleaningStore(tree.Path("state", "scheduled-cleaning.json")), maintenance, clock);
        return (service, now =>
        {
            var file = service.Get();
            // TimeZoneInfo.Utc keeps slot times equal to the UTC timestamps used in the
            // assertions.
            return ScheduledCleaningPolicy.Evaluate(file.Settings, file.History, now, TimeZoneInfo.Utc, pro, true, TimeSpan.FromHours(1), service.IsRunning);
        });
    }

    [Fact]
    public void Without_the_licence_a_due_run_is_refused()
    {
        using var tree = new TempTree();
        var old = tree.File("user-temp/old.tmp", 300, ageDays: 3);
        var now = EnabledAt;
        var (service, evaluate) = Create(tree, () => now, pro: false);
        service.Save(Daily);

        // The day after saving at 12:00, 10:30 follows the 10:00 slot, yet without the licence the
        // verdict is NotPro and the old file stays.
        Assert.Equal(ScheduledCleaningVerdict.NotPro, evaluate(new DateTime(2030, 1, 2, 10, 30, 0, DateTimeKind.Utc)));
        Assert.True(File.Exists(old));
        Assert.Empty(service.Get().History);
    }

    [Fact]
    public void A_weekly_slot_falls_on_the_chosen_day_and_one_missed_is_still_owed()
    {
        var settings = Daily with { Frequency = CleaningFrequency.Weekly, Day = DayOfWeek.Sunday, EnabledSinceUtc = EnabledAt };
        // 9 January 2030 is a Wednesday, so the latest Sunday 10:00 slot falls on the 6th.
        var wednesday = new DateTime(2030, 1, 9, 9, 0, 0, DateTimeKind.Utc);

        // DateTime equality compares ticks only, so the expected value's unspecified kind still
        // matches.
        Assert.Equal(new DateTime(2030, 1, 6, 10, 0, 0), ScheduledCleaningPolicy.LatestSlotUtc(settings, wednesday, TimeZoneInfo.Utc));
        Assert.True(ScheduledCleaningPolicy.IsDue(settings, [], wednesday, TimeZoneInfo.Utc));
        // A run started on the 8th, after the slot, settles it.
        Assert.False(ScheduledCleaningPolicy.IsDue(settings, [new ScheduledCleaningRunRecord { StartedUtc = wednesday.AddDays(-1) }], wednesday, TimeZoneInfo.Utc));
    }

    [Fact]
    public async Task Nothing_selected_is_refused_by_save_and_by_a_run()
    {
        using var tree = new TempTree();
        var (service, _) = Create(tree, () => EnabledAt, pro: false);
        // Daily already turns off Windows temp and the cache, so dropping user temp leaves no
        // category.
        var none = Daily with { UserTemporaryFiles = false };

        Assert.Equal("no-category", service.Save(none).ErrorCode);
        // A disabled schedule may be saved with no category, but a manual run still refuses it.
        Assert.True(service.Save(none with { Enabled = false }).Success);
        var run = await service.RunAsync(CleaningRunTrigger.Manual);

        Assert.Equal((false, "no-category"), (run.Started, run.Reason));
    }
}
