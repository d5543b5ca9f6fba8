using System.Text;
using System.Text.Json;

namespace Sentinel.Core.GameLibrary.Identity;

/// <summary>One launcher entry and the game it was mapped to.</summary>
public sealed record GameIdentityMapping(string Launcher, string LauncherGameId, string GameId, string NormalizedName);

/// <summary>
/// How launcher entries map to one game (GameLibrary/identity-mappings.json). A launcher entry keeps
/// the id it was first given; a new entry whose name matches a known game joins that game.
/// </summary>
public sealed class GameIdentityMappingStore(string path)
{
    private readonly object _sync = new();
    private List<GameIdentityMapping>? _mappings;

    public string Path { get; } = path;

    public string Resolve(string launcher, string launcherGameId, string name)
    {
        lock (_sync)
        {
            var mappings = _mappings ??= Load();
            var known = mappings.FirstOrDefault(mapping =>
                string.Equals(mapping.Launcher, launcher, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(mapping.LauncherGameId, launcherGameId, StringComparison.OrdinalIgnoreCase));
            if (known is not null)
            {
                return known.GameId;
            }

            var normalized = Normalize(name);
            var gameId = mappings.FirstOrDefault(mapping => mapping.NormalizedName == normalized)?.GameId
                ?? (normalized.Length > 0 ? normalized : Normalize(launcher + " " + launcherGameId));
            mappings.Add(new GameIdentityMapping(launcher, launcherGameId, gameId, normalized));
            return gameId;
        }
    }

    public void Save()
    {
        lock (_sync)
        {
            AtomicFile.WriteAllText(Path, JsonSerializer.Serialize(_mappings ?? Load()));
        }
    }

    private List<GameIdentityMapping> Load()
    {
        try
        {
            return File.Exists(Path) ? JsonSerializer.Deserialize<List<GameIdentityMapping>>(File.ReadAllText(Path)) ?? [] : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>Lower-case letters and digits, words joined by '-', trademark signs and punctuation dropped.</summary>
    private static string Normalize(string name)
    {
        var builder = new StringBuilder();
        foreach (var character in name.Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(character))
            {
                builder.Append(character);
            }
            else if (char.IsWhiteSpace(character) || character is '-' or '_' or ':')
            {
                if (builder.Length > 0 && builder[^1] != '-') builder.Append('-');
            }
        }

        return builder.ToString().Trim('-');
    }
}
