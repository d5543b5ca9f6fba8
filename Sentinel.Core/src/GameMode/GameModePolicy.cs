using Sentinel.Core.Alerts;

namespace Sentinel.Core.GameMode;

/// <summary>How the service behaves while game mode is on: slower non-critical collection, fewer disk writes.</summary>
public sealed record GameModePolicy
{
    public bool IsEnabled { get; init; }
    public DateTime? EnabledAtUtc { get; init; }
    public bool CriticalTemperatureMonitoringEnabled { get; init; } = true;
    public TimeSpan CriticalTemperatureCollectionInterval { get; init; }
    public TimeSpan NonCriticalCollectionInterval { get; init; }
    public TimeSpan HistoryFlushInterval { get; init; }
    public bool CriticalAlertsEnabled { get; init; } = true;
    public AlertSeverity MinimumNotificationSeverity { get; init; }
    public bool AnimationsEnabled { get; init; } = true;
    public bool ReduceDiskWrites { get; init; }
    public bool SystemOptimizationApplied { get; init; }
}

public sealed record GameModeAutomationStatus
{
    public bool Enabled { get; init; }
}

/// <summary>The game the user session reported, as the service keeps it.</summary>
public sealed record DetectedGameSessionResult
{
    public bool Active { get; init; }
    public int? ProcessId { get; init; }
    public string? ExecutableName { get; init; }
    public string? DisplayName { get; init; }
    public DateTime? DetectedAtUtc { get; init; }
}
