/*
 * Sends one request over a named pipe and reads one response, on a new connection for each call. A
 * single timeout covers the connect, the write and the read together. Transport failures become a
 * failed response unless the client was built to throw them. Cancellation by the caller is always
 * rethrown.
 */
using System.IO.Pipes;

namespace Sentinel.Core.Ipc;

/// <summary>
/// Opens one connection per request. When the service cannot be reached the answer is a failed
/// response with code "service_unavailable", unless throwOnTransportError asks for the exception.
/// </summary>
public sealed class SentinelIpcClient
{
    private readonly string _pipeName;
    private readonly bool _throwOnTransportError;

    public SentinelIpcClient(string pipeName)
        : this(pipeName, false)
    {
    }

    public SentinelIpcClient(string pipeName, bool throwOnTransportError)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        _pipeName = pipeName;
        _throwOnTransportError = throwOnTransportError;
    }

    public string PipeName => _pipeName;

    public async Task<IpcResponse> SendAsync(IpcRequest request, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The linked source lets either the caller's token or the timeout end any step of the
        // exchange.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            // Off Windows, CurrentUserOnly lets the connection reach only a pipe owned by the same
            // user.
            await using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous | (OperatingSystem.IsWindows() ? PipeOptions.None : PipeOptions.CurrentUserOnly));
            await pipe.ConnectAsync(timeoutSource.Token).ConfigureAwait(false);
            await SentinelIpcProtocol.WriteLineAsync(pipe, request, timeoutSource.Token).ConfigureAwait(false);
            return await SentinelIpcProtocol.ReadLineAsync<IpcResponse>(pipe, timeoutSource.Token).ConfigureAwait(false)
                ?? IpcResponse.Fail("empty_response", "The service closed the connection without answering.");
        }
        catch (Exception exception) when (!_throwOnTransportError && !cancellationToken.IsCancellationRequested && exception is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A timeout surfaces as OperationCanceledException. It is reported with the timeout in
            // seconds, for example "within 2 s".
            return IpcResponse.Fail("service_unavailable", exception is OperationCanceledException ? $"The service did not answer within {timeout.TotalSeconds:0.#} s." : exception.Message);
        }
    }
}
