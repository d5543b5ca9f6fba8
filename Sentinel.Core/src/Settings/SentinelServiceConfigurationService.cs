/*
 * Holds the service's four scheduling intervals and moves them between a JSON settings file and
 * the installed Windows service. Load reads each key on its own and falls back to the recommended
 * value key by key. Apply validates the values, sets the four keys on the existing JSON object so
 * the other keys survive, writes the file, then runs the restart step. Validation errors, file
 * write errors and service control errors are each returned as an unsuccessful
 * SentinelSettingsResult instead of thrown.
 */
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sentinel.Core.Settings;

/// <summary>The service's collection and history-flush intervals, in seconds.</summary>
public sealed record SentinelServiceSchedulingSettings(
    double NormalCollectionSeconds,
    double GameModeCollectionSeconds,
    double NormalHistoryFlushSeconds,
    double GameModeHistoryFlushSeconds)
{
    /// <summary>
    /// Collection every 2 s normally and 5 s in game mode. History is flushed every 60 s normally
    /// and 300 s in game mode.
    /// </summary>
    public static SentinelServiceSchedulingSettings Recommended { get; } = new(2, 5, 60, 300);
}

/// <summary>
/// Reads and writes the scheduling keys of the service's settings file (the file the service's
/// options load; every other key is kept as it is), and restarts the service to apply them.
/// </summary>
public sealed class SentinelServiceConfigurationService
{
    /// <summary>
    /// Applies to each wait, so a stop followed by a start can block for up to about a minute.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The default constructor passes RestartInstalledService; the other constructor takes any
    /// delegate.
    /// </summary>
    private readonly Func<SentinelSettingsResult> _restartService;

    public SentinelServiceConfigurationService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EldeVo", "Sentinel", "service-settings.json"), RestartInstalledService)
    {
    }

    public SentinelServiceConfigurationService(string settingsPath, Func<SentinelSettingsResult> restartService)
    {
        SettingsPath = settingsPath;
        _restartService = restartService;
    }

    public string SettingsPath { get; }

    /// <summary>The saved intervals; a missing file, key or unreadable file gives the recommended ones.</summary>
    public SentinelServiceSchedulingSettings Load()
    {
        var recommended = SentinelServiceSchedulingSettings.Recommended;
        var root = ReadRoot();
        // A key that is missing, not a JSON value, or not readable as a double falls back alone.
        // For example, a file holding only NormalCollectionSeconds: 1 loads as (1, 5, 60, 300).
        // Load does not validate, so a saved 0 comes back as 0.
        double Read(string name, double fallback) => root?[name] is JsonValue value && value.TryGetValue(out double seconds) ? seconds : fallback;
        return new SentinelServiceSchedulingSettings(
            Read(nameof(recommended.NormalCollectionSeconds), recommended.NormalCollectionSeconds),
            Read(nameof(recommended.GameModeCollectionSeconds), recommended.GameModeCollectionSeconds),
            Read(nameof(recommended.NormalHistoryFlushSeconds), recommended.NormalHistoryFlushSeconds),
            Read(nameof(recommended.GameModeHistoryFlushSeconds), recommended.GameModeHistoryFlushSeconds));
    }

    /// <summary>Throws when a value is out of the range the service accepts.</summary>
    public void Validate(SentinelServiceSchedulingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        foreach (var (name, value) in new[]
                 {
                     (nameof(settings.NormalCollectionSeconds), settings.NormalCollectionSeconds),
                     (nameof(settings.GameModeCollectionSeconds), settings.GameModeCollectionSeconds),
                     (nameof(settings.NormalHistoryFlushSeconds), settings.NormalHistoryFlushSeconds),
                     (nameof(settings.GameModeHistoryFlushSeconds), settings.GameModeHistoryFlushSeconds)
                 })
        {
            // The range is above 0 up to and including 86400 s, and NaN and infinities are
            // rejected. For example, 86400 passes and 86400.5 throws.
            if (!double.IsFinite(value) || value <= 0 || value > TimeSpan.FromDays(1).TotalSeconds)
            {
                // ArgumentOutOfRangeException derives from ArgumentException, which Apply catches
                // and returns as its message.
                throw new ArgumentOutOfRangeException(name, value, $"{name} must be between 0 (excluded) and 86400 seconds.");
            }
        }
    }

    /// <summary>Validates, writes the four keys into the settings file, then restarts the service.</summary>
    public SentinelSettingsResult Apply(SentinelServiceSchedulingSettings settings)
    {
        try
        {
            Validate(settings);
        }
        catch (ArgumentException exception)
        {
            return new SentinelSettingsResult(false, exception.Message);
        }

        try
        {
            // A missing or unparsable file starts from an empty object, so an unparsable file is
            // replaced by just these four keys.
            var root = ReadRoot() ?? new JsonObject();
            root[nameof(settings.NormalCollectionSeconds)] = settings.NormalCollectionSeconds;
            root[nameof(settings.GameModeCollectionSeconds)] = settings.GameModeCollectionSeconds;
            root[nameof(settings.NormalHistoryFlushSeconds)] = settings.NormalHistoryFlushSeconds;
            root[nameof(settings.GameModeHistoryFlushSeconds)] = settings.GameModeHistoryFlushSeconds;
            // Comments skipped while parsing are not written back, so any comments in the file are
            // lost on save.
            AtomicFile.WriteAllText(SettingsPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new SentinelSettingsResult(false, exception.Message);
        }

        // Runs only after a successful write. The new values stay in the file even when the
        // restart fails.
        return _restartService();
    }

    private JsonObject? ReadRoot()
    {
        try
        {
            // Comments and trailing commas are accepted. Valid JSON that is not an object, such as
            // an array, also gives null.
            return JsonNode.Parse(File.ReadAllText(SettingsPath), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static SentinelSettingsResult RestartInstalledService()
    {
        // The file has already been written when this answers failure.
        if (!OperatingSystem.IsWindows())
        {
            return new SentinelSettingsResult(false, "The Windows service manager is not available on this system.");
        }

        try
        {
            using var controller = new ServiceController(SentinelProductNames.ServiceName);
            // A running service is stopped and awaited first, so the start that follows always
            // begins from Stopped.
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
            }

            controller.Start();
            controller.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
            return new SentinelSettingsResult(true, string.Empty);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ServiceProcess.TimeoutException or System.ComponentModel.Win32Exception)
        {
            // GetBaseException gives the innermost message, such as the Win32 cause wrapped in an
            // InvalidOperationException.
            return new SentinelSettingsResult(false, exception.GetBaseException().Message);
        }
    }
}
