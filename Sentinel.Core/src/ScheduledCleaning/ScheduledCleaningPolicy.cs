namespace Sentinel.Core.ScheduledCleaning;

/// <summary>
/// Decides, at each timer check, whether the scheduled cleaning is owed now. A slot is the chosen
/// local time (every day, or on the chosen day); the latest slot is owed when no run started since
/// it and the schedule was already on at that time, so a slot missed while the PC was off runs at
/// the next check.
/// </summary>
public static class ScheduledCleaningPolicy
{
    public static TimeSpan CheckInterval { get; } = TimeSpan.FromMinutes(1);

    /// <summary>No scheduled run in the first minutes after the app starts.</summary>
    public static TimeSpan StartupDelay { get; } = TimeSpan.FromMinutes(5);

    public static ScheduledCleaningVerdict Evaluate(
        CleaningScheduleSettings settings,
        IReadOnlyList<ScheduledCleaningRunRecord> history,
        DateTime utcNow,
        TimeZoneInfo zone,
        bool pro,
        bool? safe,
        TimeSpan sinceStart,
        bool running)
    {
        if (running) return ScheduledCleaningVerdict.AlreadyRunning;
        if (!settings.Enabled) return ScheduledCleaningVerdict.Disabled;
        if (!pro) return ScheduledCleaningVerdict.NotPro;
        if (settings.Categories().Count == 0) return ScheduledCleaningVerdict.NoCategory;
        if (!IsDue(settings, history, utcNow, zone)) return ScheduledCleaningVerdict.NotDue;
        if (sinceStart < StartupDelay) return ScheduledCleaningVerdict.WaitingAfterStart;
        return safe switch
        {
            false => ScheduledCleaningVerdict.Unsafe,
            null => ScheduledCleaningVerdict.SafetyUnknown,
            true => ScheduledCleaningVerdict.AskSafety
        };
    }

    public static bool IsDue(CleaningScheduleSettings settings, IReadOnlyList<ScheduledCleaningRunRecord> history, DateTime utcNow, TimeZoneInfo zone)
    {
        var slot = LatestSlotUtc(settings, utcNow, zone);
        if (settings.EnabledSinceUtc is { } since && slot < since)
        {
            return false;
        }

        return !history.Any(record => record.StartedUtc >= slot);
    }

    /// <summary>The owed slot when one is pending, else the next one.</summary>
    public static DateTime NextRunUtc(CleaningScheduleSettings settings, IReadOnlyList<ScheduledCleaningRunRecord> history, DateTime utcNow, TimeZoneInfo zone)
    {
        if (IsDue(settings, history, utcNow, zone))
        {
            return LatestSlotUtc(settings, utcNow, zone);
        }

        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc), zone);
        var step = settings.Frequency == CleaningFrequency.Daily ? 1 : 7;
        return ToUtc(LatestSlotLocal(settings, local).AddDays(step), zone);
    }

    /// <summary>The last slot at or before now.</summary>
    public static DateTime LatestSlotUtc(CleaningScheduleSettings settings, DateTime utcNow, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc), zone);
        return ToUtc(LatestSlotLocal(settings, local), zone);
    }

    private static DateTime LatestSlotLocal(CleaningScheduleSettings settings, DateTime local)
    {
        var slot = DateTime.SpecifyKind(local.Date, DateTimeKind.Unspecified).AddMinutes(Math.Clamp(settings.TimeMinutes, 0, 24 * 60 - 1));
        if (slot > local)
        {
            slot = slot.AddDays(-1);
        }

        if (settings.Frequency == CleaningFrequency.Weekly)
        {
            while (slot.DayOfWeek != settings.Day)
            {
                slot = slot.AddDays(-1);
            }
        }

        return slot;
    }

    private static DateTime ToUtc(DateTime local, TimeZoneInfo zone)
    {
        // A time skipped by a clock change happens an hour later that day.
        if (zone.IsInvalidTime(local))
        {
            local = local.AddHours(1);
        }

        return TimeZoneInfo.ConvertTimeToUtc(local, zone);
    }
}
