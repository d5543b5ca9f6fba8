/*
 * Resolves UI strings from per-language JSON tables embedded in the assembly. The constructor
 * snaps a language code to one of the supported codes, or to English when it matches none, and Get
 * looks a key up in that table, then in English, then returns the key in brackets. The tables load
 * once, on first lookup, and every instance shares them. The parameterless constructor reads the
 * saved preference file, so a missing or broken file also ends on English.
 */
using System.Globalization;
using System.Text.Json;

namespace Sentinel.Core.Localization;

/// <summary>
/// The WPF-free twin of the app's LocalizationService for the plug-in, the tray and the update
/// bootstrapper: the same language file, the same languages and the same fallback (requested
/// language, then English, then "[key]").
/// </summary>
public sealed class SentinelAuxLocalization
{
    /// <summary>
    /// Normalize returns the entry from this list, so its casing is what builds the resource name,
    /// for example "ZH-cn" becomes "zh-CN".
    /// </summary>
    public static readonly IReadOnlyList<string> Languages = ["fr", "en", "es", "de", "it", "pt", "ru", "ja", "zh-CN"];

    /// <summary>
    /// Lazy built from a factory alone is thread-safe, so concurrent first lookups load the tables
    /// only once.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Tables = new(LoadTables);

    public SentinelAuxLocalization()
        : this(ReadSavedLanguage(DefaultPreferencePath))
    {
    }

    public SentinelAuxLocalization(string? language)
    {
        ActiveLanguage = Normalize(language);
    }

    public static string DefaultPreferencePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EldeVo", "Sentinel", "language.json");

    public string ActiveLanguage { get; }

    public string Get(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "[missing-key]";
        if (Tables.Value.TryGetValue(ActiveLanguage, out var localized) && localized.TryGetValue(key, out var value)) return value;
        // Example: a key present only in en.json, with "de" active, falls through to here; a key
        // missing from both returns "[key]".
        if (Tables.Value.TryGetValue("en", out var fallback) && fallback.TryGetValue(key, out value)) return value;
        return $"[{key}]";
    }

    public string Format(string key, params object?[]? arguments)
    {
        // ActiveLanguage is always a supported code, so the culture lookup succeeds; with "de",
        // 1.5 formats as "1,5". A null array becomes an empty one.
        return string.Format(CultureInfo.GetCultureInfo(ActiveLanguage), Get(key), arguments ?? []);
    }

    /// <summary>The language saved by the app; null when the file is missing or unreadable.</summary>
    public static string? ReadSavedLanguage(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // GetString throws InvalidOperationException when "Language" is not a JSON string, and
            // TryGetProperty throws it when the root is not an object; both end in the catch
            // below. A JSON null gives null.
            return document.RootElement.TryGetProperty("Language", out var language) ? language.GetString() : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static string Normalize(string? code)
    {
        // Trims, then compares case-insensitively: "  Fr " gives "fr", while null or "xx" gives
        // "en".
        return Languages.FirstOrDefault(language => string.Equals(language, code?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "en";
    }

    private static Dictionary<string, Dictionary<string, string>> LoadTables()
    {
        var tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var code in Languages)
        {
            using var stream = typeof(SentinelAuxLocalization).Assembly.GetManifestResourceStream($"Sentinel.Core.Localization.{code}.json");
            // A missing resource leaves that language out, so its lookups fall to English; a JSON
            // null body gives an empty table.
            if (stream is not null) tables[code] = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
        }

        return tables;
    }
}
