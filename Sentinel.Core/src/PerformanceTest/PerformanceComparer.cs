namespace Sentinel.Core.PerformanceTest;

/// <summary>
/// Compares the runs of two setups. Each run is cut into blocks of equal length; a side's value is
/// the mean of its runs. The confidence interval of a change adds the run-to-run noise (measured
/// when runs allow it, never below the typical noise) to the spread between a run's blocks.
/// </summary>
public static class PerformanceComparer
{
    public static readonly RunToRunNoise TypicalBetweenRunNoise = new(AveragePercent: 3, Low1Percent: 6, Low01Percent: 10);

    public const double MinimumEffectPercent = 2;
    public const double ConfidenceLevel = 0.95;
    private const double Z = 1.96;
    private const int MinimumBlocks = 8;
    private const int RecommendedRuns = 5;
    private const double ShortSessionSeconds = 60;
    private const double LargeDifferencePercent = 25;
    private const double OutlierPercent = 15;
    private static readonly string[] MetricNames = ["AverageFps", "Low1PercentFps", "Low01PercentFps"];

    /// <param name="priorAverageFps">Average rates of earlier runs of the same game, for a comparison of one run against one.</param>
    public static PerformanceComparison Compare(
        IReadOnlyList<IReadOnlyList<double>> baselineRuns,
        IReadOnlyList<IReadOnlyList<double>> candidateRuns,
        IReadOnlyList<double>? priorAverageFps = null)
    {
        if (baselineRuns.Count == 0 || candidateRuns.Count == 0 || baselineRuns.Concat(candidateRuns).Any(run => run.Count == 0))
        {
            throw new ArgumentException("Each side needs at least one run with frames.");
        }

        var warnings = new List<ComparisonWarning>();
        var pairwise = baselineRuns.Count == 1 && candidateRuns.Count == 1;
        var durations = baselineRuns.Concat(candidateRuns).Select(run => run.Sum() / 1000).ToArray();
        var blockSeconds = Math.Clamp(Math.Floor(durations.Min() / 16), 2, 10);
        if (durations.Any(seconds => seconds < ShortSessionSeconds)) warnings.Add(ComparisonWarning.ShortSession);

        var baseline = Side(baselineRuns, blockSeconds, warnings);
        var candidate = Side(candidateRuns, blockSeconds, warnings);
        if (baseline.Sum(run => run.Blocks.Count) < MinimumBlocks || candidate.Sum(run => run.Blocks.Count) < MinimumBlocks)
        {
            warnings.Add(ComparisonWarning.TooFewBlocks);
        }

        if (!pairwise && Math.Min(baseline.Count, candidate.Count) == 1) warnings.Add(ComparisonWarning.SingleRunGroup);
        if (!pairwise && Math.Min(baseline.Count, candidate.Count) < RecommendedRuns) warnings.Add(ComparisonWarning.FewRuns);

        // Spread of the average rate between runs of one setup: within each group, or, for one run
        // against one, among the earlier runs of the game.
        var measured = pairwise ? Spread([priorAverageFps ?? []]) : Spread([baseline.Select(run => run.Values[0]).ToArray(), candidate.Select(run => run.Values[0]).ToArray()]);
        if (measured > TypicalBetweenRunNoise.AveragePercent)
        {
            warnings.Add(pairwise ? ComparisonWarning.PriorNoise : ComparisonWarning.BetweenRunNoise);
        }

        var noiseFactor = Math.Max(1, measured / TypicalBetweenRunNoise.AveragePercent);
        double[] typical = [TypicalBetweenRunNoise.AveragePercent, TypicalBetweenRunNoise.Low1Percent, TypicalBetweenRunNoise.Low01Percent];
        var metrics = new List<MetricComparison>();
        for (var metric = 0; metric < MetricNames.Length; metric++)
        {
            var a = baseline.Average(run => run.Values[metric]);
            var b = candidate.Average(run => run.Values[metric]);
            var delta = (b - a) / a * 100;
            var noise = typical[metric] * noiseFactor;
            var se = Math.Sqrt(SideVariance(baseline, metric, noise) + SideVariance(candidate, metric, noise));
            var (low, high) = (delta - Z * se, delta + Z * se);
            // A change counts when it reaches the minimum effect and its interval leaves out zero.
            var verdict = Math.Abs(delta) < MinimumEffectPercent ? MetricVerdict.NoReliableChange
                : low > 0 ? MetricVerdict.Faster
                : high < 0 ? MetricVerdict.Slower
                : MetricVerdict.Inconclusive;
            metrics.Add(new MetricComparison(MetricNames[metric], a, b, delta, low, high, verdict));
        }

        if (Math.Abs(metrics[0].DeltaPercent) > LargeDifferencePercent) warnings.Add(ComparisonWarning.LargeDifference);

        var faster = metrics.Any(metric => metric.Verdict == MetricVerdict.Faster);
        var slower = metrics.Any(metric => metric.Verdict == MetricVerdict.Slower);
        var overall = warnings.Contains(ComparisonWarning.TooFewBlocks) ? OverallVerdict.InsufficientEvidence
            : faster && slower ? OverallVerdict.Mixed
            : faster ? OverallVerdict.BFaster
            : slower ? OverallVerdict.AFaster
            : metrics.All(metric => metric.Verdict == MetricVerdict.NoReliableChange) ? OverallVerdict.NoReliableChange
            : OverallVerdict.Inconclusive;

        return new PerformanceComparison(
            overall,
            metrics,
            warnings.Distinct().Select(warning => warning.ToString()).ToArray(),
            baseline.Count,
            candidate.Count,
            blockSeconds,
            MinimumEffectPercent,
            ConfidenceLevel,
            TypicalBetweenRunNoise.AveragePercent * noiseFactor,
            measured);
    }

