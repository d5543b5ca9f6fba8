using System.Text.Json;

namespace Sentinel.Core.Updating;

public sealed record SentinelUpdateSuspensionState(DateTime SuspendedUntilUtc, string? Reason = null);

/// <summary>
/// The pause of automatic updates: a small JSON file beside the update checkpoint. It counts only
/// until its end time; the user can lift it by clearing it.
/// </summary>
public static class SentinelUpdateSuspensionStore
{
    public const string FileName = "update-suspension.json";

    public static string GetDefaultPath()
        => Path.Combine(Path.GetDirectoryName(SentinelUpdateCheckpointStore.GetDefaultCheckpointPath())!, FileName);

    /// <summary>The suspension in force at <paramref name="utcNow"/>; null when there is none, it has ended or the file is unreadable.</summary>
    public static SentinelUpdateSuspensionState? Read(string path, DateTime utcNow)
    {
        try
        {
            var state = JsonSerializer.Deserialize<SentinelUpdateSuspensionState>(File.ReadAllText(path));
            return state is not null && DateTime.SpecifyKind(state.SuspendedUntilUtc, DateTimeKind.Utc) > utcNow
                ? state with { SuspendedUntilUtc = DateTime.SpecifyKind(state.SuspendedUntilUtc, DateTimeKind.Utc) }
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Pauses automatic updates until the state's end time (written by the bootstrapper after a rollback).</summary>
    public static void Write(string path, SentinelUpdateSuspensionState state)
        => AtomicFile.WriteAllText(path, JsonSerializer.Serialize(state));

    /// <summary>True when no suspension file is left.</summary>
    public static bool TryClear(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return !File.Exists(path);
        }
    }
}
