using System.Globalization;
using Sentinel.Core.Maintenance;
using Sentinel.Core.ScheduledCleaning;

namespace Sentinel.App;

internal enum CleaningTone
{
    Good,
    Warning,
    Muted,
    Neutral
}

internal sealed record CleaningLine(string Text, CleaningTone Tone);

/// <summary>
/// The texts of the scheduled cleaning page, built from the Core settings, history and preview
/// scan. Every text comes from a "UI.ScheduledCleaning.*" key through the given lookups.
/// </summary>
internal static class ScheduledCleaningPresentation
{
    public static string Key(string suffix) => "UI.ScheduledCleaning." + suffix;

    public static string DayName(DayOfWeek day, CultureInfo culture)
    {
        var name = culture.DateTimeFormat.GetDayName(day);
        return name.Length == 0 ? name : char.ToUpper(name[0], culture) + name[1..];
    }

    public static string AgeLabel(int days, Func<string, string> text) => days == 1
        ? text(Key("Age.One"))
        : string.Format(CultureInfo.CurrentCulture, text(Key("Age.Days")), days);

    public static string CategoryName(MaintenanceCategory category, Func<string, string> text) => text(Key("Category." + category));

    public static string ErrorText(string code, Func<string, string> text) => text(Key("Error." + code));

    public static CleaningLine Status(
        ScheduledCleaningFile file,
        bool proAllowed,
        bool running,
        DateTime utcNow,
        TimeZoneInfo zone,
        Func<string, string> text,
        Func<string, object[], string> format,
        CultureInfo culture)
    {
        var settings = file.Settings;
        if (running) return new CleaningLine(text(Key("Status.Running")), CleaningTone.Muted);
        if (!settings.Enabled) return new CleaningLine(text(Key("Status.Disabled")), CleaningTone.Muted);
        if (!proAllowed) return new CleaningLine(text(Key("Status.NotPro")), CleaningTone.Warning);
        if (settings.Categories().Count == 0) return new CleaningLine(text(Key("Status.NoCategory")), CleaningTone.Warning);
        if (ScheduledCleaningPolicy.IsDue(settings, file.History, utcNow, zone))
        {
            return new CleaningLine(text(Key("Status.Due")), CleaningTone.Good);
        }

        var next = TimeZoneInfo.ConvertTimeFromUtc(ScheduledCleaningPolicy.NextRunUtc(settings, file.History, utcNow, zone), zone);
        return new CleaningLine(format(Key("Status.Next"), [next.ToString("f", culture)]), CleaningTone.Good);
    }

    public static string Summary(CleaningScheduleSettings settings, Func<string, string> text, Func<string, object[], string> format, CultureInfo culture)
    {
        var categories = settings.Categories();
        var names = categories.Count == 0
            ? text(Key("Summary.NoCategory"))
            : string.Join(", ", categories.Select(category => CategoryName(category, text)));
        var time = Time(settings.TimeMinutes, culture);
        var age = AgeLabel(settings.MinimumAgeDays, text);
        return settings.Frequency == CleaningFrequency.Daily
            ? format(Key("Summary.Daily"), [time, age, names])
            : format(Key("Summary.Weekly"), [DayName(settings.Day, culture), time, age, names]);
    }

    public static string DescribeRun(ScheduledCleaningRunRecord record, Func<string, string> text, Func<string, object[], string> format, CultureInfo culture)
    {
        var when = record.StartedUtc.ToLocalTime().ToString("g", culture);
        var trigger = text(Key("Trigger." + record.Trigger));
        if (record.Outcome == CleaningRunOutcome.Failed)
        {
            return format(Key("Run.Failed.Detail"), [when, trigger, record.Error ?? string.Empty]);
        }

        var line = format(Key("Run." + record.Outcome), [when, trigger, record.DeletedFiles.ToString("N0", culture), Bytes(record.ReclaimedBytes, format)]);
        if (record.SkippedCount > 0)
        {
            line += " " + format(Key("Run.Skipped"), [record.SkippedCount.ToString("N0", culture)]);
        }

        if (record.ErrorCount > 0)
        {
            line += " " + format(Key("Run.Errors"), [record.ErrorCount.ToString("N0", culture)]);
        }

        return line;
    }

    public static IEnumerable<CleaningLine> PreviewLines(MaintenanceScanResult scan, Func<string, string> text, Func<string, object[], string> format, CultureInfo culture)
    {
        var lines = new List<CleaningLine>();
        foreach (var target in scan.Targets)
        {
            var name = CategoryName(target.Category, text);
            lines.Add(target.IsAvailable
                ? new CleaningLine(format(Key("Preview.Line"), [name, target.FileCount.ToString("N0", culture), Bytes(target.ReclaimableBytes, format)]), CleaningTone.Neutral)
                : new CleaningLine(format(Key("Preview.Unavailable"), [name]), CleaningTone.Muted));
        }

        lines.Add(scan.FileCount == 0
            ? new CleaningLine(text(Key("Preview.Nothing")), CleaningTone.Muted)
            : new CleaningLine(format(Key("Preview.Total"), [scan.FileCount.ToString("N0", culture), Bytes(scan.ReclaimableBytes, format)]), CleaningTone.Good));
        return lines;
    }

    private static string Time(int minutes, CultureInfo culture) => DateTime.Today.AddMinutes(minutes).ToString("t", culture);

    /// <summary>The same 1024-based units and keys as the other cleaning pages.</summary>
    private static string Bytes(long bytes, Func<string, object[], string> format)
    {
        if (bytes <= 0) return "0 o";
        double value = bytes;
        if (value >= 1024d * 1024 * 1024) return format("UI.DeepCleanPageControl.0.0.00.Go", [value / (1024d * 1024 * 1024)]);
        if (value >= 1024d * 1024) return format("UI.DeepCleanPageControl.0.0.0.Mo", [value / (1024d * 1024)]);
        if (value >= 1024d) return format("UI.DeepCleanPageControl.0.0.Ko", [value / 1024d]);
        return $"{value:0} o";
    }
}
