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
    /// <summary>
    /// Tests run in parallel and many block a pool thread while an in-process server (a pipe, the RGB engine stand-in)
    /// needs one to answer; without spare threads an answer can miss its two-second timeout on a busy machine.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void ReserveThreads() => ThreadPool.SetMinThreads(Math.Max(64, Environment.ProcessorCount), Math.Max(64, Environment.ProcessorCount));

    public static string NewName() => "sentinel-test-" + Guid.NewGuid().ToString("N")[..12];

    public static async Task<SentinelIpcServer> StartAsync(string name, Func<IpcRequest, IpcResponse> handler)
    {
        var server = new SentinelIpcServer(name, (request, _) => Task.FromResult(handler(request)));
        await server.StartAsync();
        return server;
    }
}
