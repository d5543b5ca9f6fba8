/*
 * Builds the recap shown after a game mode session. FindAutomaticSession pairs the report with the
 * automatic performance session that started closest to it. PreviousSessions collects earlier
 * automatic runs of the same application as a baseline. Describe turns the report, session and
 * baseline into localized line groups for performance, comparison, hardware and settings. Numbers
 * use the caller's culture, and missing or non-finite values show as "--".
 */
using Sentinel.Core.GameMode;
using Sentinel.Core.PerformanceTest;
using System.Globalization;
using Sentinel.App.Localization;

namespace Sentinel.App.PerformanceTest;

public static class SessionRecapPresentation
{
    /// <summary>
    /// Caps the baseline returned by PreviousSessions, keeping the most recent runs.
    /// </summary>
    public const int PreviousSessionsKept = 10;
    /// <summary>
    /// Indexed by the tuning state computed in DescribeSettings (0 to 5), so the order must match
    /// that ladder.
    /// </summary>
    private static readonly string[] TuningKeys =
    [
        "UI.Recap.TuningOff", "UI.MainWindow.GameBoost.materiel.non.demande",
        "UI.MainWindow.GameBoost.materiel.restauration.OK",
        "UI.MainWindow.GameBoost.materiel.restauration.a.verifier",
        "UI.MainWindow.GameBoost.materiel.applique",
        "UI.MainWindow.GameBoost.materiel.non.applique",
    ];
    /// <summary>
    /// A session matches if it starts between 5 minutes before the report start and 5 minutes after
    /// its end. For example, a report from 20:00 to 21:00 accepts sessions starting from 19:55 to
    /// 21:05.
    /// </summary>
    private static readonly TimeSpan MatchingMargin = TimeSpan.FromMinutes(5);

