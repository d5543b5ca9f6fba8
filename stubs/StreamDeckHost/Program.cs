// Stands in for the Stream Deck desktop app: starts the plug-in, shows it every action of its manifest, presses each key once and prints what the plug-in sends.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;

namespace Sentinel.StreamDeckHost;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: StreamDeckHost <path to Sentinel.StreamDeck.dll or .exe> [seconds to run, default 6]");
            return 2;
        }

        var plugin = Path.GetFullPath(args[0]);
        var seconds = args.Length > 1 && int.TryParse(args[1], out var given) ? given : 6;
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(plugin)!, "manifest.json")));
        var actions = manifest.RootElement.GetProperty("Actions").EnumerateArray().Select(action => action.GetProperty("UUID").GetString()!).ToList();

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var start = new ProcessStartInfo(plugin.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? "dotnet" : plugin);
        if (start.FileName == "dotnet")
        {
            start.ArgumentList.Add(plugin);
        }

        // The -info payload is fixed: language en, application version 6.0, and a single 5×3
        // device of type 0. The real app reports its own version and the devices actually
        // connected.
        var info = JsonSerializer.Serialize(new { application = new { language = "en", platform = OperatingSystem.IsWindows() ? "windows" : "linux", version = "6.0" }, plugin = new { uuid = manifest.RootElement.GetProperty("UUID").GetString() }, devices = new[] { new { id = "stand-in-deck", size = new { columns = 5, rows = 3 }, type = 0 } } });
        foreach (var argument in new[] { "-port", port.ToString(), "-pluginUUID", Guid.NewGuid().ToString("N").ToUpperInvariant(), "-registerEvent", "registerPlugin", "-info", info })
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        Console.WriteLine($"started plug-in (pid {process.Id}) on ws://127.0.0.1:{port}");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds + 15));
        using var socket = await DeckSocket.AcceptAsync(listener, timeout.Token);
        listener.Stop();
        var registration = await DeckSocket.ReceiveAsync(socket, timeout.Token);
        Console.WriteLine($"registration: {registration}");

        var printing = PrintAsync(socket, timeout.Token);
        for (var index = 0; index < actions.Count; index++)
        {
            var coordinates = new { column = index % 5, row = index / 5 };
            await DeckSocket.SendAsync(socket, new { @event = "willAppear", action = actions[index], context = Context(actions, index), device = "stand-in-deck", payload = new { settings = new { }, coordinates, isInMultiAction = false } }, timeout.Token);
        }

        await Task.Delay(TimeSpan.FromSeconds(Math.Min(3, seconds)), timeout.Token);
        // Every key gets one keyDown and one keyUp, in manifest order, with empty settings and no
        // user involved. The real app sends these only when a key is pressed, with the action's
        // saved settings.
        for (var index = 0; index < actions.Count; index++)
        {
            foreach (var keyEvent in new[] { "keyDown", "keyUp" })
            {
                Console.WriteLine($"-> {keyEvent} {actions[index]}");
                await DeckSocket.SendAsync(socket, new { @event = keyEvent, action = actions[index], context = Context(actions, index), device = "stand-in-deck", payload = new { settings = new { }, coordinates = new { column = index % 5, row = index / 5 } } }, timeout.Token);
            }
        }

        await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, seconds - 3)), timeout.Token);
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "stand-in host closing", timeout.Token);
        await printing;
        await process.WaitForExitAsync(timeout.Token);
        Console.WriteLine($"plug-in exited with code {process.ExitCode}");
        return process.ExitCode;
    }

    private static string Context(IReadOnlyList<string> actions, int index) => $"key{index}-{actions[index].Split('.').Last()}";

    private static async Task PrintAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        while (await DeckSocket.ReceiveAsync(socket, cancellationToken) is { } message)
        {
            var name = message.TryGetProperty("event", out var value) ? value.GetString() : "?";
            var context = message.TryGetProperty("context", out var key) ? key.GetString() : "";
            Console.WriteLine(DeckSocket.SvgOf(message) is { } svg
                ? $"<- {name} {context}: {string.Join(" | ", DeckSocket.TextsOf(svg))}"
                : $"<- {name} {context} {message}");
        }
    }
}
