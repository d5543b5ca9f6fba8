using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Abstractions;

/// <summary>The places the deep clean must never delete from, and those its file walk leaves to the dedicated analyses.</summary>
public interface ISystemProtectionPolicy
{
    bool IsProtected(string path);

    bool IsExcludedFromScan(string path);

    /// <summary>Folders inside protected places that may still be scanned and cleaned (the Windows temporary folder).</summary>
    IReadOnlyList<string> AllowedSubtrees { get; }
}

public interface IRiskClassificationService
{
    RiskLevel Classify(string path, ScanCategory category, DateTime? lastWriteUtc = null);
}

public interface IVolumeDiscoveryService
{
    IReadOnlyList<DiskVolumeInfo> GetAvailableVolumes();
}

public interface IDeepScanCoordinator
{
    Task<DeepScanSummary> RunAsync(DeepScanOptions options, IProgress<DeepScanProgress>? progress, CancellationToken cancellationToken);
}

public interface ICleanupExecutionService
{
    Task<CleanupExecutionResult> ExecuteAsync(CleanupPlan plan, IProgress<DeepScanProgress>? progress, CancellationToken cancellationToken);
}
