/*
 * Connects to the Stream Deck app's local WebSocket and sends the registration message. It then
 * reads events one at a time while a background loop redraws the live-data tiles. The receive path
 * fills the `_keys` map (one entry per key context) and the refresh loop reads it. The `_wake`
 * semaphore lets the receive path ask for an immediate redraw. Sends can come from the receive
 * loop, the refresh loop and detached command tasks, so all of them go through one lock. `_socket`
 * must be set before any send or receive, so `RunAsync` is the only entry point.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Sentinel.Core;
using Sentinel.Core.Ipc;
using Sentinel.Core.Runtime;

namespace Sentinel.StreamDeck;

/// <summary>
/// The plug-in's side of the Stream Deck protocol: connects to the Stream Deck app on
/// ws://127.0.0.1:&lt;port&gt;, registers, keeps the visible keys drawn from the service's live data
/// and runs the app commands of the command keys, until the socket closes.
/// </summary>
internal sealed class StreamDeckPluginHost
{
    /// <summary>
    /// Action identifiers of this plug-in's keys; `HandleAsync` ignores any event whose action does
    /// not start with the prefix.
    /// </summary>
    public const string ActionPrefix = "com.eldevo.sentinel.";
    public const string CpuAction = ActionPrefix + "cpu";
    public const string GpuAction = ActionPrefix + "gpu";
    public const string MemoryAction = ActionPrefix + "memory";
    public const string DriveAction = ActionPrefix + "drive";
    public const string OpenAction = ActionPrefix + "open";
    public const string RgbNextAction = ActionPrefix + "rgb.next";
    public const string RgbPreviousAction = ActionPrefix + "rgb.previous";

    /// <summary>
    /// Without a wake-up, tiles are redrawn every 2 s; each service read is given 1.5 s, which is
    /// shorter than that period.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// The web defaults use camelCase names and match property names without regard to case, so the
    /// records below bind to the protocol's lower-case fields.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly PluginArguments _arguments;
    /// <summary>
    /// Keyed by the Stream Deck context of each visible key; concurrent because the receive path
    /// writes it while the refresh loop enumerates it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeckKey> _keys = new();
    /// <summary>
    /// A `ClientWebSocket` allows one send in progress at a time; this lock serialises sends from
    /// all the tasks that use the socket.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Starts at zero; each `Release` asks the refresh loop to redraw now instead of waiting out
    /// the interval.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    private ClientWebSocket? _socket;

    public StreamDeckPluginHost(PluginArguments arguments)
    {
        _arguments = arguments;
    }

    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{_arguments.Port}"), cancellationToken).ConfigureAwait(false);
        // Stored before the first send, because `SendAsync` and `ReceiveAsync` both use `_socket`.
        _socket = socket;
        await SendAsync(new { @event = _arguments.RegisterEvent, uuid = _arguments.PluginUuid }, cancellationToken).ConfigureAwait(false);
        PluginLog.Write("INFO", $"Registered with Stream Deck on port {_arguments.Port}.");

        // A linked source lets the end of the receive loop stop the refresh loop, not only the
        // caller's token.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var refresh = RefreshLoopAsync(stop.Token);
        try
        {
            // `ReceiveAsync` yields null once the socket closes or fails, which ends the session.
            while (await ReceiveAsync(stop.Token).ConfigureAwait(false) is { } message)
            {
                await HandleAsync(message, stop.Token).ConfigureAwait(false);
            }
        }
        finally
        {
            // The refresh loop is stopped and awaited before the socket is disposed, so it cannot
            // send on a dead socket; it absorbs the cancellation itself, so the await does not
            // throw for it.
            stop.Cancel();
            await refresh.ConfigureAwait(false);
            if (socket.State == WebSocketState.CloseReceived)
            {
                // Completes the close handshake the Stream Deck app started.
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    private async Task HandleAsync(DeckEvent message, CancellationToken cancellationToken)
    {
        // Events without a context, or for actions outside this plug-in, are dropped.
        if (string.IsNullOrEmpty(message.Context) || message.Action?.StartsWith(ActionPrefix, StringComparison.Ordinal) != true)
        {
            return;
        }

        switch (message.Event)
        {
            case "willAppear":
            case "didReceiveSettings":
                // A fresh `DeckKey` starts with no `LastImage`, so the first picture after an
                // appearance or a settings change is always sent.
                var key = new DeckKey(message.Action, message.Payload?.Settings);
                _keys[message.Context] = key;
                if (IsTile(message.Action))
                {
                    // Tile pictures depend on live data, so the refresh loop draws them; command
                    // keys have a fixed picture and are drawn once here.
                    _wake.Release();
                }
                else
                {
                    await SendImageAsync(message.Context, key, RenderCommandKey(key), cancellationToken).ConfigureAwait(false);
                }

                break;
            case "willDisappear":
                // Once removed, the refresh loop no longer draws this key.
                _keys.TryRemove(message.Context, out _);
                break;
            // Pressing a data tile only forces an immediate refresh.
            case "keyDown" when IsTile(message.Action):
                _wake.Release();
                break;
            // Keys that have no command, such as unknown actions, match no case and are ignored.
            case "keyDown" when CommandOf(message.Action, message.Payload?.Settings) is { } command:
                // Starting the app may take seconds; the socket keeps being read meanwhile.
                _ = RunCommandAsync(message.Context, command, cancellationToken);
                break;
        }
    }

    /// <summary>
    /// On success or refusal the key flashes its ok or alert mark; an exception only writes a log
    /// line, and cancellation is silent.
    /// </summary>
    private async Task RunCommandAsync(string context, string command, CancellationToken cancellationToken)
    {
        try
        {
            var done = await SentinelLauncher.TryStartAndSignalAsync(command, cancellationToken).ConfigureAwait(false);
            await SendAsync(new { @event = done ? "showOk" : "showAlert", context }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            PluginLog.Write("WARN", $"Command {command} not answered: {exception.GetBaseException().Message}");
        }
    }

    private async Task RefreshLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                // Returns false after the interval instead of throwing, so a timeout still leads
                // to a redraw.
                await _wake.WaitAsync(RefreshInterval, cancellationToken).ConfigureAwait(false);
                // Drains the releases that piled up, so a burst of wake-ups causes one redraw
                // rather than many.
                while (_wake.Wait(0))
                {
                }

                // Copied into a list so the map can change while the images are being sent.
                var tiles = _keys.Where(pair => IsTile(pair.Value.Action)).ToList();
                // With no tile on screen, the service is not asked for data.
                if (tiles.Count == 0)
                {
                    continue;
                }

                // One service read serves every tile of this pass; null makes each tile show the
                // service as unavailable.
                var snapshot = await ReadRuntimeAsync(cancellationToken).ConfigureAwait(false);
                foreach (var (context, key) in tiles)
                {
                    await SendImageAsync(context, key, RenderTile(key, snapshot), cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or WebSocketException)
        {
            // The socket closed or the run ended.
        }
    }

    /// <summary>The service's last collection, or null when the service cannot be reached or refuses.</summary>
    private static async Task<SentinelRuntimeSnapshot?> ReadRuntimeAsync(CancellationToken cancellationToken)
    {
        // A new IPC client is made for each read.
        var client = new SentinelIpcClient(SentinelProductNames.PipeName);
        var response = await client.SendAsync(SentinelIpcProtocol.CreateRequest("runtime.get", new { }), ServiceTimeout, cancellationToken).ConfigureAwait(false);
        try
        {
            // Null when the call fails, carries no payload, or the payload does not parse.
            return response is { Success: true, Payload: { } payload } ? payload.Deserialize<SentinelRuntimeSnapshot>() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the four live-data actions count as tiles; the open and RGB actions are command keys.
    /// </summary>
    private static bool IsTile(string action) => action is CpuAction or GpuAction or MemoryAction or DriveAction;

    /// <summary>
    /// The open key navigates to the page named in its "page" setting, or just shows the app when
    /// none is set; the RGB keys step the profile forward or back.
    /// </summary>
    private static string? CommandOf(string action, JsonElement? settings) => action switch
    {
        OpenAction => Setting(settings, "page") is { } page ? SentinelProductNames.NavigateCommand(page) : SentinelProductNames.ShowCommand,
        RgbNextAction => SentinelProductNames.RgbProfileNextCommand,
        RgbPreviousAction => SentinelProductNames.RgbProfilePreviousCommand,
        _ => null
    };

    /// <summary>
    /// The label, accent colour and badge are chosen first; any action not listed gets the drive
    /// set. With no snapshot, every tile shows the same alert tile.
    /// </summary>
    private static string RenderTile(DeckKey key, SentinelRuntimeSnapshot? snapshot)
    {
        var system = snapshot?.System;
        var (label, accent, badge) = key.Action switch
        {
            CpuAction => (PluginText.Get("StreamDeck.Tile.Cpu"), "#4F8CFF", "▣"),
            GpuAction => (PluginText.Get("StreamDeck.Tile.Gpu"), "#34C77B", "▤"),
            MemoryAction => (PluginText.Get("StreamDeck.Tile.Memory"), "#B57BFF", "≡"),
            _ => (PluginText.Get("StreamDeck.Tile.Drive"), "#F5A524", "◔")
        };
        if (snapshot is null)
        {
            return TileSvg.Render(label, "--", PluginText.Get("StreamDeck.Tile.ServiceUnavailable"), "#E5484D", "!");
        }

        switch (key.Action)
        {
            case CpuAction:
                return TileSvg.Render(label, Percent(system?.CpuLoadPercent), Temperature(system?.CpuTemperatureC), accent, badge);
            case GpuAction:
                return TileSvg.Render(label, Percent(system?.GpuLoadPercent), Temperature(system?.GpuTemperatureC), accent, badge);
            case MemoryAction:
                // The memory detail appears only when both the used and the total amounts are
                // present.
                var memory = system is { UsedMemoryGb: { } used, TotalMemoryGb: { } total }
                    ? PluginText.Format("StreamDeck.Tile.MemoryUsed", used, total)
                    : "--";
                return TileSvg.Render(label, Percent(system?.MemoryLoadPercent), memory, accent, badge);
        }

        // The name shown has trailing slashes trimmed, e.g. "C:\" becomes "C:"; with no drives at
        // all the tile reads "--".
        var drive = PickDrive(system?.Drives.Select(item => new DriveView(item.Name, item.TotalGb, item.FreeGb, item.UsedPercent)), Setting(key.Settings, "drive"));
        return drive is null
            ? TileSvg.Render(label, "--", PluginText.Get("StreamDeck.Tile.NoDrive"), accent, badge)
            : TileSvg.Render(PluginText.Format("StreamDeck.Tile.DriveName", drive.Name.TrimEnd('\\', '/')), Percent(drive.UsedPercent), PluginText.Format("StreamDeck.Tile.DriveFree", drive.FreeGb), accent, badge);
    }

    /// <summary>
    /// Any action other than open or next gets the previous-profile picture; the open key shows its
    /// page setting, or "Sentinel".
    /// </summary>
    private static string RenderCommandKey(DeckKey key)
    {
        return key.Action switch
        {
            OpenAction => TileSvg.Render(PluginText.Get("StreamDeck.Key.Open"), Setting(key.Settings, "page") ?? "Sentinel", PluginText.Get("StreamDeck.Key.OpenDetail"), "#4F8CFF", "↗", compactMain: true),
            RgbNextAction => TileSvg.Render(PluginText.Get("StreamDeck.Key.Rgb"), PluginText.Get("StreamDeck.Key.RgbNext"), PluginText.Get("StreamDeck.Key.RgbProfile"), "#FF5FA2", "▶", compactMain: true),
            _ => TileSvg.Render(PluginText.Get("StreamDeck.Key.Rgb"), PluginText.Get("StreamDeck.Key.RgbPrevious"), PluginText.Get("StreamDeck.Key.RgbProfile"), "#FF5FA2", "◀", compactMain: true)
        };
    }

    /// <summary>The drive named in the key's settings ("C:", "C:\" or "C"), else the first one.</summary>
    private static DriveView? PickDrive(IEnumerable<DriveView>? drives, string? wanted)
    {
        // Trailing slashes and the colon are trimmed on both sides and case is ignored, so "c"
        // matches "C:\". With no setting or no match the first drive is used; an empty list gives
        // null.
        var list = drives?.ToList() ?? [];
        return list.FirstOrDefault(drive => wanted is not null && string.Equals(drive.Name.TrimEnd('\\', '/', ':'), wanted.TrimEnd('\\', '/', ':'), StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault();
    }

    /// <summary>
    /// A missing value shows as "--".
    /// </summary>
    private static string Percent(double? value) => value is { } percent ? PluginText.Format("StreamDeck.Tile.Percent", percent) : "--";

    private static string Temperature(double? value) => value is { } celsius ? PluginText.Format("StreamDeck.Tile.Temperature", celsius) : "--";

    /// <summary>
    /// Returns the property only when the settings are an object and the value is a non-blank
    /// string; numbers, blanks and other shapes give null.
    /// </summary>
    private static string? Setting(JsonElement? settings, string name)
    {
        return settings is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString())
            ? item.GetString()
            : null;
    }

    private async Task SendImageAsync(string context, DeckKey key, string image, CancellationToken cancellationToken)
    {
        // Keys are only redrawn when their picture changed.
        if (image == key.LastImage)
        {
            return;
        }

        // The picture is recorded as current before it is sent, so the comparison above uses it on
        // the next pass.
        key.LastImage = image;
        await SendAsync(new { @event = "setImage", context, payload = new { image, target = 0 } }, cancellationToken).ConfigureAwait(false);
    }

    private async Task SendAsync(object message, CancellationToken cancellationToken)
    {
        // Serialised before the lock is taken, so the lock is held only for the send itself.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _socket!.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>The next event; null once the Stream Deck app closes the socket.</summary>
    private async Task<DeckEvent?> ReceiveAsync(CancellationToken cancellationToken)
    {
        // A message larger than 8 KB arrives in several frames; each one is appended to the stream
        // until `EndOfMessage`.
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await _socket!.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            }
            catch (WebSocketException)
            {
                return null;
            }

            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
            {
                continue;
            }

            try
            {
                // `GetBuffer` avoids a copy, and `Length` bounds the read because the buffer can
                // be longer than the data. A JSON `null` becomes an empty event, which
                // `HandleAsync` drops.
                return JsonSerializer.Deserialize<DeckEvent>(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length), JsonOptions) ?? new DeckEvent(null, null, null, null);
            }
            catch (JsonException exception)
            {
                PluginLog.Write("WARN", "Unreadable Stream Deck message: " + exception.Message);
                // An unreadable message is discarded and the stream is reset, so the loop reads
                // the next message instead of ending the session.
                message.SetLength(0);
            }
        }
    }

    /// <summary>
    /// The Stream Deck event fields this plug-in reads; any of them may be missing.
    /// </summary>
    internal sealed record DeckEvent(string? Event, string? Action, string? Context, DeckPayload? Payload);

    internal sealed record DeckPayload(JsonElement? Settings);

    /// <summary>
    /// The action and settings stay fixed; `LastImage` is the only mutable part and holds the last
    /// picture sent for this key.
    /// </summary>
    internal sealed class DeckKey(string action, JsonElement? settings)
    {
        public string Action { get; } = action;
        public JsonElement? Settings { get; } = settings;
        public string? LastImage { get; set; }
    }
}
