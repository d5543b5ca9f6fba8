/*
 * Measures a GPU baseline with no candidate applied, and runs the watchdog loop that advances all
 * Performance Lab work. StartBaseline checks its preconditions under _sync and registers a
 * Measurement. The watchdog's timer then calls Tick, which feeds the runtime's latest sample into
 * each running measurement and ends it on instability, heat, completion or timeout. Every state
 * change goes through Publish into Validation.Baselines, which PollBaseline reads, so finished
 * results stay visible after leaving _running. Each watchdog pass restores candidates at the
 * critical temperature first, then ticks the baseline, progression and calibration in that order.
 * At shutdown it ends those runs and restores every candidate still active.
 */
using Sentinel.Core.Alerts;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Runtime;

namespace Sentinel.Core.PerformanceLab;

public sealed record PerformanceLabHardwareNames(string? CpuName, string? GpuName);

/// <summary>The temperature limits a candidate must respect, and the pace at which it is watched.</summary>
public sealed record PerformanceLabPreviewPolicy(AlertThresholds Thresholds, TimeSpan SampleInterval);

/// <summary>
/// Each reading is nullable, so a snapshot can lack load or temperatures and still count as a
/// sample.
/// </summary>
public sealed record PerformanceLabTelemetrySample(DateTime TimestampUtc, double? GpuLoadPercent, double? GpuTemperatureC, double? CpuTemperatureC);

/// <summary>The runtime's last reading as the Performance Lab reads it.</summary>
public sealed class SentinelRuntimePerformanceLabTelemetrySource(SentinelRuntimeCoordinator runtime)
{
    public SentinelRuntimeCoordinator Runtime { get; } = runtime;

    /// <summary>
    /// Returns null both when the runtime has no snapshot yet and when the snapshot has no System
    /// part.
    /// </summary>
    public PerformanceLabTelemetrySample? ReadLatest() =>
        Runtime.GetLastSnapshot()?.System is { } system
            ? new PerformanceLabTelemetrySample(system.Timestamp, system.GpuLoadPercent, system.GpuTemperatureC, system.CpuTemperatureC)
            : null;
}

/// <summary>The runtime's sampling pace: the mean gap between the monitoring samples of the window.</summary>
public sealed class SentinelRuntimePerformanceLabCadenceSource(SentinelRuntimeCoordinator runtime, MonitoringWindow window)
{
    public SentinelRuntimeCoordinator Runtime { get; } = runtime;
    public MonitoringWindow Window { get; } = window;

    /// <summary>Null until the window holds two samples.</summary>
    public TimeSpan? GetSampleInterval()
    {
        var length = Window.ToTimeSpan();
        var times = Runtime.GetMonitoringSamples(DateTime.UtcNow - length, 1000).Select(sample => sample.Timestamp).Distinct().Order().ToArray();
        // Uses the mean gap between the first and last distinct timestamps. For example, samples
        // at 0, 2, 4 and 6 s give (6 − 0) / 3 = 2 s. Distinct keeps repeated timestamps from
        // shrinking the mean.
        return times.Length < 2 ? null : (times[^1] - times[0]) / (times.Length - 1);
    }
}

