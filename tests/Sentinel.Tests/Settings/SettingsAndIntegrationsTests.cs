/*
 * Checks settings persistence and the Stream Deck integration. User settings are saved and
 * reloaded with a cleaned-up display name. Scheduling is written into a ServiceTestSite settings
 * file, and the restart callback counts or forbids restarts. A refused schedule leaves the file
 * unchanged. The Stream Deck snapshot is read before and after a plug-in sync and a pipe server
 * start.
 */
using Sentinel.Core.Integrations;
using Sentinel.Core.Settings;
using Sentinel.Service;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.Settings;

public sealed class SettingsAndIntegrationsTests
{
    [Fact]
    public void User_settings_are_saved_and_read_back_with_a_normalized_name()
    {
        var service = new SentinelUserSettingsService(Directory.CreateTempSubdirectory("sentinel-settings-").FullName);
        // A fresh, empty folder loads as the default settings.
        Assert.Equal(SentinelUserSettings.Default, service.Load());

        // The name has leading, trailing and doubled spaces; the next Load returns it trimmed and
        // collapsed to "Ada Lovelace".
        service.Save(service.Load() with { DisplayName = "  Ada   Lovelace ", StartupPage = "Monitoring", UpdateAutoInstall = true });

        var loaded = service.Load();
        Assert.Equal(("Ada Lovelace", "Monitoring", true), (loaded.DisplayName, loaded.StartupPage, loaded.UpdateAutoInstall));
    }

    [Fact]
    public async Task Scheduling_is_written_into_the_service_settings_and_read_by_the_service()
    {
        await using var site = new ServiceTestSite();
        var restarts = 0;
        // The restart delegate counts its calls and reports success; applying one schedule must
        // call it exactly once.
        var configuration = new SentinelServiceConfigurationService(site.SettingsPath, () => { restarts++; return new SentinelSettingsResult(true, ""); });

        // The four values map, in order, to normal collection, game-mode collection, normal flush
        // and game-mode flush seconds, as the assert below reads them back.
        var result = configuration.Apply(new SentinelServiceSchedulingSettings(1, 10, 120, 600));

        Assert.True(result.Success);
        Assert.Equal(1, restarts);
        var options = SentinelServiceOptions.Load(site.SettingsPath);
        Assert.Equal((1d, 10d, 120d, 600d), (options.NormalCollectionSeconds, options.GameModeCollectionSeconds, options.NormalHistoryFlushSeconds, options.GameModeHistoryFlushSeconds));
        // The pipe name survives, so Apply replaces only the scheduling fields and keeps the rest
        // of the settings.
        Assert.Equal(site.Options.PipeName, options.PipeName);
        Assert.Equal(new SentinelServiceSchedulingSettings(1, 10, 120, 600), configuration.Load());
    }

    [Fact]
    public async Task Invalid_scheduling_is_refused_and_nothing_is_written()
    {
        await using var site = new ServiceTestSite();
        var before = File.ReadAllText(site.SettingsPath);
        // The restart delegate throws, so any attempt to restart would surface in this test.
        var configuration = new SentinelServiceConfigurationService(site.SettingsPath, () => throw new InvalidOperationException("no restart expected"));

        // A normal collection interval of 0 makes Validate throw, while Apply given NaN for a
        // flush interval returns a failed result instead of throwing.
        Assert.Throws<ArgumentOutOfRangeException>(() => configuration.Validate(new SentinelServiceSchedulingSettings(0, 5, 60, 300)));
        Assert.False(configuration.Apply(new SentinelServiceSchedulingSettings(2, 5, double.NaN, 300)).Success);
        // The settings file must be unchanged byte for byte after both refusals.
        Assert.Equal(before, File.ReadAllText(site.SettingsPath));
    }

    [Fact]
    public async Task Stream_deck_snapshot_follows_the_plugin_sync_and_the_service()
    {
        var root = Directory.CreateTempSubdirectory("sentinel-streamdeck-").FullName;
        var shipped = Path.Combine(root, "shipped");
        Directory.CreateDirectory(Path.Combine(shipped, "imgs"));
        // The manifest's Version is the value ReadAsync later reports as PluginVersion.
        File.WriteAllText(Path.Combine(shipped, "manifest.json"), """{ "UUID": "com.eldevo.sentinel", "Version": "0.2.0.0" }""");
        File.WriteAllText(Path.Combine(shipped, "imgs", "icon.svg"), "<svg/>");
        var pipe = TestPipe.NewName();
        // The StreamDeck.exe path is never created, which is why TryOpenStreamDeck fails at the
        // end.
        var locations = new StreamDeckLocations(Path.Combine(root, "StreamDeck.exe"), Path.Combine(root, "Plugins"), pipe);
        var integration = new StreamDeckIntegrationService(locations);

        var before = await integration.ReadAsync();
        Assert.False(before.PluginInstalled);
        Assert.False(before.SentinelIpcAvailable);

        // The first sync copies the shipped plug-in and returns true; a second sync of the same
        // content has nothing to do and returns false.
        Assert.True(StreamDeckPluginInstaller.SyncIfNeeded(shipped, locations.PluginDirectory));
        Assert.False(StreamDeckPluginInstaller.SyncIfNeeded(shipped, locations.PluginDirectory));
        // A server that answers every request with an empty success is enough for
        // SentinelIpcAvailable to turn true.
        await using var server = await TestPipe.StartAsync(pipe, _ => Sentinel.Core.Ipc.IpcResponse.Ok(new { }));

        var after = await integration.ReadAsync();
        Assert.Equal((true, "0.2.0.0", true), (after.PluginInstalled, after.PluginVersion, after.SentinelIpcAvailable));
        Assert.True(File.Exists(Path.Combine(locations.PluginDirectory, "imgs", "icon.svg")));
        Assert.False(integration.TryOpenStreamDeck(after, out var error));
        Assert.NotNull(error);
    }
}
