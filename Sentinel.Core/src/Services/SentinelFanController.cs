/*
 * Calls the service's fan commands, with a short timeout for reads and a longer one for writes.
 * Reads go through ReadAsync and throw FanServiceUnavailableException on any failure, while the
 * two setters turn a refusal into an unsuccessful result. Every request passes through SendAsync,
 * which turns a "service_unavailable" reply into that exception and checks for the pipe to tell a
 * missing service from one that is only slow.
 */
using System.Text.Json;
using Sentinel.Core.GameMode;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Services;

/// <summary>NotInstalled: no service listens on the pipe; NotResponding: it did not answer in time; Refused: it answered with an error.</summary>
public enum FanServiceFailure
{
    NotInstalled,
    NotResponding,
    Refused
}

public sealed class FanServiceUnavailableException(FanServiceFailure failure, string message) : Exception(message)
{
    public FanServiceFailure Failure { get; } = failure;
}

/// <summary>The fans page's client of the service's fan commands. A failed read throws <see cref="FanServiceUnavailableException"/>.</summary>
public sealed class SentinelFanController
{
    /// <summary>
    /// Reads give up after two seconds, writes after ten.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(10);

    private readonly SentinelIpcClient _client;

    public SentinelFanController()
        : this(SentinelProductNames.PipeName)
    {
    }

    public SentinelFanController(string pipeName)
    {
        _client = new SentinelIpcClient(pipeName);
    }

    public Task<FanGameBoostModeStatus> GetModeAsync(CancellationToken cancellationToken = default) =>
        ReadAsync<FanGameBoostModeStatus>(FanGameBoostCommands.ModeGet, null, ReadTimeout, cancellationToken);

    public Task<FanGameBoostCaptureResult> GetChannelsAsync(CancellationToken cancellationToken = default) =>
        ReadAsync<FanGameBoostCaptureResult>(FanGameBoostCommands.ChannelsGet, null, ReadTimeout, cancellationToken);

    public Task<FanProfilesStatus> GetProfilesAsync(CancellationToken cancellationToken = default) =>
        ReadAsync<FanProfilesStatus>(FanGameBoostCommands.ProfilesGet, null, ReadTimeout, cancellationToken);

    /// <summary>A refusal by the service comes back as an unsuccessful result naming it.</summary>
    public async Task<FanGameBoostModeResult> SetModeAsync(FanGameBoostMode mode, CancellationToken cancellationToken = default)
    {
        // A "service_unavailable" reply has already thrown inside SendAsync, so a false Success
        // here means the service refused.
        var response = await SendAsync(FanGameBoostCommands.ModeSet, new FanModeRequest(mode), WriteTimeout, cancellationToken).ConfigureAwait(false);
        return response.Success
            ? Read<FanGameBoostModeResult>(response)
            : new FanGameBoostModeResult(false, response.Error?.Message ?? "Le service a refusé le mode.", response.Error?.Code);
    }

    /// <summary>A refusal by the service comes back with the code "io" and the set as sent.</summary>
    public async Task<FanProfilesSaveResult> SetProfilesAsync(FanCurveProfileSet set, CancellationToken cancellationToken = default)
    {
        // A null set throws before any request is sent.
        ArgumentNullException.ThrowIfNull(set);
        var response = await SendAsync(FanGameBoostCommands.ProfilesSet, set, WriteTimeout, cancellationToken).ConfigureAwait(false);
        // On refusal, the set just sent and its active id stand in for the current status, and the
        // service's message is passed along.
        return response.Success
            ? Read<FanProfilesSaveResult>(response)
            : new FanProfilesSaveResult(false, "io", new FanProfilesStatus(set, set.ActiveProfileId), response.Error?.Message);
    }

    private async Task<T> ReadAsync<T>(string command, object? payload, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var response = await SendAsync(command, payload, timeout, cancellationToken).ConfigureAwait(false);
        // Code and message are joined as "code: message"; either part may be empty.
        if (!response.Success) throw new FanServiceUnavailableException(FanServiceFailure.Refused, $"{response.Error?.Code}: {response.Error?.Message}");
        return Read<T>(response);
    }

    /// <summary>An unreachable service throws; whether its pipe exists tells a stopped service from a slow one.</summary>
    private async Task<IpcResponse> SendAsync(string command, object? payload, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A null payload goes out as an empty JSON object.
        var response = await _client.SendAsync(SentinelIpcProtocol.CreateRequest(command, payload ?? new { }), timeout, cancellationToken).ConfigureAwait(false);
        // Only this code throws here; every other failure is returned for the caller to handle.
        if (response.Error?.Code == "service_unavailable")
        {
            // If the pipe exists but no answer came in time, the failure is NotResponding; with no
            // pipe at all, it is NotInstalled.
            throw new FanServiceUnavailableException(
                PipeExists(_client.PipeName) ? FanServiceFailure.NotResponding : FanServiceFailure.NotInstalled,
                response.Error.Message);
        }

        return response;
    }

    private static T Read<T>(IpcResponse response)
    {
        try
        {
            // A missing payload, one that deserializes to null and, through the catch, malformed
            // JSON all count as Refused.
            return response.Payload is { } payload && payload.Deserialize<T>() is { } value
                ? value
                : throw new FanServiceUnavailableException(FanServiceFailure.Refused, "Réponse vide du service.");
        }
        catch (JsonException exception)
        {
            throw new FanServiceUnavailableException(FanServiceFailure.Refused, exception.Message);
        }
    }

    private static bool PipeExists(string pipeName)
    {
        try
        {
            // On Windows the pipe namespace is listed and names are compared ignoring case;
            // elsewhere .NET keeps a named pipe as a socket file in the temp folder with the
            // CoreFxPipe_ prefix.
            return OperatingSystem.IsWindows()
                ? Directory.GetFiles(@"\\.\pipe\").Any(path => string.Equals(Path.GetFileName(path), pipeName, StringComparison.OrdinalIgnoreCase))
                : File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // If the check itself fails, the pipe counts as present, so the failure reads as
            // NotResponding rather than NotInstalled.
            return true;
        }
    }
}
