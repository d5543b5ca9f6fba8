using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.PerformanceLab;

public enum PerformanceLabOrchestrationStatus
{
    Running,
    Completed,
    Canceled,
    Failed
}

/// <summary>
/// Ready: previewed, waiting for the confirmed start. Restored: interrupted (service stop or
/// restart) with the active profile put back. RecoveryRequired: the put-back could not be confirmed.
/// </summary>
public enum PerformanceLabAutoCalibrationStatus
{
    Ready,
    Running,
    Completed,
    Canceled,
    Failed,
    Restored,
    RecoveryRequired
}

/// <summary>What a candidate changes. Gpu and Vram name the retained values of a finished calibration.</summary>
public enum PerformanceLabCandidateControl
{
    CoreOffsetMhz,
    MemoryOffsetMhz,
    PowerLimitPercent,
    ProfileBoostPercent,
    DynamicAverageTarget,
    BalancedFineTargetMhz,
    Gpu,
    Vram
}

public enum PerformanceLabGpuLoadEvidenceReasonCode
{
    NoSample,
    LoadInsufficient,
    SpanInsufficient,
    Passed
}

public enum PerformanceLabSessionStatus
{
    Active,
    Restored,
    Failed,
    RecoveredAfterRestart,
    RecoveryRequired
}

/// <summary>
/// The search plan of the calibration and the GPU load a step must prove. The durations come with
/// each request (baseline, search step, final validation); these are the rest.
/// </summary>
public sealed record PerformanceLabSettings
{
    public double MinimumGpuLoadPercent { get; init; } = 85;
    public double CoreOffsetStepMhz { get; init; } = 25;
    public double CoreOffsetMaximumMhz { get; init; } = 200;
    public double MemoryOffsetStepMhz { get; init; } = 100;
    public double MemoryOffsetMaximumMhz { get; init; } = 1000;
    public int FinalValidationMaximumAttempts { get; init; } = 4;
    public double ChallengeLifetimeSeconds { get; init; } = 300;
}

public sealed record PerformanceLabStabilityEvent(DateTime AtUtc, string Description);

/// <summary>Whether the GPU stayed loaded long enough, over enough fresh samples, for a step to count.</summary>
public sealed record PerformanceLabGpuLoadEvidence
{
    public bool Passed { get; init; }
    public PerformanceLabGpuLoadEvidenceReasonCode ReasonCode { get; init; }
    public double? CurrentPercent { get; init; }
    public double MinimumPercent { get; init; }
    public int UsefulSamples { get; init; }
    public int RequiredSamples { get; init; }
    public double CoveredSeconds { get; init; }
    public double RequiredSeconds { get; init; }
    public double SpanSeconds { get; init; }
    public double RequiredSpanSeconds { get; init; }
}

public sealed record PerformanceLabValidationProgress(double ElapsedSeconds, double RequiredSeconds, PerformanceLabGpuLoadEvidence? GpuLoad);

public sealed record PerformanceLabControlResult(PerformanceLabCandidateControl Control, double? RetainedValue);

public sealed record PerformanceLabStepResult(PerformanceLabCandidateControl Control, double Value, bool Passed, string Reason);

public sealed record PerformanceLabFinalValidationAttempt(int Attempt, double CoreClockOffsetMhz, double MemoryClockOffsetMhz, bool Passed, string Reason);

/// <summary>A candidate tuning applied while watched; Previous is what a restore puts back.</summary>
public sealed record PerformanceLabValidationSession
{
    public string Id { get; init; } = string.Empty;
    public string Owner { get; init; } = string.Empty;
    public PerformanceLabSessionStatus Status { get; init; }
    public GpuTuningDefinition Previous { get; init; } = new();
    public GpuTuningDefinition Candidate { get; init; } = new();
    public DateTime StartedAtUtc { get; init; }
    public DateTime CandidateAppliedAtUtc { get; init; }
    public DateTime? EndedAtUtc { get; init; }
    public string? Reason { get; init; }
}

