using System.Text.Json;

namespace Sentinel.Core.GameMode;

/// <summary>The user's name and role for one hardware fan channel.</summary>
public sealed record FanUserMappingEntry(string ChannelId, string? CustomName, FanChannelKind? RoleOverride, string HardwareName, DateTime LastSeenUtc);

public interface IFanUserMappingStore
{
    IReadOnlyDictionary<string, FanUserMappingEntry> LoadAll();

    void Save(FanUserMappingEntry entry);

    void Reset(string channelId);
}

/// <summary>
/// The channel names and roles as one JSON file, written by the fans page and read by the fan
/// service, so both default to the same file under the shared data directory.
/// </summary>
public sealed class FanUserMappingStore : IFanUserMappingStore
{
    public const string FileName = "channel-mappings.json";

    private static readonly object Sync = new();

    public FanUserMappingStore(string? path = null)
    {
        FilePath = path ?? Path.Combine(DefaultDirectory, FileName);
    }

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EldeVo", "Sentinel", "Fans");

    public string FilePath { get; }

    /// <summary>A missing or unreadable file gives no mappings.</summary>
    public IReadOnlyDictionary<string, FanUserMappingEntry> LoadAll()
    {
        lock (Sync)
        {
            return Read();
        }
    }

    public void Save(FanUserMappingEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.ChannelId);
        lock (Sync)
        {
            var all = Read();
            all[entry.ChannelId] = entry;
            Write(all);
        }
    }

    public void Reset(string channelId)
    {
        lock (Sync)
        {
            var all = Read();
            if (all.Remove(channelId)) Write(all);
        }
    }

    private Dictionary<string, FanUserMappingEntry> Read()
    {
        try
        {
            var entries = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<FanUserMappingEntry[]>(File.ReadAllText(FilePath)) ?? []
                : [];
            return entries.Where(entry => !string.IsNullOrWhiteSpace(entry?.ChannelId))
                .GroupBy(entry => entry.ChannelId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return new Dictionary<string, FanUserMappingEntry>(StringComparer.Ordinal);
        }
    }

    private void Write(Dictionary<string, FanUserMappingEntry> all) =>
        FanJsonFile.Write(FilePath, all.Values.OrderBy(entry => entry.ChannelId, StringComparer.Ordinal).ToArray());
}

internal static class FanJsonFile
{
    /// <summary>Writes beside the target, then moves it in place, so a reader never sees half a file.</summary>
    public static void Write<T>(string path, T value)
    {
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
    }
}
