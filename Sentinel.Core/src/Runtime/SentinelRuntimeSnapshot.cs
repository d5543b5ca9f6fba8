using Sentinel.Core.Alerts;
using Sentinel.Core.Models;
using Sentinel.Core.Processes;

namespace Sentinel.Core.Runtime;

/// <summary>What the service collected in its last cycle; a part that failed is named in Errors.</summary>
public sealed record SentinelRuntimeSnapshot
{
    public SystemSnapshot? System { get; init; }
    public IReadOnlyList<ProcessSnapshot> Processes { get; init; } = [];
    /// <summary>When the process list was collected; it is collected less often than the readings.</summary>
    public DateTime? ProcessDataTimestampUtc { get; init; }
    public IReadOnlyList<SentinelAlert> ActiveAlerts { get; init; } = [];
    public IReadOnlyList<SentinelCollectionError> Errors { get; init; } = [];
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}

public sealed record SentinelCollectionError(string Component, string Error);
