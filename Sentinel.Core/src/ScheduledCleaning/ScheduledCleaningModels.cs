using Sentinel.Core.Maintenance;

namespace Sentinel.Core.ScheduledCleaning;

public enum CleaningFrequency
{
    Daily,
    Weekly
}

public enum CleaningRunTrigger
{
    Manual,
    Schedule
}

/// <summary>Completed: nothing failed (files in use or protected are skipped on purpose). Partial: some deletes failed. Failed: the run stopped.</summary>
public enum CleaningRunOutcome
{
    Completed,
    Partial,
    Failed
}

/// <summary>What a timer check decided. AskSafety means a run is due and may go once the safety check agrees.</summary>
public enum ScheduledCleaningVerdict
{
    AlreadyRunning,
    Disabled,
    NotPro,
    NoCategory,
    NotDue,
    WaitingAfterStart,
    Unsafe,
    SafetyUnknown,
    AskSafety
}

public sealed record CleaningScheduleSettings
{
    public bool Enabled { get; init; }
    public CleaningFrequency Frequency { get; init; } = CleaningFrequency.Weekly;
    public DayOfWeek Day { get; init; } = DayOfWeek.Sunday;

    /// <summary>Local time of day, in minutes after midnight.</summary>
    public int TimeMinutes { get; init; } = 10 * 60;

    public int MinimumAgeDays { get; init; } = 7;
    public bool UserTemporaryFiles { get; init; } = true;
    public bool WindowsTemporaryFiles { get; init; } = true;
    public bool SentinelCache { get; init; } = true;

    /// <summary>When the schedule was last switched on: no slot before it is owed.</summary>
    public DateTime? EnabledSinceUtc { get; init; }

    public IReadOnlyList<MaintenanceCategory> Categories()
    {
        var categories = new List<MaintenanceCategory>();
        if (UserTemporaryFiles) categories.Add(MaintenanceCategory.UserTemporaryFiles);
        if (WindowsTemporaryFiles) categories.Add(MaintenanceCategory.WindowsTemporaryFiles);
        if (SentinelCache) categories.Add(MaintenanceCategory.SentinelCache);
        return categories;
    }
}

public sealed record ScheduledCleaningRunRecord
{
    public DateTime StartedUtc { get; init; }
    public DateTime FinishedUtc { get; init; }
    public CleaningRunTrigger Trigger { get; init; }
    public CleaningRunOutcome Outcome { get; init; }
    public IReadOnlyList<MaintenanceCategory> Categories { get; init; } = [];
    public int MinimumAgeDays { get; init; }
    public int DeletedFiles { get; init; }
    public int DeletedDirectories { get; init; }
    public long ReclaimedBytes { get; init; }
    public int InUseCount { get; init; }
    public int SkippedCount { get; init; }
    public int ErrorCount { get; init; }
    public string? Error { get; init; }
}

/// <summary>The stored state: settings and the runs, newest first.</summary>
public sealed record ScheduledCleaningFile(CleaningScheduleSettings Settings, IReadOnlyList<ScheduledCleaningRunRecord> History);

public sealed record ScheduledCleaningSaveResult(bool Success, string? ErrorCode);

public sealed record ScheduledCleaningRunResult(bool Started, string? Reason, ScheduledCleaningRunRecord? Record);

public static class ScheduledCleaningRules
{
    public static IReadOnlyList<int> AllowedAgeDays { get; } = [1, 3, 7, 14, 30];

    public const int MaxHistory = 20;

    /// <summary>Null when the settings can be saved, else the error code ("time", "age", "day", "frequency", "no-category").</summary>
    public static string? Validate(CleaningScheduleSettings settings)
    {
        if (settings.TimeMinutes is < 0 or >= 24 * 60) return "time";
        if (!AllowedAgeDays.Contains(settings.MinimumAgeDays)) return "age";
        if (!Enum.IsDefined(settings.Day)) return "day";
        if (!Enum.IsDefined(settings.Frequency)) return "frequency";
        if (settings.Enabled && settings.Categories().Count == 0) return "no-category";
        return null;
    }
}
