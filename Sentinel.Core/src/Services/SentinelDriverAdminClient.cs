/*
 * Forwards driver administration requests to the service and turns its errors into
 * DriverAdminException codes. Each call sets its own timeout, from ten seconds for a status read
 * to thirty minutes for a catalog install, and passes on the caller's cancellation token. An empty
 * answer throws for the three commands that must produce a result, while the status read returns
 * it as null.
 */
using System.Text.Json;
using Sentinel.Core.Drivers;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Services;

/// <summary>
/// The drivers page's door to the service's elevated driver administration: restore points,
/// Windows Update installs and catalog installs. A refusal or an unreachable service throws
/// <see cref="DriverAdminException"/> with the page's reason code.
/// </summary>
public sealed class SentinelDriverAdminClient(string pipeName) : IRestorePointClient, IWindowsUpdateInstallClient, ICatalogInstallClient
{
    private readonly SentinelIpcClient _client = new(pipeName);

    public SentinelDriverAdminClient()
        : this(SentinelProductNames.PipeName)
    {
    }

    /// <summary>
    /// Five minutes for a restore point; a null answer throws with the "service-unavailable" code.
    /// </summary>
    public async Task<RestorePointOutcome> CreateRestorePointAsync(string description, CancellationToken cancellationToken) =>
        await SendAsync<RestorePointOutcome>(DriverAdminCommands.CreateRestorePoint, new RestorePointRequest(description), TimeSpan.FromMinutes(5), cancellationToken)
        ?? throw new DriverAdminException("service-unavailable", "The service gave no restore point answer.");

    public async Task<WindowsUpdateJob> StartAsync(IReadOnlyList<string> updateIds, CancellationToken cancellationToken) =>
        await SendAsync<WindowsUpdateJob>(DriverAdminCommands.StartWindowsUpdate, new WindowsUpdateStartRequest(updateIds), TimeSpan.FromSeconds(30), cancellationToken)
        ?? throw new DriverAdminException("service-unavailable", "The service started no job.");

    /// <summary>
    /// The one call that passes a null answer through instead of throwing.
    /// </summary>
    public Task<WindowsUpdateJob?> GetStatusAsync(string jobId, CancellationToken cancellationToken) =>
        SendAsync<WindowsUpdateJob>(DriverAdminCommands.GetWindowsUpdateStatus, new WindowsUpdateStatusRequest(jobId), TimeSpan.FromSeconds(10), cancellationToken);

    public async Task<DriverInstallResult> InstallCatalogAsync(CatalogInstallRequest request, CancellationToken cancellationToken) =>
        await SendAsync<DriverInstallResult>(DriverAdminCommands.InstallCatalog, request, TimeSpan.FromMinutes(30), cancellationToken)
        ?? throw new DriverAdminException("service-unavailable", "The service gave no install result.");

    private async Task<T?> SendAsync<T>(string command, object payload, TimeSpan timeout, CancellationToken cancellationToken)
        where T : class
    {
        var response = await _client.SendAsync(SentinelIpcProtocol.CreateRequest(command, payload), timeout, cancellationToken).ConfigureAwait(false);
        // Cancellation is checked again after the reply, so a cancelled caller gets
        // OperationCanceledException and not the reply.
        cancellationToken.ThrowIfCancellationRequested();
        if (!response.Success)
        {
            var code = response.Error?.Code ?? "failed";
            // Both transport codes become "service-unavailable"; any other code passes through as
            // is, and a missing code becomes "failed".
            throw new DriverAdminException(code is "service_unavailable" or "empty_response" ? "service-unavailable" : code, response.Error?.Message ?? code);
        }

        // No payload and a JSON null both give null; any other payload is deserialized into T.
        return response.Payload is { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined } element ? element.Deserialize<T>() : null;
    }
}
