using Sentinel.Core.Ipc;

namespace Sentinel.Tests;

/// <summary>Tests that serve the production pipe name run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProductionPipe
{
    public const string Name = "production pipe";
}

internal static class TestPipe
{
    public static string NewName() => "sentinel-test-" + Guid.NewGuid().ToString("N")[..12];

    public static async Task<SentinelIpcServer> StartAsync(string name, Func<IpcRequest, IpcResponse> handler)
    {
        var server = new SentinelIpcServer(name, (request, _) => Task.FromResult(handler(request)));
        await server.StartAsync();
        return server;
    }
}
