/*
 * Immutable display models for one abnormal shutdown card and its lines, each line tagged with a
 * tone for colouring.
 */
using Sentinel.Core.CrashJournal;

namespace Sentinel.App;

internal sealed record CrashCardLine(string Text, CrashLineTone Tone);

internal sealed record CrashCard(
    string Id,
    UnexpectedShutdownKind Kind,
    string When,
    string Headline,
    IReadOnlyList<CrashCardLine> Facts,
    string? AnalysisTitle,
    IReadOnlyList<CrashCardLine> Analysis,
    bool Locked);
