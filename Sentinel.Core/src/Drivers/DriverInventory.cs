using System.Globalization;

namespace Sentinel.Core.Drivers;

/// <summary>
/// Turns the source's device list into the page's inventory: Microsoft's own drivers and devices
/// without a name or provider are counted but not listed; devices sharing name, provider and
/// version become one entry.
/// </summary>
public static class DriverInventory
{
    /// <summary>Below this age a driver is recent; from the second bound on it is old.</summary>
    public const int RecentMonths = 6;
    public const int OldMonths = 24;

    public static DriverInventorySnapshot Build(IReadOnlyList<RawDriver> raw, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var microsoft = 0;
        var unidentified = 0;
        var listed = new List<RawDriver>();
        foreach (var driver in raw)
        {
            if (string.IsNullOrWhiteSpace(driver.DeviceName) || string.IsNullOrWhiteSpace(driver.Provider)) unidentified++;
            else if (driver.Provider.Trim().StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)) microsoft++;
            else listed.Add(driver);
        }

        var entries = listed
            .GroupBy(driver => (Name: driver.DeviceName!.Trim().ToLowerInvariant(), Vendor: driver.Provider!.Trim().ToLowerInvariant(), Version: (driver.Version ?? string.Empty).Trim()))
            .Select(group =>
            {
                var first = group.First();
                var date = group.Select(driver => driver.Date).FirstOrDefault(value => value is not null);
                var months = date is { } stamp ? AgeInMonths(stamp, nowUtc) : (int?)null;
                return new DriverEntry(
                    first.DeviceName!.Trim(),
                    first.Provider!.Trim(),
                    group.Key.Version,
                    date,
                    months,
                    months switch { null => DriverAgeBand.Unknown, < RecentMonths => DriverAgeBand.Recent, >= OldMonths => DriverAgeBand.Old, _ => DriverAgeBand.Current },
                    group.Count(),
                    CategoryOf(first.DeviceClass),
                    group.Select(driver => driver.HardwareId).OfType<string>().Where(id => id.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
            })
            .OrderBy(entry => entry.Category)
            .ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        return new DriverInventorySnapshot(entries, microsoft, unidentified);
    }

    /// <summary>Whole months from the driver's date to now; a date in the future counts as 0.</summary>
    public static int AgeInMonths(DateTime date, DateTime nowUtc)
    {
        var months = (nowUtc.Year - date.Year) * 12 + nowUtc.Month - date.Month - (nowUtc.Day < date.Day ? 1 : 0);
        return Math.Max(0, months);
    }

    /// <summary>The Windows device setup class (as WMI names it) to the page's group.</summary>
    public static DriverCategory CategoryOf(string? deviceClass) => (deviceClass ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "DISPLAY" => DriverCategory.Graphics,
        "SYSTEM" => DriverCategory.Chipset,
        "NET" or "NETSERVICE" => DriverCategory.Network,
        "MEDIA" or "AUDIOENDPOINT" => DriverCategory.Audio,
        "HDC" or "SCSIADAPTER" or "DISKDRIVE" or "NVME" => DriverCategory.Storage,
        "BLUETOOTH" => DriverCategory.Bluetooth,
        "HIDCLASS" or "KEYBOARD" or "MOUSE" or "USB" or "IMAGE" or "CAMERA" => DriverCategory.Peripheral,
        "PRINTER" or "PRINTQUEUE" => DriverCategory.Printer,
        _ => DriverCategory.Other,
    };
}

/// <summary>Driver and package versions of up to four dotted numbers ("31.0.101.4502").</summary>
public static class DottedVersion
{
    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0);
        var parts = (text ?? string.Empty).Trim().Split('.');
        if (parts.Length is < 1 or > 4 || parts[0].Length == 0) return false;
        var numbers = new int[4];
        for (var index = 0; index < parts.Length; index++)
        {
            if (!int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[index])) return false;
        }

        version = new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
        return true;
    }

    /// <summary>True when both parse and the offered one is the higher.</summary>
    public static bool IsNewer(string? offered, string? installed) =>
        TryParse(offered, out var available) && (!TryParse(installed, out var current) || available > current);

    /// <summary>Same version, by number when both parse, by text otherwise.</summary>
    public static bool AreEqual(string? left, string? right) =>
        TryParse(left, out var a) && TryParse(right, out var b) ? a == b : string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>The winget packages the drivers page offers: driver and device software of hardware makers.</summary>
public static class WingetDriverPackages
{
    /// <summary>Package id and whether its installer opens the vendor's own window (no silent install).</summary>
    private static readonly Dictionary<string, bool> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Intel.IntelDriverAndSupportAssistant"] = false,
        ["Nvidia.PhysX"] = false,
        ["Nvidia.GeForceExperience"] = true,
        ["Logitech.GHUB"] = true,
    };

    public static bool IsDriverPackage(string? packageId) => packageId is not null && Known.ContainsKey(packageId);

    public static bool IsInteractive(string? packageId) => packageId is not null && Known.TryGetValue(packageId, out var interactive) && interactive;
}
