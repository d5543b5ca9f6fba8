/*
 * Checks PerformanceComparer verdicts on synthetic frame-time runs. The runs come from Run, which
 * uses a seeded generator so every comparison is reproducible. The tests cover faster, slower and
 * unchanged pairs, the exclusion of an outlying run from a group, and how the spread of earlier
 * runs widens the confidence interval.
 */
using Sentinel.Core.PerformanceTest;

namespace Sentinel.Tests.PerformanceTest;

public sealed class PerformanceComparerTests
{
    [Fact]
    public void Verdicts_follow_a_change_above_the_minimum_effect_and_outlying_runs_are_left_out()
    {
        var slow = Run(frameMs: 10, seconds: 120, seed: 1);
        var fast = Run(frameMs: 9, seconds: 120, seed: 2);

        // Going from 10 ms to 9 ms frames raises fps by about 1000/9 ÷ 1000/10 − 1 ≈ 11.1 %,
        // inside the 10–12.5 % range checked below.
        var faster = PerformanceComparer.Compare([slow], [fast]);
        var slower = PerformanceComparer.Compare([fast], [slow]);
        var same = PerformanceComparer.Compare([slow], [slow]);
        // The 14 ms run stands apart from the two 10 ms runs and is excluded, leaving two runs on
        // each side and a RunsExcluded warning.
        var groups = PerformanceComparer.Compare([slow, Run(10, 120, 3), Run(14, 120, 4)], [fast, Run(9, 120, 5)]);

        Assert.Equal(OverallVerdict.BFaster, faster.Verdict);
        Assert.Equal(MetricVerdict.Faster, faster.Metrics[0].Verdict);
        Assert.InRange(faster.Metrics[0].DeltaPercent, 10, 12.5);
        Assert.Empty(faster.Warnings);
        Assert.Equal(OverallVerdict.AFaster, slower.Verdict);
        Assert.Equal(OverallVerdict.NoReliableChange, same.Verdict);
        Assert.All(same.Metrics, metric => Assert.Equal(0, metric.DeltaPercent));
        Assert.Equal((2, 2), (groups.BaselineRuns, groups.CandidateRuns));
        Assert.Contains(nameof(ComparisonWarning.RunsExcluded), groups.Warnings);
        Assert.Equal(OverallVerdict.BFaster, groups.Verdict);
    }

    [Fact]
    public void Spread_of_earlier_runs_widens_the_interval_and_is_reported()
    {
        var baseline = Run(10, 120, 1);
        var candidate = Run(9.5, 120, 2);

        // These prior results spread less than the typical noise, so the comparer keeps its
        // typical average and adds no PriorNoise warning.
        var quiet = PerformanceComparer.Compare([baseline], [candidate], [100, 100.5, 99.5]);
        // For 80, 100 and 120 the test expects a measured spread of 20 %. That spread is then used
        // as the between-run noise and widens the interval more than threefold, so the metric
        // verdict becomes Inconclusive.
        var noisy = PerformanceComparer.Compare([baseline], [candidate], [80, 100, 120]);

        Assert.Equal(PerformanceComparer.TypicalBetweenRunNoise.AveragePercent, quiet.BetweenRunNoisePercent);
        Assert.DoesNotContain(nameof(ComparisonWarning.PriorNoise), quiet.Warnings);
        Assert.Equal(20, noisy.MeasuredRunSpreadPercent, tolerance: 1e-9);
        Assert.Equal(20, noisy.BetweenRunNoisePercent, tolerance: 1e-9);
        Assert.Contains(nameof(ComparisonWarning.PriorNoise), noisy.Warnings);
        Assert.True(noisy.Metrics[0].CiHighPercent - noisy.Metrics[0].CiLowPercent > 3 * (quiet.Metrics[0].CiHighPercent - quiet.Metrics[0].CiLowPercent));
        Assert.Equal(MetricVerdict.Inconclusive, noisy.Metrics[0].Verdict);
    }

    /// <summary>Frame times around one value, each within 5 %, for the given length.</summary>
    internal static IReadOnlyList<double> Run(double frameMs, double seconds, int seed)
    {
        // A fixed seed makes each run identical on every test run. Each frame is frameMs times a
        // factor between 0.95 and 1.05.
        var random = new Random(seed);
        var frames = new List<double>();
        for (var elapsed = 0.0; elapsed < seconds * 1000;)
        {
            var frame = frameMs * (0.95 + random.NextDouble() * 0.1);
            frames.Add(frame);
            // The loop stops once the accumulated time reaches the length, so the last frame may
            // push the total a little past it.
            elapsed += frame;
        }

        return frames;
    }
}
