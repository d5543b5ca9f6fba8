using Sentinel.Core.Alerts;

namespace Sentinel.Core.Diagnostics;

/// <summary>
/// The dashboard reads Normal, Attention and Critical; the diagnostic page names the same states
/// Excellent, Warning and ActionRecommended. Good is nothing found with part of the data missing.
/// </summary>
public enum DiagnosticStatus
{
    Normal,
    Attention,
    Critical,
    Good,
    NotChecked,
    Resolved,
    Excellent = Normal,
    Warning = Attention,
    ActionRecommended = Critical
}

public sealed record DiagnosticFinding
{
    public AlertSeverity Severity { get; init; }
    public string Source { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string RecommendedAction { get; init; } = string.Empty;
    public double? Value { get; init; }
    public double? Threshold { get; init; }
    public string? Unit { get; init; }
}

public sealed record DiagnosticAdvice
{
    public string Code { get; init; } = string.Empty;
    public double? Reference { get; init; }
    public double? Value { get; init; }
}

public sealed record DiagnosticResult
{
    public DiagnosticStatus Status { get; init; }
    public IReadOnlyList<DiagnosticFinding> Findings { get; init; } = [];
    public IReadOnlyList<string> Recommendations { get; init; } = [];
    public IReadOnlyList<DiagnosticAdvice> Advice { get; init; } = [];
    public IReadOnlyList<string> CheckedComponents { get; init; } = [];
    public IReadOnlyList<string> UnavailableComponents { get; init; } = [];
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}
