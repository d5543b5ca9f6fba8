/*
 * Exercises the fan features from the client over the named pipe to a real service host, and
 * directly on FanGameBoostService in temporary directories. Host tests start a ServiceTestSite,
 * call SentinelFanController and check the channel list the service reports back. Direct tests
 * build the service themselves to control its data directory, its temperature delegate and the
 * order of start-up calls. Profiles, schedules and user channel mappings are written either
 * through the client or straight to the store files, and the asserts read their effect on each
 * channel's current percent and kind.
 */
using Sentinel.Core.GameMode;
using Sentinel.Core.Services;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.Fans;

/// <summary>The fan jobs from the app's client through the real service host and back.</summary>
public sealed class FanServiceTests
{
    /// <summary>
    /// Channel IDs the asserts look up. The pump channel reports no percent in any mode, and the
    /// system fan is the one renamed and reset in the mapping test.
    /// </summary>
    private const string CpuFan = "/lpc/nct6798d/control/0";
    private const string Pump = "/lpc/nct6798d/control/1";
    private const string SystemFan = "/lpc/nct6798d/control/2";
    private const string GpuFan = "/gpu-nvidia/0/control/0";

    [Fact]
    public async Task Each_mode_reads_back_and_drives_the_fans()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var client = new SentinelFanController(site.Options.PipeName);

        var percents = new Dictionary<FanGameBoostMode, IReadOnlyList<FanChannelInfo>>();
        // Every enum value is covered, so a new mode is set, read back and captured here too.
        foreach (var mode in Enum.GetValues<FanGameBoostMode>())
        {
            Assert.True((await client.SetModeAsync(mode)).Success);
            Assert.Equal(mode, (await client.GetModeAsync()).PreferredMode);
            percents[mode] = (await client.GetChannelsAsync()).Channels;
        }