    /// <summary>The runs of one side; with three runs or more, a run far from the side's median is left out.</summary>
    private static IReadOnlyList<Run> Side(IReadOnlyList<IReadOnlyList<double>> frames, double blockSeconds, List<ComparisonWarning> warnings)
    {
        var runs = frames.Select(run => new Run(Values(run), Blocks(run, blockSeconds))).ToArray();
        if (runs.Length < 3) return runs;
        var median = PerformanceStatistics.Percentile(runs.Select(run => run.Values[0]).Order().ToArray(), 0.5);
        var kept = runs.Where(run => Math.Abs(run.Values[0] / median - 1) * 100 <= OutlierPercent).ToArray();
        if (kept.Length < runs.Length) warnings.Add(ComparisonWarning.RunsExcluded);
        return kept;
    }

    private static double[] Values(IReadOnlyList<double> frames)
    {
        var statistics = PerformanceStatistics.FromFrames(frames)!;
        return [statistics.AverageFps, statistics.Low1PercentFps, statistics.Low01PercentFps];
    }

    private static IReadOnlyList<double[]> Blocks(IReadOnlyList<double> frames, double blockSeconds)
    {
        var blocks = new List<double[]>();
        var block = new List<double>();
        var elapsed = 0.0;
        foreach (var frame in frames)
        {
            block.Add(frame);
            elapsed += frame;
            if (elapsed < blockSeconds * 1000) continue;
            blocks.Add(Values(block));
            block.Clear();
            elapsed = 0;
        }

        return blocks;
    }

    /// <summary>Squared standard error, in percent, of a side's value: run-to-run noise plus the spread of each run's blocks.</summary>
    private static double SideVariance(IReadOnlyList<Run> runs, int metric, double noisePercent)
    {
        var withinRuns = runs.Average(run =>
        {
            var values = run.Blocks.Select(block => block[metric]).ToArray();
            return values.Length < 2 ? 0 : Variance(values) / Math.Pow(values.Average(), 2) * 10_000 / values.Length;
        });
        return (noisePercent * noisePercent + withinRuns) / runs.Count;
    }

    /// <summary>Pooled coefficient of variation, in percent, of the groups with two values or more; 0 when none has.</summary>
    private static double Spread(IReadOnlyList<IReadOnlyList<double>> groups)
    {
        var usable = groups.Where(group => group.Count >= 2).ToArray();
        if (usable.Length == 0) return 0;
        var pooled = usable.Sum(group => Variance(group) / Math.Pow(group.Average(), 2) * (group.Count - 1)) / usable.Sum(group => group.Count - 1);
        return Math.Sqrt(pooled) * 100;
    }

    private static double Variance(IReadOnlyList<double> values)
    {
        var mean = values.Average();
        return values.Sum(value => (value - mean) * (value - mean)) / (values.Count - 1);
    }

    private sealed record Run(double[] Values, IReadOnlyList<double[]> Blocks);
}
