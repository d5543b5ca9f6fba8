/*
 * Runs GPU tuning experiments under watch. A progression raises one control step by step, and an
 * auto-calibration searches the core offset, then the memory offset, and then validates both
 * together. Each step writes a candidate into a validation session and opens a step watch. On each
 * watchdog Tick, Evaluate reads the watch's telemetry samples and the stability events to decide
 * whether the step passed, proved unstable, lacked load or is still pending. Each start, cancel,
 * lookup, tick, shutdown and reconcile takes the shared Sync lock, and run records are saved to
 * the engine's JSON store at each start, step change and ending. Every ending goes through
 * EndSession, which restores the previous tuning and reports RecoveryRequired when that is not
 * confirmed.
 */
using System.Security.Cryptography;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.PerformanceLab.LoadGenerator;

namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Outcome of one Evaluate pass: Pending keeps holding the candidate, Passed and Unstable end the
/// step with its result recorded, and NoLoad ends the whole run as failed because the GPU never
/// showed enough load.
/// </summary>
internal enum PerformanceLabStepVerdict
{
    Pending,
    Passed,
    Unstable,
    NoLoad
}

/// <summary>The fresh samples taken while one candidate is held, and whether the GPU load proves the step.</summary>
internal sealed class PerformanceLabStepWatch(DateTime startedAtUtc, double requiredSeconds, int requiredSamples, double minimumLoadPercent, TimeSpan interval)
{
    /// <summary>
    /// Kept samples in arrival order with strictly increasing timestamps; a sample with a null load
    /// is kept but never counts as useful.
    /// </summary>
    private readonly List<(DateTime At, double? Load)> _samples = [];

    public DateTime StartedAtUtc => startedAtUtc;
    public double RequiredSeconds => requiredSeconds;
    public TimeSpan Interval => interval;
    /// <summary>
    /// Measured from the wall clock, so it grows even when no sample arrives; Evaluate compares it
    /// with RequiredSeconds to pass a step and with a much longer limit to declare NoLoad.
    /// </summary>
    public double ElapsedSeconds => (DateTime.UtcNow - startedAtUtc).TotalSeconds;

    public void Add(PerformanceLabTelemetrySample? sample)
    {
        // Drops a missing sample, one taken before the step began (it belongs to the previous
        // candidate), and one not newer than the last kept, so the same latest reading polled on
        // two ticks counts only once.
        if (sample is null || sample.TimestampUtc < startedAtUtc || (_samples.Count > 0 && sample.TimestampUtc <= _samples[^1].At)) return;
        _samples.Add((sample.TimestampUtc, sample.GpuLoadPercent));
    }

    public PerformanceLabGpuLoadEvidence Evidence()
    {
        // A null load compares false against the minimum, so samples without a GPU load reading
        // are never useful.
        var useful = _samples.Where(sample => sample.Load >= minimumLoadPercent).ToArray();
        // The span runs from the first to the last useful sample; with zero or one useful sample
        // it is zero.
        var span = useful.Length > 1 ? (useful[^1].At - useful[0].At).TotalSeconds : 0;
        // Useful samples must stretch over 80% of the step; with 60 s required, the span must
        // reach 48 s.
        var requiredSpan = requiredSeconds * 0.8;
        // Conditions are tested in order, so the first failing one names the result: no sample at
        // all, then too few useful samples, then too short a span. With 60 s at a 1 s pace, 30
        // samples are required; 40 useful samples spanning 45 s give SpanInsufficient, and 40
        // spanning 50 s give Passed.
        var code = _samples.Count == 0 ? PerformanceLabGpuLoadEvidenceReasonCode.NoSample
            : useful.Length < requiredSamples ? PerformanceLabGpuLoadEvidenceReasonCode.LoadInsufficient
            : span < requiredSpan ? PerformanceLabGpuLoadEvidenceReasonCode.SpanInsufficient
            : PerformanceLabGpuLoadEvidenceReasonCode.Passed;
        // CurrentPercent is the load of the last kept sample, useful or not; CoveredSeconds counts
        // one interval per useful sample, so 30 useful samples at 1 s report 30 s whatever their
        // real spread.
        return new PerformanceLabGpuLoadEvidence
        {
            Passed = code == PerformanceLabGpuLoadEvidenceReasonCode.Passed,
            ReasonCode = code,
            CurrentPercent = _samples.Count > 0 ? _samples[^1].Load : null,
            MinimumPercent = minimumLoadPercent,
            UsefulSamples = useful.Length,
            RequiredSamples = requiredSamples,
            CoveredSeconds = Math.Round(useful.Length * interval.TotalSeconds, 2),
            RequiredSeconds = requiredSeconds,
            SpanSeconds = Math.Round(span, 2),
            RequiredSpanSeconds = requiredSpan
        };
    }

    /// <summary>
    /// Snapshot stored on the run record at each tick so a poller can follow elapsed time and load
    /// evidence.
    /// </summary>
    public PerformanceLabValidationProgress Progress() => new(Math.Round(ElapsedSeconds, 2), requiredSeconds, Evidence());
}

