using Sentinel.App.Localization;
using Sentinel.Core.PerformanceTest;
using System.Globalization;

namespace Sentinel.App.PerformanceTest
{
    /// <summary>Turns the recorder's report DTOs into the text and numbers the window shows. The
    /// culture is a parameter (never ambient), so decimal separators follow the configured language
    /// instead of whatever locale the machine happens to be set to.</summary>
    public static class PerformanceTestPresentation
    {
        /// <summary>Every result code that has its own message.</summary>
        public static readonly string[] MessageCodes =
        [
            "capture_missing", "capture_untrusted",
            "no_game_detected", "invalid_game",
            "already_recording", "failed",
            "no_frames", "finished", "not_recording",
        ];

        /// <summary>Metric keys as the comparer emits them, in display order.</summary>
        public static readonly string[] MetricNames =
        [
            "AverageFps", "Low1PercentFps", "Low01PercentFps",
        ];

        /// <summary>Caveat codes as the comparer emits them.</summary>
        public static readonly string[] WarningCodes =
        [
            nameof(ComparisonWarning.ShortSession), nameof(ComparisonWarning.LargeDifference),
            nameof(ComparisonWarning.TooFewBlocks), nameof(ComparisonWarning.BetweenRunNoise),
            nameof(ComparisonWarning.FewRuns), nameof(ComparisonWarning.PriorNoise),
            nameof(ComparisonWarning.SingleRunGroup), nameof(ComparisonWarning.RunsExcluded),
        ];

        /// <summary>
        /// Enum values are joined by their member names, so renaming a verdict member changes its
        /// lookup key.
        /// </summary>
        public static string CodeKey(string code) { return "UI.PerfTest.Code." + code; }
        public static string VerdictKey(OverallVerdict verdict) { return "UI.PerfTest.Verdict." + verdict; }
        public static string MetricVerdictKey(MetricVerdict verdict) { return "UI.PerfTest.Metric." + verdict; }
        public static string MetricNameKey(string metric) { return "UI.PerfTest.Metric." + metric; }

        /// <summary>The UI key for a warning code, or null for one we do not recognise.</summary>
        public static string? WarningKey(string warning)
        {
            return warning switch
            {
                nameof(ComparisonWarning.ShortSession) => "UI.PerfTest.Warn.ShortSession",
                nameof(ComparisonWarning.LargeDifference) => "UI.PerfTest.Warn.LargeDifference",
                nameof(ComparisonWarning.TooFewBlocks) => "UI.PerfTest.Warn.TooFewBlocks",
                nameof(ComparisonWarning.BetweenRunNoise) => "UI.PerfTest.Warn.BetweenRunNoise",
                nameof(ComparisonWarning.FewRuns) => "UI.PerfTest.Warn.FewRuns",
                nameof(ComparisonWarning.PriorNoise) => "UI.PerfTest.Warn.PriorNoise",
                nameof(ComparisonWarning.SingleRunGroup) => "UI.PerfTest.Warn.SingleRunGroup",
                nameof(ComparisonWarning.RunsExcluded) => "UI.PerfTest.Warn.RunsExcluded",
                _ => null,
            };
        }

