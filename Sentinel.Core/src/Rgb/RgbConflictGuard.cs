using System.Text.Json;

namespace Sentinel.Core.Rgb;

/// <summary>A vendor RGB program that fights the bundled engine for the devices.</summary>
public sealed record RgbConflictApp(string Name, string ProcessName);

public static class RgbConflictCatalog
{
    public static readonly IReadOnlyList<RgbConflictApp> Apps =
    [
        new("Corsair iCUE", "iCUE"),
        new("ASUS Armoury Crate", "ArmouryCrate"),
        new("MSI Mystic Light", "MysticLight"),
        new("Razer Synapse", "RazerCentralService"),
        new("Logitech G HUB", "lghub"),
        new("NZXT CAM", "NZXT CAM"),
        new("SignalRGB", "SignalRgb")
    ];
}

/// <summary>A paused program and how to start each of its processes again.</summary>
public sealed record RgbPausedApp(string Name, string ProcessName, IReadOnlyList<RgbProcessLaunch> Launches);

/// <summary>
/// Pauses the vendor RGB programs while the engine has exclusive control, and starts them again.
/// Each program is written to <c>paused-rgb-apps.json</c> before it is stopped, so a service that
/// disappears still leaves a record that <see cref="ReleaseRecorded"/> (at uninstall) can release.
/// </summary>
public sealed class RgbConflictGuard
{
    public const string RecordFileName = "paused-rgb-apps.json";
    private readonly object _gate = new();
    private readonly RgbConflictHost _host;
    private readonly IReadOnlyList<RgbConflictApp> _apps;
    private readonly string _recordPath;
    private readonly List<RgbPausedApp> _paused;

    public RgbConflictGuard(RgbConflictHost host, IReadOnlyList<RgbConflictApp> apps, string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _apps = apps ?? throw new ArgumentNullException(nameof(apps));
        _recordPath = Path.Combine(dataDirectory, RecordFileName);
        _paused = [.. ReadRecord(_recordPath)];
    }

    public IReadOnlyList<string> PausedApps
    {
        get
        {
            lock (_gate)
            {
                return _paused.Select(app => app.Name).ToArray();
            }
        }
    }

    /// <summary>Stops the catalogue's programs that run now; returns every paused program's name.</summary>
    public IReadOnlyList<string> Pause()
    {
        lock (_gate)
        {
            foreach (var app in _apps)
            {
                var running = _host.FindRunning(app.ProcessName);
                if (running.Count == 0)
                {
                    continue;
                }

                var known = _paused.FindIndex(paused => paused.ProcessName == app.ProcessName);
                var launches = (known >= 0 ? _paused[known].Launches : []).Concat(running).Distinct(LaunchComparer.Instance).ToArray();
                var entry = new RgbPausedApp(app.Name, app.ProcessName, launches);
                if (known >= 0)
                {
                    _paused[known] = entry;
                }
                else
                {
                    _paused.Add(entry);
                }

                WriteRecord();
                _host.Stop(app.ProcessName);
            }

            return _paused.Select(app => app.Name).ToArray();
        }
    }

    /// <summary>Starts the paused programs again and forgets them.</summary>
    public void Release()
    {
        lock (_gate)
        {
            Restart(_host, _paused);
            _paused.Clear();
            DeleteRecord(_recordPath);
        }
    }

    /// <summary>Starts again the programs recorded as paused under the directory, then deletes the record.</summary>
    public static void ReleaseRecorded(RgbConflictHost host, string dataDirectory)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        var path = Path.Combine(dataDirectory, RecordFileName);
        Restart(host, ReadRecord(path));
        DeleteRecord(path);
    }

    private static void DeleteRecord(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static void Restart(RgbConflictHost host, IEnumerable<RgbPausedApp> paused)
    {
        foreach (var launch in paused.SelectMany(app => app.Launches))
        {
            host.Start(launch);
        }
    }

    private static IReadOnlyList<RgbPausedApp> ReadRecord(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<RgbPausedApp[]>(File.ReadAllText(path)) ?? [] : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private void WriteRecord()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_recordPath)!);
        File.WriteAllText(_recordPath, JsonSerializer.Serialize(_paused));
    }

    private sealed class LaunchComparer : IEqualityComparer<RgbProcessLaunch>
    {
        public static readonly LaunchComparer Instance = new();

        public bool Equals(RgbProcessLaunch? x, RgbProcessLaunch? y) =>
            x is not null && y is not null && x.ExecutablePath == y.ExecutablePath && x.Arguments.SequenceEqual(y.Arguments);

        public int GetHashCode(RgbProcessLaunch launch) => launch.ExecutablePath.GetHashCode(StringComparison.Ordinal);
    }
}
