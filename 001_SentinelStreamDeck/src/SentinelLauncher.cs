/*
 * Starts the Sentinel desktop app and delivers a named command to it. TryStartAndSignalAsync
 * signals directly when a session is already running. Otherwise it launches the executable through
 * TryStart and polls SentinelUiBridge until a signal succeeds or eight seconds pass. The
 * executable path is tried in order from an environment variable, then the per-user Run registry
 * entry, then fixed install locations, and each is accepted only if the file exists.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Sentinel.Core;

namespace Sentinel.StreamDeck;

internal static class SentinelLauncher
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = SentinelProductNames.TrayRunValueName;
    private const string AppFileName = SentinelProductNames.AppExeName;

    /// <summary>
    /// Returns true once Process.Start returns without throwing, which does not confirm the app is
    /// ready; that is why the async caller keeps polling.
    /// </summary>
    public static bool TryStart()
    {
        try
        {
            var path = ResolveExecutable();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                PluginLog.Write("WARN", "Executable EldeVo Sentinel courant introuvable.");
                return false;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                WorkingDirectory = Path.GetDirectoryName(path),
                UseShellExecute = true
            });
            PluginLog.Write("INFO", "Demarrage Sentinel : " + path);
            return true;
        }
        catch (Exception exception)
        {
            PluginLog.Write("WARN", "Demarrage Sentinel impossible : " + exception.GetBaseException().Message);
            return false;
        }
    }

    public static async Task<bool> TryStartAndSignalAsync(string command, CancellationToken cancellationToken)
    {
        if (SentinelSessionState.IsRunning())
        {
            return SentinelUiBridge.Signal(command);
        }

        if (!TryStart())
        {
            return false;
        }

        // Polls every 200 ms for up to 8 s, which is about 40 attempts, because Signal returns
        // false until the named event can be opened. Cancellation throws instead of returning
        // false.
        var deadline = DateTime.UtcNow.AddSeconds(8);
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (SentinelUiBridge.Signal(command))
            {
                return true;
            }

            await Task.Delay(200, cancellationToken);
        }

        return false;
    }

    private static string? ResolveExecutable()
    {
        var fromEnvironment = Environment.GetEnvironmentVariable("ELDEVO_SENTINEL_EXE");
        if (!string.IsNullOrWhiteSpace(fromEnvironment) && File.Exists(fromEnvironment))
        {
            return fromEnvironment;
        }

        var fromRegistry = ReadRegisteredExecutable();
        if (!string.IsNullOrWhiteSpace(fromRegistry) && File.Exists(fromRegistry))
        {
            return fromRegistry;
        }

        return ReleaseCandidates().FirstOrDefault(File.Exists);
    }

    private static string? ReadRegisteredExecutable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            return ParseExecutable(key?.GetValue(RunValueName) as string);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Takes the program path from a Run command line. A leading quoted path is returned without
    /// its quotes; otherwise the text up to the first space is returned. For example, "C:\A
    /// B\x.exe" --tray gives C:\A B\x.exe.
    /// </summary>
    private static string? ParseExecutable(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        var trimmed = command.Trim();
        if (trimmed.StartsWith('"'))
        {
            var closingQuote = trimmed.IndexOf('"', 1);
            // Empty quotes or a missing closing quote fall through to the space split below.
            if (closingQuote > 1)
            {
                return trimmed[1..closingQuote];
            }
        }

        var space = trimmed.IndexOf(' ');
        return space > 0 ? trimmed[..space] : trimmed;
    }

    /// <summary>
    /// Lazy sequence of fixed fallback paths, so FirstOrDefault stops at the first file that
    /// exists.
    /// </summary>
    private static IEnumerable<string> ReleaseCandidates()
    {
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Documents",
            "EldeVo-Sentinel-v0.1-dev1",
            "Sentinel.App",
            "bin",
            "Release",
            "net8.0-windows",
            AppFileName);
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "EldeVo Sentinel",
            AppFileName);
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "EldeVo",
            "Sentinel",
            "App",
            AppFileName);
    }
}
