/*
 * Immutable view records that the presentation helpers fill for the window: a comparison's
 * headline and tone, per-context session id lists, session rows and the Record card's caption with
 * its start and stop switches.
 */
using Sentinel.App.Localization;
using Sentinel.Core.PerformanceTest;

namespace Sentinel.App.PerformanceTest;

public enum PerformanceResultTone { Good, Warning, Bad, Muted, Neutral }
public sealed record PerformanceResultView(
    string Headline,
    PerformanceResultTone Tone,
    IReadOnlyList<string> MetricLines,
    IReadOnlyList<string> Warnings,
    string? Footnote,
    string? GroupsLine = null,
    string? SpreadLine = null);

/// <summary>
/// Without lists session ids whose context flag is false and With those where it is true, each
/// newest first and capped per group.
/// </summary>
public sealed record PerformanceContextSplit(
    string Application,
    IReadOnlyList<string> Without,
    IReadOnlyList<string> With);

public sealed record PerformanceSessionRowView(
    string Title, string Meta, string Stats, string Context, string FrametimeStats = "");
public sealed record PerformanceCardState(string Message, bool StartEnabled, bool StopEnabled);
