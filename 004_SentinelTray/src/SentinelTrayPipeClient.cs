/*
 * Wraps each tray request to the background service as a named command with an anonymous payload.
 * Every public method funnels into SendAsync, which sends the request through one shared client
 * with a two-second timeout and turns the reply into a typed result. A
 * SentinelTrayServiceException carrying a short code is thrown when the service refuses, sends no
 * payload, sends JSON null, or sends JSON that does not fit the target type. Its messages come
 * from SentinelTrayText, so they follow the tray's active language.
 */
using Sentinel.Core.Diagnostics;
using Sentinel.Core.GameLibrary;
using Sentinel.Core.GameMode;
using Sentinel.Core.Ipc;
using Sentinel.Core.Runtime;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Sentinel.Tray;

internal sealed class SentinelTrayServiceClient
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(2);
    private readonly SentinelIpcClient _client = new("EldeVo.Sentinel.v1", false);

    public Task<SentinelRuntimeSnapshot> GetRuntimeSnapshotAsync()
    {
        return SendAsync<SentinelRuntimeSnapshot>("runtime.get", new { });
    }

    public Task<DiagnosticResult> GetDiagnosticAsync()
    {
        return SendAsync<DiagnosticResult>("diagnostic.get", new { });
    }

    public Task<GameModePolicy> GetGameModeAsync()
    {
        return SendAsync<GameModePolicy>("game-mode.get", new { });
    }

    public Task<GameModePolicy> SetGameModeAsync(bool enabled)
    {
        return SendAsync<GameModePolicy>("game-mode.set", new { enabled });
    }

    public Task<GameModeAutomationStatus> GetGameModeAutomationAsync()
    {
        return SendAsync<GameModeAutomationStatus>("game-mode-automation.get", new { });
    }

    public Task<GameModeAutomationStatus> SetGameModeAutomationAsync(bool enabled)
    {
        return SendAsync<GameModeAutomationStatus>("game-mode-automation.set", new { enabled });
    }

    public Task<DetectedGameSessionResult> ReportDetectedGameAsync(bool active, int processId, string? executableName, string? displayName)
    {
        return SendAsync<DetectedGameSessionResult>("game-detection.report", new { active, processId, executableName, displayName });
    }

    /// <summary>The installed games the service's library lists; the game-detection watcher looks for them.</summary>
    public Task<GameLibrarySnapshot> GetGameLibraryAsync()
    {
        return SendAsync<GameLibrarySnapshot>(GameLibraryCommands.Get, new { });
    }

    private async Task<T> SendAsync<T>(string command, object payload)
    {
        var request = SentinelIpcProtocol.CreateRequest(command, payload);
        // ConfigureAwait(true) resumes on the captured context, so callers that started on the UI
        // thread continue there after the reply.
        var response = await _client.SendAsync(request, RequestTimeout).ConfigureAwait(true);
        if (!response.Success)
        {
            // When the failure reply carries no error object, the code falls back to "ipc_failure"
            // and the message falls back to the localized refusal text.
            throw new SentinelTrayServiceException(response.Error?.Code ?? "ipc_failure", response.Error?.Message ?? SentinelTrayText.Get("Tray.Error.Refused"));
        }

        if (!response.Payload.HasValue)
        {
            throw new SentinelTrayServiceException("empty_payload", SentinelTrayText.Get("Tray.Error.EmptyReply"));
        }

        try
        {
            // A JSON null deserializes to null and is reported with the same "empty_payload" code
            // as a missing payload, but with different text.
            return response.Payload.Value.Deserialize<T>() ?? throw new SentinelTrayServiceException("empty_payload", SentinelTrayText.Get("Tray.Error.EmptyResponse"));
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new SentinelTrayServiceException("invalid_payload", SentinelTrayText.Get("Tray.Error.InvalidResponse"), exception);
        }
    }
}

/// <summary>
/// Code lets callers branch on the kind of failure without parsing the localized message.
/// </summary>
internal sealed class SentinelTrayServiceException : Exception
{
    public SentinelTrayServiceException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}