/// <summary>
/// What the GPU progression and the calibration share: each step holds a candidate for a time,
/// and counts when the GPU stayed loaded without a driver reset or a warning temperature.
/// </summary>
public abstract class PerformanceLabEngine(
    PerformanceLabValidationService validation,
    SentinelRuntimePerformanceLabTelemetrySource telemetry,
    WindowsPerformanceLabStabilitySource stability,
    PerformanceLabJsonStore store,
    PerformanceLabPreviewPolicy previewPolicy,
    PerformanceLabSettings? settings)
{
    /// <summary>
    /// Upper bound that ValidSeconds accepts for a step or a final validation: one hour.
    /// </summary>
    private const double MaximumStepSeconds = 3600;

    /// <summary>Time allowed past a step or baseline for samples a busy collection loop delivers late.</summary>
    internal const double LateSampleGraceSeconds = 5;

    /// <summary>
    /// Guards the run state of the derived engines; Tick, EndForShutdown and ReconcileAfterRestart
    /// call the abstract Locked methods only while holding it, and the derived public methods lock
    /// it as well.
    /// </summary>
    protected readonly object Sync = new();

    public PerformanceLabValidationService Validation { get; } = validation;
    public SentinelRuntimePerformanceLabTelemetrySource Telemetry { get; } = telemetry;
    public WindowsPerformanceLabStabilitySource Stability { get; } = stability;
    public PerformanceLabJsonStore Store { get; } = store;
    public PerformanceLabPreviewPolicy PreviewPolicy { get; } = previewPolicy;
    /// <summary>
    /// A null settings argument falls back to the defaults, so Settings is never null.
    /// </summary>
    public PerformanceLabSettings Settings { get; } = settings ?? new PerformanceLabSettings();

    /// <summary>Half the samples the pace promises over the time, and at least three.</summary>
    public static int RequiredSamples(double seconds, TimeSpan interval) =>
        Math.Max(3, (int)(seconds / Math.Max(interval.TotalSeconds, 0.001) * 0.5));

    /// <summary>Checks the engine's store after a restart (an unreadable one throws) and ends the runs a stop interrupted.</summary>
    public void ReconcileAfterRestart()
    {
        // The store check runs before the lock is taken; an Invalid status stops the restart with
        // the store path and warning instead of reconciling over unreadable records.
        var result = Store.Check();
        if (result.Status == PerformanceLabStoreStatus.Invalid) throw new InvalidDataException($"{Store.Path} : {result.Warning}");
        // Each engine reloads its records and closes runs still marked Running, restoring their
        // sessions.
        lock (Sync) ReconcileLocked();
    }

    /// <summary>One watchdog pass over the running work.</summary>
    public void Tick()
    {
        // Does nothing when no run is active; otherwise it evaluates the current step and may
        // advance, finish or fail the run.
        lock (Sync) TickLocked();
    }

    /// <summary>Ends the running work with its candidate restored; returns the sessions restored.</summary>
    public IReadOnlyList<string> EndForShutdown(string reason)
    {
        // Returns the validation session ids it ended, empty when no run was active.
        lock (Sync) return EndForShutdownLocked(reason);
    }

    protected abstract void ReconcileLocked();

    protected abstract void TickLocked();

    protected abstract IReadOnlyList<string> EndForShutdownLocked(string reason);

    /// <summary>
    /// Rejects NaN, infinities, zero, negatives and anything over MaximumStepSeconds.
    /// </summary>
    protected static bool ValidSeconds(double seconds) => double.IsFinite(seconds) && seconds > 0 && seconds <= MaximumStepSeconds;

    /// <summary>
    /// Starts the clock now, before the candidate is written, and sizes the sample requirement from
    /// the policy pace: 60 s at a 1 s interval needs max(3, 30) = 30 useful samples, 4 s at 1 s
    /// needs max(3, 2) = 3, and a zero interval is treated as 1 ms.
    /// </summary>
    internal PerformanceLabStepWatch BeginStep(double seconds) =>
        new(DateTime.UtcNow, seconds, RequiredSamples(seconds, PreviewPolicy.SampleInterval), Settings.MinimumGpuLoadPercent, PreviewPolicy.SampleInterval);

    /// <summary>
    /// Called once per watchdog tick, and it adds at most one new sample, so the tick rate as well
    /// as the sampling interval limits how many samples a step can collect.
    /// </summary>
    internal (PerformanceLabStepVerdict Verdict, string Reason) Evaluate(PerformanceLabStepWatch watch)
    {
        var sample = Telemetry.ReadLatest();
        watch.Add(sample);
        var evidence = watch.Evidence();
        var warning = PreviewPolicy.Thresholds.GpuTemperatureWarningC;
        // Any stability event reported since the step began fails the step before temperature or
        // load is looked at; only the first event's description is kept.
        if (Stability.GetEventsSince(watch.StartedAtUtc).FirstOrDefault() is { } instability) return (PerformanceLabStepVerdict.Unstable, instability.Description);
        // From the critical temperature on, the watchdog puts the candidate back at its next pass.
        if (sample?.GpuTemperatureC >= PreviewPolicy.Thresholds.GpuTemperatureCriticalC) return (PerformanceLabStepVerdict.Pending, string.Empty);
        // With no sample, the lifted comparisons are false, so a missing reading never fails the
        // step on temperature.
        if (sample?.GpuTemperatureC >= warning) return (PerformanceLabStepVerdict.Unstable, $"GPU à {sample.GpuTemperatureC:0.#} °C (seuil {warning:0.#} °C)");
        // Passing needs both the load evidence and the full step duration, so a step never ends
        // early even when the samples already suffice.
        if (evidence.Passed && watch.ElapsedSeconds >= watch.RequiredSeconds) return (PerformanceLabStepVerdict.Passed, "Stable sous charge");
        // NoLoad is declared only well past the step: three times its length plus the late-sample
        // grace and five intervals, so 60 s at 1 s gives 180 + 5 + 5 = 190 s. Until then the step
        // stays Pending, so a load that starts late can still prove it.
        return watch.ElapsedSeconds >= watch.RequiredSeconds * 3 + LateSampleGraceSeconds + 5 * watch.Interval.TotalSeconds
            ? (PerformanceLabStepVerdict.NoLoad, $"Charge GPU insuffisante : {evidence.UsefulSamples}/{evidence.RequiredSamples} échantillons à {evidence.MinimumPercent:0} % ou plus, {evidence.SpanSeconds:0.#}/{evidence.RequiredSpanSeconds:0.#} s couvertes.")
            : (PerformanceLabStepVerdict.Pending, string.Empty);
    }

    /// <summary>Writes the next candidate of the session; null when written, else why it was refused.</summary>
    protected string? TryApply(string sessionId, GpuTuningDefinition candidate)
    {
        try
        {
            // Any refusal by the validation service, other than running out of memory, becomes a
            // reason string instead of escaping the watchdog pass.
            Validation.UpdateCandidate(sessionId, candidate);
            return null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return "Écriture refusée : " + exception.Message;
        }
    }

    /// <summary>Puts the session's previous tuning back if it is still applied; RecoveryRequired when that is not confirmed.</summary>
    protected PerformanceLabAutoCalibrationStatus EndSession(string? sessionId, PerformanceLabAutoCalibrationStatus status, string reason)
    {
        // When no session is found, session stays null and the result below is RecoveryRequired.
        var session = Validation.GetSession(sessionId);
        if (session?.Status == PerformanceLabSessionStatus.Active)
        {
            // Only a Failed run marks the session Failed; Completed, Canceled and Restored runs
            // all restore it as Restored.
            session = Validation.Restore(session.Id, status == PerformanceLabAutoCalibrationStatus.Failed ? PerformanceLabSessionStatus.Failed : PerformanceLabSessionStatus.Restored, reason);
        }

        // The requested status is kept only when the session is found and has left both Active and
        // RecoveryRequired; a Completed run whose restore ends in RecoveryRequired is reported as
        // RecoveryRequired.
        return session?.Status is null or PerformanceLabSessionStatus.RecoveryRequired or PerformanceLabSessionStatus.Active
            ? PerformanceLabAutoCalibrationStatus.RecoveryRequired
            : status;
    }

    /// <summary>
    /// Returns a copy with one control replaced; any control other than the two offsets sets the
    /// power limit.
    /// </summary>
    protected static GpuTuningDefinition With(GpuTuningDefinition tuning, PerformanceLabCandidateControl control, double value) => control switch
    {
        PerformanceLabCandidateControl.CoreOffsetMhz => tuning with { CoreClockOffsetMhz = value },
        PerformanceLabCandidateControl.MemoryOffsetMhz => tuning with { MemoryClockOffsetMhz = value },
        _ => tuning with { PowerLimitPercent = value }
    };
}

