/*
 * Sends one request to the service over the named pipe to turn a start-up entry on or off. It
 * blocks the caller until the service answers or ten seconds pass. A refusal, an empty answer or a
 * payload that reads as null all become a Failed result carrying the service's error message.
 */
using System.Text.Json;
using Sentinel.Core.Ipc;
using Sentinel.Core.Startup;

namespace Sentinel.Core.Services;

/// <summary>Asks the Sentinel service to turn on or off a start-up entry that needs administrator rights.</summary>
public sealed class SentinelStartupAdminClient
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    private readonly SentinelIpcClient _client;

    public SentinelStartupAdminClient()
        : this(SentinelProductNames.PipeName)
    {
    }

    public SentinelStartupAdminClient(string pipeName)
    {
        _client = new SentinelIpcClient(pipeName);
    }

    public StartupActionResult SetEnabled(string itemId, bool enabled)
    {
        var response = _client.SendAsync(SentinelIpcProtocol.CreateRequest(StartupAdminCommands.SetEnabled, new { Id = itemId, Enabled = enabled }), RequestTimeout)
            .GetAwaiter().GetResult();
        // When the service reports success but its payload deserializes to null, the Failed branch
        // is taken too. Its message then ends with the error message if the response has one,
        // otherwise with the empty-answer text.
        return response is { Success: true, Payload: { } json } && json.Deserialize<StartupActionResult>() is { } result
            ? result
            : new StartupActionResult(StartupActionStatus.Failed, "Le service Sentinel n'a pas pu modifier l'entrée : " + (response.Error?.Message ?? "réponse vide."));
    }
}
