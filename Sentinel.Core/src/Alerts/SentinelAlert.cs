/*
 * The severity scale and the immutable alert record that AlertEvaluator and the automation
 * scheduler create, then refresh through with-copies.
 */
namespace Sentinel.Core.Alerts;

/// <summary>
/// Declaration order is the ranking: AlertEvaluator lists active alerts by descending severity, so
/// Critical comes first and Information last.
/// </summary>
public enum AlertSeverity
{
    Information,
    Warning,
    Major,
    Critical
}

/// <summary>An alert raised when a reading crosses its threshold, kept until acknowledged or ended.</summary>
public sealed record SentinelAlert
{
    public string Id { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string RecommendedAction { get; init; } = string.Empty;
    public AlertSeverity Severity { get; init; }
    public double? Value { get; init; }
    public double? Threshold { get; init; }
    public string? Unit { get; init; }
    public DateTime FirstObserved { get; init; }
    public DateTime LastObserved { get; init; }
    public bool IsAcknowledged { get; init; }
}
