using Sentinel.Core.GameLibrary.Runtime;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.GameLibrary;

/// <summary>One launcher whose installed games the library lists.</summary>
public interface IGameLibraryProvider
{
    string LauncherName { get; }
}

/// <summary>The installed games found last time (GameLibrary/installed-games.json).</summary>
public sealed class GameLibraryCacheStore(string path)
{
    public string Path { get; } = path;
}

public sealed class GameLibraryIpcHandler(GameLibraryRuntimeService library) : SentinelIpcCommandHandler
{
    public GameLibraryRuntimeService Library { get; } = library;
}
