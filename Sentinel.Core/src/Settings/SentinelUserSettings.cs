using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;

namespace Sentinel.Core.Settings;

/// <summary>The user's own choices, kept in settings.json in the user's data folder.</summary>
public sealed record SentinelUserSettings
{
    public static SentinelUserSettings Default { get; } = new();

    public string DisplayName { get; init; } = string.Empty;
    public string StartupPage { get; init; } = "Accueil";
    public bool StartTrayWithWindows { get; init; } = true;
    public bool ImportantTrayNotifications { get; init; } = true;
    public bool UpdateAutoDownload { get; init; } = true;
    public bool UpdateAutoInstall { get; init; }
    public string? UpdateAutoInstallSkippedVersion { get; init; }
}

public sealed record SentinelSettingsResult(bool Success, string Message);

/// <summary>
/// Loads and saves the user settings, and keeps the per-user Run entry that starts the app in the
/// tray with Windows.
/// </summary>
public sealed class SentinelUserSettingsService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const int MaximumDisplayNameLength = 40;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public SentinelUserSettingsService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EldeVo", "Sentinel"))
    {
    }

    public SentinelUserSettingsService(string dataDirectory)
    {
        DataDirectory = dataDirectory;
    }

    public string DataDirectory { get; }

    public string SettingsPath => Path.Combine(DataDirectory, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public SentinelUserSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<SentinelUserSettings>(File.ReadAllText(SettingsPath)) ?? SentinelUserSettings.Default;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return SentinelUserSettings.Default;
        }
    }

    public void Save(SentinelUserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        AtomicFile.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings with { DisplayName = NormalizeDisplayName(settings.DisplayName) }, JsonOptions));
    }

    /// <summary>Trims, folds inner white space and cuts the name to its maximum length.</summary>
    public static string NormalizeDisplayName(string? displayName)
    {
        var words = (displayName ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var normalized = string.Join(' ', words);
        return normalized.Length <= MaximumDisplayNameLength ? normalized : normalized[..MaximumDisplayNameLength].TrimEnd();
    }

    /// <summary>Writes or removes the Run entry; elsewhere than Windows there is none to write.</summary>
    public SentinelSettingsResult SetTrayStartup(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new SentinelSettingsResult(false, "Windows start-up is only available on Windows.");
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (enabled)
            {
                key.SetValue(SentinelProductNames.TrayRunValueName, $"\"{CurrentExecutablePath()}\"");
            }
            else
            {
                key.DeleteValue(SentinelProductNames.TrayRunValueName, throwOnMissingValue: false);
            }

            return new SentinelSettingsResult(true, string.Empty);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return new SentinelSettingsResult(false, exception.Message);
        }
    }

    /// <summary>Brings the Run entry in line with the saved choice (a moved exe gets its new path).</summary>
    public void ReconcileTrayStartup(bool enabled)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        var current = key?.GetValue(SentinelProductNames.TrayRunValueName) as string;
        var expected = $"\"{CurrentExecutablePath()}\"";
        if (enabled ? !string.Equals(current, expected, StringComparison.OrdinalIgnoreCase) : current is not null)
        {
            SetTrayStartup(enabled);
        }
    }

    private static string CurrentExecutablePath() => Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? SentinelProductNames.AppExeName;
}
