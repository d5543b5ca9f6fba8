/*
 * Drives the Performance Lab through a real service host, using the app's controller client or raw
 * pipe commands. Each test builds its site with Site(), which puts the shared simulated GPU back
 * to stock and sets fast lab settings, and then starts the host. Calibration tests must go through
 * three steps in order: record a completed baseline, take a preview from that baseline (which
 * yields a challenge id and its confirmation text), then start with that pair. Until and the
 * site's WaitForAsync poll until the status is no longer Running. ReadSessions parses the
 * validation-session journal on disk to check what was restored.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sentinel.Core.Alerts;
using Sentinel.Core.PerformanceLab;
using Sentinel.Core.PerformanceLab.LoadGenerator;
using Sentinel.Core.Runtime;
using Sentinel.Core.Services;
using Sentinel.Service;
using Sentinel.Tests.Service;
using Status = Sentinel.Core.PerformanceLab.PerformanceLabAutoCalibrationStatus;
using Control = Sentinel.Core.PerformanceLab.PerformanceLabCandidateControl;

namespace Sentinel.Tests.PerformanceLab;

/// <summary>The process has one simulated GPU, so the tests that tune it run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class SimulatedGpuCollection
{
    /// <summary>
    /// The Collection attribute on each test class must use this same string to join the
    /// non-parallel group.
    /// </summary>
    public const string Name = "simulated GPU";
}

/// <summary>
/// The Performance Lab through the real host and the app's client. The simulated GPU's driver
/// resets past +150 MHz core and +600 MHz memory, and its power limit tops out at 115 %.
/// </summary>
[Collection(SimulatedGpuCollection.Name)]
public sealed class PerformanceLabTests
{
    // Every fresh sample counts as load: no Sentinel test load runs without its licence.
    private static readonly PerformanceLabSettings Fast = new() { MinimumGpuLoadPercent = 0, CoreOffsetStepMhz = 50, MemoryOffsetStepMhz = 250 };

    /// <summary>
    /// With 50 MHz core steps, core holds at 50, 100 and 150 and fails at 200, so 150 is retained.
    /// With 250 MHz memory steps, memory holds at 250 and 500 and fails at 750, so 500 is retained.
    /// Both limits come from the driver resets described above.
    /// </summary>
    [Fact]
    public async Task Calibration_keeps_the_last_stable_offsets_is_promoted_then_reset()
    {
        await using var site = Site();
        // A 0.2-second step lets the whole calibration finish well inside Until's 20-second limit.
        var (controller, started, _) = await StartCalibrationAsync(site, stepSeconds: 0.2);

        var result = await Until(() => controller.PollAsync(started.CalibrationId!), value => value.Status != Status.Running);
        var promotion = await controller.PromoteAsync(started.CalibrationId!);
        // The same calibration cannot be promoted twice, so this second call is expected to fail.
        var secondPromotion = await controller.PromoteAsync(started.CalibrationId!);
        // After a promotion, a new baseline counts as a recalibration. After the profile reset
        // further down, it no longer does.
        var recalibration = await controller.StartBaselineAsync(5);
        await controller.CancelBaselineAsync(recalibration.SessionId!);
        var reset = await controller.ResetGameBoostProfileAsync();
        var afterReset = await controller.StartBaselineAsync(5);

        Assert.True(result.Status == Status.Completed, result.Reason);
        Assert.Equal(150, result.Results.Single(value => value.Control == Control.Gpu).RetainedValue);
        Assert.Equal(500, result.Results.Single(value => value.Control == Control.Vram).RetainedValue);
        Assert.Contains(result.Steps, step => step is { Control: Control.CoreOffsetMhz, Value: 200, Passed: false });
        Assert.Contains(result.Steps, step => step is { Control: Control.MemoryOffsetMhz, Value: 750, Passed: false });
        Assert.True(Assert.Single(result.FinalValidationAttempts).Passed);
        Assert.False(result.GeneratorActive);
        Assert.Contains("GpuLoadGenerator", result.GeneratorStatusReason);
        Assert.True(promotion.Success, promotion.Reason);
        Assert.Equal(150, promotion.Tuning!.CoreClockOffsetMhz);
        Assert.False(secondPromotion.Success);
        Assert.True(recalibration.IsRecalibration);
        Assert.True(reset.Success, reset.Reason);
        Assert.False(afterReset.IsRecalibration);
        // The journal holds a single session. Its Previous core offset is 0 because Site() applied
        // stock tuning before the host started.
        var session = Assert.Single(ReadSessions(site));
        Assert.Equal(PerformanceLabSessionStatus.Restored, session.Status);
        Assert.Equal(0, session.Previous.CoreClockOffsetMhz);
    }

    [Fact]
    public async Task Cancel_restores_the_active_profile_and_nothing_else_starts_meanwhile()
    {
        await using var site = Site();
        // Each step lasts 30 seconds, so the calibration is still running during every call below,
        // and each of those calls is expected to be refused.
        var (controller, started, _) = await StartCalibrationAsync(site, stepSeconds: 30);

        var secondStart = await controller.StartAsync(started.ChallengeId!, started.ConfirmationText!);
        var secondPreview = await controller.PreviewAsync(started.BaselineSessionId!, 30, 30);
        var baseline = await controller.StartBaselineAsync(5);
        var reset = await controller.ResetGameBoostProfileAsync();
        var canceled = await controller.CancelAsync(started.CalibrationId!);
        var cancelAgain = await controller.CancelAsync(started.CalibrationId!);
        // A power-limit progression is started here only to read OriginalTuning, which is the
        // tuning in force once the cancel has restored the profile.
        var inForceAfterCancel = (await site.GetAsync<PerformanceLabGpuProgressionResult>(
            PerformanceLabCommands.GpuProgressionStart,
            new { Control = Control.PowerLimitPercent, StepValue = 5, MaximumValue = 110, StepSeconds = 30 })).OriginalTuning!;

        Assert.Equal(Status.Running, started.Status);
        Assert.False(secondStart.Success);
        Assert.False(secondPreview.Success);
        Assert.False(baseline.Success);
        Assert.False(reset.Success);
        Assert.Equal(Status.Canceled, canceled.Status);
        Assert.Empty(canceled.Results);
        Assert.False(cancelAgain.Success);
        Assert.Equal((0d, 0d), (inForceAfterCancel.CoreClockOffsetMhz!.Value, inForceAfterCancel.MemoryClockOffsetMhz!.Value));
        Assert.Equal(PerformanceLabSessionStatus.Restored, ReadSessions(site)[0].Status);
    }

    [Fact]
    public async Task Start_needs_the_previewed_challenge_with_its_exact_confirmation_text()
    {
        await using var site = Site();
        var (controller, preview, _) = await PreviewAsync(site);

        // The lowercased text differs from the exact confirmation text, so the start is refused
        // with a reason containing "incorrect".
        var wrongText = await controller.StartAsync(preview.ChallengeId!, preview.ConfirmationText!.ToLowerInvariant());
        var unknownChallenge = await controller.StartAsync("unknown", preview.ConfirmationText!);
        var started = await controller.StartAsync(preview.ChallengeId!, preview.ConfirmationText!);

        Assert.False(wrongText.Success);
        Assert.Contains("incorrect", wrongText.Reason);
        Assert.False(unknownChallenge.Success);
        Assert.True(started.Success, started.Reason);
        // A successful start reuses the id announced by the preview instead of creating a new one.
        Assert.Equal(preview.CalibrationId, started.CalibrationId);
    }

    [Fact]
    public async Task Calibration_interrupted_by_a_crash_is_restored_from_its_store_at_the_next_start()
    {
        await using var site = Site();
        // Long steps keep the calibration running, so the journals copied next are the ones a
        // crash mid-run would leave behind.
        var (controller, started, host) = await StartCalibrationAsync(site, stepSeconds: 30);
        var sessionsPath = Path.Combine(site.DataDirectory, "PerformanceLab", "validation-sessions.json");
        var calibrationsPath = Path.Combine(site.DataDirectory, "PerformanceLab", "auto-calibration.json");
        var journalAtCrash = (File.ReadAllText(sessionsPath), File.ReadAllText(calibrationsPath));

        // A clean stop restores the profile and journals the session as Restored. Writing the
        // running-state copies back afterwards makes the disk look as if the process had died
        // mid-calibration.
        await host.DisposeAsync();
        var afterCleanStop = Assert.Single(ReadSessions(site));
        File.WriteAllText(sessionsPath, journalAtCrash.Item1);
        File.WriteAllText(calibrationsPath, journalAtCrash.Item2);
        // The next start finds the session still marked as running, restores it and marks it
        // RecoveredAfterRestart.
        await site.StartHostAsync();
        var recovered = await controller.PollAsync(started.CalibrationId!);

        Assert.Equal(PerformanceLabSessionStatus.Restored, afterCleanStop.Status);
        Assert.Equal(PerformanceLabSessionStatus.RecoveredAfterRestart, Assert.Single(ReadSessions(site)).Status);
        Assert.Equal(Status.Restored, recovered.Status);
        Assert.True((await controller.ResetGameBoostProfileAsync()).Success);
    }

    [Fact]
    public async Task Gpu_progression_keeps_the_last_value_that_held()
    {
        await using var site = Site();
        await StartHostAsync(site);

        // Core steps of 50 pass at 50, 100 and 150 and fail at 200, which gives the four results
        // checked below. The run stops at the first failure, well before the 300 maximum.
        var core = await ProgressAsync(site, Control.CoreOffsetMhz, step: 50, maximum: 300, stepSeconds: 0.2);
        // The power limit tops out at 115 %, so the step to 120 is refused and 110 is kept. The
        // refusal reason the test expects is in French.
        var power = await ProgressAsync(site, Control.PowerLimitPercent, step: 10, maximum: 130, stepSeconds: 0.2);

        Assert.True(core.Status == Status.Completed, core.Reason);
        Assert.Equal(150, core.LastStableValue);
        Assert.Equal([true, true, true, false], core.Steps.Select(step => step.Passed));
        Assert.True(power.Status == Status.Completed, power.Reason);
        Assert.Equal(110, power.LastStableValue);
        Assert.Contains("refusée", power.Reason);
    }

    [Fact]
    public async Task Watchdog_restores_the_candidate_at_the_critical_gpu_temperature()
    {
        // A critical threshold of 2 °C is exceeded by any realistic simulated reading. The
        // 30-second steps ensure it is the watchdog, not the end of a step, that stops the
        // progression.
        await using var site = Site(options => options with { Alerts = new AlertThresholds { GpuTemperatureWarningC = 1, GpuTemperatureCriticalC = 2 } });
        await StartHostAsync(site);

        var progression = await ProgressAsync(site, Control.CoreOffsetMhz, step: 50, maximum: 300, stepSeconds: 30);

        Assert.Equal(Status.Failed, progression.Status);
        Assert.Contains("watchdog", progression.Reason);
        var session = Assert.Single(ReadSessions(site));
        Assert.Equal(PerformanceLabSessionStatus.Failed, session.Status);
        Assert.Contains("critique", session.Reason);
    }

    [Fact]
    public async Task Load_generator_probe_reports_the_device_and_runs_no_load_without_the_licence()
    {
        await using var site = Site();
        await site.StartHostAsync();

        // A probe with no arguments only reports the device. The same command with a duration asks
        // for real load, which is refused with license_required.
        var probe = await site.GetAsync<GpuLoadGeneratorProbeResult>(PerformanceLabCommands.GpuLoadGeneratorProbe);
        var load = await site.SendAsync(PerformanceLabCommands.GpuLoadGeneratorProbe, new { DurationSeconds = 0.2 });

        Assert.True(probe.IsAvailable);
        Assert.Equal("Ready", probe.Diagnostics.Stage);
        Assert.False(probe.LoadApplied);
        Assert.Equal("license_required", load.Error!.Code);
    }

    /// <summary>A site whose simulated GPU starts at stock values, whatever an earlier test left on it.</summary>
    private static ServiceTestSite Site(Func<SentinelServiceOptions, SentinelServiceOptions>? edit = null)
    {
        // Stock tuning is applied directly on a provider before the host is built, so the host
        // reads 0/0 offsets and a 100 % limit as the previous tuning.
        new Sentinel.Core.GameMode.SimulatedGpuTuningProvider("stock").ApplyGpuTuning(new() { PowerLimitPercent = 100, CoreClockOffsetMhz = 0, MemoryClockOffsetMhz = 0 });
        // The caller's edit runs first and PerformanceLab is overwritten afterwards, so every site
        // uses Fast whatever the edit sets.
        return new(options => (edit?.Invoke(options) ?? options) with { PerformanceLab = Fast });
    }

    private static async Task<SentinelServiceRuntimeHost> StartHostAsync(ServiceTestSite site)
    {
        var host = await site.StartHostAsync();
        // Waits until runtime.get answers at all, which shows the host is serving commands before
        // any lab call is made.
        await site.WaitForAsync<SentinelRuntimeSnapshot>("runtime.get", null, _ => true);
        return host;
    }

    private static async Task<(PerformanceLabAutoCalibrationController, PerformanceLabAutoCalibrationPreview, SentinelServiceRuntimeHost)> PreviewAsync(ServiceTestSite site, double stepSeconds = 0.2)
    {
        var host = await StartHostAsync(site);
        var controller = new PerformanceLabAutoCalibrationController(site.Options.PipeName);
        // A 0.3-second baseline must complete first, because the preview needs its session id.
        var baseline = await controller.StartBaselineAsync(0.3);
        Assert.True(baseline.Success, baseline.Reason);
        // PollBaselineAsync is called again until the baseline leaves Running. Anything other than
        // Completed fails the test with the baseline's reason.
        baseline = await Until(() => controller.PollBaselineAsync(baseline.SessionId!), value => value.Status != PerformanceLabOrchestrationStatus.Running);
        Assert.True(baseline.Status == PerformanceLabOrchestrationStatus.Completed, baseline.Reason);
        var preview = await controller.PreviewAsync(baseline.SessionId!, stepSeconds, 0.3);
        Assert.True(preview.Success, preview.Reason);
        return (controller, preview, host);
    }

    private static async Task<(PerformanceLabAutoCalibrationController, PerformanceLabAutoCalibrationResult, SentinelServiceRuntimeHost)> StartCalibrationAsync(ServiceTestSite site, double stepSeconds)
    {
        var (controller, preview, host) = await PreviewAsync(site, stepSeconds);
        var started = await controller.StartAsync(preview.ChallengeId!, preview.ConfirmationText!);
        Assert.True(started.Success, started.Reason);
        return (controller, started, host);
    }

    private static async Task<PerformanceLabGpuProgressionResult> ProgressAsync(ServiceTestSite site, Control control, double step, double maximum, double stepSeconds)
    {
        var started = await site.GetAsync<PerformanceLabGpuProgressionResult>(
            PerformanceLabCommands.GpuProgressionStart,
            new { Control = control, StepValue = step, MaximumValue = maximum, StepSeconds = stepSeconds });
        Assert.True(started.Success, started.Reason);
        // WaitForAsync keeps querying GpuProgressionGet with the id from the start response until
        // the progression leaves Running.
        return await site.WaitForAsync<PerformanceLabGpuProgressionResult>(
            PerformanceLabCommands.GpuProgressionGet, new { started.ProgressionId }, value => value.Status != Status.Running);
    }

    /// <summary>
    /// Calls poll every 50 ms and returns the first value that done accepts. The time check comes
    /// after each poll, so a value that finishes at the 20-second limit is still returned rather
    /// than failed.
    /// </summary>
    private static async Task<T> Until<T>(Func<Task<T>> poll, Func<T, bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            var value = await poll();
            if (done(value)) return value;
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "No end state reached.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// The journal stores enums as names, so the string enum converter is needed to read statuses
    /// such as Restored.
    /// </summary>
    private static List<PerformanceLabValidationSession> ReadSessions(ServiceTestSite site) =>
        JsonSerializer.Deserialize<List<PerformanceLabValidationSession>>(
            File.ReadAllText(Path.Combine(site.DataDirectory, "PerformanceLab", "validation-sessions.json")),
            new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } })!;
}
