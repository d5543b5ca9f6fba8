namespace Sentinel.Core.Updating;

/// <summary>
/// The durable plan of one update: the app writes it before launching the bootstrapper, which
/// reads it, then records its progress in <see cref="Status"/> after each step.
/// </summary>
public sealed record SentinelUpdateCheckpoint(
    string UpdateId,
    DateTimeOffset CreatedAtUtc,
    string SourceVersion,
    string TargetAppVersion,
    string TargetServiceVersion,
    string PackagePath,
    string PackageSha256,
    long PackageSizeBytes,
    string AppInstallDir,
    string ServiceInstallDir,
    string ServiceName,
    string AppProcessName,
    string AppBackupDir,
    string ServiceBackupDir)
{
    public SentinelUpdateCheckpointStatus Status { get; init; } = SentinelUpdateCheckpointStatus.Pending;

    public string? Error { get; init; }
}

/// <summary>
/// The last step the bootstrapper finished, in transaction order; the last three are terminal.
/// A rollback keeps the step it started from until it ends, so a rollback cut short is redone
/// from the same point.
/// </summary>
public enum SentinelUpdateCheckpointStatus
{
    Pending,
    ServiceStopped,
    BackedUp,
    AppInstalled,
    ServiceInstalled,
    Verified,
    ServiceStarted,
    HealthChecked,
    Succeeded,
    RolledBack,
    RollbackFailed
}

public static class SentinelUpdateCheckpointStatusExtensions
{
    public static bool IsTerminal(this SentinelUpdateCheckpointStatus status)
        => status is SentinelUpdateCheckpointStatus.Succeeded
            or SentinelUpdateCheckpointStatus.RolledBack
            or SentinelUpdateCheckpointStatus.RollbackFailed;
}
