/*
 * Checks the installed-games library end to end by writing one JSON record per game into
 * per-launcher folders, pointing the folder provider at them through an environment variable and
 * reading snapshots from a started host. The order of calls matters. The first Get comes before a
 * restart. A Ubisoft game is added while the host is down. After the restart, Get still returns
 * the earlier game list, and only Refresh picks up the new folder. The environment variable is
 * process-wide, so it is cleared in a finally block.
 */
using System.Text.Json;
using Sentinel.Core.GameLibrary;
using Sentinel.Core.GameLibrary.Providers;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.GameLibrary;

/// <summary>The installed-games library, through the real host and client, from the stand-in launcher folders.</summary>
public sealed class GameLibraryTests
{
    [Fact]
    public async Task Library_lists_the_launchers_games_with_one_id_per_game_and_keeps_it_across_restarts()
    {
        await using var site = new ServiceTestSite();
        var launchers = Path.Combine(site.Root, "launchers");
        Record(launchers, "Steam", "570", "Dota 2");
        Record(launchers, "Epic", "fn", "Fortnite");
        // The GOG and Steam Witcher records differ in the trademark sign and punctuation, and a
        // later assertion expects both to carry the same game id.
        Record(launchers, "GOG", "witcher3", "The Witcher® 3: Wild Hunt");
        Record(launchers, "Steam", "292030", "The Witcher 3 - Wild Hunt");
        Directory.CreateDirectory(Path.Combine(launchers, "EA"));
        // A truncated JSON file under EA must give exactly one snapshot error, prefixed "EA app:
        // ", without dropping the other launchers' games.
        File.WriteAllText(Path.Combine(launchers, "EA", "broken.json"), "{");
        Environment.SetEnvironmentVariable(FolderGameLibraryProvider.RootVariable, launchers);
        try
        {
            var host = await site.StartHostAsync();
            var first = await site.GetAsync<GameLibrarySnapshot>(GameLibraryCommands.Get);
            await host.DisposeAsync();
            Record(launchers, "Ubisoft", "ac", "Assassin's Creed");
            await site.StartHostAsync();
            var cached = await site.GetAsync<GameLibrarySnapshot>(GameLibraryCommands.Get);
            var refreshed = await site.GetAsync<GameLibrarySnapshot>(GameLibraryCommands.Refresh);

            // Folder names come back as launcher display names ("Epic" as "Epic Games", "GOG" as
            // "GOG Galaxy"), and the ordinal sort makes the check independent of scan order.
            Assert.Equal(
                ["Epic Games/Fortnite", "GOG Galaxy/The Witcher® 3: Wild Hunt", "Steam/Dota 2", "Steam/The Witcher 3 - Wild Hunt"],
                first.Games.Select(game => game.Launcher + "/" + game.Name).Order(StringComparer.Ordinal));
            Assert.Single(first.Games.Where(game => game.Name.StartsWith("The Witcher")).Select(game => game.GameId).Distinct());
            Assert.StartsWith("EA app: ", Assert.Single(first.Errors));
            // The restarted host's Get matches the first snapshot even though a Ubisoft record now
            // exists, while Refresh adds it and keeps every earlier game unchanged.
            Assert.Equal(first.Games, cached.Games);
            Assert.Equal(first.Games, refreshed.Games.Where(game => game.Launcher != "Ubisoft Connect"));
            Assert.Contains(refreshed.Games, game => game.Name == "Assassin's Creed" && game.Launcher == "Ubisoft Connect");
        }
        finally
        {
            Environment.SetEnvironmentVariable(FolderGameLibraryProvider.RootVariable, null);
        }
    }

    /// <summary>
    /// Writes root/launcher/id.json with the id, name, an install directory under root/games and
    /// id.exe as executable; the install directory itself is never created.
    /// </summary>
    private static void Record(string root, string launcher, string id, string name)
    {
        Directory.CreateDirectory(Path.Combine(root, launcher));
        File.WriteAllText(
            Path.Combine(root, launcher, id + ".json"),
            JsonSerializer.Serialize(new { Id = id, Name = name, InstallDirectory = Path.Combine(root, "games", id), Executable = id + ".exe" }));
    }
}
