/*
 * Defines the history spans a view can pick and the flattened sample kept in history. From copies
 * the numeric readings of a SystemSnapshot, leaving out the names and drives. The GPU memory
 * percentage is computed on read, not stored.
 */
using Sentinel.Core.Models;

namespace Sentinel.Core.Monitoring;

/// <summary>A span of monitoring history; each value is its length in seconds (the app's button tags).</summary>
public enum MonitoringWindow
{
    OneMinute = 60,
    /// <summary>
    /// Sixty has the same value as OneMinute, so both convert to the same 60-second span and
    /// compare equal.
    /// </summary>
    Sixty = OneMinute,
    FiveMinutes = 300,
    ThirtyMinutes = 1800,
    OneHour = 3600,
    SixHours = 21600,
    TwentyFourHours = 86400,
    SevenDays = 604800,
    ThirtyDays = 2592000
}

public static class MonitoringWindowExtensions
{
    /// <summary>
    /// The enum value is the number of seconds: SixHours, 21600, gives six hours.
    /// </summary>
    public static TimeSpan ToTimeSpan(this MonitoringWindow window) => TimeSpan.FromSeconds((int)window);
}

/// <summary>One point of the monitoring history, taken from a system reading.</summary>
public sealed record MonitoringSample
{
    public DateTime Timestamp { get; init; }
    public double? CpuLoadPercent { get; init; }
    public double? GpuLoadPercent { get; init; }
    public double? CpuTemperatureC { get; init; }
    public double? GpuTemperatureC { get; init; }
    public double MemoryLoadPercent { get; init; }
    public double? CpuFrequencyMhz { get; init; }
    public double? GpuMemoryUsedMb { get; init; }
    public double? GpuMemoryTotalMb { get; init; }
    public double DownloadBytesPerSecond { get; init; }
    public double UploadBytesPerSecond { get; init; }

    /// <summary>
    /// Example: 3000 of 8000 MB gives 37.5. A missing value, or a total of zero or less, gives null
    /// instead of a division by zero.
    /// </summary>
    public double? GpuMemoryUsagePercent => GpuMemoryUsedMb is { } used && GpuMemoryTotalMb is double total and > 0
        ? used / total * 100
        : null;

    /// <summary>
    /// A missing memory load becomes 0, because the sample field does not allow null.
    /// </summary>
    public static MonitoringSample From(SystemSnapshot system) => new()
    {
        Timestamp = system.Timestamp,
        CpuLoadPercent = system.CpuLoadPercent,
        GpuLoadPercent = system.GpuLoadPercent,
        CpuTemperatureC = system.CpuTemperatureC,
        GpuTemperatureC = system.GpuTemperatureC,
        MemoryLoadPercent = system.MemoryLoadPercent ?? 0,
        CpuFrequencyMhz = system.CpuFrequencyMhz,
        GpuMemoryUsedMb = system.GpuMemoryUsedMb,
        GpuMemoryTotalMb = system.GpuMemoryTotalMb,
        DownloadBytesPerSecond = system.DownloadBytesPerSecond,
        UploadBytesPerSecond = system.UploadBytesPerSecond
    };
}