/// <summary>
/// Runs the baseline measurements that come before a calibration: the GPU watched with no
/// candidate applied, until the requested time has passed over enough fresh samples.
/// </summary>
public sealed class PerformanceLabServiceOrchestrator(
    PerformanceLabValidationService validation,
    SentinelRuntimePerformanceLabTelemetrySource telemetry,
    WindowsPerformanceLabStabilitySource stability,
    SentinelRuntimePerformanceLabCadenceSource cadence,
    AlertThresholds thresholds,
    TimeSpan criticalTemperatureCollectionInterval,
    Func<PerformanceLabHardwareNames> hardwareNames)
{
    /// <summary>
    /// Upper bound of a requested baseline in seconds: 600 is accepted, 600.1 is refused.
    /// </summary>
    private const double MaximumBaselineSeconds = 600;
    /// <summary>
    /// Serialises StartBaseline, CancelBaseline and Tick, which all read or change _running.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Holds only the measurements still in progress; ended ones are removed here but keep their
    /// published result in Validation.Baselines.
    /// </summary>
    private readonly Dictionary<string, Measurement> _running = new(StringComparer.Ordinal);

    public PerformanceLabValidationService Validation { get; } = validation;
    public SentinelRuntimePerformanceLabTelemetrySource Telemetry { get; } = telemetry;
    public WindowsPerformanceLabStabilitySource Stability { get; } = stability;
    public SentinelRuntimePerformanceLabCadenceSource Cadence { get; } = cadence;
    public Func<PerformanceLabHardwareNames> HardwareNames { get; } = hardwareNames;
    /// <summary>
    /// Its temperature thresholds judge heat and its interval is the fallback cadence. The same
    /// interval is also the watchdog timer's period.
    /// </summary>
    public PerformanceLabPreviewPolicy PreviewPolicy { get; } = new(thresholds, criticalTemperatureCollectionInterval);

    public PerformanceLabOrchestrationResult StartBaseline(double seconds)
    {
        // NaN and infinity fail IsFinite, and 0 or negative durations are refused like overlong
        // ones.
        if (!double.IsFinite(seconds) || seconds <= 0 || seconds > MaximumBaselineSeconds)
        {
            return Refused($"La durée de référence doit être comprise entre 0 et {MaximumBaselineSeconds} s.");
        }

        lock (_sync)
        {
            // Only one baseline may run at a time.
            if (_running.Count > 0) return Refused("Une mesure de référence est déjà en cours.");
            if (Validation.HasActiveSession) return Refused("Un réglage candidat est actif : la référence serait faussée.");
            if (Validation.ReadGpuTuning() is null) return Refused("Aucun GPU réglable : " + Validation.Provider.Name + ".");
            if (Telemetry.ReadLatest() is null) return Refused("Aucune mesure du GPU n'est encore disponible.");

            // Prefers the runtime's measured cadence and falls back to the policy interval when
            // fewer than two samples exist.
            var interval = Cadence.GetSampleInterval() ?? PreviewPolicy.SampleInterval;
            var measurement = new Measurement(Guid.NewGuid().ToString("N"), DateTime.UtcNow, seconds, PerformanceLabEngine.RequiredSamples(seconds, interval), interval);
            _running[measurement.Id] = measurement;
            // Publishing at once stores a Running result, so a poll with the returned id succeeds
            // before the first Tick.
            return Publish(measurement, PerformanceLabOrchestrationStatus.Running, null);
        }
    }

    /// <summary>
    /// Reads the published results without taking _sync, since Baselines is a concurrent
    /// dictionary. This lets it also answer for measurements that have already ended.
    /// </summary>
    public PerformanceLabOrchestrationResult PollBaseline(string? sessionId) =>
        sessionId is not null && Validation.Baselines.TryGetValue(sessionId, out var result) ? result : Refused("Mesure de référence inconnue.");

    public PerformanceLabOrchestrationResult CancelBaseline(string? sessionId)
    {
        lock (_sync)
        {
            // Only a running measurement can be canceled. Otherwise the caller gets its last
            // published result, or the unknown-id refusal, rewritten with Success false and a
            // not-running reason.
            return sessionId is not null && _running.Remove(sessionId, out var measurement)
                ? Publish(measurement, PerformanceLabOrchestrationStatus.Canceled, "Mesure de référence annulée.")
                : PollBaseline(sessionId) with { Success = false, Reason = "La mesure de référence n'est pas en cours." };
        }
    }

    /// <summary>One watchdog pass: each running baseline takes the fresh sample and ends when it can.</summary>
    public void Tick()
    {
        lock (_sync)
        {
            // One sample is read per pass and shared by all measurements; Add ignores it when it
            // is not newer than the last one counted.
            var sample = Telemetry.ReadLatest();
            // Copies the values because ended measurements are removed from _running inside the
            // loop.
            foreach (var measurement in _running.Values.ToArray())
            {
                measurement.Add(sample);
                var elapsed = (DateTime.UtcNow - measurement.StartedAtUtc).TotalSeconds;
                // Uses the warning threshold, lower than the critical one the watchdog restores
                // at. When no temperature has been seen, MaximumTemperatureC is null and the
                // comparison is false.
                var hot = measurement.MaximumTemperatureC >= PreviewPolicy.Thresholds.GpuTemperatureWarningC;
                var instability = Stability.GetEventsSince(measurement.StartedAtUtc).FirstOrDefault();
                // Checks in this order: instability, heat, then completion, which needs both the
                // requested time and the required sample count. The last check is the timeout. For
                // example, a 60 s baseline at a 2 s interval fails after 120 s +
                // LateSampleGraceSeconds + 10 s if samples are still short.
                var (status, reason) =
                    instability is not null ? (PerformanceLabOrchestrationStatus.Failed, "Instabilité sans réglage : " + instability.Description + ".")
                    : hot ? (PerformanceLabOrchestrationStatus.Failed, $"GPU déjà à {measurement.MaximumTemperatureC:0.#} °C sans réglage (seuil {PreviewPolicy.Thresholds.GpuTemperatureWarningC:0.#} °C).")
                    : elapsed >= measurement.Seconds && measurement.Count >= measurement.Required ? (PerformanceLabOrchestrationStatus.Completed, "Référence vérifiée.")
                    : elapsed >= measurement.Seconds * 2 + PerformanceLabEngine.LateSampleGraceSeconds + 5 * measurement.Interval.TotalSeconds ? (PerformanceLabOrchestrationStatus.Failed, $"Échantillons insuffisants : {measurement.Count}/{measurement.Required}.")
                    : (PerformanceLabOrchestrationStatus.Running, (string?)null);
                // Ended measurements leave _running before being published, so the next pass no
                // longer feeds them.
                if (status != PerformanceLabOrchestrationStatus.Running) _running.Remove(measurement.Id);
                // Running measurements are also republished each pass, so a poll sees the counts
                // grow.
                Publish(measurement, status, reason);
            }
        }
    }

    private PerformanceLabOrchestrationResult Publish(Measurement measurement, PerformanceLabOrchestrationStatus status, string? reason)
    {
        // Success stays true for every status here because the request itself was answered; Status
        // tells whether the baseline held. The load average is rounded to 0.1 and is null when no
        // sample carried a load.
        var result = new PerformanceLabOrchestrationResult
        {
            Success = true,
            Reason = reason,
            SessionId = measurement.Id,
            Status = status,
            IsRecalibration = Validation.HasValidatedProfile,
            ObservedSampleCount = measurement.Count,
            RequiredSampleCount = measurement.Required,
            BaselineSeconds = measurement.Seconds,
            GpuName = HardwareNames().GpuName,
            AverageGpuLoadPercent = measurement.LoadCount > 0 ? Math.Round(measurement.LoadSum / measurement.LoadCount, 1) : null,
            MaximumGpuTemperatureC = measurement.MaximumTemperatureC
        };
        // Overwrites the previous snapshot of the same id, so Baselines holds only the latest
        // state.
        Validation.Baselines[measurement.Id] = result;
        return result;
    }

    /// <summary>
    /// A refusal carries no SessionId, so it is never stored in Baselines.
    /// </summary>
    private static PerformanceLabOrchestrationResult Refused(string reason) => new() { Success = false, Reason = reason, Status = PerformanceLabOrchestrationStatus.Failed };

    /// <summary>
    /// Accumulates one baseline's samples. It has no lock of its own and is only touched under the
    /// orchestrator's _sync.
    /// </summary>
    private sealed class Measurement(string id, DateTime startedAtUtc, double seconds, int required, TimeSpan interval)
    {
        /// <summary>
        /// Starts at MinValue so the first sample after the start is accepted.
        /// </summary>
        private DateTime _lastSampleUtc = DateTime.MinValue;

        public string Id => id;
        public DateTime StartedAtUtc => startedAtUtc;
        public double Seconds => seconds;
        public int Required => required;
        public TimeSpan Interval => interval;
        public int Count { get; private set; }
        public int LoadCount { get; private set; }
        public double LoadSum { get; private set; }
        public double? MaximumTemperatureC { get; private set; }

        public void Add(PerformanceLabTelemetrySample? sample)
        {
            // Drops a missing sample, one taken before the baseline started, and one no newer than
            // the last counted. If the runtime refreshes every 2 s and the watchdog ticks every 1
            // s, each snapshot is still counted once.
            if (sample is null || sample.TimestampUtc < startedAtUtc || sample.TimestampUtc <= _lastSampleUtc) return;
            _lastSampleUtc = sample.TimestampUtc;
            Count++;
            // Count includes samples without a load reading, while LoadCount and LoadSum only take
            // those with one, and the average uses the latter.
            if (sample.GpuLoadPercent is { } load)
            {
                LoadCount++;
                LoadSum += load;
            }

            if (sample.GpuTemperatureC is { } temperature && (MaximumTemperatureC is null || temperature > MaximumTemperatureC)) MaximumTemperatureC = temperature;
        }
    }
}

