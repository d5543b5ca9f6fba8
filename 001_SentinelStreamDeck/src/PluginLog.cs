/*
 * Appends timestamped, level-tagged lines to plugin.log under the user's local application data
 * folder, creating the folder on demand. Any failure is swallowed, so logging never throws to
 * callers.
 */
namespace Sentinel.StreamDeck;

internal static class PluginLog
{
    private static readonly object Sync = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EldeVo",
        "Sentinel",
        "StreamDeck",
        "plugin.log");

    public static void Write(string level, string message)
    {
        try
        {
            // The lock keeps concurrent writers in this process from interleaving appends or
            // racing on folder creation.
            lock (Sync)
            {
                var directory = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.AppendAllText(
                    LogPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
