/*
 * Immutable records holding text and tone values for driver scans, confirmation prompts and single
 * or batch operation outcomes, plus the scan and excluded set a drivers check reads.
 */
using System.Collections.Generic;
using Sentinel.Core.Drivers;

namespace Sentinel.App.Drivers;

public sealed record DriverScanView(
    string Status,
    IReadOnlyList<SourceLineView> SourceLines,
    IReadOnlyList<CandidateView> Candidates,
    string NotCovered);

public sealed record DriversCheckContext(
    UpdateScan? Scan,
    IReadOnlySet<string> Excluded)
{
    /// <summary>
    /// One shared instance, created once by the initializer, with no scan and an empty but non-null
    /// exclusion set.
    /// </summary>
    public static DriversCheckContext Empty { get; } = new(null, new HashSet<string>());
}

public sealed record OperationResultView(
    string Title,
    string Detail,
    string RestorePoint,
    OperationTone Tone);

/// <summary>
/// Items is optional and defaults to null when a caller omits it.
/// </summary>
public sealed record ConfirmationView(
    string Title,
    IReadOnlyList<string> Steps,
    string Warning,
    string Confirm,
    string Cancel,
    IReadOnlyList<string>? Items = null);

public sealed record BatchLineView(
    string Text,
    OperationTone Tone);

public sealed record BatchResultView(
    string Title,
    IReadOnlyList<BatchLineView> Lines,
    string RestorePoint,
    string StopNote,
    OperationTone Tone);
