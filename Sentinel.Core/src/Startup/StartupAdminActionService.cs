using Sentinel.Core.Ipc;

namespace Sentinel.Core.Startup;

/// <summary>The start-up entries only an administrator may change (machine-wide registry keys and tasks).</summary>
public sealed class StartupAdminActionService;

public sealed class StartupAdminIpcHandler(StartupAdminActionService service) : SentinelIpcCommandHandler
{
    public StartupAdminActionService Service { get; } = service;
}
