/*
 * Data shapes for the deep clean. Options go into a scan, progress comes out of it, and the scan
 * ends with a summary of cleanup items and duplicate groups. The user ticks items, CleanupPlan
 * builds a plan from the ticked ones, and the outcome of the deletion comes back as per-item
 * results. Those results are rolled up into counts and freed bytes. All members are init-only or
 * read-only, except the two flags on CleanupItem.
 */
namespace Sentinel.Core.CleaningV1.Models;

public enum RiskLevel
{
    Safe,
    ToReview,
    HighRisk
}

public enum ScanCategory
{
    TemporaryFiles,
    Cache,
    Logs,
    RecycleBin,
    WindowsLeftovers,
    Duplicates,
    LargeFiles,
    OldDownloads,
    OldFiles,
    OldDirectories,
    AppResidue
}

public sealed record DiskVolumeInfo
{
    public required string RootPath { get; init; }
    public string VolumeLabel { get; init; } = string.Empty;
    public bool IsReady { get; init; }
    public bool IsSystemVolume { get; init; }
    public long FreeSizeBytes { get; init; }
    public long TotalSizeBytes { get; init; }
}

public sealed record DeepScanOptions
{
    public IReadOnlyList<string> RootPaths { get; init; } = [];
}

public sealed record DeepScanProgress
{
    public string CurrentPhase { get; init; } = string.Empty;
    public long FilesScanned { get; init; }
    /// <summary>
    /// Nullable, so a phase whose total is not known can leave it out, like the byte and percent
    /// fields below.
    /// </summary>
    public long? FilesToProcess { get; init; }
    public long DirectoriesScanned { get; init; }
    public int ErrorsEncountered { get; init; }
    public string? CurrentPath { get; init; }
    public long? CurrentFileBytesProcessed { get; init; }
    public long? CurrentFileTotalBytes { get; init; }
    public double? PercentComplete { get; init; }
}

/// <summary>One thing the deep clean can delete: a file, or a whole folder when <see cref="IsDirectory"/>.</summary>
public sealed class CleanupItem
{
    public required string Id { get; init; }
    public required string Path { get; init; }
    public ScanCategory Category { get; init; }
    public RiskLevel Risk { get; init; }
    public long SizeBytes { get; init; }
    public bool SizeKnown { get; init; } = true;
    public bool IsDirectory { get; init; }
    public DateTime? LastWriteUtc { get; init; }
    public string DetectionReason { get; init; } = string.Empty;
    /// <summary>
    /// Set from outside the scan; CleanupPlan.FromScanResults takes only items where this is true.
    /// </summary>
    public bool IsSelectedByUser { get; set; }

    /// <summary>The copy of a duplicate group chosen to stay: never part of a plan.</summary>
    public bool IsKeptDuplicate { get; internal set; }
}

/// <summary>Files with the same size and content; <see cref="OriginalKeptPath"/> is the copy kept by default.</summary>
public sealed record DuplicateGroup(string GroupId, long SizeBytes, string Hash, IReadOnlyList<string> Paths, string OriginalKeptPath);

public sealed record DeepScanSummary
{
    public IReadOnlyList<CleanupItem> Items { get; init; } = [];
    public IReadOnlyList<DuplicateGroup> DuplicateGroups { get; init; } = [];
    /// <summary>
    /// Sum of SizeBytes of the Safe items that remain after the coordinator drops nested items.
    /// PotentialToReviewBytes does the same for ToReview items, and HighRisk items are counted in
    /// neither.
    /// </summary>
    public long SafeToCleanBytes { get; init; }
    public long PotentialToReviewBytes { get; init; }
    public long FilesScanned { get; init; }
    public long DirectoriesScanned { get; init; }
    public int ErrorsEncountered { get; init; }
    public TimeSpan Duration { get; init; }
    public bool WasCancelled { get; init; }
}

/// <summary>
/// SafeBytes is the part of TotalBytes that comes from items rated Safe in this category.
/// </summary>
public sealed record CategorySummary(ScanCategory Category, int ItemCount, long TotalBytes, long SafeBytes);

/// <summary>
/// PotentialRecoverableBytes is the size times (copies − 1): 3 copies of 10 MB give 20 MB. The safe
/// and to-review figures count only the copies that are not kept, split by risk, so HighRisk copies
/// can make them add up to less.
/// </summary>
public sealed record DuplicateGroupSummary(
    string GroupId,
    int CopyCount,
    long SizeEachBytes,
    long PotentialRecoverableBytes,
    long SafeRecoverableBytes,
    long ToReviewRecoverableBytes,
    string KeptPath);

/// <summary>One copy of a duplicate group; ItemId is null for a copy that is no cleanup item (the kept original).</summary>
public sealed record DuplicateCopyRow(string Path, long SizeBytes, bool IsKept, string? ItemId, RiskLevel Risk, string Recommendation);

public sealed record CleanupItemResult(string ItemId, string Path, bool Succeeded, long BytesFreed, string? ErrorMessage);

/// <summary>
/// The counts and the byte total are recomputed from ItemResults on every access, not stored.
/// </summary>
public sealed record CleanupExecutionResult(IReadOnlyList<CleanupItemResult> ItemResults, TimeSpan Duration)
{
    public int SucceededCount => ItemResults.Count(result => result.Succeeded);
    public int FailedCount => ItemResults.Count(result => !result.Succeeded);
    public long BytesFreed => ItemResults.Sum(result => result.BytesFreed);
}
