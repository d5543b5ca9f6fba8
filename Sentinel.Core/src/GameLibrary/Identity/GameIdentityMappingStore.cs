namespace Sentinel.Core.GameLibrary.Identity;

/// <summary>How launcher entries map to one game (GameLibrary/identity-mappings.json).</summary>
public sealed class GameIdentityMappingStore(string path)
{
    public string Path { get; } = path;
}
