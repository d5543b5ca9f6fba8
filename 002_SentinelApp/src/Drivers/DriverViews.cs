using Sentinel.Core.Drivers;

namespace Sentinel.App.Drivers;

/// <summary>One row in the Driver history list.</summary>
public sealed record DriverHistoryRowView(string Id, string Title, string Detail, string Outcome,
    string RestorePoint, string RolledBack, OperationTone Tone);

/// <summary>A rollback method the driver's expert recommends, ready to display.</summary>
public sealed record RollbackOptionView(RollbackMethod Method, string Label, string Argument);

/// <summary>
/// The rollback choices for one driver: the methods its expert recommends, or why none exists.
/// </summary>
public sealed record RollbackView(IReadOnlyList<RollbackOptionView> Options, string NotPossible);
