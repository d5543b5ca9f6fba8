// Stand-ins for the Windows driver facilities: WMI restore points and driver inventory, the Windows Update install API,
// pnputil's driver store and the system tools (expand, pnputil) the service runs; they act on a SimulatedDriverHost.
using System.IO.Compression;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Sentinel.Core.Drivers;

/// <summary>SystemRestore.CreateRestorePoint: 0 on success, ERROR_SERVICE_DISABLED (1058) when System Restore is off.</summary>
public sealed class WmiRestorePointApi(Action<string> log, SimulatedDriverHost? host = null)
{
    public const int ServiceDisabled = 1058;
    private readonly SimulatedDriverHost _host = host ?? SimulatedDriverHost.Shared;

    public int Create(string description)
    {
        using (_host.Enter())
        {
            if (!_host.SystemRestoreEnabled)
            {
                log($"Restore point '{description}' not created: System Restore is turned off.");
                return ServiceDisabled;
            }

            // Every call here adds a point, while Windows by default skips a new restore point
            // when one was made within the last 24 hours and still reports success.
            _host.RestorePoints.Add(new SimulatedRestorePoint(description, DateTime.UtcNow));
            log($"Restore point '{description}' created.");
            return 0;
        }
    }

    public IReadOnlyList<SimulatedRestorePoint> List()
    {
        using (_host.Enter()) return _host.RestorePoints.ToArray();
    }
}

public sealed record WindowsUpdateInstallOutcome(bool Succeeded, bool RebootRequired, string? ErrorCode);

/// <summary>The Windows Update agent's installer: installs the driver updates it offers, by update id.</summary>
public sealed class WindowsUpdateInstallApi(SimulatedDriverHost? host = null)
{
    public const string UpdateNotFound = "0x80240024";
    private readonly SimulatedDriverHost _host = host ?? SimulatedDriverHost.Shared;

    public WindowsUpdateInstallOutcome Install(IReadOnlyList<string> updateIds, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using (_host.Enter())
        {
            var updates = updateIds.Select(id => _host.WindowsUpdateOffers.FirstOrDefault(offer => offer.UpdateId == id)).ToArray();
            if (updates.Length == 0 || updates.Any(update => update is null)) return new WindowsUpdateInstallOutcome(false, false, UpdateNotFound);
            var restart = false;
            foreach (var update in updates)
            {
                restart |= _host.ApplyDriver([update!.HardwareId], update.Provider, update.Version, update.Date).RestartNeeded;
                _host.WindowsUpdateOffers.Remove(update);
            }

            return new WindowsUpdateInstallOutcome(true, restart, null);
        }
    }
}

/// <summary>pnputil /enum-drivers (nothing reads the driver store yet).</summary>
public sealed class PnpUtilDriverStoreReader;

/// <summary>Win32_PnPSignedDriver: one row per device.</summary>
public sealed class WmiDriverSource(SimulatedDriverHost? host = null) : IDriverSource
{
    private readonly SimulatedDriverHost _host = host ?? SimulatedDriverHost.Shared;

    public IReadOnlyList<RawDriver> Read()
    {
        using (_host.Enter())
        {
            _host.ApplyDueRestart();
            return _host.Devices.Select(device => new RawDriver(device.Name, device.Provider, device.Version, device.Date, device.DeviceClass, device.HardwareId, device.InfName)).ToArray();
        }
    }
}

public sealed record ProcessResult(int ExitCode, string Output);

/// <summary>
/// Runs the system tools the driver administration calls: expand.exe (the cabinet is read as a zip
/// archive here) and pnputil.exe /add-driver &lt;inf pattern&gt; [/subdirs] /install, which adds the
/// packages and installs them on matching devices (exit 0, 3010 when a restart finishes it, 259
/// when no device took the driver). Any other program is not found (exit 2).
/// </summary>
public sealed partial class SystemProcessRunner(SimulatedDriverHost? host = null)
{
    public const int RestartRequired = 3010;
    public const int NoDeviceUpdated = 259;
    private readonly SimulatedDriverHost _host = host ?? SimulatedDriverHost.Shared;

    public ProcessResult Run(string fileName, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        switch (Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant())
        {
            case "expand" when arguments.Count == 3:
                try
                {
                    ZipFile.ExtractToDirectory(arguments[1], arguments[2], overwriteFiles: true);
                    return new ProcessResult(0, $"Expanding {arguments[1]} to {arguments[2]}.");
                }
                catch (InvalidDataException exception)
                {
                    return new ProcessResult(1, exception.Message);
                }
            case "pnputil" when arguments.Count >= 2 && arguments[0] == "/add-driver":
                return AddDriver(arguments[1], arguments.Contains("/subdirs"), arguments.Contains("/install"));
            default:
                return new ProcessResult(2, $"'{fileName}' is not recognized.");
        }
    }

    private ProcessResult AddDriver(string pattern, bool subdirectories, bool install)
    {
        var directory = Path.GetDirectoryName(pattern)!;
        var infs = Directory.Exists(directory)
            ? Directory.GetFiles(directory, Path.GetFileName(pattern), subdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            : [];
        if (infs.Length == 0) return new ProcessResult(2, "No driver packages found.");
        var updated = 0;
        var restart = false;
        using (_host.Enter())
        {
            foreach (var inf in infs)
            {
                var text = File.ReadAllText(inf);
                var version = DriverVer().Match(text);
                var provider = Provider().Match(text);
                // Without /install nothing at all is kept in this stub, whereas pnputil
                // /add-driver still stages the package in the driver store.
                if (!version.Success || !install) continue;
                var date = DateTime.TryParseExact(version.Groups[1].Value.Trim(), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed) ? parsed : (DateTime?)null;
                // Any text in the INF shaped like a PCI, USB, HID, ACPI, HDAUDIO or BTH hardware
                // ID counts as a target here, comments included, and the package's signature is
                // never verified; pnputil takes the IDs from the INF's model sections and verifies
                // the package's catalog signature.
                var applied = _host.ApplyDriver(HardwareIds().Matches(text).Select(match => match.Value), provider.Success ? provider.Groups[1].Value.Trim() : "Unknown", version.Groups[2].Value.Trim(), date);
                updated += applied.Updated;
                restart |= applied.RestartNeeded;
            }
        }

        return updated == 0 ? new ProcessResult(NoDeviceUpdated, "Driver package added; no device was updated.")
            : new ProcessResult(restart ? RestartRequired : 0, $"Driver package installed on {updated} device(s).");
    }

    [GeneratedRegex(@"^\s*DriverVer\s*=\s*([^,\r\n]+),\s*([0-9.]+)", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex DriverVer();

    [GeneratedRegex(@"^\s*Provider\s*=\s*""?([^""\r\n]+)""?", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex Provider();

    [GeneratedRegex(@"\b(?:PCI|USB|HID|ACPI|HDAUDIO|BTH)\\[^\s,;]+", RegexOptions.IgnoreCase)]
    private static partial Regex HardwareIds();
}