        // The null-forgiving Value throws if the channel has no percent, so this helper is only
        // used for channels a mode drives.
        double Percent(FanGameBoostMode mode, string id) => percents[mode].Single(channel => channel.ChannelId == id).CurrentPercent!.Value;
        // Auto leaves every channel to the firmware, so no percent is reported for any of them.
        Assert.All(percents[FanGameBoostMode.Auto], channel => Assert.Null(channel.CurrentPercent));
        Assert.All(percents.Values, channels => Assert.Null(channels.Single(channel => channel.ChannelId == Pump).CurrentPercent));
        // Extreme drives the CPU fan to 100 percent, and Silent runs it slower than Hard.
        Assert.Equal(100, Percent(FanGameBoostMode.Extreme, CpuFan));
        Assert.True(Percent(FanGameBoostMode.Silent, CpuFan) < Percent(FanGameBoostMode.Hard, CpuFan));
        var extremeCpu = percents[FanGameBoostMode.Extreme].Single(channel => channel.ChannelId == CpuFan);
        Assert.Equal(FanChannelKind.Cpu, extremeCpu.Kind);
        Assert.Equal(2200, extremeCpu.CurrentRpm);
    }

    [Fact]
    public async Task A_saved_profile_keeps_its_curves_and_the_night_schedule_picks_the_profile_in_effect()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var client = new SentinelFanController(site.Options.PipeName);
        // The day profile has a padded name, points out of temperature order and separate GPU
        // points. The asserts below show the name is stored trimmed and the points sorted.
        var day = FanCustomCurve.Default with
        {
            Id = Guid.NewGuid(), Name = " Jour ", Points = [new(60, 45), new(30, 45)], PerRole = true, GpuPoints = [new(20, 70), new(90, 70)]
        };
        var night = FanCustomCurve.Default with { Id = Guid.NewGuid(), Name = "Nuit", Points = [new(20, 25), new(100, 25)], Smoothing = FanSmoothing.High };
        // Minutes since local midnight, in the range 0 to 1439.
        var now = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
        // The window starts an hour before now and ends an hour after, wrapping midnight when
        // needed. For example, at 00:30, now is 30, the start is (30 + 1380) % 1440 = 1410 and the
        // end is 90.
        var covering = new FanNightSchedule(true, (now + 1380) % 1440, (now + 60) % 1440, night.Id);

        // The active profile is the day one, but the enabled schedule covers the current time, so
        // the night profile is the one in effect.
        var saved = await client.SetProfilesAsync(new FanCurveProfileSet(day.Id, [day, night], covering));
        await client.SetModeAsync(FanGameBoostMode.Custom);
        var atNight = (await client.GetChannelsAsync()).Channels;
        var read = await client.GetProfilesAsync();
        // Writes back the set as read with only the schedule disabled, so the day profile takes
        // effect again.
        await client.SetProfilesAsync(read.Set with { Schedule = covering with { Enabled = false } });
        var byDay = (await client.GetChannelsAsync()).Channels;

        Assert.True(saved.Success, saved.ErrorCode);
        Assert.Equal(night.Id, read.EffectiveProfileId);
        var stored = read.Set.Profiles.Single(profile => profile.Id == day.Id);
        Assert.Equal("Jour", stored.Name);
        // Stored points are sorted by temperature, whatever order they were sent in.
        Assert.Equal(new[] { new FanCurvePoint(30, 45), new FanCurvePoint(60, 45) }, stored.Points);
        Assert.Equal(70, stored.GpuPoints![0].Percent);
        Assert.Equal(FanSmoothing.High, read.Set.Profiles.Single(profile => profile.Id == night.Id).Smoothing);
        Assert.Equal(covering, read.Set.Schedule);
        // The night curve is flat at 25, so the GPU channel gets 25 at any temperature.
        Assert.Equal(25, atNight.Single(channel => channel.ChannelId == GpuFan).CurrentPercent);
        // The day profile is per role: the GPU follows its GpuPoints, flat at 70, while the CPU
        // and system fans follow Points, flat at 45.
        Assert.Equal(45, byDay.Single(channel => channel.ChannelId == CpuFan).CurrentPercent);
        Assert.Equal(70, byDay.Single(channel => channel.ChannelId == GpuFan).CurrentPercent);
        Assert.Equal(45, byDay.Single(channel => channel.ChannelId == SystemFan).CurrentPercent);
    }

    [Fact]
    public async Task A_set_that_breaks_a_rule_is_refused_and_the_stored_set_stays()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var client = new SentinelFanController(site.Options.PipeName);
        // The stored set the host starts with, holding one default profile.
        var stored = (await client.GetProfilesAsync()).Set;
        var profile = stored.Profiles[0];

        async Task<string?> RefusalAsync(FanCurveProfileSet set) => (await client.SetProfilesAsync(set)).ErrorCode;

        // A second profile whose name differs only in case is refused, so name comparison ignores
        // case.
        Assert.Equal("profile-name", await RefusalAsync(stored with { Profiles = [profile, profile with { Id = Guid.NewGuid(), Name = profile.Name.ToUpperInvariant() }] }));
        // A single point is refused, as is a percent of 140 on the next line.
        Assert.Equal("invalid-number", await RefusalAsync(stored with { Profiles = [profile with { Points = [new(50, 50)] }] }));
        Assert.Equal("invalid-number", await RefusalAsync(stored with { Profiles = [profile with { CasePoints = [new(50, 50), new(60, 140)] }] }));
        // Minute 1440 is out of range even on a disabled schedule.
        Assert.Equal("schedule-time", await RefusalAsync(stored with { Schedule = new FanNightSchedule(false, 0, 1440, null) }));
        // A schedule or an active ID naming a profile that is not in the set is refused as
        // invalid-profile.
        Assert.Equal("invalid-profile", await RefusalAsync(stored with { Schedule = new FanNightSchedule(true, 0, 60, Guid.NewGuid()) }));
        Assert.Equal("invalid-profile", await RefusalAsync(stored with { ActiveProfileId = Guid.NewGuid() }));
        // After all the refusals, the stored set still holds only the default profile with its
        // default points.
        Assert.Equal(FanCustomCurve.Default.Points, (await client.GetProfilesAsync()).Set.Profiles.Single().Points);
    }

    [Fact]
    public async Task A_renamed_channel_shows_its_name_and_an_unused_role_leaves_it_to_the_firmware()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var client = new SentinelFanController(site.Options.PipeName);
        // Writes the mapping file straight into the host's data directory, and the following
        // channel reads reflect it.
        var store = new FanUserMappingStore(Path.Combine(site.DataDirectory, "Fans", FanUserMappingStore.FileName));

        // Unused makes the channel firmware-controlled, so it reports no percent even in Extreme,
        // while the renamed CPU fan still gets 100.
        store.Save(new FanUserMappingEntry(SystemFan, "Façade", FanChannelKind.Unused, "System Fan 2", DateTime.UtcNow));
        store.Save(new FanUserMappingEntry(CpuFan, "Radiateur", FanChannelKind.Aio, "CPU Fan 1", DateTime.UtcNow));
        await client.SetModeAsync(FanGameBoostMode.Extreme);
        var renamed = (await client.GetChannelsAsync()).Channels;
        // Resetting the system fan drops its custom name and returns it to MotherboardCase,
        // leaving only the CPU entry in the store.
        store.Reset(SystemFan);
        var reset = (await client.GetChannelsAsync()).Channels.Single(channel => channel.ChannelId == SystemFan);

        var front = renamed.Single(channel => channel.ChannelId == SystemFan);
        Assert.Equal(("Façade", FanChannelKind.Unused, "System Fan 2"), (front.CustomName, front.Kind, front.Name));
        Assert.Null(front.CurrentPercent);
        Assert.Equal(100, renamed.Single(channel => channel.ChannelId == CpuFan).CurrentPercent);
        Assert.Equal(FanChannelKind.Aio, renamed.Single(channel => channel.ChannelId == CpuFan).Kind);
        Assert.Equal((null, FanChannelKind.MotherboardCase), (reset.CustomName, reset.Kind));
        Assert.Single(store.LoadAll());
    }

    [Fact]
    public async Task A_boost_left_by_a_stopped_service_is_ended_at_the_next_start()
    {
        await using var site = new ServiceTestSite();
        // The same Fans folder the host uses, so state saved by this service is what the host
        // finds when it starts.
        var fans = Path.Combine(site.DataDirectory, "Fans");
        // During the game session, the fan curve gives the CPU fan 60 percent even after the mode
        // is switched to Extreme. After Restore, Extreme's 100 applies.
        using (var before = new FanGameBoostService(new LibreHardwareMonitorFanControlSource(), () => (60, 50), fans))
        {
            before.SetMode(FanGameBoostMode.Silent);
            Assert.True(before.StartGameBoost().Success);
            before.SetMode(FanGameBoostMode.Extreme);
            var boosted = before.DetectAndCapture().Channels.Single(channel => channel.ChannelId == CpuFan).CurrentPercent;
            Assert.True(before.GetModeStatus().GameSessionActive);
            Assert.True(before.Restore().Success);
            Assert.Equal(100, before.DetectAndCapture().Channels.Single(channel => channel.ChannelId == CpuFan).CurrentPercent);
            Assert.Equal(60, boosted);
            // A session is started again and the service is disposed with it still open, leaving
            // the boost for the host to end.
            before.StartGameBoost();
        }

        await site.StartHostAsync();
        var status = await new SentinelFanController(site.Options.PipeName).GetModeAsync();

        // Starting the host ends the leftover session but keeps Extreme as the preferred mode.
        Assert.False(status.GameSessionActive);
        Assert.Equal(FanGameBoostMode.Extreme, status.PreferredMode);
    }

    [Fact]
    public void After_a_restart_the_manual_mode_comes_back_only_when_reasserted()
    {
        var directory = Directory.CreateTempSubdirectory("sentinel-fans-").FullName;
        try
        {
            // The first instance only saves Hard as the preferred mode before it is disposed.
            using (var first = new FanGameBoostService(new LibreHardwareMonitorFanControlSource(), () => (50, 50), directory))
            {
                first.SetMode(FanGameBoostMode.Hard);
            }

            using var service = new FanGameBoostService(new LibreHardwareMonitorFanControlSource(), () => (50, 50), directory);
            // A new instance drives no fan until ResumeManualModeAfterStartup applies Hard to the
            // four non-pump channels. ReassertAutomaticAfterStartup then switches to Auto, and a
            // later resume has nothing to apply.
            var atStart = service.DetectAndCapture().Channels;
            var resumed = service.ResumeManualModeAfterStartup();
            var driven = service.DetectAndCapture().Channels;
            var automatic = service.ReassertAutomaticAfterStartup();

            Assert.All(atStart, channel => Assert.Null(channel.CurrentPercent));
            Assert.True(resumed.Applied);
            Assert.Equal(4, driven.Count(channel => channel.CurrentPercent is not null));
            Assert.True(automatic.Applied);
            Assert.All(service.DetectAndCapture().Channels, channel => Assert.Null(channel.CurrentPercent));
            Assert.Equal(FanGameBoostMode.Auto, service.GetModeStatus().PreferredMode);
            Assert.False(service.ResumeManualModeAfterStartup().Applied);
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void A_rule_profile_takes_over_the_custom_mode_until_cleared()
    {
        var directory = Directory.CreateTempSubdirectory("sentinel-fans-").FullName;
        try
        {
            using var service = new FanGameBoostService(new LibreHardwareMonitorFanControlSource(), () => (50, 50), directory);
            // A flat curve at 30, so the CPU fan reads 30 whenever this profile is in effect.
            var calm = FanCustomCurve.Default with { Id = Guid.NewGuid(), Name = "Calme", Points = [new(20, 30), new(100, 30)] };
            service.SetProfiles(new FanCurveProfileSet(FanCustomCurve.Default.Id, [FanCustomCurve.Default, calm], FanNightSchedule.Disabled));
            double? Cpu() => service.DetectAndCapture().Channels.Single(channel => channel.ChannelId == CpuFan).CurrentPercent;

            // An ID that is not in the profile set is refused, and a valid override alone does not
            // turn on Custom mode.
            Assert.False(service.SetRuleProfileOverride(Guid.NewGuid()));
            Assert.True(service.SetRuleProfileOverride(calm.Id));
            Assert.False(service.IsCustomModeActive());
            service.SetMode(FanGameBoostMode.Custom);
            Assert.True(service.IsCustomModeActive());
            Assert.Equal(30, Cpu());
            Assert.Equal(calm.Id, service.GetProfiles().EffectiveProfileId);
            service.SetRuleProfileOverride(null);
            // With the override cleared, the default profile drives the CPU fan at its curve's
            // value for 50, the first value the service's delegate returns.
            Assert.Equal(FanCustomCurve.Interpolate(FanCustomCurve.Default.Points, 50), Cpu());
            // Clearing the override leaves the calm profile stored in the set.
            Assert.Contains(calm.Id, service.GetProfileSet().Profiles.Select(profile => profile.Id));
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public async Task A_stopped_service_is_reported_as_not_installed()
    {
        // A fresh pipe name that no host listens on, so the controller fails and reports the
        // service as not installed.
        var error = await Assert.ThrowsAsync<FanServiceUnavailableException>(() => new SentinelFanController(TestPipe.NewName()).GetModeAsync());

        Assert.Equal(FanServiceFailure.NotInstalled, error.Failure);
    }
}