/// <summary>A baseline measurement: the GPU observed with no candidate applied.</summary>
public sealed record PerformanceLabOrchestrationResult
{
    public bool Success { get; init; }
    public string? Reason { get; init; }
    public string? SessionId { get; init; }
    public PerformanceLabOrchestrationStatus Status { get; init; }
    public bool IsRecalibration { get; init; }
    public int ObservedSampleCount { get; init; }
    public int RequiredSampleCount { get; init; }
    public double BaselineSeconds { get; init; }
    public string? GpuName { get; init; }
    public double? AverageGpuLoadPercent { get; init; }
    public double? MaximumGpuTemperatureC { get; init; }
}

public sealed record PerformanceLabAutoCalibrationPreview
{
    public bool Success { get; init; }
    public string? Reason { get; init; }
    public string? CalibrationId { get; init; }
    public string? ChallengeId { get; init; }
    public string? ConfirmationText { get; init; }
    public DateTime? ExpiresAtUtc { get; init; }
    public double EstimatedSeconds { get; init; }
}

/// <summary>One calibration as stored and as answered; Success and Reason also carry a refusal.</summary>
public sealed record PerformanceLabAutoCalibrationResult
{
    public bool Success { get; init; }
    public string? Reason { get; init; }
    public string? CalibrationId { get; init; }
    public PerformanceLabAutoCalibrationStatus Status { get; init; }
    public string? BaselineSessionId { get; init; }
    public string? ChallengeId { get; init; }
    public string? ConfirmationText { get; init; }
    public DateTime? ChallengeExpiresAtUtc { get; init; }
    public double SearchStepSeconds { get; init; }
    public double FinalValidationSeconds { get; init; }
    public DateTime? StartedAtUtc { get; init; }
    public DateTime? EndedAtUtc { get; init; }
    public string? ValidationSessionId { get; init; }
    public GpuTuningDefinition? OriginalTuning { get; init; }
    public PerformanceLabCandidateControl? CurrentControl { get; init; }
    public double? CurrentTargetValue { get; init; }
    public bool InFinalValidation { get; init; }
    public PerformanceLabValidationProgress? ValidationProgress { get; init; }
    public IReadOnlyList<PerformanceLabStepResult> Steps { get; init; } = [];
    public IReadOnlyList<PerformanceLabFinalValidationAttempt> FinalValidationAttempts { get; init; } = [];
    public IReadOnlyList<PerformanceLabControlResult> Results { get; init; } = [];
    public bool GeneratorActive { get; init; }
    public string? GeneratorStatusReason { get; init; }
    public bool Promoted { get; init; }
}

public sealed record PerformanceLabAutoCalibrationPromotion(bool Success, string? Reason, GpuTuningDefinition? Tuning);

public sealed record PerformanceLabGameBoostResetResult(bool Success, string? Reason, string? Error = null);

/// <summary>One control raised step by step until it stops holding; LastStableValue is the last that held.</summary>
public sealed record PerformanceLabGpuProgressionResult
{
    public bool Success { get; init; }
    public string? Reason { get; init; }
    public string? ProgressionId { get; init; }
    public PerformanceLabAutoCalibrationStatus Status { get; init; }
    public PerformanceLabCandidateControl Control { get; init; }
    public double StepValue { get; init; }
    public double MaximumValue { get; init; }
    public double StepSeconds { get; init; }
    public double? CurrentTargetValue { get; init; }
    public double? LastStableValue { get; init; }
    public IReadOnlyList<PerformanceLabStepResult> Steps { get; init; } = [];
    public PerformanceLabValidationProgress? ValidationProgress { get; init; }
    public string? ValidationSessionId { get; init; }
    public GpuTuningDefinition? OriginalTuning { get; init; }
    public DateTime? StartedAtUtc { get; init; }
    public DateTime? EndedAtUtc { get; init; }
}
