using Sentinel.Core.GameLibrary.Identity;

namespace Sentinel.Core.GameLibrary.Runtime;

/// <summary>Keeps the installed-games library of the service from its launcher providers.</summary>
public sealed class GameLibraryRuntimeService(
    IReadOnlyList<IGameLibraryProvider> providers,
    GameLibraryCacheStore cache,
    GameIdentityMappingStore identityMappings,
    Action<string> information,
    Action<string, Exception?> error) : IAsyncDisposable
{
    public IReadOnlyList<IGameLibraryProvider> Providers { get; } = providers;
    public GameLibraryCacheStore Cache { get; } = cache;
    public GameIdentityMappingStore IdentityMappings { get; } = identityMappings;
    public Action<string> Information { get; } = information;
    public Action<string, Exception?> Error { get; } = error;

    public Task StopAsync() => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
