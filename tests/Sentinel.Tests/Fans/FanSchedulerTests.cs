/*
 * Tests that the two start-up fan schedulers never run their job while the licence gate refuses,
 * with or without a detected game. Each scheduler gets a licence predicate, a game predicate, the
 * job, a delay callback and a report sink. The delay callback counts its calls and cancels the
 * stop token after a set number, so RunAsync returns and the count shows how many rounds waited.
 * The gate reads a licence file in a fresh temporary directory that the tests never write, so it
 * refuses throughout.
 */
using Sentinel.Core.Alerts;
using Sentinel.Core.GameMode;
using Sentinel.Core.Ipc;
using Sentinel.Core.Licensing;
using Sentinel.Core.Runtime;

namespace Sentinel.Tests.Fans;

/// <summary>The start-up fan jobs, with the predicates the service host gives them: the licence gate and the router's detected game.</summary>
public sealed class FanSchedulerTests
{
    [Fact]
    public async Task Learning_waits_for_the_licence_whether_or_not_a_game_runs()
    {
        // One temporary directory holds the history database, the licence path and the fan data,
        // and the finally block deletes it whatever the outcome.
        var directory = Directory.CreateTempSubdirectory("sentinel-fans-").FullName;
        try
        {
            using var runtime = SentinelRuntimeCoordinator.CreateDefault(new AlertThresholds(), new GameModeOptions(), Path.Combine(directory, "history.db"));
            var router = new SentinelIpcCommandRouter(runtime, new SentinelRuntimeServiceLoop(runtime));
            var gate = new SentinelServiceLicenseGate(Path.Combine(directory, "license.json"), () => "device");
            using var service = new FanGameBoostService(new LibreHardwareMonitorFanControlSource(), () => (50, 50), directory, TimeSpan.Zero);
            var reports = new List<string>();

            // Runs a new learning scheduler with the given licence predicate and returns how many
            // times it called the delay callback. The game predicate reads the router live, so a
            // game reported between runs is seen.
            async Task<int> RunAsync(Func<bool> licensed)
            {
                using var stop = new CancellationTokenSource();
                var tries = 0;
                await new FanMaxRpmLearningScheduler(
                    licensed,
                    () => router.GetDetectedGameExecutable() is not null,
                    () => service.LearnMaxRpm(boostContract: false),
                    (_, _) =>
                    {
                        // The check is first true on the fourth call, so a run that stops only
                        // through cancellation returns 4.
                        if (++tries > 3) stop.Cancel();
                        return Task.CompletedTask;
                    },
                    reports.Add).RunAsync(stop.Token);
                return tries;
            }

            // Sends the same IPC request a client would, so the router records game.exe as the
            // detected game for the second run.
            Task<IpcResponse> ReportGameAsync(bool active) => router.HandleAsync(SentinelIpcProtocol.CreateRequest(
                "game-detection.report", new { active, processId = 4242, executableName = "game.exe", displayName = "Game" }), default);

            var unlicensedTries = await RunAsync(() => gate.CanUse(SentinelFeature.FanGameBoost, DateTimeOffset.UtcNow));
            await ReportGameAsync(true);
            // This second run has a game reported, showing that a running game does not get past
            // the licence.
            var duringGameTries = await RunAsync(() => gate.CanUse(SentinelFeature.FanGameBoost, DateTimeOffset.UtcNow));

            Assert.Equal(4, unlicensedTries);
            Assert.Equal(4, duringGameTries);
            Assert.Empty(reports);
            // No channel has a learned maximum RPM, so learning stored nothing in either run.
            Assert.All(service.DetectAndCapture().Channels, channel => Assert.Null(channel.MaxRpm));
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public async Task Start_up_reassert_waits_for_the_licence_the_host_checks()
    {
        var directory = Directory.CreateTempSubdirectory("sentinel-fans-").FullName;
        try
        {
            var gate = new SentinelServiceLicenseGate(Path.Combine(directory, "license.json"), () => "device");
            using var service = new FanGameBoostService(new LibreHardwareMonitorFanControlSource(), () => (50, 50), directory);
            service.SetMode(FanGameBoostMode.Extreme);
            using var stop = new CancellationTokenSource();
            var reports = new List<string>();
            var tries = 0;

            // The game predicate is fixed to false, so only the licence can hold the reassert
            // back.
            await new FanStartupAutomaticScheduler(
                () => gate.CanUse(SentinelFeature.FanGameBoost, DateTimeOffset.UtcNow),
                () => false,
                service.ReassertAutomaticAfterStartup,
                (_, _) =>
                {
                    // The check is first true on the third call, which ends the run.
                    if (++tries > 2) stop.Cancel();
                    return Task.CompletedTask;
                },
                reports.Add).RunAsync(stop.Token);

            Assert.Empty(reports);
            // Reasserting sets the preferred mode to Auto, as the restart test in FanServiceTests
            // shows, so Extreme staying means the job never ran.
            Assert.Equal(FanGameBoostMode.Extreme, service.GetModeStatus().PreferredMode);
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }
}
