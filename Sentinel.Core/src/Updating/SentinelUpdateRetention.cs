using Sentinel.Core.Runtime;

namespace Sentinel.Core.Updating;

public sealed record SentinelUpdateRetentionResult(int RemovedBackups, string Reason);

/// <summary>Which update backups are kept once an update has succeeded.</summary>
public static class SentinelUpdateRetention
{
    public static string GetDefaultBackupsRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EldeVo", "Sentinel", "Updates", "Backups");

    /// <summary>Removes nothing yet: the backups are kept until retention is written.</summary>
    public static SentinelUpdateRetentionResult PruneBackupsOfSuccessfulUpdate(string backupsRoot, string checkpointPath)
    {
        return File.Exists(checkpointPath)
            ? new SentinelUpdateRetentionResult(0, "Sauvegardes de mise à jour conservées : " + backupsRoot)
            : new SentinelUpdateRetentionResult(0, "Aucune mise à jour terminée.");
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