/// <summary>
/// StepValue is added to the control at each step, MaximumValue is inclusive, and StepSeconds is
/// how long each target is held.
/// </summary>
public sealed record PerformanceLabGpuProgressionRequest(PerformanceLabCandidateControl Control, double StepValue, double MaximumValue, double StepSeconds);

/// <summary>Raises one GPU control (core or memory offset, power limit) step by step and keeps the last value that held.</summary>
public sealed class PerformanceLabGpuProgressionEngine(
    PerformanceLabValidationService validation,
    SentinelRuntimePerformanceLabTelemetrySource telemetry,
    WindowsPerformanceLabStabilitySource stability,
    PerformanceLabGpuProgressionStore store,
    PerformanceLabPreviewPolicy previewPolicy,
    PerformanceLabSettings? settings = null) : PerformanceLabEngine(validation, telemetry, stability, store, previewPolicy, settings)
{
    /// <summary>
    /// Loaded lazily from the store on first use, and replaced wholesale by ReconcileLocked.
    /// </summary>
    private List<PerformanceLabGpuProgressionResult>? _progressions;
    /// <summary>
    /// The single running progression and the watch of its current step; null when idle, which lets
    /// Start refuse a second run.
    /// </summary>
    private (string Id, PerformanceLabStepWatch Watch)? _running;

    private List<PerformanceLabGpuProgressionResult> Progressions => _progressions ??= Store.Load<PerformanceLabGpuProgressionResult>();

    /// <summary>
    /// Validates the request, opens a validation session on the first target, and stores a Running
    /// record that later ticks advance.
    /// </summary>
    public PerformanceLabGpuProgressionResult Start(PerformanceLabGpuProgressionRequest request)
    {
        lock (Sync)
        {
            if (_running is not null) return Refused("Une progression GPU est déjà en cours.");
            if (request.Control is not (PerformanceLabCandidateControl.CoreOffsetMhz or PerformanceLabCandidateControl.MemoryOffsetMhz or PerformanceLabCandidateControl.PowerLimitPercent))
            {
                return Refused("Contrôle non pris en charge par la progression GPU.");
            }

            // The negated comparison also refuses a NaN step; an infinite maximum is refused here,
            // and a maximum below the first target is refused further down.
            if (!(request.StepValue > 0) || !double.IsFinite(request.MaximumValue) || !ValidSeconds(request.StepSeconds)) return Refused("Pas, maximum ou durée d'étape invalide.");
            if (Validation.ReadGpuTuning() is not { } original) return Refused("Aucun GPU réglable : " + Validation.Provider.Name + ".");
            // The progression starts from the control's current value, reading an absent offset as
            // 0 and an absent power limit as 100.
            var start = request.Control switch
            {
                PerformanceLabCandidateControl.CoreOffsetMhz => original.CoreClockOffsetMhz ?? 0,
                PerformanceLabCandidateControl.MemoryOffsetMhz => original.MemoryClockOffsetMhz ?? 0,
                _ => original.PowerLimitPercent ?? 100
            };
            // MaximumValue is inclusive: from a core offset of 50 with step 25, a maximum of 75
            // allows one step, and a maximum of 70 is refused.
            if (start + request.StepValue > request.MaximumValue) return Refused("La valeur actuelle atteint déjà le maximum demandé.");

            var id = Guid.NewGuid().ToString("N");
            // The watch is created before the session writes the first target, so the step's time
            // counts from just before the candidate is applied.
            var watch = BeginStep(request.StepSeconds);
            PerformanceLabValidationSession session;
            try
            {
                // The session applies the current value plus one step on top of the current
                // tuning; only the listed exception types become refusals, and others propagate to
                // the caller.
                session = Validation.StartSession("gpu-progression " + id, With(original, request.Control, start + request.StepValue));
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or NotSupportedException)
            {
                return Refused(exception.Message);
            }

            // LastStableValue starts at the untouched current value, so if the first step fails,
            // the original value stays the result.
            var progression = new PerformanceLabGpuProgressionResult
            {
                Success = true,
                ProgressionId = id,
                Status = PerformanceLabAutoCalibrationStatus.Running,
                Control = request.Control,
                StepValue = request.StepValue,
                MaximumValue = request.MaximumValue,
                StepSeconds = request.StepSeconds,
                CurrentTargetValue = start + request.StepValue,
                LastStableValue = start,
                ValidationSessionId = session.Id,
                OriginalTuning = original,
                StartedAtUtc = DateTime.UtcNow
            };
            // Stored as Running so that ReconcileAfterRestart can end it if the service stops
            // mid-run.
            Progressions.Add(progression);
            Save();
            _running = (id, watch);
            return progression;
        }
    }

    public PerformanceLabGpuProgressionResult Get(string? id)
    {
        // The last record with that id wins; an id that matches no record returns an unsaved
        // refusal.
        lock (Sync) return Progressions.LastOrDefault(progression => progression.ProgressionId == id) ?? Refused("Progression inconnue.");
    }

    public PerformanceLabGpuProgressionResult Cancel(string? id)
    {
        lock (Sync)
        {
            // Only the running progression can be canceled; otherwise the stored record comes back
            // with Success false, and an unknown id yields a refusal carrying this reason.
            if (_running?.Id != id || id is null) return Get(id) with { Success = false, Reason = "La progression n'est pas en cours." };
            // Ending restores the previous tuning through EndSession, so the status read back may
            // be RecoveryRequired instead of Canceled.
            End(PerformanceLabAutoCalibrationStatus.Canceled, "Progression annulée : réglage précédent restauré.");
            return Get(id);
        }
    }

    protected override void TickLocked()
    {
        if (_running is not { } running) return;
        // Finds the running record, which Start adds before setting _running.
        var index = Progressions.FindLastIndex(progression => progression.ProgressionId == running.Id);
        var current = Progressions[index];
        // If the session is no longer Active, something else already restored or failed it, so the
        // run ends as Failed with the session's own reason.
        if (Validation.GetSession(current.ValidationSessionId) is not { Status: PerformanceLabSessionStatus.Active } session)
        {
            End(PerformanceLabAutoCalibrationStatus.Failed, "Réglage restauré par le watchdog : " + Validation.GetSession(current.ValidationSessionId)?.Reason);
            return;
        }

        var (verdict, reason) = Evaluate(running.Watch);
        var target = current.CurrentTargetValue!.Value;
        // The progress snapshot stays in memory and reaches the store with the next save; a
        // Pending tick does not save.
        Progressions[index] = current with { ValidationProgress = running.Watch.Progress() };
        if (verdict == PerformanceLabStepVerdict.Pending) return;
        // A step that never saw enough load fails the whole run, and the step itself is not
        // recorded.
        if (verdict == PerformanceLabStepVerdict.NoLoad)
        {
            End(PerformanceLabAutoCalibrationStatus.Failed, reason);
            return;
        }

        // Passed and Unstable both record the step; only a pass moves LastStableValue up to the
        // target.
        var passed = verdict == PerformanceLabStepVerdict.Passed;
        current = Progressions[index] = Progressions[index] with
        {
            Steps = [.. current.Steps, new PerformanceLabStepResult(current.Control, target, passed, reason)],
            LastStableValue = passed ? target : current.LastStableValue
        };
        var next = target + current.StepValue;
        // With step 25 and maximum 100, once 100 passes, next is 125 and the run completes at 100;
        // if 100 is unstable instead, it completes with 75. An unstable step therefore ends the
        // run as Completed, not Failed.
        if (!passed || next > current.MaximumValue)
        {
            End(PerformanceLabAutoCalibrationStatus.Completed, passed ? $"Maximum atteint, dernière valeur stable {target}." : $"Dernière valeur stable {current.LastStableValue} ({reason} à {target}).");
            return;
        }

        // A fresh watch for the next target; the new watch starts now, so earlier samples and
        // stability events no longer count.
        var watch = BeginStep(current.StepSeconds);
        // The target is recorded before the write, so when the write is refused the record still
        // names the value that was refused.
        Progressions[index] = current with { CurrentTargetValue = next };
        // The next candidate builds on the session's current candidate, so other controls already
        // held there are kept.
        if (TryApply(session.Id, With(session.Candidate, current.Control, next)) is { } refused)
        {
            // A refused write ends the run as Completed with the last value that held, not as
            // Failed.
            End(PerformanceLabAutoCalibrationStatus.Completed, $"Dernière valeur stable {current.LastStableValue} ({refused}).");
            return;
        }

        // Only now is the running watch replaced and the step change saved.
        _running = (running.Id, watch);
        Save();
    }

    protected override IReadOnlyList<string> EndForShutdownLocked(string reason)
    {
        if (_running is not { } running) return [];
        // The session id is read before End, which clears _running.
        var sessionId = Progressions.Last(progression => progression.ProgressionId == running.Id).ValidationSessionId!;
        End(PerformanceLabAutoCalibrationStatus.Restored, reason);
        return [sessionId];
    }

    protected override void ReconcileLocked()
    {
        // Reloads from disk, dropping any in-memory state, before closing interrupted runs.
        _progressions = Store.Load<PerformanceLabGpuProgressionResult>();
        for (var index = 0; index < Progressions.Count; index++)
        {
            // Only records still Running were interrupted; finished, canceled and failed ones are
            // left as they are.
            if (Progressions[index] is not { Status: PerformanceLabAutoCalibrationStatus.Running } interrupted) continue;
            // EndSession restores a session that is still Active, so the stored status becomes
            // Restored, or RecoveryRequired when that cannot be confirmed.
            Progressions[index] = interrupted with
            {
                Status = EndSession(interrupted.ValidationSessionId, PerformanceLabAutoCalibrationStatus.Restored, "Progression interrompue par un arrêt du service."),
                Reason = "Progression interrompue par un arrêt du service.",
                EndedAtUtc = DateTime.UtcNow
            };
        }

        // Saves even when nothing was interrupted, which also applies the record cap.
        Save();
    }

    private void End(PerformanceLabAutoCalibrationStatus status, string reason)
    {
        // Requires a running progression; each caller checks _running first.
        var index = Progressions.FindLastIndex(progression => progression.ProgressionId == _running!.Value.Id);
        var progression = Progressions[index];
        Progressions[index] = progression with
        {
            Status = EndSession(progression.ValidationSessionId, status, reason),
            Reason = reason,
            EndedAtUtc = DateTime.UtcNow
        };
        // Cleared before saving so the next Start or Tick sees the engine idle.
        _running = null;
        Save();
    }

    private void Save()
    {
        // Removes only the oldest record and only when the list is over the cap; each path that
        // adds a record saves right after adding one.
        if (Progressions.Count > PerformanceLabJsonStore.MaximumRecords) Progressions.RemoveAt(0);
        Store.Save(Progressions);
    }

    /// <summary>
    /// Refusals are returned to the caller but never stored.
    /// </summary>
    private static PerformanceLabGpuProgressionResult Refused(string reason) => new() { Success = false, Reason = reason, Status = PerformanceLabAutoCalibrationStatus.Failed };
}

