/*
 * Drives the GameBoost write checks and the recovery journal through a started host in the
 * simulated GPU collection. Helpers save a GameBoost profile into the profile store and write a
 * journal at the path the service reads. Timing decides what a journal exercises: one written
 * before StartHostAsync tests recovery at startup, and one written after it is left for the
 * reconcile command or makes the tuning busy. The tests assert read-back and restored values per
 * setting and whether the journal file is removed or kept.
 */
using Sentinel.Core.GameMode;
using Sentinel.Core.GameMode.PawnIo;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.Services;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.GameMode;

/// <summary>GameBoost tuning through the real host: write checks, the recovery journal and its reconciliation.</summary>
[Collection(Sentinel.Tests.PerformanceLab.SimulatedGpuCollection.Name)]
public sealed class GameBoostTuningTests
{
    /// <summary>
    /// Shorthand for the CPU package power limit, the CPU setting most of these checks write.
    /// </summary>
    private const GameBoostTuningSetting Ppt = GameBoostTuningSetting.CpuPackagePowerLimitWatts;

    [Fact]
    public async Task Controlled_write_test_applies_the_gameboost_profile_then_restores_every_value()
    {
        await using var site = new ServiceTestSite();
        // Two GPU values and one CPU value, hence the three settings expected in the result.
        SaveProfile(site, new GpuTuningDefinition { PowerLimitPercent = 110, CoreClockOffsetMhz = 150 }, new CpuTuningDefinition { PackagePowerLimitWatts = 120 });
        await site.StartHostAsync();

        var result = await site.GetAsync<GameBoostWriteCheckResult>(GameBoostCommands.ControlledWriteTest);

        Assert.True(result.Success, result.Reason);
        Assert.Equal("NVIDIA NVML + PawnIO AMD CPU", result.Provider);
        Assert.Equal(3, result.Settings.Count);
        // Each setting must read back exactly its target and, after the restore, show its original
        // value again.
        Assert.All(result.Settings, setting => Assert.True(setting.ReadBack == setting.Target && setting.AfterRestore == setting.Original));
        Assert.Equal(120, result.Settings.Single(setting => setting.Setting == Ppt).ReadBack);
        // The simulated GPU's power limit starts at 100, so the profile's 110 must be undone to
        // 100.
        Assert.Equal(100, result.Settings.Single(setting => setting.Setting == GameBoostTuningSetting.GpuPowerLimitPercent).AfterRestore);
        // A completed check, successful or not, must leave no journal file behind.
        Assert.False(File.Exists(JournalPath(site)));
    }

    [Fact]
    public async Task A_value_the_hardware_refuses_puts_back_those_already_written()
    {
        await using var site = new ServiceTestSite();
        // A 9000 MHz memory offset is expected to be refused. The power limit written before it
        // must still go back to 100, and the refused setting's name must appear in the reason.
        SaveProfile(site, new GpuTuningDefinition { PowerLimitPercent = 110, MemoryClockOffsetMhz = 9000 }, null);
        await site.StartHostAsync();

        var result = await site.GetAsync<GameBoostWriteCheckResult>(GameBoostCommands.ControlledWriteTest);

        Assert.False(result.Success);
        Assert.Contains("GpuMemoryClockOffsetMhz", result.Reason);
        Assert.Equal(100, result.Settings.Single(setting => setting.Setting == GameBoostTuningSetting.GpuPowerLimitPercent).AfterRestore);
        Assert.False(File.Exists(JournalPath(site)));
    }

    [Fact]
    public async Task Cpu_write_checks_write_read_back_and_restore()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();

        // The same-value check writes the two CPU settings' current values back. The changed-value
        // check moves the package power limit by -5 and then restores it.
        var same = await site.GetAsync<GameBoostWriteCheckResult>(GameBoostCommands.CpuSameValueSmoke);
        var changed = await site.GetAsync<GameBoostWriteCheckResult>(GameBoostCommands.CpuChangedValueSmoke, new { Setting = Ppt, Delta = -5 });
        var table = await site.GetAsync<CpuPmTableDiagnostic>(GameBoostCommands.CpuPmTable);

