/*
 * Appends timestamped stage lines to one log file, with writes serialized by a process-wide lock.
 * Each call creates the folder if needed, and deletes the file first once it has grown past 1 MiB,
 * so the log starts over instead of growing. I/O and access errors are swallowed, so logging never
 * throws these to its caller.
 */
using System.Globalization;

namespace Sentinel.Core.CleaningV1.Diagnostics;

/// <summary>Timing lines of the deep clean screens, appended to a per-user log; a log that cannot be written is ignored.</summary>
public static class DeepCleanDiagnosticLog
{
    private const long MaxBytes = 1024 * 1024;
    private static readonly object Gate = new();

    public static string LogPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EldeVo", "Sentinel", "Logs", "deep-clean.log");

    public static void Log(string stage, string details)
    {
        // Local time in invariant format, built before taking the lock.
        var line = string.Create(CultureInfo.InvariantCulture, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {stage} {details}{Environment.NewLine}");
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                // The size is checked on each call, so the file can pass 1 MiB by one line before
                // the next call deletes it.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxBytes)
                {
                    File.Delete(LogPath);
                }

                File.AppendAllText(LogPath, line);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
