/*
 * Holds one reading of the machine as immutable records; a null value marks a reading the source
 * could not supply, while network rates and drive figures default to zero.
 */
namespace Sentinel.Core.Models;

/// <summary>One reading of the machine: names, loads, temperatures, memory, network and drives.</summary>
public sealed record SystemSnapshot
{
    public string? CpuName { get; init; }
    public string? GpuName { get; init; }
    public double? CpuLoadPercent { get; init; }
    public double? GpuLoadPercent { get; init; }
    public double? CpuTemperatureC { get; init; }
    public double? GpuTemperatureC { get; init; }
    public double? CpuFrequencyMhz { get; init; }
    public double? GpuMemoryUsedMb { get; init; }
    public double? GpuMemoryTotalMb { get; init; }
    public double? MemoryLoadPercent { get; init; }
    public double? TotalMemoryGb { get; init; }
    public double? UsedMemoryGb { get; init; }
    public double DownloadBytesPerSecond { get; init; }
    public double UploadBytesPerSecond { get; init; }
    public IReadOnlyList<DriveSnapshot> Drives { get; init; } = [];
    /// <summary>
    /// The default stamps the record at its construction time in UTC, so a snapshot built without
    /// an explicit time carries its creation time rather than the moment of measurement.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}

public sealed record DriveSnapshot
{
    public string Name { get; init; } = string.Empty;
    public string? Label { get; init; }
    public double TotalGb { get; init; }
    public double FreeGb { get; init; }
    public double UsedPercent { get; init; }
}
