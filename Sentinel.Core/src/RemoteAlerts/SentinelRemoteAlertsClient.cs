using Sentinel.Core.Services;

namespace Sentinel.Core.RemoteAlerts;

/// <summary>
/// The settings page's remote-alert calls. A request with no member set changes nothing and answers the current state.
/// An unreachable service throws InvalidOperationException.
/// </summary>
public sealed class SentinelRemoteAlertsClient(string pipeName)
{
    // Longer than the transport's own timeout, since a test waits for the webhook's answer.
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(25);

    public SentinelRemoteAlertsClient()
        : this(SentinelProductNames.PipeName)
    {
    }

    public Task<RemoteAlertResult> ConfigureAsync(RemoteAlertConfigureRequest request, CancellationToken cancellationToken = default) =>
        Send(RemoteAlertCommands.Configure, request, cancellationToken);

    public Task<RemoteAlertResult> TestAsync(CancellationToken cancellationToken = default) =>
        Send(RemoteAlertCommands.Test, null, cancellationToken);

    private Task<RemoteAlertResult> Send(string command, object? payload, CancellationToken cancellationToken) =>
        SentinelPipeCall.SendAsync<RemoteAlertResult>(pipeName, command, payload, Timeout,
            message => new InvalidOperationException(message), cancellationToken);
}
