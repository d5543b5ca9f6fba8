// Stand-in for the Windows PC the driver facilities act on (no WMI, Windows Update, driver store, registry or restart here):
// its devices and drivers, restore points, Windows Update's driver offers, vendor downloads, programs, winget packages, board and boots.
// Shared is read from the JSON file that SENTINEL_DRIVER_HOST_STANDIN names, and what changes is written back, so the app
// and the service act on one PC; without that variable it starts empty.
using System.Security.Cryptography;
using System.Text.Json;

namespace Sentinel.Core.Drivers;

public sealed class SimulatedDevice
{
    public required string Name { get; set; }
    public required string Provider { get; set; }
    public required string Version { get; set; }
    public DateTime? Date { get; set; }
    public string DeviceClass { get; set; } = "SYSTEM";
    public required string HardwareId { get; set; }
    public string? InfName { get; set; }

    /// <summary>A new driver for this device takes effect only at the next boot (the device is in use).</summary>
    public bool UpdateNeedsRestart { get; set; }

    /// <summary>The driver installed but waiting for the next boot.</summary>
    public SimulatedDriver? Pending { get; set; }
}

public sealed record SimulatedDriver(string Provider, string Version, DateTime? Date, string? InfName);

public sealed record SimulatedRestorePoint(string Description, DateTime CreatedUtc);

public sealed record SimulatedUpdate(string UpdateId, string Title, string HardwareId, string Provider, string Version, DateTime Date, long SizeBytes);

/// <summary>An installer a vendor publishes at DownloadUrl: it updates the devices with HardwareId or the program ProgramName.</summary>
public sealed record SimulatedVendorOffer(string Vendor, string Title, string Version, DateTime Date, string DownloadUrl, byte[] Content, string Publisher, string? HardwareId = null, string? ProgramName = null);

public sealed class SimulatedPackage
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Publisher { get; init; } = string.Empty;
    public required string InstalledVersion { get; set; }
    public required string AvailableVersion { get; set; }
}

public sealed record SimulatedBoard(string Manufacturer, string Product, string CpuVendor);

public sealed class SimulatedDriverHost
{
    public const string FileVariable = "SENTINEL_DRIVER_HOST_STANDIN";

    /// <summary>The machine the parameterless stand-ins act on: the file <see cref="FileVariable"/> names, else an empty one in memory.</summary>
    public static SimulatedDriverHost Shared { get; } = new(Environment.GetEnvironmentVariable(FileVariable) is { Length: > 0 } file ? file : null);

    private readonly object _gate = new();
    private readonly string? _file;
    private string? _fileText;

    public SimulatedDriverHost(string? file = null)
    {
        _file = file is null ? null : Path.GetFullPath(file);
    }

