using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sentinel.Core.Updating;

/// <summary>
/// Reads and writes the update checkpoint as JSON. A save goes to a temporary file first and is
/// then moved over the checkpoint, so a crash leaves either the old or the new checkpoint whole.
/// </summary>
public static class SentinelUpdateCheckpointStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>ProgramData, so the app, the service and the elevated bootstrapper share it.</summary>
    private static string GetUpdatesRoot()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EldeVo", "Sentinel", "Updates");

    public static string GetDefaultCheckpointPath()
        => Path.Combine(GetUpdatesRoot(), "update-checkpoint.json");

    public static string GetLogPath(string checkpointId)
        => Path.Combine(GetUpdatesRoot(), "Logs", $"update-{checkpointId}.log");

    /// <summary>False for a missing, unreadable or malformed checkpoint.</summary>
    public static bool TryLoad(string path, out SentinelUpdateCheckpoint? checkpoint)
    {
        checkpoint = null;
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            checkpoint = JsonSerializer.Deserialize<SentinelUpdateCheckpoint>(File.ReadAllText(path), Options);
            return checkpoint is not null
                && !string.IsNullOrWhiteSpace(checkpoint.UpdateId)
                && Enum.IsDefined(checkpoint.Status);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            checkpoint = null;
            return false;
        }
    }

    public static void Save(string path, SentinelUpdateCheckpoint checkpoint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(checkpoint);

        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(checkpoint, Options));
    }
}
