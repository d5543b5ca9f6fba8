using System.Text;
using System.Text.Json;

namespace Sentinel.Core.Ipc;

/// <summary>
/// One request and one response per connection, each one UTF-8 JSON object on one line.
/// Responses keep the exact member names of the Core types; request payloads are read without
/// regard to case.
/// </summary>
public static class SentinelIpcProtocol
{
    public static readonly JsonSerializerOptions WriteOptions = new();

    public static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    public static IpcRequest CreateRequest(string command, object? payload = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);
        return new IpcRequest(command, payload is null ? null : JsonSerializer.SerializeToElement(payload, payload.GetType(), WriteOptions));
    }

    /// <summary>Reads a request payload into T, case-insensitively; a missing payload gives default.</summary>
    public static T? ReadPayload<T>(this IpcRequest request)
    {
        return request.Payload is { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined } payload
            ? payload.Deserialize<T>(ReadOptions)
            : default;
    }

    internal static async Task WriteLineAsync<T>(Stream stream, T message, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, WriteOptions);
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync("\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<T?> ReadLineAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var one = new byte[1];
        while (true)
        {
            var read = await stream.ReadAsync(one, cancellationToken).ConfigureAwait(false);
            if (read == 0 || one[0] == (byte)'\n') break;
            buffer.WriteByte(one[0]);
        }

        if (buffer.Length == 0) return default;
        return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length), ReadOptions);
    }
}

public sealed record IpcRequest(string Command, JsonElement? Payload);

public sealed record IpcError(string Code, string Message);

public sealed record IpcResponse(bool Success, JsonElement? Payload, IpcError? Error)
{
    public static IpcResponse Ok(object? payload = null)
    {
        return new IpcResponse(true, JsonSerializer.SerializeToElement(payload, payload?.GetType() ?? typeof(object), SentinelIpcProtocol.WriteOptions), null);
    }

    public static IpcResponse Fail(string code, string message)
    {
        return new IpcResponse(false, null, new IpcError(code, message));
    }
}

/// <summary>Who may open the pipe. Applied on Windows only; elsewhere the pipe is current-user only.</summary>
public enum SentinelIpcAccessPolicy
{
    CurrentUser,
    ServiceClients
}

public sealed class IpcTransportErrorEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}
