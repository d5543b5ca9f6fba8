namespace Sentinel.Core.PerformanceTest;

/// <summary>What the service knows of the game while a test records; kept with each session.</summary>
public sealed record PerformanceTestContext(bool GameRenderBandwidthRunning, bool GameModeEnabled, int? ManagedGameProcessId)
{
    public bool GameBoostTuningApplied { get; init; }

    public int? MemorySpeedMhz { get; init; }
}

public enum PerformanceTestState
{
    Unavailable,
    Idle,
    Ready,
    Starting,
    Recording,
    Finalizing
}

/// <summary>The recorder's state; Code is the outcome of the last action (UI.PerfTest.Code.*).</summary>
public sealed record PerformanceTestStatus(
    PerformanceTestState State,
    string? Code,
    string? Application,
    double ElapsedSeconds,
    string? LastSessionId);

/// <summary>One recorded test: what was measured, when, in which setup, and its statistics.</summary>
public sealed record PerformanceSessionSummary
{
    public string Id { get; init; } = string.Empty;

    public string? Label { get; init; }

    public string Application { get; init; } = string.Empty;

    public int? ProcessId { get; init; }

    public DateTime StartedUtc { get; init; }

    public double DurationSeconds { get; init; }

    public bool Automatic { get; init; }

    /// <summary>The recording was cut short (the service stopped or failed while it ran).</summary>
    public bool Truncated { get; init; }

    public PerformanceTestContext Context { get; init; } = new(false, false, null);

    public PerformanceStatistics? Statistics { get; init; }
}

/// <summary>
/// A capture's frame-rate figures. The lows are the rates of the 99th and 99.9th percentile frame
/// times; a hitch is a frame over three times the median, a stuttering frame one over 1.5 times.
/// </summary>
public sealed record PerformanceStatistics(
    double AverageFps,
    double Low1PercentFps,
    double Low01PercentFps,
    double P99FrameTimeMs,
    int HitchCount,
    double StutterPercent,
    int FrameCount)
{
    public static PerformanceStatistics? FromFrames(IReadOnlyList<double> frameTimesMs)
    {
        if (frameTimesMs.Count == 0) return null;
        var sorted = frameTimesMs.Order().ToArray();
        var median = Percentile(sorted, 0.5);
        var p99 = Percentile(sorted, 0.99);
        return new PerformanceStatistics(
            AverageFps: frameTimesMs.Count * 1000 / frameTimesMs.Sum(),
            Low1PercentFps: 1000 / p99,
            Low01PercentFps: 1000 / Percentile(sorted, 0.999),
            P99FrameTimeMs: p99,
            HitchCount: frameTimesMs.Count(ms => ms > 3 * median),
            StutterPercent: 100.0 * frameTimesMs.Count(ms => ms > 1.5 * median) / frameTimesMs.Count,
            FrameCount: frameTimesMs.Count);
    }

    /// <summary>Nearest-rank percentile of an ascending, non-empty list.</summary>
    public static double Percentile(IReadOnlyList<double> sorted, double fraction) =>
        sorted[Math.Clamp((int)Math.Ceiling(fraction * sorted.Count) - 1, 0, sorted.Count - 1)];
}

/// <summary>Every frame time of a session, in capture order, and its distribution.</summary>
public sealed record FrameSeries(IReadOnlyList<double> FrameTimesMs, double MeanMs, double MedianMs, double P99Ms, double WorstMs)
{
    public static FrameSeries FromFrames(IReadOnlyList<double> frameTimesMs)
    {
        var sorted = frameTimesMs.Order().ToArray();
        return sorted.Length == 0
            ? new FrameSeries(frameTimesMs, 0, 0, 0, 0)
            : new FrameSeries(
                frameTimesMs,
                sorted.Average(),
                PerformanceStatistics.Percentile(sorted, 0.5),
                PerformanceStatistics.Percentile(sorted, 0.99),
                sorted[^1]);
    }
}

/// <summary>The live frame rate of the detected game; Code is off, starting, waiting, running, capture_missing or failed.</summary>
public sealed record LiveFpsStatus(string Code, string? Application, double? Fps, double? Low1PercentFps, double? FrameTimeMs);

public enum MetricVerdict
{
    Faster,
    Slower,
    Inconclusive,
    NoReliableChange
}

/// <summary>A is the baseline side, B the candidate.</summary>
public enum OverallVerdict
{
    AFaster,
    BFaster,
    Mixed,
    Inconclusive,
    NoReliableChange,
    InsufficientEvidence
}

public enum ComparisonWarning
{
    ShortSession,
    LargeDifference,
    TooFewBlocks,
    BetweenRunNoise,
    FewRuns,
    PriorNoise,
    SingleRunGroup,
    RunsExcluded
}

/// <summary>One metric on both sides: the change in percent and its confidence interval.</summary>
public sealed record MetricComparison(
    string Metric,
    double Baseline,
    double Candidate,
    double DeltaPercent,
    double CiLowPercent,
    double CiHighPercent,
    MetricVerdict Verdict);

/// <summary>
/// Baseline (A) against candidate (B). Warnings hold <see cref="ComparisonWarning"/> names; the
/// percentages are of the baseline; ConfidenceLevel is a fraction.
/// </summary>
public sealed record PerformanceComparison(
    OverallVerdict Verdict,
    IReadOnlyList<MetricComparison> Metrics,
    IReadOnlyList<string> Warnings,
    int BaselineRuns,
    int CandidateRuns,
    double BlockSeconds,
    double MinimumEffectPercent,
    double ConfidenceLevel,
    double BetweenRunNoisePercent,
    double MeasuredRunSpreadPercent);

/// <summary>How much runs of the same setup usually differ, per metric, in percent.</summary>
public sealed record RunToRunNoise(double AveragePercent, double Low1Percent, double Low01Percent);
