// Stand-in for the bundled OpenRGB engine process (EldeVo.Sentinel.Lighting.exe): instead of launching the exe it serves its SDK port itself, in this process, with the devices declared in <config>/devices.json.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sentinel.Core.Rgb;

public enum OpenRgbEngineOutcome
{
    Started,
    AlreadyRunning,
    Missing,
    DriverMissing,
    Failed
}

public sealed record OpenRgbEngineResult(OpenRgbEngineOutcome Outcome, string? Error = null)
{
    public bool Success => Outcome is OpenRgbEngineOutcome.Started or OpenRgbEngineOutcome.AlreadyRunning;
}

/// <param name="executablePath">The engine exe (null: OpenRGB\EldeVo.Sentinel.Lighting.exe beside the app); the stand-in only reads its notice file from there.</param>
/// <param name="configDirectory">Null: %LOCALAPPDATA%\EldeVo\Sentinel\Rgb\engine-config.</param>
/// <param name="isServerReachable">Replaces the TCP probe of the SDK port.</param>
/// <param name="log">Receives one line per start, stop and failure.</param>
/// <param name="probeTimeout">How long the TCP probe waits (default 500 ms).</param>
public sealed class OpenRgbEngine(
    string? executablePath = null,
    string? configDirectory = null,
    Func<string, int, bool>? isServerReachable = null,
    Action<string>? log = null,
    TimeSpan? probeTimeout = null) : IDisposable
{
    private readonly object _gate = new();
    private OpenRgbSdkServer? _server;

    public string ExecutablePath { get; } = executablePath ?? Path.Combine(AppContext.BaseDirectory, "OpenRGB", "EldeVo.Sentinel.Lighting.exe");

    public string ConfigDirectory { get; } = configDirectory
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EldeVo", "Sentinel", "Rgb", "engine-config");

    /// <summary>The engine's licence notice, beside the exe.</summary>
    public string? NoticePath => Path.GetDirectoryName(Path.GetFullPath(ExecutablePath)) is { } directory ? Path.Combine(directory, "NOTICE.txt") : null;

    public bool IsServerReachable(string host, int port)
    {
        if (isServerReachable is not null)
        {
            return isServerReachable(host, port);
        }

        try
        {
            using var client = new TcpClient();
            return client.ConnectAsync(host, port).Wait(probeTimeout ?? TimeSpan.FromMilliseconds(500)) && client.Connected;
        }
        catch (Exception exception) when (exception is SocketException or AggregateException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Serves the SDK port unless something already answers there.</summary>
    /// <param name="openRgbPath">An OpenRGB of the user's own: Missing when that file does not exist.</param>
    public OpenRgbEngineResult EnsureStarted(string host, int port, string? openRgbPath)
    {
        lock (_gate)
        {
            if (IsServerReachable(host, port))
            {
                return new OpenRgbEngineResult(OpenRgbEngineOutcome.AlreadyRunning);
            }

            if (!string.IsNullOrWhiteSpace(openRgbPath) && !File.Exists(openRgbPath))
            {
                log?.Invoke($"OpenRGB introuvable : {openRgbPath}");
                return new OpenRgbEngineResult(OpenRgbEngineOutcome.Missing, openRgbPath);
            }

            if (!IPAddress.TryParse(host == "localhost" ? "127.0.0.1" : host, out var address) || !IPAddress.IsLoopback(address))
            {
                return new OpenRgbEngineResult(OpenRgbEngineOutcome.Failed, "The engine serves this machine only.");
            }

            try
            {
                _server?.Dispose();
                _server = new OpenRgbSdkServer(new IPEndPoint(address, port), Path.Combine(ConfigDirectory, "devices.json"));
                log?.Invoke($"Moteur RGB démarré sur {host}:{port}");
                return new OpenRgbEngineResult(OpenRgbEngineOutcome.Started);
            }
            catch (Exception exception) when (exception is SocketException or IOException or JsonException)
            {
                _server = null;
                log?.Invoke("Moteur RGB : " + exception.Message);
                return new OpenRgbEngineResult(OpenRgbEngineOutcome.Failed, exception.Message);
            }
        }
    }

    /// <summary>Stops the engine this object started, then starts it again.</summary>
    public OpenRgbEngineResult Restart(string host, int port, string? openRgbPath)
    {
        lock (_gate)
        {
            _server?.Dispose();
            _server = null;
            return EnsureStarted(host, port, openRgbPath);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _server?.Dispose();
            _server = null;
        }
    }
}

/// <summary>A device as the SDK port describes it; <c>devices.json</c> holds a list of these.</summary>
public sealed record OpenRgbDevice
{
    public string Name { get; init; } = string.Empty;
    public RgbDeviceKind Kind { get; init; }
    public string Location { get; init; } = string.Empty;

    /// <summary>Whether the device has a direct (per-LED) mode.</summary>
    public bool Direct { get; init; } = true;

    public List<RgbZoneInfo> Zones { get; init; } = [];
    public List<RgbModeInfo> Modes { get; init; } = [];

    /// <summary>The LEDs' colours, kept as last set.</summary>
    public RgbColor[] Colors { get; set; } = [];

    /// <summary>The firmware mode running, -1 for direct control.</summary>
    public int ActiveMode { get; set; } = -1;
}

/// <summary>One line of JSON each way.</summary>
internal sealed record OpenRgbRequest(string Op, int Device = 0, int Zone = 0, int Size = 0, int Mode = 0, RgbColor[]? Colors = null);

internal sealed record OpenRgbReply(bool Ok, string? Error = null, OpenRgbDevice[]? Devices = null);

internal static class OpenRgbWire
{
    public static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
}

/// <summary>The SDK server: keeps the devices and their LED colours, and the zone sizes in the devices file.</summary>
internal sealed class OpenRgbSdkServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string _devicesPath;
    private readonly List<OpenRgbDevice> _devices;
    private readonly CancellationTokenSource _stop = new();

    public OpenRgbSdkServer(IPEndPoint endPoint, string devicesPath)
    {
        _devicesPath = devicesPath;
        _devices = File.Exists(devicesPath)
            ? JsonSerializer.Deserialize<List<OpenRgbDevice>>(File.ReadAllText(devicesPath), OpenRgbWire.Json) ?? []
            : [];
        foreach (var device in _devices)
        {
            device.Colors = new RgbColor[device.Zones.Sum(zone => zone.LedCount)];
        }

        _listener = new TcpListener(endPoint);
        _listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                _ = ServeAsync(await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false));
            }
            catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            using var registration = _stop.Token.Register(client.Close);
            while (await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false) is { } line)
            {
                OpenRgbReply reply;
                try
                {
                    reply = Handle(JsonSerializer.Deserialize<OpenRgbRequest>(line, OpenRgbWire.Json)!);
                }
                catch (JsonException exception)
                {
                    reply = new OpenRgbReply(false, exception.Message);
                }

                await writer.WriteLineAsync(JsonSerializer.Serialize(reply, OpenRgbWire.Json)).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException or SocketException)
        {
        }
    }

    private OpenRgbReply Handle(OpenRgbRequest request)
    {
        lock (_devices)
        {
            if (request.Op == "devices")
            {
                return new OpenRgbReply(true, Devices: _devices.Select(device => device with { Colors = device.Colors.ToArray() }).ToArray());
            }

            if (request.Device < 0 || request.Device >= _devices.Count)
            {
                return new OpenRgbReply(false, "No such device.");
            }

            var device = _devices[request.Device];
            switch (request.Op)
            {
                case "leds" when device.Direct && request.Colors is { } colors && colors.Length == device.Colors.Length:
                    device.Colors = colors;
                    device.ActiveMode = -1;
                    return new OpenRgbReply(true);
                case "mode" when request.Mode >= 0 && request.Mode < device.Modes.Count:
                    device.ActiveMode = request.Mode;
                    device.Colors = device.Modes[request.Mode].UsesColors && request.Colors is { Length: > 0 } modeColors
                        ? Enumerable.Range(0, device.Colors.Length).Select(index => modeColors[index % modeColors.Length]).ToArray()
                        : device.Colors;
                    return new OpenRgbReply(true);
                case "resize" when request.Zone >= 0 && request.Zone < device.Zones.Count
                    && request.Size >= device.Zones[request.Zone].MinLeds && request.Size <= device.Zones[request.Zone].MaxLeds:
                    device.Zones[request.Zone] = device.Zones[request.Zone] with { LedCount = request.Size };
                    device.Colors = new RgbColor[device.Zones.Sum(zone => zone.LedCount)];
                    File.WriteAllText(_devicesPath, JsonSerializer.Serialize(_devices, OpenRgbWire.Json));
                    return new OpenRgbReply(true);
                default:
                    return new OpenRgbReply(false, $"Refused: {request.Op}.");
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        _listener.Dispose();
    }
}
