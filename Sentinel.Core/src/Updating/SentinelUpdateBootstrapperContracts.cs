namespace Sentinel.Core.Updating;

/// <summary>The steps of the update transaction, in the order the bootstrapper reports them.</summary>
public enum SentinelUpdateBootstrapperStage
{
    Preparing,
    StoppingApp,
    StoppingService,
    Backup,
    InstallingApp,
    InstallingService,
    UpdatingStreamDeck,
    Verifying,
    StartingService,
    HealthCheck,
    RelaunchingApp,
    Completed,
    RollingBack,
    RolledBack,
    Failed
}

public sealed record SentinelUpdateBootstrapperProgress(
    SentinelUpdateBootstrapperStage Stage,
    int PercentComplete,
    string? Message);

public sealed record SentinelUpdateBootstrapperResult(
    bool Success,
    SentinelUpdateCheckpointStatus FinalStatus,
    string? Error);

/// <summary>The Windows Service Control Manager, as the update transaction uses it.</summary>
public interface ISentinelUpdateServiceController
{
    bool IsRunning(string serviceName);

    /// <summary>Throws when the service does not reach the stopped state within the timeout.</summary>
    void Stop(string serviceName, TimeSpan timeout);

    /// <summary>Throws when the service does not reach the running state within the timeout.</summary>
    void Start(string serviceName, TimeSpan timeout);
}

public interface ISentinelUpdateProcessLauncher
{
    bool TryStart(string exePath);
}
