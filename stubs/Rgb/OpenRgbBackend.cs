// Stand-in for the OpenRGB SDK client socket: talks to the stand-in engine's port (OpenRgbEngine.cs) in one JSON line per request instead of the binary SDK protocol.
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Sentinel.Core.Rgb;

public sealed class OpenRgbBackend(string host, int port) : IDisposable
{
    private readonly object _gate = new();
    private TcpClient? _client;
    private StreamReader? _reader;
    private StreamWriter? _writer;

    public string Host { get; } = host;

    public int Port { get; } = port;

    public bool IsConnected
    {
        get
        {
            lock (_gate)
            {
                return _client is not null;
            }
        }
    }

    public bool Connect()
    {
        lock (_gate)
        {
            if (_client is not null)
            {
                return true;
            }

            var client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(Host, Port).Wait(TimeSpan.FromSeconds(2)))
                {
                    client.Dispose();
                    return false;
                }
            }
            catch (Exception exception) when (exception is SocketException or AggregateException or ArgumentException)
            {
                client.Dispose();
                return false;
            }

            client.ReceiveTimeout = client.SendTimeout = 2000;
            _client = client;
            _reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            return true;
        }
    }

    /// <summary>The devices in the engine's order (the index addresses a device).</summary>
    /// <exception cref="IOException">The engine is gone.</exception>
    public IReadOnlyList<OpenRgbDevice> ListDevices() => Send(new OpenRgbRequest("devices")).Devices ?? [];

    public bool SetLeds(int device, IReadOnlyList<RgbColor> colors) => Send(new OpenRgbRequest("leds", device, Colors: colors.ToArray())).Ok;

    public bool SetMode(int device, int mode, IReadOnlyList<RgbColor> colors) => Send(new OpenRgbRequest("mode", device, Mode: mode, Colors: colors.ToArray())).Ok;

    public bool ResizeZone(int device, int zone, int size) => Send(new OpenRgbRequest("resize", device, zone, size)).Ok;

    public void Disconnect()
    {
        lock (_gate)
        {
            _reader?.Dispose();
            _writer?.Dispose();
            _client?.Dispose();
            (_client, _reader, _writer) = (null, null, null);
        }
    }

    public void Dispose() => Disconnect();

    private OpenRgbReply Send(OpenRgbRequest request)
    {
        lock (_gate)
        {
            if (_writer is null || _reader is null)
            {
                throw new IOException("Not connected to the RGB engine.");
            }

            try
            {
                _writer.WriteLine(JsonSerializer.Serialize(request, OpenRgbWire.Json));
                var line = _reader.ReadLine() ?? throw new IOException("The RGB engine closed the connection.");
                return JsonSerializer.Deserialize<OpenRgbReply>(line, OpenRgbWire.Json)!;
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or JsonException)
            {
                Disconnect();
                throw new IOException("The RGB engine stopped answering.", exception);
            }
        }
    }
}
