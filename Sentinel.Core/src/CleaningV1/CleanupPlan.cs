/*
 * Turns the user's ticked items into a deletion plan, and formats a short report after a scan or a
 * cleaning. FromScanResults filters the items and removes repeated paths. The constructor then
 * derives the byte total and the confirmation flag once from the resulting list. CleanupReport
 * writes culture-formatted lines for whichever of the execution result and the scan summary is
 * set.
 */
using System.Globalization;
using System.Text;

namespace Sentinel.Core.CleaningV1.Models;

/// <summary>
/// What the user chose to delete: the selected items (one per path), never the kept copy of a
/// duplicate group. Anything not rated Safe asks for a second confirmation.
/// </summary>
public sealed class CleanupPlan
{
    private CleanupPlan(IReadOnlyList<CleanupItem> selectedItems)
    {
        SelectedItems = selectedItems;
        TotalBytesToRecover = selectedItems.Sum(item => item.SizeBytes);
        // One item rated ToReview or HighRisk is enough; an empty plan totals 0 bytes and asks for
        // no extra confirmation.
        RequiresDoubleConfirmation = selectedItems.Any(item => item.Risk != RiskLevel.Safe);
    }

    public IReadOnlyList<CleanupItem> SelectedItems { get; }

    public long TotalBytesToRecover { get; }

    public bool RequiresDoubleConfirmation { get; }

    public static CleanupPlan FromScanResults(IEnumerable<CleanupItem> items)
    {
        var seen = new HashSet<string>(PathComparer);
        // seen.Add runs last, so only items that pass the first two checks claim a path. The first
        // such item with a given path wins, and later ones with the same path are dropped.
        var selected = items
            .Where(item => item.IsSelectedByUser && !item.IsKeptDuplicate && seen.Add(item.Path))
            .ToList();
        return new CleanupPlan(selected);
    }

    /// <summary>
    /// On Windows paths compare ignoring case, elsewhere exactly; the indexes and the scan
    /// coordinator use this same comparer.
    /// </summary>
    internal static StringComparer PathComparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
}

public sealed class CleanupReport
{
    public DeepScanSummary? ScanSummary { get; init; }

    public CleanupExecutionResult? ExecutionResult { get; init; }

    public string BuildReadableSummary()
    {
        var culture = CultureInfo.CurrentCulture;
        var text = new StringBuilder();
        // Execution lines come first, then the scan line; with neither set, the result is an empty
        // string.
        if (ExecutionResult is { } execution)
        {
            text.AppendLine(string.Format(culture, "{0:N0} item(s) deleted, {1} freed.", execution.SucceededCount, FormatBytes(execution.BytesFreed)));
            if (execution.FailedCount > 0)
            {
                text.AppendLine(string.Format(culture, "{0:N0} item(s) could not be deleted and were left in place.", execution.FailedCount));
            }

            text.AppendLine(string.Format(culture, "Cleaning took {0:0.0} s.", execution.Duration.TotalSeconds));
        }

        if (ScanSummary is { } scan)
        {
            text.AppendLine(string.Format(culture, "Analysis: {0:N0} file(s) in {1:N0} folder(s), {2:N0} item(s) found{3}.",
                scan.FilesScanned, scan.DirectoriesScanned, scan.Items.Count, scan.WasCancelled ? " (cancelled, partial results)" : string.Empty));
        }

        // Removes the newline left by the last AppendLine.
        return text.ToString().TrimEnd();
    }

    public static string FormatBytes(long bytes)
    {
        var culture = CultureInfo.CurrentCulture;
        // Negative values also print as 0 B.
        if (bytes <= 0) return "0 B";
        // Binary units: 1,610,612,736 bytes prints as 1.50 GB.
        if (bytes >= 1L << 30) return string.Format(culture, "{0:0.00} GB", bytes / (double)(1L << 30));
        if (bytes >= 1L << 20) return string.Format(culture, "{0:0.0} MB", bytes / (double)(1L << 20));
        // Whole kilobytes, rounded: 1,600 bytes is 1.5625 KB and prints as 2 KB.
        if (bytes >= 1L << 10) return string.Format(culture, "{0:0} KB", bytes / 1024d);
        return string.Format(culture, "{0} B", bytes);
    }
}