        /// <summary>
        /// The select list for one side of the comparison: the device's own sessions of
        /// <paramref name="preferredApplication"/> (the newest session's game when none is supplied), newest first,
        /// each context capped at its own <paramref name="maximumPerGroup"/> — so game mode, tuning and
        /// stock never fill the same list.
        /// </summary>
        public static PerformanceContextSplit SplitByContext(
            IReadOnlyList<PerformanceSessionSummary> sessionsNewestFirst, string? preferredApplication,
            Func<PerformanceTestContext, bool> flag, int maximumPerGroup)
        {
            ArgumentNullException.ThrowIfNull(sessionsNewestFirst);
            ArgumentNullException.ThrowIfNull(flag);
            // An empty list leaves the application null, and both returned lists come out empty.
            string? application = preferredApplication ?? sessionsNewestFirst.FirstOrDefault()?.Application;
            // Sessions without statistics cannot be compared, so they are dropped here. The list
            // is re-sorted by start time whatever order it arrived in. ToArray keeps the two
            // passes below from re-running the filter.
            IEnumerable<PerformanceSessionSummary> same = sessionsNewestFirst
                .Where(session => session.Statistics is not null
                    && string.Equals(session.Application, application, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(session => session.StartedUtc)
                .ToArray();
            // The second argument holds the contexts the flag rejects and the third the ones it
            // accepts. Each is capped separately by Take, so one context never crowds out the
            // other. A cap of 0 or less gives empty lists.
            return new PerformanceContextSplit(
                application,
                same.Where(session => !flag(session.Context)).Take(maximumPerGroup).Select(session => session.Id).ToArray(),
                same.Where(session => flag(session.Context)).Take(maximumPerGroup).Select(session => session.Id).ToArray());
        }

        /// <summary>The tone a verdict is rendered with.</summary>
        public static PerformanceResultTone ToneOf(OverallVerdict verdict)
        {
            // Verdicts not listed here, such as InsufficientEvidence, render as Muted.
            return verdict switch
            {
                OverallVerdict.BFaster => PerformanceResultTone.Good,
                OverallVerdict.AFaster => PerformanceResultTone.Bad,
                OverallVerdict.Mixed or OverallVerdict.Inconclusive => PerformanceResultTone.Warning,
                OverallVerdict.NoReliableChange => PerformanceResultTone.Neutral,
                _ => PerformanceResultTone.Muted,
            };
        }

        /// <summary>
        /// The caption and controls for the Record card, taken from the reported status, so a window
        /// that reopens mid-recording still reads "Recording" even though it never asked for that session.
        /// </summary>
        public static PerformanceCardState ResolveState(PerformanceTestStatus? status, bool busy, LocalizationService loc)
        {
            ArgumentNullException.ThrowIfNull(loc);
            if (status is null)
            {
                // A null status means no report arrived, so both controls stay disabled.
                return new PerformanceCardState(loc.Get("UI.PerfTest.State.ServiceDown"), StartEnabled: false, StopEnabled: false);
            }
            switch (status.State)
            {
                case PerformanceTestState.Recording:
                    return new PerformanceCardState(
                        loc.Format("UI.PerfTest.State.Recording", status.Application ?? string.Empty, FormatElapsed(status.ElapsedSeconds)),
                        StartEnabled: false, StopEnabled: !busy);
                case PerformanceTestState.Finalizing:
                    return new PerformanceCardState(loc.Get("UI.PerfTest.State.Processing"), StartEnabled: false, StopEnabled: false);
                case PerformanceTestState.Idle:
                    // In the idle state neither control is enabled, and the caption comes from the
                    // status code.
                    return new PerformanceCardState(MessageFor(status.Code, loc), StartEnabled: false, StopEnabled: false);
                default:
                    // Any other state allows a start unless an action is already busy.
                    return new PerformanceCardState(MessageFor(status.Code, loc), StartEnabled: !busy, StopEnabled: false);
            }
        }

        private static string MessageFor(string? code, LocalizationService loc)
        {
            // Codes not listed in MessageCodes show the Ready text, so a new code needs both an
            // entry in that list and a key before it gets its own message.
            return code is not null && Array.IndexOf(MessageCodes, code) >= 0
                ? loc.Get(CodeKey(code))
                : loc.Get("UI.PerfTest.State.Ready");
        }

        /// <summary>Elapsed recording time as mm:ss. Pure, so a test can pin every boundary.</summary>
        public static string FormatElapsed(double seconds)
        {
            // NaN, infinities and negatives all become 0 before reaching TimeSpan.FromSeconds,
            // which throws on NaN.
            TimeSpan timeSpan = TimeSpan.FromSeconds(Math.Max(0, double.IsFinite(seconds) ? seconds : 0));
            // Minutes come from TotalMinutes, so they do not wrap at the hour: 3725 s gives
            // "62:05". Invariant culture keeps the digits fixed whatever language is chosen.
            return string.Create(CultureInfo.InvariantCulture, $"{(int)timeSpan.TotalMinutes:00}:{timeSpan.Seconds:00}");
        }

        /// <summary>A session's length as whole minutes and seconds.</summary>
        public static string FormatDuration(double seconds, LocalizationService loc)
        {
            ArgumentNullException.ThrowIfNull(loc);
            // The value is rounded before the split, so 59.6 s becomes 60 and takes the minutes
            // form (1, 0) rather than showing 60 seconds.
            int rounded = (int)Math.Round(Math.Max(0, double.IsFinite(seconds) ? seconds : 0));
            return rounded >= 60
                ? loc.Format("UI.PerfTest.Duration.MinSec", rounded / 60, rounded % 60)
                : loc.Format("UI.PerfTest.Duration.Sec", rounded);
        }

        /// <summary>A rate with one decimal, in the given culture.</summary>
        public static string FormatFps(double value, CultureInfo culture)
        {
            // The culture decides the decimal separator, e.g. 59.95 may show as "60.0" or "60,0".
            return value.ToString("0.0", culture);
        }

        /// <summary>Signed, one decimal, but ALMOST ZERO IS UNSIGNED: -0.04 renders as "0.0", never
        /// "-0.0".</summary>
        public static string FormatSignedPercent(double value, CultureInfo culture)
        {
            // The sign is decided on the rounded value, so what is shown and what is tested for
            // zero always agree.
            double rounded = Math.Round(value, 1);
            // Math.Round(-0.04, 1) yields -0.0, which equals 0 but would still print as "-0.0", so
            // a literal zero is formatted instead. Larger values keep their sign, e.g. 12.34 ->
            // "+12.3".
            return rounded == 0 ? (0d).ToString("0.0", culture) : rounded.ToString("+0.0;-0.0", culture);
        }

        /// <summary>
        /// How long the next session should run: enough for eight blocks of
        /// <see cref="PerformanceComparison.BlockSeconds"/> (at least 2 s each), with 25 % headroom for
        /// stuttering intervals that never become blocks.
        /// </summary>
        public static int RecommendedMinutes(PerformanceComparison comparison)
        {
            ArgumentNullException.ThrowIfNull(comparison);
            // Worked example: BlockSeconds 30 gives 8 * 30 * 1.25 = 300 s, so 5 minutes. A
            // BlockSeconds of 1 is raised to 2, giving 20 s.
            double seconds = 8 * Math.Max(comparison.BlockSeconds, 2) * 1.25;
            // The ceiling rounds 20 s up to a minute, and the floor of 1 means the advice is never
            // "0 minutes".
            return Math.Max(1, (int)Math.Ceiling(seconds / 60));
        }

        /// <summary>
        /// One metric's row, values shown to the comparer's own resolution and the verdict spelled out,
        /// so the numbers and their reading are never in conflict.
        /// </summary>
        public static string MetricLine(MetricComparison metric, LocalizationService loc, CultureInfo culture)
        {
            ArgumentNullException.ThrowIfNull(metric);
            ArgumentNullException.ThrowIfNull(loc);
            return loc.Format("UI.PerfTest.Metric.Line",
                loc.Get(MetricNameKey(metric.Metric)),
                FormatFps(metric.Baseline, culture), FormatFps(metric.Candidate, culture),
                FormatSignedPercent(metric.DeltaPercent, culture),
                FormatSignedPercent(metric.CiLowPercent, culture), FormatSignedPercent(metric.CiHighPercent, culture),
                loc.Get(MetricVerdictKey(metric.Verdict)));
        }

        /// <summary>The whole result, minimum effect stated next to the verdict so no one has to infer it.</summary>
        public static PerformanceResultView DescribeResult(PerformanceComparison comparison, LocalizationService loc, CultureInfo culture)
        {
            ArgumentNullException.ThrowIfNull(comparison);
            ArgumentNullException.ThrowIfNull(loc);
            ArgumentNullException.ThrowIfNull(culture);
            // Only the NoReliableChange text takes the minimum effect as an argument. "0.#"
            // renders 2 as "2" and 2.5 as "2.5".
            string verdict = comparison.Verdict == OverallVerdict.NoReliableChange
                ? loc.Format(VerdictKey(comparison.Verdict), comparison.MinimumEffectPercent.ToString("0.#", culture))
                : loc.Get(VerdictKey(comparison.Verdict));

            var caveats = new List<string>();
            foreach (string warning in comparison.Warnings)
            {
                // Warning codes without a UI key are skipped, so the raw code text never reaches
                // the window.
                if (WarningKey(warning) is not { } key)
                {
                    continue;
                }
                caveats.Add(warning switch
                {
                    nameof(ComparisonWarning.TooFewBlocks) => loc.Format(key, RecommendedMinutes(comparison)),
                    nameof(ComparisonWarning.BetweenRunNoise) => loc.Format(key, Math.Round(comparison.BetweenRunNoisePercent).ToString("0", culture)),
                    nameof(ComparisonWarning.FewRuns) => loc.Format(key, 5),
                    nameof(ComparisonWarning.PriorNoise) => loc.Format(key, comparison.MeasuredRunSpreadPercent.ToString("0.0", culture)),
                    _ => loc.Get(key),
                });
            }

            // The run counts appear only when at least one side has more than one run.
            string? groups = comparison.BaselineRuns > 1 || comparison.CandidateRuns > 1
                ? loc.Format("UI.PerfTest.Result.Groups", comparison.BaselineRuns, comparison.CandidateRuns)
                : null;
            // A spread of zero or less is not shown at all.
            string? spread = comparison.MeasuredRunSpreadPercent > 0
                ? loc.Format("UI.PerfTest.Result.Spread", comparison.MeasuredRunSpreadPercent.ToString("0.0", culture))
                : null;

            // With insufficient evidence there are no metric lines and no footnote, but the
            // caveats still explain why.
            if (comparison.Verdict == OverallVerdict.InsufficientEvidence)
            {
                return new PerformanceResultView(verdict, ToneOf(comparison.Verdict), [], caveats, Footnote: null, groups, spread);
            }

            // ConfidenceLevel is a fraction, so 0.95 is shown as "95".
            string footnote = loc.Format("UI.PerfTest.Result.Footnote",
                comparison.MinimumEffectPercent.ToString("0.#", culture),
                (comparison.ConfidenceLevel * 100).ToString("0.#", culture));
            return new PerformanceResultView(verdict, ToneOf(comparison.Verdict),
                comparison.Metrics.Select(metric => MetricLine(metric, loc, culture)).ToArray(),
                caveats, footnote, groups, spread);
        }

        /// <summary>One session in the list and the recap.</summary>
        public static PerformanceSessionRowView DescribeSession(PerformanceSessionSummary session, LocalizationService loc, CultureInfo culture)
        {
            ArgumentNullException.ThrowIfNull(session);
            ArgumentNullException.ThrowIfNull(loc);
            ArgumentNullException.ThrowIfNull(culture);
            bool hasLabel = !string.IsNullOrWhiteSpace(session.Label);

            // A blank or whitespace-only label falls back to the application. The application is
            // added to the head only when the label has taken the primary slot, so it is never
            // shown twice.
            string primary = hasLabel ? session.Label! : session.Application;
            // The start time is stored in UTC and converted to local time only for display.
            string when = session.StartedUtc.ToLocalTime().ToString("g", culture);
            string duration = FormatDuration(session.DurationSeconds, loc);
            var headParts = new List<string>();
            if (session.Automatic)
            {
                headParts.Add(loc.Get("UI.PerfTest.Row.Auto"));
            }

            if (hasLabel)
            {
                headParts.Add(session.Application);
            }
            headParts.Add(when);
            headParts.Add(duration);
            string head = string.Join(" · ", headParts);
            // A missing summary gives empty text rather than zeros. The millisecond line needs a
            // positive average to avoid dividing by zero. For example, 60 fps becomes 1000 / 60 =
            // 16.7 ms.
            string statistics = session.Statistics is { } summary
                ? loc.Format("UI.PerfTest.Row.Stats", FormatFps(summary.AverageFps, culture), FormatFps(summary.Low1PercentFps, culture))
                : string.Empty;
            // The same pace as milliseconds: the average frame time and the 99th-percentile frame time.
            string statisticsMs = session.Statistics is { AverageFps: > 0 } timed
                ? loc.Format("UI.PerfTest.Row.StatsMs",
                    (1000.0 / timed.AverageFps).ToString("0.0", culture),
                    timed.P99FrameTimeMs.ToString("0.0", culture))
                : string.Empty;

            var extras = new List<string>();
            // A null or zero memory speed adds nothing to the extras.
            if (session.Context.MemorySpeedMhz is { } mhz && mhz > 0)
            {
                extras.Add(loc.Format("UI.PerfTest.Row.Ram", mhz));
            }
            if (session.Context.GameModeEnabled)
            {
                extras.Add(loc.Get("UI.PerfTest.Row.GameMode"));
            }
            if (session.Context.GameBoostTuningApplied)
            {
                extras.Add(loc.Get("UI.PerfTest.Row.Tuning"));
            }
            if (session.Truncated)
            {
                extras.Add(loc.Get("UI.PerfTest.Row.Truncated"));
            }
            return new PerformanceSessionRowView(primary, head, statistics, string.Join(" · ", extras), statisticsMs);
        }

        /// <summary>One-line frametime distribution for the recap.</summary>
        public static string DescribeFrameSeries(FrameSeries series, LocalizationService loc, CultureInfo culture)
        {
            ArgumentNullException.ThrowIfNull(series);
            ArgumentNullException.ThrowIfNull(loc);
            ArgumentNullException.ThrowIfNull(culture);
            return loc.Format("UI.PerfTest.Frametime.Stats",
                series.MeanMs.ToString("0.0", culture), series.MedianMs.ToString("0.0", culture),
                series.P99Ms.ToString("0.0", culture), series.WorstMs.ToString("0", culture));
        }

        /// <summary>
        /// Orders a pair baseline-first by recording time, so the candidate is always the later
        /// recording whichever of the two was picked first.
        /// </summary>
        public static (PerformanceSessionSummary Baseline, PerformanceSessionSummary Candidate) OrderForComparison(
            PerformanceSessionSummary first, PerformanceSessionSummary second)
        {
            ArgumentNullException.ThrowIfNull(first);
            ArgumentNullException.ThrowIfNull(second);
            // When the start times are equal, the arguments keep the order they were passed in.
            return first.StartedUtc <= second.StartedUtc ? (first, second) : (second, first);
        }
    }

    /// <summary>The recap card's lines, already localized.</summary>
    public sealed record SessionRecapView(
        string Title,
        string When,
        IReadOnlyList<string> Performance,
        IReadOnlyList<string> Comparison,
        IReadOnlyList<string> Hardware,
        IReadOnlyList<string> Settings,
        bool HasFrameData);
}
