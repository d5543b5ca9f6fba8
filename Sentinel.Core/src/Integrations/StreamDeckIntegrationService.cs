/*
 * Reports whether the Stream Deck app and the Sentinel plug-in are present, and whether the
 * service pipe answers a ping. It can also start the app and copy the shipped plug-in into place.
 * The default locations are the machine-wide program folder and the user's roaming app-data
 * folder; other locations can be passed in for tests or other setups. ReadAsync gathers file,
 * process, manifest and IPC checks into one snapshot, and TryOpenStreamDeck starts from the path
 * that snapshot resolved. StreamDeckPluginInstaller compares the manifest Version strings of the
 * shipped and installed copies, and copies the files only when they differ.
 */
using System.Diagnostics;
using System.Text.Json;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Integrations;

/// <summary>What the Integrations page shows: the Stream Deck app, the Sentinel plug-in and the service.</summary>
public sealed record StreamDeckIntegrationSnapshot(
    bool ApplicationInstalled,
    bool ApplicationRunning,
    string? ApplicationPath,
    bool PluginInstalled,
    string? PluginVersion,
    string PluginPath,
    bool SentinelIpcAvailable,
    string? SentinelIpcError,
    DateTime Timestamp);

/// <summary>Where the Stream Deck app and its plug-ins live, and the pipe the plug-in reads.</summary>
public sealed record StreamDeckLocations(string ApplicationPath, string PluginsDirectory, string PipeName)
{
    /// <summary>
    /// This folder name is used both beside the app and under Stream Deck's plug-ins folder.
    /// </summary>
    public const string PluginFolderName = "com.eldevo.sentinel.sdPlugin";

    public static StreamDeckLocations Default { get; } = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Elgato", "StreamDeck", "StreamDeck.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elgato", "StreamDeck", "Plugins"),
        SentinelProductNames.PipeName);

    public string PluginDirectory => Path.Combine(PluginsDirectory, PluginFolderName);
}

public sealed class StreamDeckIntegrationService
{
    private readonly StreamDeckLocations _locations;

    public StreamDeckIntegrationService()
        : this(StreamDeckLocations.Default)
    {
    }

    public StreamDeckIntegrationService(StreamDeckLocations locations)
    {
        _locations = locations;
    }

    public async Task<StreamDeckIntegrationSnapshot> ReadAsync()
    {
        var installed = File.Exists(_locations.ApplicationPath);
        // The process name comes from the exe file name, so any process with that name counts as
        // running, wherever it was started from.
        var running = IsRunning(Path.GetFileNameWithoutExtension(_locations.ApplicationPath));
        // A plug-in counts as installed only when its manifest is readable and has a Version.
        var pluginVersion = StreamDeckPluginInstaller.ReadVersion(_locations.PluginDirectory);
        // This client maps transport errors to a failed response, so an unreachable service shows
        // as an error message instead of throwing.
        var ping = await new SentinelIpcClient(_locations.PipeName).SendAsync(SentinelIpcProtocol.CreateRequest("ping"), TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        return new StreamDeckIntegrationSnapshot(
            installed,
            running,
            installed ? _locations.ApplicationPath : null,
            pluginVersion is not null,
            pluginVersion,
            _locations.PluginDirectory,
            ping.Success,
            ping.Success ? null : ping.Error?.Message,
            DateTime.Now);
    }

    /// <summary>Starts the Stream Deck app from the path the snapshot resolved.</summary>
    public bool TryOpenStreamDeck(StreamDeckIntegrationSnapshot? snapshot, out string? error)
    {
        error = null;
        // The file is checked again because the app may have been removed after the snapshot. A
        // null snapshot reads as not installed.
        if (snapshot?.ApplicationPath is not { } path || !File.Exists(path))
        {
            error = "Stream Deck is not installed.";
            return false;
        }

        try
        {
            // Disposing the Process object only releases this handle; the started app keeps
            // running.
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) });
            return true;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            error = exception.Message;
            return false;
        }
    }

    private static bool IsRunning(string processName)
    {
        // Only the count is kept, so each Process handle is disposed at once.
        var processes = Process.GetProcessesByName(processName);
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }
}

/// <summary>
/// Copies the plug-in folder that ships with the app (StreamDeck\com.eldevo.sentinel.sdPlugin beside
/// the app) into Stream Deck's plug-ins folder when the installed copy is missing or of another version.
/// </summary>
public static class StreamDeckPluginInstaller
{
    public static bool SyncIfNeeded()
    {
        return SyncIfNeeded(Path.Combine(AppContext.BaseDirectory, "StreamDeck", StreamDeckLocations.PluginFolderName), StreamDeckLocations.Default.PluginDirectory);
    }

    /// <summary>True when the plug-in was copied; false when it is up to date or nothing ships.</summary>
    public static bool SyncIfNeeded(string sourceDirectory, string targetDirectory)
    {
        var shipped = ReadVersion(sourceDirectory);
        // Equal versions skip the copy even if files differ. The comparison is ordinal, so "1.0"
        // and "1.0.0" count as different. A missing installed manifest always triggers the copy.
        if (shipped is null || string.Equals(shipped, ReadVersion(targetDirectory), StringComparison.Ordinal)) return false;
        foreach (var file in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            // Files are copied over in place, and files found only in the target are left as they
            // are.
            var target = Path.Combine(targetDirectory, Path.GetRelativePath(sourceDirectory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }

        return true;
    }

    internal static string? ReadVersion(string pluginDirectory)
    {
        try
        {
            // A missing folder or file, an unreadable file or invalid JSON all read as no version.
            // The "Version" property name is matched case-sensitively.
            using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(pluginDirectory, "manifest.json")));
            return manifest.RootElement.TryGetProperty("Version", out var version) ? version.GetString() : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
