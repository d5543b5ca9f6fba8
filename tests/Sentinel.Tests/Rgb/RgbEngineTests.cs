using System.Diagnostics;
using Sentinel.Core.GameMode.PawnIo;
using Sentinel.Core.Rgb;
using Sentinel.Core.Services;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.Rgb;

/// <summary>The engine the service keeps, through the real host and the app's client, and its conflict guard.</summary>
public sealed class RgbEngineTests
{
    [Fact]
    public async Task The_service_starts_reports_and_restarts_the_engine_for_the_app_client()
    {
        await using var site = new ServiceTestSite();
        var port = RgbRig.FreePort();
        var rgb = Path.Combine(site.DataDirectory, "Rgb");
        new RgbSettingsStore(rgb).Save(new RgbSettings { Port = port }.Normalize());
        await site.StartHostAsync();
        var client = new SentinelRgbEngineClient(site.Options.PipeName);

        Assert.NotNull(await client.EnsureAsync(userInitiated: true, exclusive: true));
        var ready = await WaitAsync(client);
        using (var backend = new OpenRgbBackend("127.0.0.1", port))
        {
            Assert.True(backend.Connect());
        }

        Assert.Null(ready.Error);
        Assert.False(ready.PawnIoAvailable);
        Assert.True(ready.ExclusiveControl);
        Assert.NotNull(await client.RestartAsync());
        await WaitAsync(client);
        Assert.False((await client.SetExclusiveAsync(false))!.ExclusiveControl);
        Assert.False(new RgbSettingsStore(rgb).Load().ExclusiveControl);
        Assert.Equal("invalid_payload", (await site.SendAsync(RgbEngineCommands.SetExclusive, new { })).Error!.Code);
    }

    [Fact]
    public void Exclusive_control_pauses_a_running_vendor_app_and_uninstall_releases_a_recorded_pause()
    {
        var root = Directory.CreateTempSubdirectory("sentinel-rgb-guard-").FullName;
        var vendor = Path.Combine(root, "rgbv" + Guid.NewGuid().ToString("N")[..8]);
        var name = Path.GetFileName(vendor);
        File.Copy("/bin/sleep", vendor);
        var rgb = Path.Combine(root, "Rgb");
        new RgbSettingsStore(rgb).Save(new RgbSettings { Port = RgbRig.FreePort() }.Normalize());
        RgbConflictApp[] catalogue = [new("Vendor RGB", name)];
        try
        {
            using var first = Process.Start(vendor, "30");
            using (var supervisor = NewSupervisor(rgb, new RgbConflictGuard(new RgbConflictHost(), catalogue, rgb)))
            {
                supervisor.Ensure(userInitiated: true, exclusive: true);
                RgbRig.WaitFor(() => supervisor.GetStatus() is { Busy: false, Reachable: true });
                Assert.Equal(["Vendor RGB"], supervisor.GetStatus().PausedApps);
                Assert.True(first.WaitForExit(5000));

                Assert.Empty(supervisor.SetExclusive(false).PausedApps);
                RgbRig.WaitFor(() => Process.GetProcessesByName(name).Length == 1);
            }

            // A service that ended without releasing leaves its record; uninstall starts the app again.
            Assert.Equal(["Vendor RGB"], new RgbConflictGuard(new RgbConflictHost(), catalogue, rgb).Pause());
            Assert.Empty(Process.GetProcessesByName(name));
            RgbConflictGuard.ReleaseRecorded(new RgbConflictHost(), rgb);
            RgbRig.WaitFor(() => Process.GetProcessesByName(name).Length == 1);
            Assert.False(File.Exists(Path.Combine(rgb, RgbConflictGuard.RecordFileName)));
        }
        finally
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                process.Kill();
            }

            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void An_engine_path_that_does_not_exist_is_reported_missing()
    {
        var rgb = Directory.CreateTempSubdirectory("sentinel-rgb-missing-").FullName;
        new RgbSettingsStore(rgb).Save(new RgbSettings { Port = RgbRig.FreePort(), OpenRgbPath = Path.Combine(rgb, "OpenRGB.exe") }.Normalize());
        using var supervisor = NewSupervisor(rgb, new RgbConflictGuard(new RgbConflictHost(), [], rgb));

        supervisor.Ensure(userInitiated: false, exclusive: false);
        RgbRig.WaitFor(() => !supervisor.GetStatus().Busy);

        Assert.Equal(nameof(OpenRgbEngineOutcome.Missing), supervisor.GetStatus().Error);
        Assert.False(supervisor.GetStatus().Reachable);
        Directory.Delete(rgb, recursive: true);
    }

    private static RgbEngineSupervisor NewSupervisor(string rgb, RgbConflictGuard guard) =>
        new(new OpenRgbEngine(null, Path.Combine(rgb, "engine-config")), new PawnIoAvailabilityChecker(),
            _ => Task.FromResult(new PawnIoInstallResult(false, "not here")), rgb, guard);

    private static async Task<RgbEngineStatus> WaitAsync(SentinelRgbEngineClient client)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            if (await client.GetStatusAsync() is { Busy: false, Reachable: true } status)
            {
                return status;
            }

            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "The engine did not come up.");
            await Task.Delay(50);
        }
    }
}
