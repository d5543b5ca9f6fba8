using System.Text.Json;
using Sentinel.Core.GameLibrary.Runtime;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.GameLibrary;

/// <summary>One game as a launcher records its install.</summary>
public sealed record GameLibraryEntry(string LauncherGameId, string Name, string InstallDirectory, string? ExecutablePath);

/// <summary>One launcher whose installed games the library lists.</summary>
public interface IGameLibraryProvider
{
    string LauncherName { get; }

    IReadOnlyList<GameLibraryEntry> GetInstalledGames(CancellationToken cancellationToken);
}

/// <summary>An installed game; the same game installed through two launchers shares its <c>GameId</c>.</summary>
public sealed record InstalledGame(
    string GameId,
    string Name,
    string Launcher,
    string LauncherGameId,
    string InstallDirectory,
    string? ExecutablePath);

public sealed record GameLibrarySnapshot(
    IReadOnlyList<InstalledGame> Games,
    DateTimeOffset RefreshedAtUtc,
    IReadOnlyList<string> Errors);

/// <summary>The installed games found last time (GameLibrary/installed-games.json).</summary>
public sealed class GameLibraryCacheStore(string path)
{
    public string Path { get; } = path;

    /// <summary>The last saved library, or null when none was saved or the file is damaged.</summary>
    public GameLibrarySnapshot? Load()
    {
        try
        {
            return File.Exists(Path) ? JsonSerializer.Deserialize<GameLibrarySnapshot>(File.ReadAllText(Path)) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(GameLibrarySnapshot snapshot)
    {
        AtomicFile.WriteAllText(Path, JsonSerializer.Serialize(snapshot));
    }
}

public static class GameLibraryCommands
{
    public const string Get = "game-library.get";
    public const string Refresh = "game-library.refresh";
}

public sealed class GameLibraryIpcHandler : SentinelIpcCommandHandler
{
    public GameLibraryIpcHandler(GameLibraryRuntimeService library)
    {
        ArgumentNullException.ThrowIfNull(library);
        On(GameLibraryCommands.Get, async (_, cancellationToken) => IpcResponse.Ok(await library.GetLibraryAsync(cancellationToken).ConfigureAwait(false)));
        On(GameLibraryCommands.Refresh, async (_, cancellationToken) => IpcResponse.Ok(await library.RefreshAsync(cancellationToken).ConfigureAwait(false)));
    }
}
