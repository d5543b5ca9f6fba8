/*
 * Holds thin clients for the crash journal, automation and health report pages, all built on one
 * shared helper. SentinelPipeCall opens a new IPC client for each request, sends the command and
 * sorts failures into three kinds. Transport codes raise the "unavailable" exception that the
 * calling page supplies, any other refusal raises InvalidOperationException, and so does an empty
 * answer. Each page client sets only its timeout, its commands and its exception factory.
 */
using System.Text.Json;
using Sentinel.Core.Automation;
using Sentinel.Core.CrashJournal;
using Sentinel.Core.HealthReport;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Services;

/// <summary>
/// A separate type for each page lets that page catch its own unreachable-service case without also
/// catching refusals.
/// </summary>
public sealed class CrashJournalServiceUnavailableException(string message) : Exception(message);

public sealed class AutomationServiceUnavailableException(string message) : Exception(message);

public sealed class HealthReportServiceUnavailableException(string message) : Exception(message);

/// <summary>
/// One request to the service: an unreachable service throws the caller's "unavailable" exception, a refusal
/// an InvalidOperationException with the service's code and message.
/// </summary>
internal static class SentinelPipeCall
{
    public static async Task<T> SendAsync<T>(
        string pipeName, string command, object? payload, TimeSpan timeout, Func<string, Exception> unavailable, CancellationToken cancellationToken)
    {
        // A new IPC client is made for every request; nothing is kept between calls.
        var response = await new SentinelIpcClient(pipeName)
            .SendAsync(SentinelIpcProtocol.CreateRequest(command, payload ?? new { }), timeout, cancellationToken)
            .ConfigureAwait(false);
        if (!response.Success)
        {
            // Falls back to the command name when the service sent no message.
            var message = response.Error?.Message ?? command;
            // "empty_response" counts as unreachable here, as in the driver client, while the fan
            // client treats only "service_unavailable" that way.
            throw response.Error?.Code is "service_unavailable" or "empty_response"
                ? unavailable(message)
                : new InvalidOperationException($"{response.Error?.Code}: {message}");
        }

        // A missing payload or one that deserializes to null throws with the command named in the
        // message.
        return response.Payload is { } answer && answer.Deserialize<T>() is { } value
            ? value
            : throw new InvalidOperationException($"{command}: réponse vide du service.");
    }
}

/// <summary>The crash journal page's calls: the journal (with a new scan when asked), clear, delete one entry.</summary>
public sealed class SentinelCrashJournalClient(string pipeName)
{
    /// <summary>
    /// Thirty seconds for every crash journal call, whether a rescan is asked for or not.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public SentinelCrashJournalClient()
        : this(SentinelProductNames.PipeName)
    {
    }

    /// <summary>
    /// By default the journal is read as it stands; rescan true asks the service to scan first.
    /// </summary>
    public Task<CrashJournalIpcResult> GetAsync(bool rescan = false, CancellationToken cancellationToken = default) =>
        Send(CrashJournalCommands.Get, new CrashJournalGetRequest(rescan), cancellationToken);

    public Task<CrashJournalIpcResult> ClearAsync(CancellationToken cancellationToken = default) =>
        Send(CrashJournalCommands.Clear, null, cancellationToken);

    public Task<CrashJournalIpcResult> DeleteAsync(string id, CancellationToken cancellationToken = default) =>
        Send(CrashJournalCommands.Delete, new CrashJournalDeleteRequest(id), cancellationToken);

    /// <summary>
    /// Clear, delete and get all share this timeout and exception factory.
    /// </summary>
    private Task<CrashJournalIpcResult> Send(string command, object? payload, CancellationToken cancellationToken) =>
        SentinelPipeCall.SendAsync<CrashJournalIpcResult>(pipeName, command, payload, Timeout,
            message => new CrashJournalServiceUnavailableException(message), cancellationToken);
}

/// <summary>The automation page's calls: the rules with their live state, and replacing the rule set.</summary>
public sealed class SentinelAutomationClient(string pipeName)
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public SentinelAutomationClient()
        : this(SentinelProductNames.PipeName)
    {
    }

    public Task<AutomationState> GetStateAsync(CancellationToken cancellationToken = default) =>
        SentinelPipeCall.SendAsync<AutomationState>(pipeName, AutomationCommands.Get, null, Timeout,
            message => new AutomationServiceUnavailableException(message), cancellationToken);

    /// <summary>
    /// The whole rule set is sent in one request.
    /// </summary>
    public Task<AutomationSetResult> SetAsync(AutomationRuleSet rules, CancellationToken cancellationToken = default) =>
        SentinelPipeCall.SendAsync<AutomationSetResult>(pipeName, AutomationCommands.Set, rules, Timeout,
            message => new AutomationServiceUnavailableException(message), cancellationToken);
}

/// <summary>The health page's call: the report of the last 7, 30 or 90 days, asked again until it is ready.</summary>
public sealed class SentinelHealthReportClient(string pipeName)
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public SentinelHealthReportClient()
        : this(SentinelProductNames.PipeName)
    {
    }

    /// <summary>
    /// The days value is sent as given, with no check here; the caller repeats the call until the
    /// report is ready.
    /// </summary>
    public Task<HealthReportResult> GetAsync(int days, CancellationToken cancellationToken = default) =>
        SentinelPipeCall.SendAsync<HealthReportResult>(pipeName, HealthReportCommands.Get, new HealthReportRequest(days), Timeout,
            message => new HealthReportServiceUnavailableException(message), cancellationToken);
}
