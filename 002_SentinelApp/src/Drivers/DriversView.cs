using System.Collections.Generic;
using Sentinel.Core.Drivers;

namespace Sentinel.App.Drivers;

/// <summary>
/// One display row per driver; every field is preformatted text except AgeBand and BadgeTone, which
/// stay enums so the view can pick styling from them.
/// </summary>
public sealed record DriverRowView(
    string Key,
    string Name,
    string Vendor,
    string Detail,
    string Age,
    DriverAgeBand AgeBand,
    string Count,
    string Badge,
    DriverBadgeTone BadgeTone,
    IReadOnlyList<string> Offers,
    IReadOnlyList<DriverRowActionView> Actions,
    string? Note = null);

public sealed record DriverGroupView(
    DriverCategory Category,
    string Title,
    IReadOnlyList<DriverRowView> Rows);

public sealed record DriversView(
    string Summary,
    string Caveat,
    string NotListed,
    IReadOnlyList<DriverGroupView> Groups);

public sealed record CandidateView(
    string Id,
    string Title,
    string Versions,
    string Meta,
    string Mode);

/// <summary>
/// Failed marks a source whose status line reports an error.
/// </summary>
public sealed record SourceLineView(string Text, bool Failed);

/// <summary>
/// One button of a driver row; Argument is the candidate id to install or the key to un-ignore
/// (the row key when null).
/// </summary>
public sealed record DriverRowActionView(DriverRowAction Action, string Label, string? Argument = null);
