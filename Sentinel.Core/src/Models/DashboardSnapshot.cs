using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Processes;
using Sentinel.Core.Runtime;
using Sentinel.Core.Startup;
using Sentinel.Core.Storage;

namespace Sentinel.Core.Models;

/// <summary>What the app shows at one refresh: from the service when IsServiceBacked, else collected by the app itself.</summary>
public sealed record DashboardSnapshot
{
    public SystemSnapshot System { get; init; } = new();
    public StorageInventory? Storage { get; init; }
    public StartupInventory? Startup { get; init; }
    public IReadOnlyList<ProcessSnapshot> Processes { get; init; } = [];
    public DateTime? ProcessDataTimestampUtc { get; init; }
    public IReadOnlyList<SentinelAlert> ActiveAlerts { get; init; } = [];
    public IReadOnlyList<SentinelCollectionError> CollectionErrors { get; init; } = [];
    public DiagnosticResult? Diagnostic { get; init; }
    public bool IsServiceBacked { get; init; }
}
