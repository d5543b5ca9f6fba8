/*
 * Reads and changes the service's game-mode state over the pipe; each call returns the service's
 * typed answer or throws InvalidOperationException. Plain reads wait five seconds, while calls
 * that change automation or the session's profile, or that restore tuning, wait twenty.
 */
using System.Text.Json;
using Sentinel.Core.GameMode;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Services;

/// <summary>The app's view of game mode in the service: policy, automatic game mode and the running game's session.</summary>
public sealed class SentinelGameModeController
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Used by every call that changes state, not only the restore.
    /// </summary>
    private static readonly TimeSpan RestoreTimeout = TimeSpan.FromSeconds(20);
    private readonly SentinelIpcClient _client;

    public SentinelGameModeController()
        : this(SentinelProductNames.PipeName)
    {
    }

    public SentinelGameModeController(string pipeName)
    {
        _client = new SentinelIpcClient(pipeName);
    }

    public Task<GameModePolicy> GetPolicyAsync(CancellationToken cancellationToken = default) =>
        SendAsync<GameModePolicy>(SentinelIpcCommands.GameModeGet, null, RequestTimeout, cancellationToken);

    public Task<GameModeAutomationStatus> GetAutomationAsync(CancellationToken cancellationToken = default) =>
        SendAsync<GameModeAutomationStatus>(SentinelIpcCommands.GameModeAutomationGet, null, RequestTimeout, cancellationToken);

    /// <summary>
    /// The payload carries a single enabled flag.
    /// </summary>
    public Task<GameModeAutomationStatus> SetAutomationAsync(bool enabled, CancellationToken cancellationToken = default) =>
        SendAsync<GameModeAutomationStatus>(SentinelIpcCommands.GameModeAutomationSet, new { enabled }, RestoreTimeout, cancellationToken);

    public Task<GameModeSessionStatus> GetSessionAsync(CancellationToken cancellationToken = default) =>
        SendAsync<GameModeSessionStatus>(GameModeSessionCommands.Get, null, RequestTimeout, cancellationToken);

    /// <summary>Changes the running game's profile; a null fan or tuning choice keeps the current one.</summary>
    public Task<GameModeSessionStatus> SetActiveProfileAsync(
        bool optimizeGamePriority,
        bool trackHeavyBackgroundProcesses,
        CancellationToken cancellationToken = default,
        bool? applyFanBoost = null,
        bool? applyHardwareTuning = null) =>
        SendAsync<GameModeSessionStatus>(
            GameModeSessionCommands.SetProfile,
            new GameModeProfileUpdate(optimizeGamePriority, trackHeavyBackgroundProcesses, applyFanBoost, applyHardwareTuning),
            RestoreTimeout,
            cancellationToken);

    /// <summary>Restores the hardware tuning so an update can install; the answer is the session afterwards.</summary>
    public Task<GameModeSessionStatus> SuspendTuningForUpdateAsync(CancellationToken cancellationToken = default) =>
        SendAsync<GameModeSessionStatus>(GameModeSessionCommands.SuspendTuningForUpdate, null, RestoreTimeout, cancellationToken);

    private async Task<T> SendAsync<T>(string command, object? payload, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A null payload goes out as an empty JSON object.
        var response = await _client.SendAsync(SentinelIpcProtocol.CreateRequest(command, payload ?? new { }), timeout, cancellationToken).ConfigureAwait(false);
        if (!response.Success)
        {
            // Every failure, an unreachable service included, becomes InvalidOperationException
            // with the service's message, or one naming the command when there is none.
            throw new InvalidOperationException(response.Error?.Message ?? $"Le service a refusé « {command} ».");
        }

        // A missing payload and one that deserializes to null throw the same empty-answer error.
        return response.Payload is { } element ? element.Deserialize<T>() ?? throw EmptyAnswer(command) : throw EmptyAnswer(command);
    }

    private static InvalidOperationException EmptyAnswer(string command) => new($"Le service n'a rien répondu à « {command} ».");
}