/// <summary>
/// Drives the Performance Lab while the service runs: baselines, the GPU progression and the
/// calibration advance at each pass, and at the critical GPU temperature every active candidate is
/// put back. When the service stops, the runs end and their candidates are restored.
/// </summary>
public sealed class PerformanceLabValidationWatchdog(
    PerformanceLabServiceOrchestrator orchestrator,
    Action<string> errorReporter,
    PerformanceLabGpuProgressionEngine gpuProgressionEngine,
    PerformanceLabAutoCalibrationEngine autoCalibrationEngine) : IAsyncDisposable
{
    /// <summary>
    /// Cancels the loop; it is created by StartAsync and disposed by StopAsync.
    /// </summary>
    private CancellationTokenSource? _stop;
    /// <summary>
    /// Non-null exactly while the loop is started, which makes a second StartAsync a no-op.
    /// </summary>
    private Task? _loop;

    public PerformanceLabServiceOrchestrator Orchestrator { get; } = orchestrator;
    public Action<string> ErrorReporter { get; } = errorReporter;
    public PerformanceLabGpuProgressionEngine GpuProgressionEngine { get; } = gpuProgressionEngine;
    public PerformanceLabAutoCalibrationEngine AutoCalibrationEngine { get; } = autoCalibrationEngine;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_loop is not null) return Task.CompletedTask;
        // Linked, so either the caller's token or StopAsync ends the loop.
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _stop.Token;
        // The loop is not bound to the caller's token at start; it stops only through the linked
        // token.
        _loop = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(Orchestrator.PreviewPolicy.SampleInterval);
            // Cancellation surfaces as OperationCanceledException from WaitForNextTickAsync and is
            // swallowed so the loop ends quietly.
            try
            {
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false)) Tick();
            }
            catch (OperationCanceledException)
            {
            }
        }, CancellationToken.None);
        // Returns at once; the loop keeps running in the background until stopped.
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_loop is null) return;
        // Cancels and then awaits the loop, so no Tick runs after StopAsync returns. The source is
        // disposed only afterwards, and clearing _loop allows a later restart.
        await _stop!.CancelAsync().ConfigureAwait(false);
        await _loop.ConfigureAwait(false);
        _stop.Dispose();
        _loop = null;
    }

    /// <summary>One pass; the temperature limit comes first, so a run sees its candidate already put back.</summary>
    public void Tick()
    {
        Try(() =>
        {
            // Compares against the critical threshold, not the warning threshold that fails a
            // baseline.
            foreach (var id in Orchestrator.Validation.RestoreIfGpuTooHot(Orchestrator.PreviewPolicy.Thresholds.GpuTemperatureCriticalC))
            {
                ErrorReporter($"Performance Lab watchdog : session {id} restaurée (température GPU critique).");
            }
        });
        // Each call is wrapped separately, so one component's exception still lets the later ones
        // run in this pass.
        Try(Orchestrator.Tick);
        Try(GpuProgressionEngine.Tick);
        Try(AutoCalibrationEngine.Tick);
    }

    /// <summary>Ends the running progression and calibration and restores every active candidate; returns the sessions restored.</summary>
    public IReadOnlyList<string> TryRestoreActiveCandidatesOnShutdown()
    {
        const string reason = "Service arrêté : réglage précédent restauré.";
        var restored = new List<string>();
        // The progression and calibration end first. RestoreAllActive then puts back whatever
        // session the journal still shows active.
        Try(() => restored.AddRange(GpuProgressionEngine.EndForShutdown(reason)));
        Try(() => restored.AddRange(AutoCalibrationEngine.EndForShutdown(reason)));
        Try(() => restored.AddRange(Orchestrator.Validation.RestoreAllActive(reason)));
        return restored;
    }

    /// <summary>
    /// Only stops the loop; candidates are restored through TryRestoreActiveCandidatesOnShutdown,
    /// not here.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ErrorReporter("Performance Lab watchdog : " + exception.GetBaseException().Message);
        }
    }
}
