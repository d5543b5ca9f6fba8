/*
 * Runs the real Stream Deck plug-in host against a loopback WebSocket server that plays the Stream
 * Deck app, and, where needed, against an IPC server on the production pipe name. The tests check
 * the registration message, the texts drawn on tile SVGs, the offline text shown when no service
 * answers, and key presses. A key press launches the app through the ELDEVO_SENTINEL_EXE script,
 * or only signals it when the app's mutex is already held. The class joins the ProductionPipe
 * collection so it never runs alongside other tests that serve that pipe name.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using Sentinel.Core;
using Sentinel.Core.Ipc;
using Sentinel.Core.Models;
using Sentinel.Core.Runtime;
using Sentinel.StreamDeck;
using Sentinel.StreamDeckHost;

namespace Sentinel.Tests.StreamDeck;

[Collection(ProductionPipe.Name)]
public sealed class StreamDeckPluginHostTests
{
    [Fact]
    public async Task Registers_and_draws_tiles_from_the_service_data()
    {
        // The values test rounding: 37.4 becomes "37%", 51.6 becomes "52 °C", the D: drive's
        // UsedPercent 56.2 becomes "56%" and FreeGb 876.6 becomes "877 GB FREE".
        var system = new SystemSnapshot
        {
            CpuLoadPercent = 37.4,
            CpuTemperatureC = 51.6,
            Drives = [new DriveSnapshot { Name = @"C:\", TotalGb = 500, FreeGb = 100, UsedPercent = 80 }, new DriveSnapshot { Name = @"D:\", TotalGb = 2000, FreeGb = 876.6, UsedPercent = 56.2 }]
        };
        // Only runtime.get is answered; any other command fails as unknown_command.
        await using var service = await TestPipe.StartAsync(SentinelProductNames.PipeName, request => request.Command == "runtime.get"
            ? IpcResponse.Ok(new SentinelRuntimeSnapshot { System = system })
            : IpcResponse.Fail("unknown_command", request.Command));
        await using var deck = await Deck.StartAsync();

        // The registration carries the registerEvent name and UUID passed in the plug-in
        // arguments.
        Assert.Equal("""{"event":"registerPlugin","uuid":"TEST-UUID"}""", deck.Registration.ToString());
        await deck.SendAsync("willAppear", "cpu", "key-cpu");
        // The drive setting "D:" picks the second drive from the snapshot, which titles the tile
        // "DRIVE D:".
        await deck.SendAsync("willAppear", "drive", "key-drive", new { drive = "D:" });

        var images = new Dictionary<string, IReadOnlyList<string>>();
        // setImage messages for the two keys may arrive in any order or more than once, so they
        // are keyed by context until both are seen.
        while (images.Count < 2)
        {
            var image = await deck.NextAsync("setImage");
            images[image.GetProperty("context").GetString()!] = DeckSocket.TextsOf(DeckSocket.SvgOf(image)!);
        }

        // Tile texts come in order: title, glyph, value, detail.
        Assert.Equal(["CPU", "▣", "37%", "52 °C"], images["key-cpu"]);
        Assert.Equal(["DRIVE D:", "◔", "56%", "877 GB FREE"], images["key-drive"]);
    }

    [Fact]
    public async Task A_tile_says_the_service_is_offline_when_it_cannot_be_reached()
    {
        // No pipe server is started, so the tile cannot reach the service.
        await using var deck = await Deck.StartAsync();

        await deck.SendAsync("willAppear", "memory", "key-memory");
        var texts = DeckSocket.TextsOf(DeckSocket.SvgOf(await deck.NextAsync("setImage"))!);

        // The value slot shows "--", and the detail slot shows the localized unavailable text in
        // upper case.
        Assert.Equal("--", texts[2]);
        Assert.Equal(PluginText.Get("StreamDeck.Tile.ServiceUnavailable").ToUpperInvariant(), texts[3]);
    }

    [Fact]
    public async Task A_key_press_starts_the_app_through_the_launcher()
    {
        using var app = new FakeApp();
        await using var deck = await Deck.StartAsync();

        await deck.SendAsync("willAppear", "open", "key-open", new { page = "History" });
        await deck.SendAsync("keyDown", "open", "key-open", new { page = "History" });

        // The script writes its marker asynchronously, so this polls for up to five seconds.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!File.Exists(app.Marker) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
        }

        Assert.True(File.Exists(app.Marker));
    }

    [Fact]
    public async Task A_key_press_only_signals_the_app_when_it_already_holds_its_mutex()
    {
        using var app = new FakeApp();
        // The named event exists only on Windows; elsewhere it is null and the test expects the
        // alert path.
        using var appEvent = OperatingSystem.IsWindows() ? new EventWaitHandle(false, EventResetMode.ManualReset, SentinelProductNames.AppEventPrefix + SentinelProductNames.RgbProfileNextCommand) : null;
        var release = new ManualResetEventSlim();
        var held = new ManualResetEventSlim();
        // A Mutex must be released by the thread that acquired it, so a dedicated thread owns it
        // for the whole test.
        var owner = new Thread(() =>
        {
            using var mutex = new Mutex(true, SentinelProductNames.AppMutexName);
            held.Set();
            release.Wait();
            mutex.ReleaseMutex();
        });
        owner.Start();
        // The deck starts only once the mutex is held, so the plug-in sees the app as already
        // running.
        held.Wait();
        try
        {
            await using var deck = await Deck.StartAsync();
            await deck.SendAsync("keyDown", "rgb.next", "key-rgb");

            var answer = await deck.NextAsync("showOk", "showAlert");

            Assert.False(File.Exists(app.Marker));
            // On Windows the plug-in answers showOk after signalling; without the event it answers
            // showAlert.
            Assert.Equal(appEvent is not null ? "showOk" : "showAlert", answer.GetProperty("event").GetString());
            // WaitOne(0) is true only if the plug-in set the event; with no event the check passes
            // as true.
            Assert.True(appEvent?.WaitOne(0) ?? true);
        }
        finally
        {
            // Releasing in finally lets the owner thread end and be joined even when an assert
            // fails.
            release.Set();
            owner.Join();
        }
    }

    /// <summary>A script standing for the app exe (ELDEVO_SENTINEL_EXE) that leaves a marker file when started.</summary>
    private sealed class FakeApp : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("sentinel-sd-").FullName;

        public FakeApp()
        {
            var script = Path.Combine(_folder, OperatingSystem.IsWindows() ? "app.cmd" : "app.sh");
            // The script writes "started" into Marker; quoting and line endings follow cmd on
            // Windows and sh elsewhere.
            File.WriteAllText(script, OperatingSystem.IsWindows() ? $"@echo started> \"{Marker}\"\r\n" : $"#!/bin/sh\necho started > '{Marker}'\n");
            if (!OperatingSystem.IsWindows())
            {
                // On Unix the script needs the execute bit before it can be started.
                File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }

            // The variable is process-wide, and Dispose clears it again.
            Environment.SetEnvironmentVariable("ELDEVO_SENTINEL_EXE", script);
        }

        public string Marker => Path.Combine(_folder, "started");

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ELDEVO_SENTINEL_EXE", null);
            Directory.Delete(_folder, true);
        }
    }

    /// <summary>A loopback Stream Deck app with the real plug-in host connected to it.</summary>
    private sealed class Deck : IAsyncDisposable
    {
        /// <summary>
        /// One 20-second budget covers every socket operation of a single Deck.
        /// </summary>
        private readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(20));
        private TcpListener _listener = null!;
        private WebSocket _socket = null!;
        private Task _run = null!;

        public JsonElement Registration { get; private set; }

        public static async Task<Deck> StartAsync()
        {
            // Port 0 lets the system choose a free port, which is read back and passed to the
            // plug-in.
            var deck = new Deck { _listener = new TcpListener(IPAddress.Loopback, 0) };
            deck._listener.Start();
            var port = ((IPEndPoint)deck._listener.LocalEndpoint).Port.ToString();
            // The arguments mirror the launch arguments the Stream Deck app passes to a plug-in.
            var arguments = PluginArguments.Parse(["-port", port, "-pluginUUID", "TEST-UUID", "-registerEvent", "registerPlugin", "-info", "{}"]);
            // The host runs on a pool thread, and DisposeAsync waits for it to finish.
            deck._run = Task.Run(() => new StreamDeckPluginHost(arguments).RunAsync());
            deck._socket = await DeckSocket.AcceptAsync(deck._listener, deck._timeout.Token);
            // The first message on the accepted socket is the registration.
            deck.Registration = (await DeckSocket.ReceiveAsync(deck._socket, deck._timeout.Token))!.Value;
            return deck;
        }

        public Task SendAsync(string eventName, string action, string context, object? settings = null)
        {
            // Actions get the plug-in's UUID prefix; settings travel in payload.settings, with
            // fixed coordinates.
            var message = new { @event = eventName, action = "com.eldevo.sentinel." + action, context, device = "deck", payload = new { settings = settings ?? new { }, coordinates = new { column = 0, row = 0 } } };
            return DeckSocket.SendAsync(_socket, message, _timeout.Token);
        }

        public async Task<JsonElement> NextAsync(params string[] events)
        {
            while (true)
            {
                // A null receive means the plug-in closed the socket.
                var message = await DeckSocket.ReceiveAsync(_socket, _timeout.Token) ?? throw new InvalidOperationException("The plug-in closed the socket.");
                // Messages for other events are dropped, not kept for later calls.
                if (events.Contains(message.GetProperty("event").GetString()))
                {
                    return message;
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Closing the output side ends the host's run; WaitAsync throws TimeoutException if
            // RunAsync takes longer than ten seconds.
            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            await _run.WaitAsync(TimeSpan.FromSeconds(10));
            _socket.Dispose();
            _listener.Stop();
            _timeout.Dispose();
        }
    }
}

public sealed class PluginArgumentsTests
{
    /// <summary>
    /// Each line lacks or spoils one required item: no port, port 0, a non-numeric port, no UUID,
    /// no register event.
    /// </summary>
    [Theory]
    [InlineData("-pluginUUID u -registerEvent r")]
    [InlineData("-port 0 -pluginUUID u -registerEvent r")]
    [InlineData("-port abc -pluginUUID u -registerEvent r")]
    [InlineData("-port 28196 -registerEvent r")]
    [InlineData("-port 28196 -pluginUUID u")]
    public void Parse_rejects_incomplete_arguments(string line)
    {
        Assert.Throws<InvalidOperationException>(() => PluginArguments.Parse(line.Split(' ')));
    }
}
