namespace Sentinel.Core.HealthReport;

public enum FanReadingRole
{
    Cpu,
    Gpu,
    Pump,
    Case,
    Other
}

/// <summary>One fan's speed as the reports show it.</summary>
public sealed record FanReading(string Id, string Label, FanReadingRole Role, double? Rpm);