    public static PerformanceSessionSummary? FindAutomaticSession(
        GameModeSessionReport report,
        IReadOnlyList<PerformanceSessionSummary> sessions)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(sessions);
        // Duration makes the gap absolute, so the nearest start on either side wins. The result is
        // null when nothing matches, including for an empty list.
        return sessions
            .Where(session => session.Automatic && session.Statistics is not null
                && string.Equals(session.Application, report.ExecutableName, StringComparison.OrdinalIgnoreCase)
                && session.StartedUtc >= report.StartedAtUtc - MatchingMargin
                && session.StartedUtc <= report.EndedAtUtc + MatchingMargin)
            .OrderBy(session => (session.StartedUtc - report.StartedAtUtc).Duration())
            .FirstOrDefault();
    }

    public static IReadOnlyList<PerformanceSessionSummary> PreviousSessions(
        PerformanceSessionSummary current,
        IReadOnlyList<PerformanceSessionSummary> sessions)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(sessions);
        // Only strictly earlier runs with statistics are kept. They are sorted newest first and
        // then cut, so 15 matches yield the 10 most recent.
        return sessions
            .Where(session => session.Automatic && session.Statistics is not null
                && session.Id != current.Id
                && session.StartedUtc < current.StartedUtc
                && string.Equals(session.Application, current.Application, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(session => session.StartedUtc)
            .Take(PreviousSessionsKept)
            .ToArray();
    }

    public static SessionRecapView Describe(
        GameModeSessionReport report,
        PerformanceSessionSummary? session,
        IReadOnlyList<PerformanceSessionSummary> previous,
        LocalizationService loc,
        CultureInfo culture)
    {
        // The session may be null, which the describe helpers turn into "no data" lines instead of
        // failing.
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(loc);
        ArgumentNullException.ThrowIfNull(culture);

        // A blank display name falls back to the executable name.
        var title = string.IsNullOrWhiteSpace(report.DisplayName)
            ? report.ExecutableName
            : report.DisplayName;
        // The "g" format gives the culture's short date and time for the local start. It is joined
        // to the formatted duration with " · ".
        var subtitle = string.Join(
            " · ",
            report.StartedAtUtc.ToLocalTime().ToString("g", culture),
            PerformanceTestPresentation.FormatDuration(report.Duration.TotalSeconds, loc));

        // The final flag is true only when a session with statistics was found.
        return new SessionRecapView(
            title,
            subtitle,
            DescribePerformance(session, loc, culture),
            DescribeComparison(session, previous, loc, culture),
            DescribeHardware(report, loc, culture),
            DescribeSettings(report, loc, culture),
            session?.Statistics is not null);
    }

    private static IReadOnlyList<string> DescribePerformance(
        PerformanceSessionSummary? session,
        LocalizationService loc,
        CultureInfo culture)
    {
        if (session?.Statistics is not { } stats)
        {
            return [loc.Get("UI.Recap.NoPerformance")];
        }
        var lines = new List<string>
        {
            loc.Format(
                "UI.Recap.Fps",
                Fps(stats.AverageFps, culture), Fps(stats.Low1PercentFps, culture), Fps(stats.Low01PercentFps, culture)),
        };
        // A zero average would divide by zero, so the frame-time line is skipped. Otherwise 1000 /
        // fps gives milliseconds, for example 60 fps gives 16.7 ms.
        if (stats.AverageFps > 0)
        {
            lines.Add(loc.Format(
                "UI.PerfTest.Row.StatsMs",
                (1000.0 / stats.AverageFps).ToString("0.0", culture), stats.P99FrameTimeMs.ToString("0.0", culture)));
        }
        lines.Add(loc.Format("UI.Recap.Stutter", stats.HitchCount.ToString(culture), stats.StutterPercent.ToString("0.0", culture)));
        // Session is non-null here because its Statistics matched above.
        if (session.Truncated)
        {
            lines.Add(loc.Get("UI.PerfTest.Row.Truncated"));
        }
        return lines;
    }

    private static IReadOnlyList<string> DescribeComparison(
        PerformanceSessionSummary? session,
        IReadOnlyList<PerformanceSessionSummary> previous,
        LocalizationService loc,
        CultureInfo culture)
    {
        if (session?.Statistics is not { } current)
        {
            return [];
        }
        // Only each earlier run's average FPS is compared, and runs without statistics are
        // dropped.
        var baseline = previous
            .Where(item => item.Statistics is not null)
            .Select(item => item.Statistics!.AverageFps)
            .ToArray();
        if (baseline.Length == 0)
        {
            return [];
        }
        var lines = new List<string>();
        // A single earlier run is shown as a plain previous value, with no range or position line.
        if (baseline.Length == 1)
        {
            lines.Add(loc.Format("UI.Recap.Previous", Fps(baseline[0], culture)));
        }
        else
        {
            var low = baseline.Min();
            var high = baseline.Max();
            var sorted = baseline.OrderBy(value => value).ToArray();
            // For odd counts the median is the middle value, so [50, 60, 70] gives 60. For even
            // counts it averages the two middle values, so [50, 60, 70, 80] gives 65.
            var median = sorted.Length % 2 == 1
                ? sorted[sorted.Length / 2]
                : (sorted[(sorted.Length / 2) - 1] + sorted[sorted.Length / 2]) / 2;
            lines.Add(loc.Format("UI.Recap.Range", baseline.Length, Fps(low, culture), Fps(high, culture), Fps(median, culture)));
            // The comparisons are strict, so a current average equal to the minimum or maximum
            // counts as inside the range.
            lines.Add(loc.Get(current.AverageFps > high
                ? "UI.Recap.Position.Above"
                : current.AverageFps < low
                    ? "UI.Recap.Position.Below"
                    : "UI.Recap.Position.Inside"));
        }
        // The noise caveat is added whenever any baseline exists, with the typical percentage
        // rounded to a whole number.
        lines.Add(loc.Format(
            "UI.Recap.Caveat",
            PerformanceComparer.TypicalBetweenRunNoise.AveragePercent.ToString("0", culture)));
        return lines;
    }

    private static IReadOnlyList<string> DescribeHardware(
        GameModeSessionReport report,
        LocalizationService loc,
        CultureInfo culture)
    {
        var telemetry = report.Telemetry;
        if (telemetry is null)
        {
            return [loc.Get("UI.Recap.NoHardware")];
        }
        var lines = new List<string>();
        if (telemetry.CpuTemperatureC is { } cpuTemperature)
        {
            lines.Add(loc.Format("UI.Recap.CpuTemp", Number(cpuTemperature.Average, "0", culture), Number(cpuTemperature.Max, "0", culture)));
        }
        if (telemetry.GpuTemperatureC is { } gpuTemperature)
        {
            lines.Add(loc.Format("UI.Recap.GpuTemp", Number(gpuTemperature.Average, "0", culture), Number(gpuTemperature.Max, "0", culture)));
        }
        // One line covers both CPU and GPU load, shown if either is present. The missing side
        // displays "--".
        if (telemetry.CpuLoadPercent is not null || telemetry.GpuLoadPercent is not null)
        {
            lines.Add(loc.Format(
                "UI.Recap.Load", Nullable(telemetry.CpuLoadPercent?.Average, "0", culture), Nullable(telemetry.GpuLoadPercent?.Average, "0", culture)));
        }
        if (telemetry.CpuFrequencyMhz is not null || telemetry.GpuFrequencyMhz is not null)
        {
            lines.Add(loc.Format(
                "UI.Recap.Clocks", Nullable(telemetry.CpuFrequencyMhz?.Average, "0", culture), Nullable(telemetry.GpuFrequencyMhz?.Average, "0", culture)));
        }
        if (telemetry.RestoredFans.Count > 0)
        {
            lines.Add(loc.Format("UI.Recap.Fans", telemetry.RestoredFans.Count));
        }
        // Telemetry with no usable metrics gets the same message as having no telemetry at all.
        return lines.Count == 0 ? [loc.Get("UI.Recap.NoHardware")] : lines;
    }

    private static IReadOnlyList<string> DescribeSettings(
        GameModeSessionReport report,
        LocalizationService loc,
        CultureInfo culture)
    {
        var lines = new List<string>
        {
            loc.Get(report.AutoActivatedGameMode ? "UI.Recap.GameModeAuto" : "UI.Recap.GameModeManual"),
        };
        // The restore outcome is reported only when a priority was active before the restore.
        if (!string.IsNullOrWhiteSpace(report.GamePriorityBeforeRestore.ActivePriority))
        {
            lines.Add(loc.Get(report.GamePriorityAfterRestore.Restored ? "UI.Recap.PriorityRestored" : "UI.Recap.PriorityCheck"));
        }
        if (!report.FanBoostAllowed)
        {
            lines.Add(loc.Get("UI.Recap.FanBoostOff"));
        }
        // The first true condition wins. For example, if tuning is allowed and requested and a
        // restore was attempted but did not succeed, the index is 3.
        var tuning = !report.HardwareTuningAllowed ? 0
            : !report.Tuning.Requested ? 1
            : report.Tuning.RestoreAttempted && report.Tuning.Restored ? 2
            : report.Tuning.RestoreAttempted ? 3
            : report.Tuning.Applied ? 4
            : 5;
        lines.Add(loc.Get(TuningKeys[tuning]));
        // A missing End snapshot yields no background line. Blank names are skipped, and at most
        // three processes are listed.
        var processes = (report.End?.HeavyBackgroundProcesses ?? [])
            .Where(process => !string.IsNullOrWhiteSpace(process.Name))
            .Take(3).ToArray();
        if (processes.Length > 0)
        {
            // A CPU share is shown only when present and finite; otherwise just the process name
            // appears.
            var formatted = string.Join(", ", processes.Select(process =>
                process.CpuPercent is { } cpu && double.IsFinite(cpu)
                    ? loc.Format("UI.Recap.Process", process.Name, cpu.ToString("0", culture))
                    : process.Name));
            lines.Add(loc.Format("UI.Recap.Background", formatted));
        }
        return lines;
    }

    private static string Fps(double value, CultureInfo culture) => value.ToString("0.0", culture);
    /// <summary>
    /// NaN and infinity display as "--" rather than their culture text.
    /// </summary>
    private static string Number(double value, string format, CultureInfo culture) => double.IsFinite(value) ? value.ToString(format, culture) : "--";
    private static string Nullable(double? value, string format, CultureInfo culture) => value is { } number ? Number(number, format, culture) : "--";
}