        Assert.True(same.Success && changed.Success, same.Reason + changed.Reason);
        Assert.Equal(2, same.Settings.Count);
        Assert.All(same.Settings, setting => Assert.Equal(setting.Original, setting.ReadBack));
        var step = Assert.Single(changed.Settings);
        // With an original limit of 142, read-back must be 137 and the value after restore 142.
        Assert.Equal(step.Original - 5, step.ReadBack);
        Assert.Equal(step.Original, step.AfterRestore);
        Assert.Equal(step.Original, table.Entries.Single(entry => entry.Name == "PPT_LIMIT").Value);
        // PPT_VALUE is checked as a current reading that must lie between 1 and the limit.
        Assert.InRange(table.Entries.Single(entry => entry.Name == "PPT_VALUE").Value, 1, step.Original);
    }

    [Fact]
    public async Task Journal_left_by_an_interrupted_session_is_restored_before_the_service_serves()
    {
        await using var site = new ServiceTestSite();
        // Written before start with originals 130 and 95 (the second value is the one restored).
        // Startup recovery must write 130 back before the first request is answered, so the PM
        // table already shows it, the journal is gone, and the session reports no tuning applied.
        WriteJournal(site, new(Ppt, 130, 150), new(GameBoostTuningSetting.GpuPowerLimitPercent, 95, 110));
        await site.StartHostAsync();

        var table = await site.GetAsync<CpuPmTableDiagnostic>(GameBoostCommands.CpuPmTable);
        var session = await new SentinelGameModeController(site.Options.PipeName).GetSessionAsync();

        Assert.False(File.Exists(JournalPath(site)));
        Assert.Equal(130, table.Entries.Single(entry => entry.Name == "PPT_LIMIT").Value);
        Assert.False(session.Tuning.Applied);
        // Recovery must be logged, and the Logs folder must hold exactly one file.
        Assert.Contains("GameBoost recovery", File.ReadAllText(Directory.GetFiles(Path.Combine(site.DataDirectory, "Logs")).Single()));
    }

    [Fact]
    public async Task Unreadable_journal_is_kept_and_keeps_the_tuning_reported_unrestored()
    {
        await using var site = new ServiceTestSite();
        Directory.CreateDirectory(Path.GetDirectoryName(JournalPath(site))!);
        // An unparsable journal is kept on disk. Suspending for an update then reports the tuning
        // applied but not restored, and reconcile answers journal_unreadable.
        File.WriteAllText(JournalPath(site), "{ not json");
        await site.StartHostAsync();
        var controller = new SentinelGameModeController(site.Options.PipeName);

        var released = await controller.SuspendTuningForUpdateAsync();
        var reconcile = await site.SendAsync(GameBoostCommands.CpuJournalReconcile);

        Assert.True(released.Tuning.Applied && !released.Tuning.Restored);
        Assert.True(File.Exists(JournalPath(site)));
        Assert.Equal("journal_unreadable", reconcile.Error?.Code);
    }

    [Fact]
    public async Task Reconciliation_restores_cpu_values_still_applied_and_drops_those_already_back()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        // Written after start, so only the reconcile command handles it. The package limit of 130
        // differs from the current value and is restored. The boost offset original of 0 already
        // matches and is dropped. The GPU entry is outside CPU reconciliation, so it remains, and
        // the journal is not cleared.
        WriteJournal(site, new(Ppt, 130, 142), new(GameBoostTuningSetting.CpuBoostClockOffsetMhz, 0, 100), new(GameBoostTuningSetting.GpuPowerLimitPercent, 90, 110));

        var result = await site.GetAsync<CpuJournalReconciliationResult>(GameBoostCommands.CpuJournalReconcile);
        var table = await site.GetAsync<CpuPmTableDiagnostic>(GameBoostCommands.CpuPmTable);
        var kept = new GameBoostTuningRecoveryJournal(JournalPath(site)).Load()!;

        Assert.Equal(CpuJournalReconciliationOutcome.Restored, result.Items.Single(item => item.Setting == Ppt).Outcome);
        Assert.Equal(CpuJournalReconciliationOutcome.AlreadyOriginal, result.Items.Single(item => item.Setting == GameBoostTuningSetting.CpuBoostClockOffsetMhz).Outcome);
        Assert.Equal(130, table.Entries.Single(entry => entry.Name == "PPT_LIMIT").Value);
        Assert.False(result.JournalCleared);
        Assert.Equal(GameBoostTuningSetting.GpuPowerLimitPercent, Assert.Single(kept.Changes).Setting);
    }

    [Fact]
    public async Task Write_checks_refuse_what_they_cannot_run()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();

        // Refusals in order. No saved profile gives no_gameboost_profile. A zero delta and a GPU
        // setting for the CPU check give invalid_payload. A delta of 500 runs, fails and restores
        // 142. The journal is written last because, once present, it makes even the same-value
        // check answer tuning_busy.
        var noProfile = await site.SendAsync(GameBoostCommands.ControlledWriteTest);
        var noStep = await site.SendAsync(GameBoostCommands.CpuChangedValueSmoke, new { Delta = 0 });
        var gpuSetting = await site.SendAsync(GameBoostCommands.CpuChangedValueSmoke, new { Setting = GameBoostTuningSetting.GpuPowerLimitPercent, Delta = 1 });
        var outOfRange = await site.GetAsync<GameBoostWriteCheckResult>(GameBoostCommands.CpuChangedValueSmoke, new { Delta = 500 });
        WriteJournal(site, new GameBoostTuningChange(Ppt, 142, 150));
        var busy = await site.SendAsync(GameBoostCommands.CpuSameValueSmoke);

        Assert.Equal("no_gameboost_profile", noProfile.Error?.Code);
        Assert.Equal("invalid_payload", noStep.Error?.Code);
        Assert.Equal("invalid_payload", gpuSetting.Error?.Code);
        Assert.False(outOfRange.Success);
        Assert.Equal(142, Assert.Single(outOfRange.Settings).AfterRestore);
        Assert.Equal("tuning_busy", busy.Error?.Code);
    }

    /// <summary>
    /// The journal location inside the service data directory that the host checks.
    /// </summary>
    private static string JournalPath(ServiceTestSite site) => Path.Combine(site.DataDirectory, "GameMode", "gameboost-recovery.json");

    /// <summary>
    /// The journal is written with the session manager's tuning owner and the provider name the
    /// write test reports, as a running session would leave it.
    /// </summary>
    private static void WriteJournal(ServiceTestSite site, params GameBoostTuningChange[] changes) =>
        new GameBoostTuningRecoveryJournal(JournalPath(site)).Save(new GameBoostTuningJournalEntry
        {
            Owner = GameModeSessionManager.TuningOwner,
            Provider = "NVIDIA NVML + PawnIO AMD CPU",
            StartedAtUtc = DateTime.UtcNow,
            Changes = changes
        });

    /// <summary>
    /// Writes through the profile service to the profile store file the host reads; no host needs
    /// to be running for this.
    /// </summary>
    private static void SaveProfile(ServiceTestSite site, GpuTuningDefinition? gpu, CpuTuningDefinition? cpu) =>
        new SentinelProfileService(null, new SentinelProfileStore(Path.Combine(site.DataDirectory, "Profiles", "performance-profiles.json")))
            .SaveGameBoostProfile(new GameBoostProfile { Gpu = gpu, Cpu = cpu });
}