/// <summary>
/// The GameBoost GPU auto-calibration: after a verified baseline, a preview issues a one-time
/// challenge; the confirmed start raises the core offset, then the memory offset, step by step
/// under load, keeps the last values that held, validates them together, and puts the active
/// tuning back. A completed calibration can be promoted to the GameBoost profile.
/// </summary>
public sealed class PerformanceLabAutoCalibrationEngine(
    PerformanceLabValidationService validation,
    SentinelRuntimePerformanceLabTelemetrySource telemetry,
    WindowsPerformanceLabStabilitySource stability,
    PerformanceLabAutoCalibrationStore store,
    PerformanceLabPreviewPolicy previewPolicy,
    IGpuLoadGenerator gpuStressGenerator,
    Action<string> operatorNotifier,
    PerformanceLabSettings? settings = null,
    Func<bool>? gpuLoadGeneratorLicensed = null) : PerformanceLabEngine(validation, telemetry, stability, store, previewPolicy, settings)
{
    /// <summary>
    /// Without a licence check, the built-in GPU load is never started, and the calibration
    /// measures whatever load other programs put on the GPU.
    /// </summary>
    private readonly Func<bool> _gpuLoadGeneratorLicensed = gpuLoadGeneratorLicensed ?? (() => false);
    private List<PerformanceLabAutoCalibrationResult>? _calibrations;
    /// <summary>
    /// State of the one running calibration; null when idle. While it is set, a second preview or
    /// start and the GameBoost reset are refused.
    /// </summary>
    private Search? _search;

    public IGpuLoadGenerator GpuStressGenerator { get; } = gpuStressGenerator;
    public Action<string> OperatorNotifier { get; } = operatorNotifier;

    /// <summary>
    /// Loaded lazily from the calibration store; ReconcileLocked replaces it.
    /// </summary>
    private List<PerformanceLabAutoCalibrationResult> Calibrations => _calibrations ??= Store.Load<PerformanceLabAutoCalibrationResult>();

    /// <summary>
    /// Issues the one-time challenge that a Start must repeat; nothing is written to the GPU here.
    /// </summary>
    public PerformanceLabAutoCalibrationPreview Preview(string? baselineSessionId, double searchStepSeconds, double finalValidationSeconds)
    {
        lock (Sync)
        {
            // Checks run in order and the first failure is returned: a calibration already
            // running, an unknown baseline, a baseline not Completed, a bad step or final
            // duration, then no tunable GPU.
            var reason = _search is not null ? "Une calibration est déjà en cours."
                : baselineSessionId is null || !Validation.Baselines.TryGetValue(baselineSessionId, out var baseline) ? "Mesure de référence inconnue."
                : baseline.Status != PerformanceLabOrchestrationStatus.Completed ? "La mesure de référence n'est pas vérifiée."
                : !ValidSeconds(searchStepSeconds) || !ValidSeconds(finalValidationSeconds) ? "Durée d'étape ou de validation finale invalide."
                : Validation.ReadGpuTuning() is null ? "Aucun GPU réglable : " + Validation.Provider.Name + "."
                : null;
            if (reason is not null) return new PerformanceLabAutoCalibrationPreview { Success = false, Reason = reason };

            // A new preview replaces a challenge nobody used.
            Calibrations.RemoveAll(calibration => calibration.Status == PerformanceLabAutoCalibrationStatus.Ready);
            // Each preview stores a Ready record with its own challenge id and expiry. The
            // confirmation text ends in six random hex characters from a cryptographic generator,
            // so it cannot be derived from the ids.
            var calibration = new PerformanceLabAutoCalibrationResult
            {
                Success = true,
                CalibrationId = Guid.NewGuid().ToString("N"),
                Status = PerformanceLabAutoCalibrationStatus.Ready,
                BaselineSessionId = baselineSessionId,
                ChallengeId = Guid.NewGuid().ToString("N"),
                ConfirmationText = "CALIBRER-GPU-" + RandomNumberGenerator.GetHexString(6),
                ChallengeExpiresAtUtc = DateTime.UtcNow.AddSeconds(Settings.ChallengeLifetimeSeconds),
                SearchStepSeconds = searchStepSeconds,
                FinalValidationSeconds = finalValidationSeconds
            };
            Calibrations.Add(calibration);
            Save();
            // Counts every step up to each maximum. A 150 MHz core maximum in 25 MHz steps gives
            // 6, and 500 MHz memory in 100 MHz steps gives 5; with 30 s steps and 120 s of final
            // validation that is 11 × 30 + 120 = 450 s. A search stops earlier at its first
            // failure, and repeated final attempts are not counted.
            var steps = Math.Ceiling(Settings.CoreOffsetMaximumMhz / Settings.CoreOffsetStepMhz) + Math.Ceiling(Settings.MemoryOffsetMaximumMhz / Settings.MemoryOffsetStepMhz);
            return new PerformanceLabAutoCalibrationPreview
            {
                Success = true,
                CalibrationId = calibration.CalibrationId,
                ChallengeId = calibration.ChallengeId,
                ConfirmationText = calibration.ConfirmationText,
                ExpiresAtUtc = calibration.ChallengeExpiresAtUtc,
                EstimatedSeconds = steps * searchStepSeconds + finalValidationSeconds
            };
        }
    }

    /// <summary>Starts the previewed calibration when the challenge and its confirmation text match.</summary>
    public PerformanceLabAutoCalibrationResult Start(string? challengeId, string? confirmationText)
    {
        lock (Sync)
        {
            if (_search is not null) return Refused("Une calibration est déjà en cours.");
            // Only a Ready record matches, so a challenge is usable once: Start turns it Running,
            // and a new preview deletes it.
            var index = Calibrations.FindIndex(calibration => calibration.Status == PerformanceLabAutoCalibrationStatus.Ready && challengeId is not null && calibration.ChallengeId == challengeId);
            if (index < 0) return Refused("Défi de confirmation inconnu ou déjà utilisé.");
            var calibration = Calibrations[index];
            // An expired challenge is deleted, so a retry with the same id reports it as unknown
            // rather than expired.
            if (calibration.ChallengeExpiresAtUtc < DateTime.UtcNow)
            {
                Calibrations.RemoveAt(index);
                Save();
                return Refused("Défi de confirmation expiré : refaites l'aperçu.");
            }

            // Ordinal, case-sensitive comparison with the exact previewed text; a wrong text
            // leaves the challenge Ready for another try until it expires.
            if (!string.Equals(calibration.ConfirmationText, confirmationText, StringComparison.Ordinal)) return Refused("Texte de confirmation incorrect.");
            // The tuning is read again here and becomes OriginalTuning, the base every candidate
            // is built on.
            if (Validation.ReadGpuTuning() is not { } original) return Refused("Aucun GPU réglable : " + Validation.Provider.Name + ".");

            // The search opens on the core offset at one step; Core and Memory, the retained
            // values, start at zero.
            var search = new Search(calibration.CalibrationId!, BeginStep(calibration.SearchStepSeconds)) { Target = Settings.CoreOffsetStepMhz };
            try
            {
                // Candidate offsets are absolute, not added to the current ones: the first
                // candidate sets the core offset to one step and the memory offset to 0.
                search.SessionId = Validation.StartSession("auto-calibration " + search.Id, Candidate(original, search.Target, 0)).Id;
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or NotSupportedException)
            {
                return Refused(exception.Message);
            }

            // The load generator starts only after the session holds the first candidate; its
            // failure does not stop the calibration, which then relies on outside load and records
            // why.
            var (generatorActive, generatorReason) = StartGenerator();
            // Turning the record Running uses up the challenge.
            calibration = Calibrations[index] = calibration with
            {
                Status = PerformanceLabAutoCalibrationStatus.Running,
                StartedAtUtc = DateTime.UtcNow,
                ValidationSessionId = search.SessionId,
                OriginalTuning = original,
                CurrentControl = PerformanceLabCandidateControl.CoreOffsetMhz,
                CurrentTargetValue = search.Target,
                GeneratorActive = generatorActive,
                GeneratorStatusReason = generatorReason
            };
            _search = search;
            Save();
            OperatorNotifier($"Auto-calibration {search.Id} démarrée ({(generatorActive ? "charge de test Sentinel" : generatorReason)}).");
            return calibration;
        }
    }

    public PerformanceLabAutoCalibrationResult Poll(string? calibrationId)
    {
        lock (Sync) return Find(calibrationId) ?? Refused("Calibration inconnue.");
    }

    public PerformanceLabAutoCalibrationResult Cancel(string? calibrationId)
    {
        lock (Sync)
        {
            // Only the running calibration can be canceled; ending it restores the active profile
            // through EndSession.
            if (_search is not null && _search.Id == calibrationId)
            {
                End(PerformanceLabAutoCalibrationStatus.Canceled, "Calibration annulée : profil actif restauré.");
                return Find(calibrationId)!;
            }

            // A known but idle calibration comes back unchanged apart from Success false and the
            // reason.
            return Find(calibrationId) is { } calibration
                ? calibration with { Success = false, Reason = "La calibration n'est pas en cours." }
                : Refused("Calibration inconnue.");
        }
    }

    /// <summary>Writes the values a completed calibration retained into the GameBoost profile.</summary>
    public PerformanceLabAutoCalibrationPromotion Promote(string? calibrationId)
    {
        lock (Sync)
        {
            // The last record with the id is used; a null id never matches.
            var index = Calibrations.FindLastIndex(calibration => calibration.CalibrationId == calibrationId && calibrationId is not null);
            if (index < 0) return new PerformanceLabAutoCalibrationPromotion(false, "Calibration inconnue.", null);
            var calibration = Calibrations[index];
            // Results are set only when the final validation passes, and promotion also needs the
            // restore to have confirmed Completed.
            if (calibration.Status != PerformanceLabAutoCalibrationStatus.Completed) return new PerformanceLabAutoCalibrationPromotion(false, "Seule une calibration terminée peut être promue.", null);
            if (calibration.Promoted) return new PerformanceLabAutoCalibrationPromotion(false, "Cette calibration est déjà promue.", null);

            // The profile gets only the two offsets from the Gpu and Vram results; every other
            // field of the new tuning is left unset, and a missing result leaves its offset null.
            var tuning = new GpuTuningDefinition
            {
                CoreClockOffsetMhz = calibration.Results.FirstOrDefault(result => result.Control == PerformanceLabCandidateControl.Gpu)?.RetainedValue,
                MemoryClockOffsetMhz = calibration.Results.FirstOrDefault(result => result.Control == PerformanceLabCandidateControl.Vram)?.RetainedValue
            };
            Validation.Profiles.SetGameBoostGpuTuning(tuning);
            // Marked Promoted so the same calibration cannot be written twice.
            Calibrations[index] = calibration with { Promoted = true };
            Save();
            OperatorNotifier($"Auto-calibration {calibrationId} promue au profil GameBoost.");
            return new PerformanceLabAutoCalibrationPromotion(true, $"Profil GameBoost : cœur +{tuning.CoreClockOffsetMhz} MHz, mémoire +{tuning.MemoryClockOffsetMhz} MHz.", tuning);
        }
    }

    public PerformanceLabGameBoostResetResult ResetGameBoostProfile()
    {
        lock (Sync)
        {
            // The reset is refused while a calibration runs.
            return _search is not null
                ? new PerformanceLabGameBoostResetResult(false, "Une calibration est en cours.")
                : Validation.ResetGameBoostProfile();
        }
    }

    protected override void TickLocked()
    {
        if (_search is not { } search) return;
        var index = IndexOf(search.Id);
        // A session that was restored or failed elsewhere ends the calibration as Failed, with the
        // session's reason.
        if (Validation.GetSession(search.SessionId) is not { Status: PerformanceLabSessionStatus.Active })
        {
            End(PerformanceLabAutoCalibrationStatus.Failed, "Réglage restauré par le watchdog : " + Validation.GetSession(search.SessionId)?.Reason);
            return;
        }

        var (verdict, reason) = Evaluate(search.Watch);
        Calibrations[index] = Calibrations[index] with { ValidationProgress = search.Watch.Progress() };
        // NoLoad fails the whole calibration; Passed and Unstable both go to Conclude, which
        // records the step and moves on.
        if (verdict == PerformanceLabStepVerdict.NoLoad) End(PerformanceLabAutoCalibrationStatus.Failed, reason);
        else if (verdict != PerformanceLabStepVerdict.Pending) Conclude(search, verdict == PerformanceLabStepVerdict.Passed, reason);
    }

    protected override IReadOnlyList<string> EndForShutdownLocked(string reason)
    {
        if (_search is not { } search) return [];
        End(PerformanceLabAutoCalibrationStatus.Restored, reason);
        // Returns the session id from the search captured before End cleared it.
        return [search.SessionId];
    }

    protected override void ReconcileLocked()
    {
        _calibrations = Store.Load<PerformanceLabAutoCalibrationResult>();
        // Expired unused challenges are dropped; Ready ones still within their lifetime survive
        // the restart.
        Calibrations.RemoveAll(calibration => calibration.Status == PerformanceLabAutoCalibrationStatus.Ready && calibration.ChallengeExpiresAtUtc < DateTime.UtcNow);
        for (var index = 0; index < Calibrations.Count; index++)
        {
            if (Calibrations[index] is not { Status: PerformanceLabAutoCalibrationStatus.Running } interrupted) continue;
            // EndSession returns Restored only when the restore is confirmed, and the reason below
            // is chosen from that.
            var status = EndSession(interrupted.ValidationSessionId, PerformanceLabAutoCalibrationStatus.Restored, "Calibration interrompue par un arrêt du service.");
            Calibrations[index] = interrupted with
            {
                Status = status,
                Reason = status == PerformanceLabAutoCalibrationStatus.Restored
                    ? "Calibration interrompue par un arrêt du service : profil actif restauré au démarrage."
                    : "Calibration interrompue par un arrêt du service : restauration non confirmée.",
                EndedAtUtc = DateTime.UtcNow
            };
        }

        Save();
    }

    /// <summary>The step (or final attempt) ended: record it, then hold the next candidate or finish.</summary>
    private void Conclude(Search search, bool passed, string reason)
    {
        // Called from Tick with a step verdict, and from Hold when a write is refused, so it may
        // run several times within one tick.
        var index = IndexOf(search.Id);
        var calibration = Calibrations[index];
        // In final validation, each attempt is recorded with its number and the core and memory
        // values held together.
        if (search.Final)
        {
            calibration = calibration with
            {
                FinalValidationAttempts = [.. calibration.FinalValidationAttempts, new PerformanceLabFinalValidationAttempt(calibration.FinalValidationAttempts.Count + 1, search.Core, search.Memory, passed, reason)]
            };
            Calibrations[index] = calibration;
            // Results are written before End so they are saved with the Completed record.
            if (passed)
            {
                Calibrations[index] = calibration with
                {
                    Results = [new PerformanceLabControlResult(PerformanceLabCandidateControl.Gpu, search.Core), new PerformanceLabControlResult(PerformanceLabCandidateControl.Vram, search.Memory)]
                };
                End(PerformanceLabAutoCalibrationStatus.Completed, $"Calibration terminée : cœur +{search.Core} MHz, mémoire +{search.Memory} MHz.");
                return;
            }

            // FinalValidationMaximumAttempts counts every attempt, the first included; with 3, the
            // third failure ends the run as Failed.
            if (calibration.FinalValidationAttempts.Count >= Settings.FinalValidationMaximumAttempts)
            {
                End(PerformanceLabAutoCalibrationStatus.Failed, $"Validation finale échouée après {calibration.FinalValidationAttempts.Count} tentatives : {reason}.");
                return;
            }

            // Back off one step, memory first, and validate again.
            if (search.Memory > 0) search.Memory = Math.Max(0, search.Memory - Settings.MemoryOffsetStepMhz);
            else search.Core = Math.Max(0, search.Core - Settings.CoreOffsetStepMhz);
        }
        else
        {
            // In the search phase, CoreDone tells which control the current Target belongs to.
            var control = search.CoreDone ? PerformanceLabCandidateControl.MemoryOffsetMhz : PerformanceLabCandidateControl.CoreOffsetMhz;
            Calibrations[index] = calibration = calibration with { Steps = [.. calibration.Steps, new PerformanceLabStepResult(control, search.Target, passed, reason)] };
            // A passing step raises the retained value to the target; a failing one leaves the
            // previous retained value, or zero if no step held.
            var core = control == PerformanceLabCandidateControl.CoreOffsetMhz;
            if (passed)
            {
                if (core) search.Core = search.Target;
                else search.Memory = search.Target;
            }

            var next = search.Target + (core ? Settings.CoreOffsetStepMhz : Settings.MemoryOffsetStepMhz);
            // The search climbs only while each step passes and the next target stays within the
            // inclusive maximum. With a 25 MHz step and a 150 MHz maximum, passes up to 150 stop
            // the core search at 150, and a failure at 100 stops it with 75 retained.
            if (passed && next <= (core ? Settings.CoreOffsetMaximumMhz : Settings.MemoryOffsetMaximumMhz))
            {
                Hold(search, index, control, next);
                return;
            }

            // When the core search ends, by failure or at the maximum, memory starts at one memory
            // step on the retained core; when memory ends, control falls through to final
            // validation.
            if (core)
            {
                search.CoreDone = true;
                Hold(search, index, PerformanceLabCandidateControl.MemoryOffsetMhz, Settings.MemoryOffsetStepMhz);
                return;
            }
        }

        // After a failed final attempt, the backed-off values are validated again. Core 75 with
        // memory 300 and 100 MHz memory steps retries at 75/200, then 75/100, then 75/0, and only
        // then lowers the core; two zero offsets are retried unchanged until the attempt limit.
        search.Final = true;
        Hold(search, index, null, null);
    }

    /// <summary>Writes the next candidate (a search step, or the retained values when control is null) and starts watching it.</summary>
    private void Hold(Search search, int index, PerformanceLabCandidateControl? control, double? target)
    {
        // Reads the record afresh, since Conclude may have just changed it.
        var calibration = Calibrations[index];
        // A null target, used for final validation, zeroes Target; the final candidate uses Core
        // and Memory instead.
        search.Target = target ?? 0;
        // Search steps are held for SearchStepSeconds and final validation for
        // FinalValidationSeconds, each with its own sample requirement.
        search.Watch = BeginStep(control is null ? calibration.FinalValidationSeconds : calibration.SearchStepSeconds);
        // In final validation the record keeps the last control and target of the search, and the
        // previous step's progress snapshot is cleared.
        Calibrations[index] = calibration with
        {
            CurrentControl = control ?? calibration.CurrentControl,
            CurrentTargetValue = target ?? calibration.CurrentTargetValue,
            InFinalValidation = control is null,
            ValidationProgress = null
        };
        // The record is saved before the candidate is written to the GPU.
        Save();
        // Core steps test the target with memory at 0, memory steps test the target on top of the
        // retained core, and the final candidate combines both retained values.
        var candidate = control switch
        {
            PerformanceLabCandidateControl.CoreOffsetMhz => Candidate(calibration.OriginalTuning!, search.Target, 0),
            PerformanceLabCandidateControl.MemoryOffsetMhz => Candidate(calibration.OriginalTuning!, search.Core, search.Target),
            _ => Candidate(calibration.OriginalTuning!, search.Core, search.Memory)
        };
        // A refused write counts as a failed step or attempt and goes straight back to Conclude.
        // The recursion ends because each failure either moves to the next phase or uses up a
        // final attempt.
        if (TryApply(search.SessionId, candidate) is { } refused) Conclude(search, false, refused);
    }

    private void End(PerformanceLabAutoCalibrationStatus status, string reason)
    {
        var search = _search!;
        var index = IndexOf(search.Id);
        var calibration = Calibrations[index];
        // The generator is stopped only when it was recorded as started.
        if (calibration.GeneratorActive) GpuStressGenerator.Stop();
        // The stored status is the one EndSession returns, so a requested Completed can become
        // RecoveryRequired.
        status = EndSession(search.SessionId, status, reason);
        Calibrations[index] = calibration with { Status = status, Reason = reason, EndedAtUtc = DateTime.UtcNow, InFinalValidation = false };
        // Cleared before saving and notifying, so the engine is idle by the time the operator is
        // told of the ending.
        _search = null;
        Save();
        OperatorNotifier($"Auto-calibration {search.Id} : {status}. {reason}");
    }

    /// <summary>The Sentinel test load runs only when licensed and available; otherwise the load of a game or another program is measured.</summary>
    private (bool Active, string? Reason) StartGenerator()
    {
        // The licence is checked first, then availability; any reason returned here is stored on
        // the record and shown in the start notice.
        if (!_gpuLoadGeneratorLicensed()) return (false, "Charge de test Sentinel non incluse dans la licence (GpuLoadGenerator) : la charge du jeu ou d'une autre application est mesurée.");
        if (!GpuStressGenerator.IsAvailable) return (false, GpuStressGenerator.GetDiagnostics().Reason);
        try
        {
            // A start failure other than running out of memory is reported as a reason, and the
            // calibration continues without the generator.
            GpuStressGenerator.Start();
            return (true, null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return (false, exception.Message);
        }
    }

    /// <summary>
    /// Both offsets are set as absolute values, and every other field keeps the value read at
    /// start.
    /// </summary>
    private static GpuTuningDefinition Candidate(GpuTuningDefinition original, double core, double memory) =>
        original with { CoreClockOffsetMhz = core, MemoryClockOffsetMhz = memory };

    private PerformanceLabAutoCalibrationResult? Find(string? calibrationId) =>
        calibrationId is null ? null : Calibrations.LastOrDefault(calibration => calibration.CalibrationId == calibrationId);

    /// <summary>
    /// Returns -1 when the id is missing; callers pass the running search's id, whose record Start
    /// stored.
    /// </summary>
    private int IndexOf(string calibrationId) => Calibrations.FindLastIndex(calibration => calibration.CalibrationId == calibrationId);

    private void Save()
    {
        // Same one-record cap as the progression engine.
        if (Calibrations.Count > PerformanceLabJsonStore.MaximumRecords) Calibrations.RemoveAt(0);
        Store.Save(Calibrations);
    }

    private static PerformanceLabAutoCalibrationResult Refused(string reason) => new() { Success = false, Reason = reason, Status = PerformanceLabAutoCalibrationStatus.Failed };

    /// <summary>
    /// Mutable state of the running search, changed in place by Conclude and Hold while the lock is
    /// held.
    /// </summary>
    private sealed class Search(string id, PerformanceLabStepWatch watch)
    {
        public string Id { get; } = id;
        public string SessionId { get; set; } = string.Empty;
        public PerformanceLabStepWatch Watch { get; set; } = watch;
        /// <summary>
        /// Value under test in the current step; zero during final validation.
        /// </summary>
        public double Target { get; set; }
        /// <summary>
        /// Last core offset that passed a search step, later lowered by final back-offs.
        /// </summary>
        public double Core { get; set; }
        /// <summary>
        /// Last memory offset that passed, lowered first when a final attempt fails.
        /// </summary>
        public double Memory { get; set; }
        /// <summary>
        /// Set when the core search ends; later steps test memory.
        /// </summary>
        public bool CoreDone { get; set; }
        /// <summary>
        /// Set once the search ends; from then on, Tick verdicts count as final attempts.
        /// </summary>
        public bool Final { get; set; }
    }
}