    public List<SimulatedDevice> Devices { get; } = [];
    public bool SystemRestoreEnabled { get; set; } = true;
    public List<SimulatedRestorePoint> RestorePoints { get; } = [];
    public List<SimulatedUpdate> WindowsUpdateOffers { get; } = [];
    public List<SimulatedVendorOffer> VendorOffers { get; } = [];
    public Dictionary<string, string> InstalledPrograms { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<SimulatedPackage> WingetPackages { get; } = [];
    public SimulatedBoard Board { get; set; } = new("Generic", "Board", "GenuineIntel");
    public DateTime LastBootUtc { get; set; } = DateTime.UtcNow.AddHours(-1);
    public DateTime? ScheduledRestartUtc { get; set; }
    private int _nextInf = 10;

    /// <summary>Installs a driver for every device with one of the hardware ids; a device in use gets it at the next boot.</summary>
    internal (int Updated, bool RestartNeeded) ApplyDriver(IEnumerable<string> hardwareIds, string provider, string version, DateTime? date)
    {
        var ids = hardwareIds.ToArray();
        var updated = 0;
        var restart = false;
        var inf = $"oem{_nextInf++}.inf";
        foreach (var device in Devices.Where(device => ids.Any(id => Matches(device.HardwareId, id))))
        {
            updated++;
            if (device.UpdateNeedsRestart)
            {
                device.Pending = new SimulatedDriver(provider, version, date, inf);
                restart = true;
                continue;
            }

            (device.Provider, device.Version, device.Date, device.InfName) = (provider, version, date, inf);
        }

        return (updated, restart);
    }

    /// <summary>A device answers to its hardware id and to each shorter form of it (the hardware id list Windows builds).</summary>
    internal static bool Matches(string deviceId, string id) =>
        deviceId.Equals(id, StringComparison.OrdinalIgnoreCase) || deviceId.StartsWith(id + "&", StringComparison.OrdinalIgnoreCase);

    internal bool RebootPending => Devices.Any(device => device.Pending is not null);

    /// <summary>A scheduled restart whose time has come has happened: pending drivers are in place and the boot time moved.</summary>
    internal void ApplyDueRestart()
    {
        if (ScheduledRestartUtc is not { } at || at > DateTime.UtcNow) return;
        foreach (var device in Devices.Where(device => device.Pending is not null))
        {
            (device.Provider, device.Version, device.Date, device.InfName) = device.Pending!;
            device.Pending = null;
        }

        LastBootUtc = at;
        ScheduledRestartUtc = null;
    }

    internal SimulatedVendorOffer? OfferByContent(string filePath)
    {
        var hash = SHA256.HashData(File.ReadAllBytes(filePath));
        return VendorOffers.FirstOrDefault(offer => SHA256.HashData(offer.Content).AsSpan().SequenceEqual(hash));
    }

    /// <summary>
    /// Locks the machine for one use by a stand-in. A file-backed machine is read again first when the file changed (another
    /// process acted on it), and what the use changed is written back when the scope ends.
    /// </summary>
    internal Scope Enter()
    {
        Monitor.Enter(_gate);
        try
        {
            Load();
        }
        catch
        {
            Monitor.Exit(_gate);
            throw;
        }

        return new Scope(this);
    }

    internal readonly struct Scope(SimulatedDriverHost host) : IDisposable
    {
        public void Dispose()
        {
            try
            {
                host.Save();
            }
            finally
            {
                Monitor.Exit(host._gate);
            }
        }
    }

    private void Load()
    {
        if (_file is null || !File.Exists(_file)) return;
        var text = File.ReadAllText(_file);
        if (text == _fileText) return;
        var state = JsonSerializer.Deserialize<HostFile>(text, FileOptions) ?? new HostFile();
        Replace(Devices, state.Devices);
        SystemRestoreEnabled = state.SystemRestoreEnabled;
        Replace(RestorePoints, state.RestorePoints);
        Replace(WindowsUpdateOffers, state.WindowsUpdateOffers);
        Replace(VendorOffers, state.VendorOffers);
        InstalledPrograms.Clear();
        foreach (var program in state.InstalledPrograms ?? []) InstalledPrograms[program.Key] = program.Value;
        Replace(WingetPackages, state.WingetPackages);
        Board = state.Board ?? Board;
        LastBootUtc = state.LastBootUtc ?? LastBootUtc;
        ScheduledRestartUtc = state.ScheduledRestartUtc;
        _fileText = text;

        static void Replace<T>(List<T> list, List<T>? items)
        {
            list.Clear();
            list.AddRange(items ?? []);
        }
    }

    private void Save()
    {
        if (_file is null) return;
        var text = JsonSerializer.Serialize(new HostFile(Devices, SystemRestoreEnabled, RestorePoints, WindowsUpdateOffers, VendorOffers,
            new(InstalledPrograms), WingetPackages, Board, LastBootUtc, ScheduledRestartUtc), FileOptions);
        if (text == _fileText) return;
        AtomicFile.WriteAllText(_file, text);
        _fileText = text;
    }

    private static readonly JsonSerializerOptions FileOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    private sealed record HostFile(
        List<SimulatedDevice>? Devices = null,
        bool SystemRestoreEnabled = true,
        List<SimulatedRestorePoint>? RestorePoints = null,
        List<SimulatedUpdate>? WindowsUpdateOffers = null,
        List<SimulatedVendorOffer>? VendorOffers = null,
        Dictionary<string, string>? InstalledPrograms = null,
        List<SimulatedPackage>? WingetPackages = null,
        SimulatedBoard? Board = null,
        DateTime? LastBootUtc = null,
        DateTime? ScheduledRestartUtc = null);
}
