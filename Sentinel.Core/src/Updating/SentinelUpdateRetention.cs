using Sentinel.Core.Runtime;

namespace Sentinel.Core.Updating;

public sealed record SentinelUpdateRetentionResult(int RemovedBackups, string Reason);

/// <summary>What update files are kept: backups until their update has succeeded, staged packages until that version runs.</summary>
public static class SentinelUpdateRetention
{
    public static string GetDefaultBackupsRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EldeVo", "Sentinel", "Updates", "Backups");

    /// <summary>
    /// Once the checkpoint says the update succeeded, its app and service backups are no longer
    /// needed for a rollback and are removed (only folders under <paramref name="backupsRoot"/>).
    /// </summary>
    public static SentinelUpdateRetentionResult PruneBackupsOfSuccessfulUpdate(string backupsRoot, string checkpointPath)
    {
        if (!SentinelUpdateCheckpointStore.TryLoad(checkpointPath, out var checkpoint) || checkpoint is null)
        {
            return new SentinelUpdateRetentionResult(0, "no finished update.");
        }

        if (checkpoint.Status != SentinelUpdateCheckpointStatus.Succeeded)
        {
            return new SentinelUpdateRetentionResult(0, $"backups of update {checkpoint.UpdateId} kept ({checkpoint.Status}).");
        }

        var root = Path.GetFullPath(backupsRoot) + Path.DirectorySeparatorChar;
        var removed = 0;
        foreach (var backup in new[] { checkpoint.AppBackupDir, checkpoint.ServiceBackupDir })
        {
            var fullPath = Path.GetFullPath(backup);
            try
            {
                if (fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(fullPath))
                {
                    Directory.Delete(fullPath, recursive: true);
                    removed++;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new SentinelUpdateRetentionResult(removed, $"backup {fullPath} not removed: {exception.Message}");
            }
        }

        return new SentinelUpdateRetentionResult(removed, $"{removed} backup folder(s) of update {checkpoint.UpdateId} removed.");
    }

    /// <summary>
    /// Removes the staged packages of versions up to <paramref name="currentVersion"/> (installed
    /// already) and the unfinished downloads of newer ones. Each file or folder that cannot be
    /// removed goes to <paramref name="failure"/> and the rest carries on. Returns the count removed.
    /// </summary>
    public static int PruneStaging(string stagingDirectory, string currentVersion, Action<Exception>? failure = null)
    {
        if (!Directory.Exists(stagingDirectory) || !SentinelUpdatePolicy.TryParseVersion(currentVersion, out var current))
        {
            return 0;
        }

        var removed = 0;
        foreach (var directory in Directory.EnumerateDirectories(stagingDirectory))
        {
            var installed = SentinelUpdatePolicy.TryParseVersion(Path.GetFileName(directory), out var version) && version <= current;
            string[] doomed = installed ? [directory] : Directory.EnumerateFiles(directory, "*.partial").ToArray();
            foreach (var path in doomed)
            {
                try
                {
                    if (installed)
                    {
                        Directory.Delete(path, recursive: true);
                    }
                    else
                    {
                        File.Delete(path);
                    }

                    removed++;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    failure?.Invoke(exception);
                }
            }
        }

        return removed;
    }
}

/// <summary>Prunes the backups of a successful update once, a while after start-up.</summary>
public sealed class SentinelUpdateBackupCleanupScheduler(
    Func<SentinelUpdateRetentionResult> prune,
    Func<TimeSpan, CancellationToken, Task> delay,
    Action<string> informationReporter)
{
    public static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(10);

    public Task RunAsync(CancellationToken cancellationToken) => ScheduledRun.AfterDelayAsync(delay, StartupDelay,
        () => informationReporter("Nettoyage des sauvegardes de mise à jour : " + prune().Reason), cancellationToken);
}
