namespace Sentinel.Core.Processes;

/// <summary>
/// File fields are read once per process, the rest at each listing. An unreadable process keeps
/// only its id and name; CpuPercent is null at a process's first listing.
/// </summary>
public sealed record ProcessSnapshot
{
    public int ProcessId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? UserName { get; init; }
    public string? Publisher { get; init; }
    public string? ExecutablePath { get; init; }
    public string? FileDescription { get; init; }
    public string? ProductName { get; init; }
    public string? FileVersion { get; init; }
    public string? Priority { get; init; }
    public double? CpuPercent { get; init; }
    public long? WorkingSetBytes { get; init; }
    public long? PrivateMemoryBytes { get; init; }
    public double? DiskReadBytesPerSecond { get; init; }
    public double? DiskWriteBytesPerSecond { get; init; }
    public double? DiskBytesPerSecond { get; init; }
    public double? NetworkBytesPerSecond { get; init; }
    public int? ThreadCount { get; init; }
    /// <summary>
    /// In UTC when the collector sets it.
    /// </summary>
    public DateTime? StartTime { get; init; }
    public int? ParentProcessId { get; init; }
}
