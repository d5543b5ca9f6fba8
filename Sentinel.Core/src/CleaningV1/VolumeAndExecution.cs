using System.Diagnostics;
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;
using Sentinel.Core.Maintenance;

namespace Sentinel.Core.CleaningV1.Services;

/// <summary>The fixed and removable volumes of the machine; one not ready is listed without sizes.</summary>
public sealed class VolumeDiscoveryService : IVolumeDiscoveryService
{
    /// <summary>
    /// A drive that is not ready keeps an empty label and zero sizes instead of reading properties
    /// that throw when it is not ready. The system volume is the root of the system directory on
    /// Windows and / elsewhere, compared as root strings. An error on one drive drops only that
    /// drive.
    /// </summary>
    public IReadOnlyList<DiskVolumeInfo> GetAvailableVolumes()
    {
        var systemRoot = OperatingSystem.IsWindows() ? Path.GetPathRoot(Environment.SystemDirectory) : "/";
        var volumes = new List<DiskVolumeInfo>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                var ready = drive.IsReady;
                volumes.Add(new DiskVolumeInfo
                {
                    RootPath = drive.RootDirectory.FullName,
                    VolumeLabel = ready ? drive.VolumeLabel : string.Empty,
                    IsReady = ready,
                    IsSystemVolume = string.Equals(drive.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase),
                    FreeSizeBytes = ready ? drive.AvailableFreeSpace : 0,
                    TotalSizeBytes = ready ? drive.TotalSize : 0
                });
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        return volumes;
    }
}

/// <summary>
/// Deletes the items of a plan one by one. A protected place is refused, a file held by another
/// program or refused by the system is left in place; each item's outcome is reported.
/// </summary>
public sealed class CleanupExecutionService : ICleanupExecutionService
{
    private readonly ISystemProtectionPolicy _policy;

    public CleanupExecutionService(ISystemProtectionPolicy policy)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    /// <summary>
    /// Cancellation is checked before each item. Items already deleted stay deleted, and the task
    /// ends cancelled without a result. For 3 items, PercentComplete goes 33.3, 66.7, 100. With no
    /// selected items the loop never runs, so the division never happens.
    /// </summary>
    public Task<CleanupExecutionResult> ExecuteAsync(CleanupPlan plan, IProgress<DeepScanProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return Task.Run(() =>
        {
            var clock = Stopwatch.StartNew();
            var results = new List<CleanupItemResult>(plan.SelectedItems.Count);
            var total = plan.SelectedItems.Count;
            foreach (var item in plan.SelectedItems)
            {
                cancellationToken.ThrowIfCancellationRequested();
                results.Add(Delete(item));
                progress?.Report(new DeepScanProgress
                {
                    CurrentPhase = "Cleaning",
                    FilesScanned = results.Count,
                    FilesToProcess = total,
                    CurrentPath = item.Path,
                    PercentComplete = results.Count * 100d / total
                });
            }

            return new CleanupExecutionResult(results, clock.Elapsed);
        }, cancellationToken);
    }

    /// <summary>
    /// A deleted file reports its measured length as freed. A directory reports the plan's
    /// SizeBytes only when every entry went, and otherwise a failure with the count and the first
    /// failing entry. A path already gone counts as success with zero bytes.
    /// </summary>
    private CleanupItemResult Delete(CleanupItem item)
    {
        if (_policy.IsProtected(item.Path))
        {
            return new CleanupItemResult(item.Id, item.Path, false, 0, "Protected system location, not deleted");
        }

        try
        {
            if (File.Exists(item.Path))
            {
                var size = new FileInfo(item.Path).Length;
                FileDeletion.DeleteFile(item.Path);
                DeleteCompanion(item.Path);
                return new CleanupItemResult(item.Id, item.Path, true, size, null);
            }

            if (Directory.Exists(item.Path))
            {
                var failures = FileDeletion.DeleteDirectory(item.Path);
                if (failures.Count > 0)
                {
                    return new CleanupItemResult(item.Id, item.Path, false, 0,
                        $"{failures.Count} entr(ies) left in place, first {failures[0].Path}: {Describe(failures[0].Error)}");
                }

                DeleteCompanion(item.Path);
                return new CleanupItemResult(item.Id, item.Path, true, item.SizeBytes, null);
            }

            return new CleanupItemResult(item.Id, item.Path, true, 0, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new CleanupItemResult(item.Id, item.Path, false, 0, Describe(exception));
        }
    }

    /// <summary>
    /// Does nothing for paths outside a recycle bin. An IO or access error here reaches Delete's
    /// catch, so the item is reported as not deleted.
    /// </summary>
    private static void DeleteCompanion(string path)
    {
        if (RecycleBinAnalysisService.CompanionRecord(path) is { } record)
        {
            File.Delete(record);
        }
    }

    /// <summary>
    /// In-use and refused errors get fixed wording; any other error shows the exception's own
    /// message.
    /// </summary>
    private static string Describe(Exception exception) => FileDeletion.Classify(exception) switch
    {
        MaintenanceCleanErrorKind.InUse => "In use by another program, left in place",
        MaintenanceCleanErrorKind.Protected => "Access refused by the system, left in place",
        _ => exception.Message
    };
}
