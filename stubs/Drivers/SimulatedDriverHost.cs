// Stand-in for the Windows PC the driver facilities act on (no WMI, Windows Update, driver store, registry or restart here):
// its devices and drivers, restore points, Windows Update's driver offers, vendor downloads, programs, winget packages, board and boots.
using System.Security.Cryptography;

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

    internal (string Provider, string Version, DateTime? Date, string? InfName)? Pending { get; set; }
}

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
    /// <summary>The machine the parameterless stand-ins act on.</summary>
    public static SimulatedDriverHost Shared { get; } = new();

    internal readonly object Gate = new();

    public List<SimulatedDevice> Devices { get; } = [];
    public bool SystemRestoreEnabled { get; set; } = true;
    public List<(string Description, DateTime CreatedUtc)> RestorePoints { get; } = [];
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
                device.Pending = (provider, version, date, inf);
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
            (device.Provider, device.Version, device.Date, device.InfName) = device.Pending!.Value;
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
}
