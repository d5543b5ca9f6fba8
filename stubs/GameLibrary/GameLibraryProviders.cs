// Stand-ins for the eight game launchers' install records (registry keys and launcher manifest files of Windows): each lists the *.json records {Id, Name, InstallDirectory, Executable} of its folder <SENTINEL_GAME_LIBRARY_STANDIN>/<launcher folder>, or nothing when no folder is given.
using System.Text.Json;

namespace Sentinel.Core.GameLibrary.Providers;

public abstract class FolderGameLibraryProvider(string launcherName, string folderName) : IGameLibraryProvider
{
    public const string RootVariable = "SENTINEL_GAME_LIBRARY_STANDIN";

    public string LauncherName { get; } = launcherName;

    public IReadOnlyList<GameLibraryEntry> GetInstalledGames(CancellationToken cancellationToken)
    {
        var root = Environment.GetEnvironmentVariable(RootVariable);
        var folder = string.IsNullOrWhiteSpace(root) ? null : Path.Combine(root, folderName);
        if (folder is null || !Directory.Exists(folder))
        {
            return [];
        }

        var entries = new List<GameLibraryEntry>();
        foreach (var file in Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            var record = document.RootElement;
            string? Read(string name) => record.TryGetProperty(name, out var value) ? value.GetString() : null;
            entries.Add(new GameLibraryEntry(
                Read("Id") ?? Path.GetFileNameWithoutExtension(file),
                Read("Name") ?? throw new InvalidDataException($"{file} : nom du jeu absent."),
                Read("InstallDirectory") ?? string.Empty,
                Read("Executable")));
        }

        return entries;
    }
}

public sealed class SteamGameLibraryProvider() : FolderGameLibraryProvider("Steam", "Steam");

public sealed class EpicGameLibraryProvider() : FolderGameLibraryProvider("Epic Games", "Epic");

public sealed class RockstarGameLibraryProvider() : FolderGameLibraryProvider("Rockstar Games", "Rockstar");

public sealed class EaGameLibraryProvider() : FolderGameLibraryProvider("EA app", "EA");

public sealed class UbisoftGameLibraryProvider() : FolderGameLibraryProvider("Ubisoft Connect", "Ubisoft");

public sealed class GogGameLibraryProvider() : FolderGameLibraryProvider("GOG Galaxy", "GOG");

public sealed class BattleNetGameLibraryProvider() : FolderGameLibraryProvider("Battle.net", "BattleNet");

public sealed class WindowsStoreGameLibraryProvider() : FolderGameLibraryProvider("Microsoft Store", "WindowsStore");
