/*
 * Runs ScheduledCleaningCoordinator with a licence from LicenseRuntimeTests.StartAsync and a
 * schedule that is due. It checks that a missing licence stops both the timed tick and a manual
 * run. Counters on the safety prompt and on the Changed event show that neither was reached, and
 * the English status line reports the Pro requirement.
 */
using System.Globalization;
using Sentinel.App;
using Sentinel.App.Localization;
using Sentinel.Core.Licensing;
using Sentinel.Core.Maintenance;
using Sentinel.Core.ScheduledCleaning;
using Sentinel.Tests.Licensing;

namespace Sentinel.Tests.Cleaning;

/// <summary>The app's ScheduledCleaningCoordinator with the licence as MainWindow hands it in (the licence runtime's CanUse).</summary>
public sealed class ScheduledCleaningCoordinatorTests
{
    [Fact]
    public async Task A_due_cleanup_is_refused_without_the_licence_before_safety_is_asked_and_nothing_is_deleted()
    {
        using var tree = new TempTree();
        var old = tree.File("user-temp/old.tmp", 300, ageDays: 3);
        var (service, licence) = await LicenseRuntimeTests.StartAsync();
        await using var _ = service;
        await licence.RefreshAsync();
        // now is captured by the clock lambdas, so moving it later changes the time that both the
        // service and the coordinator read.
        var now = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var cleaning = new ScheduledCleaningService(
            new ScheduledCleaningStore(tree.Path("state", "scheduled-cleaning.json")),
            new MaintenanceService(new MaintenanceLocations(tree.Path("user-temp"), null, tree.Path("cache"))),
            () => now);
        // Only user temporary files are selected, with a one-day minimum age that the
        // three-day-old file meets.
        Assert.True(cleaning.Save(new CleaningScheduleSettings { Enabled = true, Frequency = CleaningFrequency.Daily, TimeMinutes = 10 * 60, MinimumAgeDays = 1, WindowsTemporaryFiles = false, SentinelCache = false }).Success);
        var safetyAsked = 0;
        var changed = 0;
        var coordinator = new ScheduledCleaningCoordinator(cleaning, () => licence.CanUse(SentinelFeature.CustomAutoClean),
            () => { safetyAsked++; return Task.FromResult<bool?>(true); }, () => TimeSpan.FromHours(1), () => now, TimeZoneInfo.Utc);
        coordinator.Changed += () => changed++;
        // The next day's 10:00 slot is owed.
        now = new DateTime(2030, 1, 2, 10, 30, 0, DateTimeKind.Utc);

        var tick = await coordinator.TickAsync();
        var manual = await coordinator.RunNowAsync();
        var status = ScheduledCleaningPresentation.Status(cleaning.Get(), coordinator.ProAllowed, cleaning.IsRunning, now, coordinator.Zone,
            LocalizationService.Current.Get, LocalizationService.Current.Format, CultureInfo.GetCultureInfo("en"));

        // Confirms the slot is due, so the NotPro verdict comes from the licence and not from the
        // timing.
        Assert.True(ScheduledCleaningPolicy.IsDue(cleaning.Get().Settings, [], now, TimeZoneInfo.Utc));
        Assert.Equal(ScheduledCleaningVerdict.NotPro, tick);
        Assert.Equal((false, ScheduledCleaningCoordinator.NotPro), (manual.Started, manual.Reason));
        // Neither the safety prompt nor Changed fired.
        Assert.Equal((0, 0), (safetyAsked, changed));
        Assert.True(File.Exists(old));
        Assert.Empty(cleaning.Get().History);
        Assert.Equal(new CleaningLine("Scheduled cleaning is a Sentinel Pro feature.", CleaningTone.Warning), status);
    }
}
