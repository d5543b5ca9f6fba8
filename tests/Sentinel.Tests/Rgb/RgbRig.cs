using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Sentinel.Core.Rgb;

namespace Sentinel.Tests.Rgb;

/// <summary>The engine stand-in on a free 127.0.0.1 port with two declared devices, and a controller on a temp settings folder.</summary>
internal sealed class RgbRig : IDisposable
{
    public RgbRig(bool animate = false, Func<bool>? gameActive = null, Func<(string?, string?)>? game = null)
    {
        Root = Directory.CreateTempSubdirectory("sentinel-rgb-").FullName;
        Port = FreePort();
        var engineDirectory = Path.Combine(Root, "engine");
        Directory.CreateDirectory(engineDirectory);
        File.WriteAllText(Path.Combine(engineDirectory, "devices.json"), JsonSerializer.Serialize(new[]
        {
            new OpenRgbDevice
            {
                Name = "Board", Kind = RgbDeviceKind.Motherboard, Location = "I2C: 0x40",
                Zones = [new RgbZoneInfo("Name for Led 1", 4, 4, 4), new RgbZoneInfo("D_LED1", 8, 0, 60)],
                Modes = [new RgbModeInfo("Static", true, 1)]
            },
            new OpenRgbDevice { Name = "Strip", Kind = RgbDeviceKind.LedStrip, Location = "USB: 1", Zones = [new RgbZoneInfo("Strip", 10, 10, 10)] }
        }));
        Engine = new OpenRgbEngine(null, engineDirectory);
        Assert.True(Engine.EnsureStarted("127.0.0.1", Port, null).Success);
        SettingsDirectory = Path.Combine(Root, "app");
        Controller = NewController(animate, gameActive, game);
    }

    public string Root { get; }

    public int Port { get; }

    public string SettingsDirectory { get; }

    public OpenRgbEngine Engine { get; }

    public RgbController Controller { get; }

    public double Time { get; set; } = 1.25;

    public RgbSensors Sensors { get; set; }

    public RgbController NewController(bool animate = false, Func<bool>? gameActive = null, Func<(string?, string?)>? game = null) =>
        new(new OpenRgbBackend("127.0.0.1", Port), new RgbSettingsStore(SettingsDirectory), () => Sensors, gameActive ?? (() => false), animate, () => Time, game);

    public RgbDeviceInfo Device(string name) => Controller.Devices.Single(device => device.Name == name);

    /// <summary>The colours the engine keeps for the device, read through a second connection.</summary>
    public RgbColor[] Leds(string name)
    {
        using var reader = new OpenRgbBackend("127.0.0.1", Port);
        Assert.True(reader.Connect());
        return reader.ListDevices().Single(device => device.Name == name).Colors;
    }

    /// <summary>The frame the current profile renders for the device at the rig's time.</summary>
    public RgbColor[] Expected(string name)
    {
        var profile = Controller.CurrentProfile;
        return RgbController.RenderDeviceFrame(Device(name), profile.FindDevice(Device(name).Key)!, profile.MasterBrightness, Time, Sensors);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "The condition was not reached.");
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        Controller.Dispose();
        Engine.Dispose();
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
