using Sentinel.Core.Ipc;

namespace Sentinel.Core.Hardware.FirstRun;

/// <summary>The first-run hardware check-up of one data directory.</summary>
public sealed class SentinelFirstRunCoordinator
{
    private SentinelFirstRunCoordinator(string dataDirectory)
    {
        DataDirectory = dataDirectory;
    }

    public string DataDirectory { get; }

    public static SentinelFirstRunCoordinator CreateForDataDirectory(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        return new SentinelFirstRunCoordinator(dataDirectory);
    }
}

/// <summary>Runs the check-up in the background for the service and stops it with the service.</summary>
public sealed class FirstRunRuntimeService(SentinelFirstRunCoordinator coordinator) : IAsyncDisposable
{
    public SentinelFirstRunCoordinator Coordinator { get; } = coordinator;

    public Task StopAsync() => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public sealed class FirstRunIpcHandler(FirstRunRuntimeService firstRun) : SentinelIpcCommandHandler
{
    public FirstRunRuntimeService FirstRun { get; } = firstRun;
}
