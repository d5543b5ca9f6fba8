// Stands in for the Stream Deck desktop app's WebSocket server: a loopback TCP listener that does the WebSocket handshake.
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sentinel.StreamDeckHost;

public static class DeckSocket
{
    private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    /// <summary>Accepts one plug-in connection and answers its WebSocket upgrade request.</summary>
    public static async Task<WebSocket> AcceptAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        var client = await listener.AcceptTcpClientAsync(cancellationToken);
        var stream = client.GetStream();
        var request = new StringBuilder();
        var one = new byte[1];
        while (!request.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && await stream.ReadAsync(one, cancellationToken) == 1)
        {
            request.Append((char)one[0]);
        }

        var key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + HandshakeGuid)));
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"), cancellationToken);
        return WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.FromSeconds(30));
    }

    public static Task SendAsync(WebSocket socket, object message, CancellationToken cancellationToken)
    {
        return socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, cancellationToken);
    }

    /// <summary>The plug-in's next message; null once it closes the socket.</summary>
    public static async Task<JsonElement?> ReceiveAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        return JsonDocument.Parse(message.ToArray()).RootElement.Clone();
    }

    /// <summary>The SVG of a setImage message ("data:image/svg+xml;base64,…"), or null.</summary>
    public static string? SvgOf(JsonElement message)
    {
        var image = message.TryGetProperty("payload", out var payload) && payload.TryGetProperty("image", out var value) ? value.GetString() : null;
        var comma = image?.IndexOf(',') ?? -1;
        return comma < 0 ? null : Encoding.UTF8.GetString(Convert.FromBase64String(image![(comma + 1)..]));
    }

    /// <summary>The text lines drawn on a key, top to bottom as written in the SVG.</summary>
    public static IReadOnlyList<string> TextsOf(string svg)
    {
        return Regex.Matches(svg, "<text[^>]*>([^<]*)</text>").Select(match => System.Net.WebUtility.HtmlDecode(match.Groups[1].Value)).ToList();
    }
}
