using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.GameMode;

/// <summary>The four choices a game keeps from one session to the next.</summary>
public sealed record GameModeGameProfile
{
    public bool OptimizeGamePriority { get; init; } = true;
    public bool TrackHeavyBackgroundProcesses { get; init; } = true;
    public bool ApplyFanBoost { get; init; } = true;
    public bool ApplyHardwareTuning { get; init; } = true;
}

/// <summary>The game process's priority: the one it had, the one it has, and whether the session's change was undone.</summary>
public sealed record GameModePriorityStatus
{
    public string? OriginalPriority { get; init; }
    public string? ActivePriority { get; init; }
    public bool Optimized { get; init; }
    public bool Restored { get; init; }
    public string? Reason { get; init; }
}

/// <summary>The GameBoost hardware tuning of a session.</summary>
public sealed record GameModeTuningStatus
{
    public bool Requested { get; init; }
    public bool Applied { get; init; }
    public bool RestoreAttempted { get; init; }
    public bool Restored { get; init; }
    public string? Provider { get; init; }
    public string? Reason { get; init; }
}

public sealed record GameModeBackgroundProcess
{
    public int ProcessId { get; init; }
    public string Name { get; init; } = string.Empty;
    public double? CpuPercent { get; init; }
    public long? WorkingSetBytes { get; init; }
    public double? DiskBytesPerSecond { get; init; }
}

/// <summary>The machine and the game at one moment of a session.</summary>
public sealed record GameModeSessionMetrics
{
    public DateTime TimestampUtc { get; init; }
    public double? CpuLoadPercent { get; init; }
    public double? GpuLoadPercent { get; init; }
    public double? MemoryLoadPercent { get; init; }
    public double? GameCpuPercent { get; init; }
    public long? GameWorkingSetBytes { get; init; }
    public IReadOnlyList<GameModeBackgroundProcess> HeavyBackgroundProcesses { get; init; } = [];
}

public sealed record GameModeMetricSummary(double Average, double Max);

/// <summary>The readings of the monitoring history over a session.</summary>
public sealed record GameModeSessionTelemetry
{
    public GameModeMetricSummary? CpuTemperatureC { get; init; }
    public GameModeMetricSummary? GpuTemperatureC { get; init; }
    public GameModeMetricSummary? CpuLoadPercent { get; init; }
    public GameModeMetricSummary? GpuLoadPercent { get; init; }
    public GameModeMetricSummary? CpuFrequencyMhz { get; init; }
    public GameModeMetricSummary? GpuFrequencyMhz { get; init; }
    public IReadOnlyList<string> RestoredFans { get; init; } = [];
}

/// <summary>What a finished session did and how it was undone.</summary>
public sealed record GameModeSessionReport
{
    public string ExecutableName { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public DateTime StartedAtUtc { get; init; }
    public DateTime EndedAtUtc { get; init; }
    public TimeSpan Duration => EndedAtUtc - StartedAtUtc;
    public bool AutoActivatedGameMode { get; init; }
    public bool FanBoostAllowed { get; init; }
    public bool HardwareTuningAllowed { get; init; }
    public GameModePriorityStatus GamePriorityBeforeRestore { get; init; } = new();
    public GameModePriorityStatus GamePriorityAfterRestore { get; init; } = new();
    public GameModeTuningStatus Tuning { get; init; } = new();
    public GameModeSessionTelemetry? Telemetry { get; init; }
    public GameModeSessionMetrics? End { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>The detected game's session as the service runs it, with the last finished session's report.</summary>
public sealed record GameModeSessionStatus
{
    public bool Active { get; init; }
    /// <summary>A game runs but automatic game mode is off, so nothing is applied.</summary>
    public bool AutomationSuspended { get; init; }
    public bool AutoActivatedGameMode { get; init; }
    public int? ProcessId { get; init; }
    public string? ExecutableName { get; init; }
    public string? DisplayName { get; init; }
    public DateTime? StartedAtUtc { get; init; }
    public GameModeGameProfile? Profile { get; init; }
    public GameModePriorityStatus GamePriority { get; init; } = new();
    public bool FanBoostApplied { get; init; }
    public GameModeTuningStatus Tuning { get; init; } = new();
    public GameModeSessionMetrics? Current { get; init; }
    /// <summary>The GPU values of the validated GameBoost profile.</summary>
    public GpuTuningDefinition? GpuTuningSnapshot { get; init; }
    public GameModeSessionReport? LastReport { get; init; }
}
