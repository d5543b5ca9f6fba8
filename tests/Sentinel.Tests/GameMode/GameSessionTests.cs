/*
 * Reports a real child process as the detected game over the pipe and reads the session back
 * through the app's game-mode controller. The first test starts sleep as the game and a busy shell
 * loop as a heavy background process. It checks priority raising, the policy, the GPU profile
 * snapshot, the per-game profile store and, once the game is reported ended, the restore report.
 * The second test toggles automatic game mode. With it off, the game is only watched; turning it
 * on applies the profile, and turning it off again restores the game's priority. Every spawned
 * process is killed in a finally block.
 */
using System.Diagnostics;
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.Services;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.GameMode;

/// <summary>The reported game's session, through the real host and the app's controller.</summary>
[Collection(Sentinel.Tests.PerformanceLab.SimulatedGpuCollection.Name)]
public sealed class GameSessionTests
{
    [Fact]
    public async Task Reported_game_gets_its_profile_applied_and_everything_restored_when_it_ends()
    {
        await using var site = new ServiceTestSite();
        new SentinelProfileService(null, new SentinelProfileStore(Path.Combine(site.DataDirectory, "Profiles", "performance-profiles.json")))
            .SaveGameBoostProfile(new GameBoostProfile { Gpu = new GpuTuningDefinition { CoreClockOffsetMhz = 150 } });
        await site.StartHostAsync();
        var controller = new SentinelGameModeController(site.Options.PipeName);
        // sleep 60 outlives the test and its exit code is irrelevant; only its process id is
        // reported.
        using var game = Process.Start("sleep", "60");
        // An endless shell loop keeps one CPU busy so the session lists it among heavy background
        // processes; WaitForAsync polls until its id appears.
        using var busy = Process.Start("sh", ["-c", "while :; do :; done"]);
        try
        {
            await ReportAsync(site, game, active: true);
            var session = await site.WaitForAsync<GameModeSessionStatus>(GameModeSessionCommands.Get, null,
                status => status.Current?.HeavyBackgroundProcesses.Any(process => process.ProcessId == busy.Id) == true);
            var policy = await controller.GetPolicyAsync();

            Assert.True(session.Active && session.AutoActivatedGameMode && !session.AutomationSuspended);
            // The game starts at Normal priority and is raised to High while the session is
            // active.
            Assert.Equal(("Normal", "High", true), (session.GamePriority.OriginalPriority, session.GamePriority.ActivePriority, session.GamePriority.Optimized));
            Assert.Equal(ProcessPriorityClass.High, Priority(game));
            Assert.True(policy.IsEnabled && policy.SystemOptimizationApplied);
            Assert.Equal(150, session.GpuTuningSnapshot!.CoreClockOffsetMhz);
            // Hardware tuning and the fan boost are Pro features: asked for, refused by the licence.
            Assert.True(session.Tuning.Requested && !session.Tuning.Applied);
            Assert.Contains("Pro", session.Tuning.Reason);
            Assert.False(session.FanBoostApplied);

            // Turning tracking off empties the list at once and is persisted per game under
            // "SLEEP.EXE", the upper-cased form of the reported executable name.
            var untracked = await controller.SetActiveProfileAsync(optimizeGamePriority: true, trackHeavyBackgroundProcesses: false);
            Assert.False(untracked.Profile!.TrackHeavyBackgroundProcesses);
            Assert.Empty(untracked.Current!.HeavyBackgroundProcesses);
            Assert.False(new GameModeGameProfileStore(Path.Combine(site.DataDirectory, "GameMode", "game-profiles.json")).Get("SLEEP.EXE").TrackHeavyBackgroundProcesses);

            // Reporting the same process inactive ends the session, and the last report records
            // priority both before and after the restore.
            await ReportAsync(site, game, active: false);
            var ended = await controller.GetSessionAsync();
            var report = ended.LastReport!;

            Assert.False(ended.Active);
            Assert.Equal(ProcessPriorityClass.Normal, Priority(game));
            Assert.Equal("High", report.GamePriorityBeforeRestore.ActivePriority);
            Assert.True(report.GamePriorityAfterRestore.Restored);
            Assert.Equal("Normal", report.GamePriorityAfterRestore.ActivePriority);
            Assert.Equal("Sleep Quest", report.DisplayName);
            Assert.True(report.Duration > TimeSpan.Zero && report.AutoActivatedGameMode && report.HardwareTuningAllowed);
            // Telemetry gathered during the session must contain a positive CPU temperature
            // maximum.
            Assert.True(report.Telemetry!.CpuTemperatureC!.Max > 0);
            Assert.False((await controller.GetPolicyAsync()).IsEnabled);
            // With no active session, changing the active profile throws instead of creating one.
            await Assert.ThrowsAsync<InvalidOperationException>(() => controller.SetActiveProfileAsync(true, true));
        }
        finally
        {
            game.Kill();
            busy.Kill();
        }
    }

    [Fact]
    public async Task Automatic_game_mode_off_only_watches_the_game_and_turning_it_on_applies_the_profile()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var controller = new SentinelGameModeController(site.Options.PipeName);
        using var game = Process.Start("sleep", "60");
        try
        {
            // Automation is switched off before the game is reported, so the session starts
            // suspended.
            Assert.False((await controller.SetAutomationAsync(false)).Enabled);
            await ReportAsync(site, game, active: true);
            var watched = await controller.GetSessionAsync();

            Assert.True(watched.Active && watched.AutomationSuspended && !watched.GamePriority.Optimized);
            Assert.Equal(ProcessPriorityClass.Normal, Priority(game));
            Assert.False((await controller.GetPolicyAsync()).IsEnabled);

            Assert.True((await controller.SetAutomationAsync(true)).Enabled);
            var applied = await controller.GetSessionAsync();
            var policy = await controller.GetPolicyAsync();

            Assert.True(!applied.AutomationSuspended && applied.AutoActivatedGameMode && applied.GamePriority.Optimized);
            Assert.Equal(ProcessPriorityClass.High, Priority(game));
            Assert.True(policy.IsEnabled && policy.SystemOptimizationApplied && policy.EnabledAtUtc is not null);

            // Switching automation off mid-session restores the priority, disables the policy, and
            // stays off when read back.
            await controller.SetAutomationAsync(false);
            var suspended = await controller.GetSessionAsync();

            Assert.True(suspended.AutomationSuspended && suspended.GamePriority.Restored);
            Assert.Equal(ProcessPriorityClass.Normal, Priority(game));
            Assert.False((await controller.GetPolicyAsync()).IsEnabled);
            Assert.False((await controller.GetAutomationAsync()).Enabled);
        }
        finally
        {
            game.Kill();
        }
    }

    /// <summary>
    /// Sends the detection report as a raw command, always with executable sleep.exe and display
    /// name Sleep Quest, so both tests map to the same per-game profile.
    /// </summary>
    private static Task<DetectedGameSessionResult> ReportAsync(ServiceTestSite site, Process game, bool active) =>
        site.GetAsync<DetectedGameSessionResult>("game-detection.report", new { active, processId = game.Id, executableName = "sleep.exe", displayName = "Sleep Quest" });

    private static ProcessPriorityClass Priority(Process process)
    {
        // Refresh discards cached process information before the priority class is read.
        process.Refresh();
        return process.PriorityClass;
    }
}
