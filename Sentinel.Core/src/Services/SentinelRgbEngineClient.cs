using System.Text.Json;
using Sentinel.Core.Ipc;
using Sentinel.Core.Rgb;

namespace Sentinel.Core.Services;

/// <summary>The app's line to the RGB engine the service keeps; every answer is null when the service does not answer.</summary>
public sealed class SentinelRgbEngineClient
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    private readonly SentinelIpcClient _client;

    public SentinelRgbEngineClient()
        : this(SentinelProductNames.PipeName)
    {
    }

    public SentinelRgbEngineClient(string pipeName)
    {
        _client = new SentinelIpcClient(pipeName);
    }

    /// <summary>Asks the service to start the engine unless it runs, with the user's exclusive-control choice.</summary>
    public Task<RgbEngineStatus?> EnsureAsync(bool userInitiated, bool exclusive) =>
        SendAsync(RgbEngineCommands.Ensure, new RgbEngineEnsureRequest(userInitiated, exclusive));

    public Task<RgbEngineStatus?> GetStatusAsync() => SendAsync(RgbEngineCommands.Status, new { });

    public Task<RgbEngineStatus?> RestartAsync() => SendAsync(RgbEngineCommands.Restart, new { });

    public Task<RgbEngineStatus?> SetExclusiveAsync(bool enabled) =>
        SendAsync(RgbEngineCommands.SetExclusive, new RgbEngineExclusiveRequest(enabled));

    private async Task<RgbEngineStatus?> SendAsync(string command, object payload)
    {
        var response = await _client.SendAsync(SentinelIpcProtocol.CreateRequest(command, payload), Timeout).ConfigureAwait(false);
        return response is { Success: true, Payload: { } answer } ? answer.Deserialize<RgbEngineStatus>() : null;
    }
}
