/*
 * Turns a health report into the localized strings of the Health page. Build reads the current
 * period, the findings, the stops and an optional previous period, and makes a range line, a
 * coverage line, a finding list and a fixed list of sections. Every string comes from the text and
 * format delegates using a key under KeyPrefix. The per-call Words helper carries the same
 * delegates and culture and renders degrees, percentages, durations and moments in one way for
 * every line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sentinel.Core.HealthReport;

namespace Sentinel.App;

/// <summary>
/// Turns a <see cref="HealthReport"/> into the words and numbers shown on the Health page.
/// </summary>
internal static class HealthReportPresentation
{
    /// <summary>
    /// The prefix every text of the Health page carries ("UI.Health.Range", "UI.Health.Finding.GpuHot").
    /// </summary>
    internal const string KeyPrefix = "UI.Health.";

    /// <summary>
    /// Builds everything the Health page shows.
    /// </summary>
    /// <param name="text">Looks a text up in the user's language; the argument is a full key such as <c>UI.Health.Range</c>.</param>
    /// <param name="format">Looks a sentence up and fills its parameters in; the argument is a full key such as <c>UI.Health.Range</c>.</param>
    /// <param name="culture">Decides digits, decimal separators and date order.</param>
    public static HealthView Build(Sentinel.Core.HealthReport.HealthReport report,
        Func<string, string> text, Func<string, object[], string> format, CultureInfo culture)
    {
        // All four arguments are checked before any lookup, so a null fails at once and never
        // after part of the page has been built.
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(culture);

        Words words = new(text, format, culture);
        HealthPeriod current = report.Current;

        // The dates are rendered in local time, so a period whose ends fall near midnight UTC can
        // show a different calendar day than the stored timestamp.
        string range = format(Key("Range"),
            [report.Days, Day(current.FromUtc, culture), Day(current.ToUtc, culture)]);
        // Coverage depends on Samples alone: with zero samples the None text is used even if hours
        // or days are nonzero.
        string coverage = current.Samples == 0
            ? text(Key("Coverage.None"))
            : format(Key("Coverage"), [words.Duration(current.HoursMonitored), current.DaysWithData]);
        // Null means the page shows no restriction notice.
        string? restricted = report.Restricted ? text(Key("Restricted")) : null;

        List<HealthLine> findings = [];
        foreach (HealthFinding finding in report.Findings)
        {
            // Findings keep the report's order. Each one is mapped to a sentence and a line tone
            // independently of the others.
            findings.Add(new HealthLine(FindingText(finding, words, text, format), ToneOf(finding.Tone)));
        }

        // The CPU, GPU, Memory and Stops sections always appear in this order, even when they only
        // hold a "no data" line.
        List<HealthSection> sections =
        [
            new(text(Key("Section.Cpu")), ComponentLines(current.Cpu, current.CpuLoad, words, text, format)),
            new(text(Key("Section.Gpu")), ComponentLines(current.Gpu, current.GpuLoad, words, text, format)),
            new(text(Key("Section.Memory")), MemoryLines(current.Memory, words, text, format)),
            new(text(Key("Section.Stops")), StopsLines(report.Stops, text, format))
        ];

        // The comparison section is added last and only when the report has a previous period.
        if (report.Previous is { } previous)
        {
            sections.Add(new HealthSection(
                text(Key("Section.Compare")), CompareLines(current, previous, words, text, format)));
        }

        return new HealthView(range, coverage, restricted, text(Key("Section.Findings")), findings, sections);
    }

    /// <summary>One table row of a period.</summary>
    public static IReadOnlyList<string> DayRow(HealthDay day,
        Func<string, string> text, Func<string, object[], string> format, CultureInfo culture)
    {
        // Each row builds its own Words helper from the delegates it is given.
        Words words = new(text, format, culture);
        // Six cells in a fixed order: date, hours, CPU average, CPU maximum, GPU average, GPU
        // maximum. A missing temperature becomes the Chart.NoValue text.
        return
        [
            day.Day.ToString("d", culture),
            words.Duration(day.Hours),
            words.DegreesOrNone(day.CpuAverage),
            words.DegreesOrNone(day.CpuMaximum),
            words.DegreesOrNone(day.GpuAverage),
            words.DegreesOrNone(day.GpuMaximum)
        ];
    }

    /// <summary>
    /// Prefixes a short name, so "Range" becomes "UI.Health.Range".
    /// </summary>
    internal static string Key(string name)
    {
        return KeyPrefix + name;
    }

    // The day a sample was taken, as the person reads it.
    private static string Day(DateTime utc, CultureInfo culture)
    {
        // ToLocalTime treats the value as UTC unless its Kind is already Local.
        return utc.ToLocalTime().ToString("d", culture);
    }

    private static HealthLineTone ToneOf(HealthFindingTone tone)
    {
        // Any tone other than Good or Warning, including values added later, falls back to
        // Neutral.
        return tone switch
        {
            HealthFindingTone.Good => HealthLineTone.Good,
            HealthFindingTone.Warning => HealthLineTone.Warning,
            _ => HealthLineTone.Neutral
        };
    }

    private static string FindingText(HealthFinding finding, Words words,
        Func<string, string> text, Func<string, object[], string> format)
    {
        // The key follows the enum name, so CpuTemperatureRecord looks up
        // "UI.Health.Finding.CpuTemperatureRecord".
        string key = "Finding." + finding.Kind;
        return finding.Kind switch
        {
            // "A record of 80 °C was taken on 3 May 2026." — the figure first, then when,
            // because without the second the first is only a number.
            HealthFindingKind.CpuTemperatureRecord or HealthFindingKind.GpuTemperatureRecord
                => format(Key(key), [words.Degrees(finding.Value), words.Moment(finding.AtUtc)]),

            // "One in twenty hours ran at or above 70 °C."
            HealthFindingKind.CpuHoursAbove1 or HealthFindingKind.GpuHoursAbove1
                => format(Key(key), [words.Duration(finding.Value), words.Degrees(finding.Second)]),

            HealthFindingKind.MemoryHotHours or HealthFindingKind.HeavyLoadHours
                => format(Key(key), [words.Duration(finding.Value)]),
            HealthFindingKind.GpuMemoryFull
                => format(Key(key), [(int)finding.Value]),

            HealthFindingKind.GpuTemperatureMax
                => format(Key(key), [words.Degrees(finding.Value)]),

            HealthFindingKind.GpuHotspotHigh
                => format(Key(key), [words.Degrees(finding.Value)]),

            // One key per kind: pairing them up obliged a translator to keep two sentences
            // the same shape for no reason a reader can see.
            _ => text(Key(key))
        };
    }

    private static List<HealthLine> ComponentLines(
        HealthTemperature temperature, HealthLoad load,
        Words words, Func<string, string> text, Func<string, object[], string> format)
    {
        List<HealthLine> lines = [];

        // Both average and maximum must be present. Otherwise the section gets one muted
        // no-temperature line instead.
        if (temperature.Average is { } average && temperature.Maximum is { } maximum)
        {
            lines.Add(new HealthLine(format(Key("Line.Temperature"),
                [words.Degrees(average), words.DegreesOrNone(temperature.Percentile95)]), HealthLineTone.Neutral));
            lines.Add(new HealthLine(format(Key("Line.Peak"),
                [words.Degrees(maximum), words.Moment(temperature.MaximumAtUtc)]), HealthLineTone.Neutral));
            // The three limit lines are always added when temperatures exist, even if no time was
            // spent above them.
            AddAbove(lines, temperature.Threshold1, temperature.HoursAbove1, words, format);
            AddAbove(lines, temperature.Threshold2, temperature.HoursAbove2, words, format);
            AddAbove(lines, temperature.Threshold3, temperature.HoursAbove3, words, format);
        }
        else
        {
            lines.Add(new HealthLine(text(Key("Line.NoTemperature")), HealthLineTone.Muted));
        }

        // The load line is independent of the temperature lines and is left out when no average
        // load exists.
        if (load.AveragePercent is { } utilisation)
        {
            lines.Add(new HealthLine(format(Key("Line.Load"),
                [words.Percent(utilisation), words.Duration(load.HoursHeavy)]), HealthLineTone.Neutral));
        }

        return lines;
    }

    /// <summary>
    /// Example: 0.005 h (18 s) is below 1/60 h, so the line is green, and Duration shows it as 0
    /// minutes.
    /// </summary>
    private static void AddAbove(List<HealthLine> lines, int threshold, double hours,
        Words words, Func<string, object[], string> format)
    {
        // Less than a minute above a limit is good news, so that line is green rather than neutral.
        lines.Add(new HealthLine(format(Key("Line.Above"), [words.Degrees(threshold), words.Duration(hours)]),
            hours < 1d / 60d ? HealthLineTone.Good : HealthLineTone.Neutral));
    }

    private static List<HealthLine> MemoryLines(
        HealthMemory memory, Words words, Func<string, string> text, Func<string, object[], string> format)
    {
        // Both percentages must exist to get the two lines. A missing one gives a single muted
        // line.
        return memory.AveragePercent is { } average && memory.MaximumPercent is { } maximum
            ? new List<HealthLine>(2)
                {
                    new(format(Key("Line.Memory"), [words.Percent(average), words.Percent(maximum)]),
                        HealthLineTone.Neutral),
                    new(format(Key("Line.MemoryHigh"), [words.Duration(memory.HoursHigh)]),
                        memory.HoursHigh < 1d / 60d
                            ? HealthLineTone.Good : HealthLineTone.Neutral)
                }
            : new List<HealthLine>(1) { new(text(Key("Line.NoMemory")), HealthLineTone.Muted) };
    }

    private static List<HealthLine> StopsLines(HealthStopsSummary stops,
        Func<string, string> text, Func<string, object[], string> format)
    {
        // No stops at all gives one green line, and no category lines follow.
        if (stops.Total == 0)
        {
            return new List<HealthLine>(1) { new(text(Key("Stops.None")), HealthLineTone.Good) };
        }

        // The total always leads as a warning. Each category follows only when its count is above
        // zero.
        List<HealthLine> lines = [new(format(Key("Stops.Total"), [stops.Total]), HealthLineTone.Warning)];
        if (stops.BugChecks > 0)
        {
            lines.Add(new HealthLine(format(Key("Stops.BugChecks"), [stops.BugChecks]), HealthLineTone.Neutral));
        }

        if (stops.Freezes > 0)
        {
            lines.Add(new HealthLine(format(Key("Stops.Freezes"), [stops.Freezes]), HealthLineTone.Neutral));
        }

        if (stops.PowerLosses > 0)
        {
            lines.Add(new HealthLine(format(Key("Stops.PowerLosses"), [stops.PowerLosses]), HealthLineTone.Neutral));
        }

        if (stops.Others > 0)
        {
            lines.Add(new HealthLine(format(Key("Stops.Others"), [stops.Others]), HealthLineTone.Neutral));
        }

        return lines;
    }

    private static List<HealthLine> CompareLines(HealthPeriod current, HealthPeriod previous,
        Words words, Func<string, string> text, Func<string, object[], string> format)
    {
        List<HealthLine> lines = [];
        AddCompare(lines, "Compare.Cpu", current.Cpu.Average, previous.Cpu.Average, words, format);
        AddCompare(lines, "Compare.Gpu", current.Gpu.Average, previous.Gpu.Average, words, format);

        // Shown only when neither CPU nor GPU had averages in both periods.
        if (lines.Count == 0)
        {
            lines.Add(new HealthLine(text(Key("Compare.None")), HealthLineTone.Muted));
        }

        return lines;
    }

    private static void AddCompare(List<HealthLine> lines, string key, double? now, double? before,
        Words words, Func<string, object[], string> format)
    {
        // A component is skipped unless both periods have an average for it.
        if (now is not { } a || before is not { } b)
        {
            return;
        }

        // The third value is now minus before: 62 now and 58 before gives "+4".
        lines.Add(new HealthLine(
            format(Key(key), [words.Degrees(a), words.Degrees(b), words.SignedDegrees(a - b)]),
            HealthLineTone.Neutral));
    }

    // Numbers as the UI language renders them.
    private sealed class Words(Func<string, string> text, Func<string, object[], string> format, CultureInfo culture)
    {
        public string Degrees(double value)
        {
            // The value is rounded to a whole degree before formatting, so 71.6 becomes "72".
            return format(Key("Unit.Celsius"), [value.ToString("0", culture)]);
        }

        public string SignedDegrees(double value)
        {
            // The three sections give an explicit plus sign for positive values, a minus for
            // negative ones and a bare zero.
            return format(Key("Unit.Celsius"), [value.ToString("+0;-0;0", culture)]);
        }

        public string DegreesOrNone(double? value)
        {
            // A missing value uses the same Chart.NoValue text as the day table.
            return value is { } degrees ? Degrees(degrees) : text(Key("Chart.NoValue"));
        }

        public string Percent(double value)
        {
            return format(Key("Unit.Percent"), [value.ToString("0", culture)]);
        }

        // Minutes under an hour, hours with one decimal above.
        public string Duration(double hours)
        {
            // Example: 0.5 h rounds to 30 minutes. 0.999 h rounds to 60 minutes, fails the test
            // below and falls through to hours, shown as "1".
            if (hours < 1d)
            {
                // Rounding happens before the 60-minute check, so values just under an hour are
                // shown in hours rather than as "60 minutes".
                double minutes = Math.Round(hours * 60d, MidpointRounding.AwayFromZero);
                if (minutes < 60d)
                {
                    return format(Key("Unit.Minutes"), [minutes.ToString("0", culture)]);
                }
            }

            // "0.#" drops a zero decimal: 3.0 shows as "3" and 1.46 as "1.5".
            return format(Key("Unit.Hours"), [hours.ToString("0.#", culture)]);
        }

        public string Moment(DateTime? utc)
        {
            // The "g" pattern gives a short date and time in the culture's order. A null moment
            // uses the Moment.Unknown text.
            return utc is { } instant ? instant.ToLocalTime().ToString("g", culture) : text(Key("Moment.Unknown"));
        }
    }
}
