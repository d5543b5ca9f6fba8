// Stand-ins for what the drivers page reads and drives on Windows and the vendors' sites: Windows Update's driver search,
// NVIDIA's and AMD's driver lookups, the registry's programs, the board (WMI), winget, the reboot flags, boot time,
// shutdown.exe, Authenticode and the elevated installer launch; they act on a SimulatedDriverHost.
namespace Sentinel.Core.Drivers;

/// <summary>Windows Update's search for driver updates (IUpdateSearcher, Type='Driver'): offers for this PC's devices that rank above their installed driver.</summary>
public sealed class WindowsUpdateDriverSource(SimulatedDriverHost? host) : IDriverUpdateSource
{
    private readonly SimulatedDriverHost _host = host ?? SimulatedDriverHost.Shared;

    /// <summary>
    /// Unlike Windows Update's searcher, this sends no query and ignores the cancellation token: it
    /// matches the host's recorded offers against the entries' hardware ids and answers at once.
    /// </summary>
    public Task<SourceScan?> ScanAsync(IReadOnlyList<DriverEntry> entries, CancellationToken cancellationToken)
    {
        using (_host.Enter())
        {
            var candidates = _host.WindowsUpdateOffers
                .Select(offer => (Offer: offer, Entries: entries.Where(entry => entry.HardwareIds.Any(id => SimulatedDriverHost.Matches(id, offer.HardwareId))
                    && DottedVersion.IsNewer(offer.Version, entry.Version)).ToArray()))
                .Where(match => match.Entries.Length > 0)
                .Select(match => new UpdateCandidate("wu:" + match.Offer.UpdateId, match.Offer.Title, match.Offer.Provider, CandidateSource.WindowsUpdate,
                    match.Entries[0].Version, match.Offer.Version, match.Offer.Date, match.Offer.SizeBytes, match.Offer.UpdateId, false,
                    match.Entries.Select(DriverExclusionStore.KeyOf).ToArray()))
                .ToArray();
            return Task.FromResult<SourceScan?>(new SourceScan(candidates, entries.Select(DriverExclusionStore.KeyOf).ToArray(), []));
        }
    }
}

/// <summary>A vendor's driver lookup: the vendor's latest installer for the devices (or program) it serves.</summary>
public abstract class VendorDriverLookup(string vendor, CandidateSource source, SimulatedDriverHost? host)
{
    private protected readonly SimulatedDriverHost Host = host ?? SimulatedDriverHost.Shared;

    private protected SourceScan Scan(IReadOnlyList<DriverEntry> served, Func<SimulatedVendorOffer, DriverEntry[]> covers, Func<SimulatedVendorOffer, string?> installed)
    {
        using (Host.Enter())
        {
            var offers = Host.VendorOffers.Where(offer => offer.Vendor == vendor).ToArray();
            var candidates = offers
                .Where(offer => DottedVersion.IsNewer(offer.Version, installed(offer)))
                .Select(offer => new UpdateCandidate($"{vendor.ToLowerInvariant()}:{offer.Version}:{offer.HardwareId ?? offer.ProgramName}", offer.Title, vendor, source,
                    installed(offer), offer.Version, offer.Date, offer.Content.LongLength, null, true,
                    covers(offer).Select(DriverExclusionStore.KeyOf).ToArray(), offer.DownloadUrl))
                .ToArray();
            var current = offers.Where(offer => !DottedVersion.IsNewer(offer.Version, installed(offer))).SelectMany(covers).Select(DriverExclusionStore.KeyOf);
            return new SourceScan(candidates, served.Select(DriverExclusionStore.KeyOf).ToArray(), current.ToArray());
        }
    }

    private protected static bool IsHostOf(string url, string domain) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
        && (uri.Host.Equals(domain, StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
}

/// <summary>NVIDIA's driver lookup for GeForce cards (PCI vendor 10DE).</summary>
public sealed class NvidiaDriverSource(HttpClient httpClient, SimulatedDriverHost? host = null)
    : VendorDriverLookup("NVIDIA", CandidateSource.Nvidia, host), IDriverUpdateSource
{
    /// <summary>
    /// The client is kept but never used here; offers come from the host's vendor list, so no
    /// request reaches NVIDIA's site.
    /// </summary>
    public HttpClient HttpClient { get; } = httpClient;

    public static bool IsOfficialDownloadUrl(string url) => IsHostOf(url, "nvidia.com");

    public bool Handles(DriverEntry entry) => entry.HardwareIds.Any(id => id.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase));

    public Task<SourceScan?> ScanAsync(IReadOnlyList<DriverEntry> entries, CancellationToken cancellationToken)
    {
        var served = entries.Where(Handles).ToArray();
        if (served.Length == 0) return Task.FromResult<SourceScan?>(null);
        DriverEntry[] Covers(SimulatedVendorOffer offer) => served.Where(entry => offer.HardwareId is { } wanted && entry.HardwareIds.Any(id => SimulatedDriverHost.Matches(id, wanted))).ToArray();
        return Task.FromResult<SourceScan?>(Scan(served, Covers, offer => Covers(offer).FirstOrDefault()?.Version));
    }
}

/// <summary>AMD's chipset software download for AMD boards; the installed version is the program's, read from the registry.</summary>
public sealed class AmdChipsetSource(HttpClient httpClient, RegistryInstalledSoftwareReader registry, SimulatedDriverHost? host = null)
    : VendorDriverLookup("AMD", CandidateSource.Amd, host), IDriverUpdateSource
{
    public const string SoftwareName = "AMD Chipset Software";

    public HttpClient HttpClient { get; } = httpClient;

    public static bool IsOfficialDownloadUrl(string url) => IsHostOf(url, "amd.com");

    public Task<SourceScan?> ScanAsync(IReadOnlyList<DriverEntry> entries, CancellationToken cancellationToken)
    {
        var chipset = entries.Where(entry => entry.Category == DriverCategory.Chipset
            && (entry.Vendor.Contains("AMD", StringComparison.OrdinalIgnoreCase) || entry.Vendor.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase))).ToArray();
        return Task.FromResult<SourceScan?>(Scan(chipset, _ => chipset, _ => registry.ReadVersion(SoftwareName)));
    }
}

/// <summary>The registry's installed programs (Uninstall keys): the version of the first program whose name starts with the given one.</summary>
public sealed class RegistryInstalledSoftwareReader(SimulatedDriverHost? host = null)
{
    private readonly SimulatedDriverHost _host = host ?? SimulatedDriverHost.Shared;

    public string? ReadVersion(string displayName)
    {
        using (_host.Enter())
            return _host.InstalledPrograms.FirstOrDefault(program => program.Key.StartsWith(displayName, StringComparison.OrdinalIgnoreCase)).Value;
    }
}

public sealed record BoardInfo(string Manufacturer, string Product, string CpuVendor)
{
    public bool IsAmd => CpuVendor.Contains("AMD", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Win32_BaseBoard and Win32_Processor.</summary>
public sealed class WmiBoardReader(SimulatedDriverHost? host = null)
{
    private readonly SimulatedDriverHost _host = host ?? SimulatedDriverHost.Shared;

    public BoardInfo Read()
    {
        using (_host.Enter()) return new BoardInfo(_host.Board.Manufacturer, _host.Board.Product, _host.Board.CpuVendor);
    }
}

public sealed record WingetUpgrade(string Id, string Name, string Publisher, string InstalledVersion, string AvailableVersion);

/// <summary>winget.exe: upgradable packages, installed versions and upgrades (exit code 0 on success).</summary>
public sealed class SystemWingetClient(SimulatedDriverHost? host = null)
{
    private readonly SimulatedDriverHost _host = host ?? SimulatedDriverHost.Shared;

    public Task<IReadOnlyList<WingetUpgrade>> ListUpgradesAsync(CancellationToken cancellationToken)
    {
        using (_host.Enter())
            return Task.FromResult<IReadOnlyList<WingetUpgrade>>(_host.WingetPackages
                .Where(package => DottedVersion.IsNewer(package.AvailableVersion, package.InstalledVersion))
                .Select(package => new WingetUpgrade(package.Id, package.Name, package.Publisher, package.InstalledVersion, package.AvailableVersion))
                .ToArray());
    }

    public Task<string?> GetInstalledVersionAsync(string packageId, CancellationToken cancellationToken)
    {
        using (_host.Enter()) return Task.FromResult(_host.WingetPackages.FirstOrDefault(package => package.Id == packageId)?.InstalledVersion);
    }

    /// <summary>Exit code 0 on success; APPINSTALLER_CLI_ERROR_NO_APPLICABLE_UPGRADE (0x8A15002B) when nothing is newer.</summary>
    public Task<int> UpgradeAsync(string packageId, CancellationToken cancellationToken)
    {
        using (_host.Enter())
        {
            var package = _host.WingetPackages.FirstOrDefault(item => item.Id == packageId);
            if (package is null || !DottedVersion.IsNewer(package.AvailableVersion, package.InstalledVersion)) return Task.FromResult(unchecked((int)0x8A15002B));
            package.InstalledVersion = package.AvailableVersion;
            return Task.FromResult(0);
        }
    }
}

/// <summary>The registry's reboot-pending flags (Component Based Servicing, PendingFileRenameOperations).</summary>
public sealed class WindowsRebootProbe(SimulatedDriverHost? host = null)
{
    private readonly SimulatedDriverHost _host = host ?? SimulatedDriverHost.Shared;

    public bool IsRebootPending()
    {
        // The registry is not read: the flag is true only while some simulated device holds a
        // driver waiting for the next boot.
        using (_host.Enter()) return _host.RebootPending;
    }
}

/// <summary>Win32_OperatingSystem.LastBootUpTime.</summary>
public sealed class WindowsBootClock(SimulatedDriverHost? host = null) : IBootClock
{
    private readonly SimulatedDriverHost _host = host ?? SimulatedDriverHost.Shared;

    public DateTime? LastBootUtc()
    {
        using (_host.Enter())
        {
            _host.ApplyDueRestart();
            return _host.LastBootUtc;
        }
    }
}

/// <summary>shutdown.exe /r /t &lt;seconds&gt; /c &lt;message&gt; and shutdown.exe /a; the restart happens when its time has come.</summary>
public sealed class WindowsPcRestarter(SimulatedDriverHost? host = null) : IPcRestarter
{
    private readonly SimulatedDriverHost _host = host ?? SimulatedDriverHost.Shared;

    /// <summary>
    /// Unlike shutdown.exe, nothing restarts and the message is ignored; only the due time is
    /// stored, and pending drivers land once ApplyDueRestart runs after that time.
    /// </summary>
    public RestartOutcome Restart(TimeSpan delay, string message)
    {
        using (_host.Enter())
        {
            if (_host.ScheduledRestartUtc is not null) return new RestartOutcome(false, "A system shutdown has already been scheduled.(1190)");
            _host.ScheduledRestartUtc = DateTime.UtcNow + delay;
            return new RestartOutcome(true);
        }
    }

    public RestartOutcome CancelRestart()
    {
        using (_host.Enter())
        {
            _host.ApplyDueRestart();
            if (_host.ScheduledRestartUtc is null) return new RestartOutcome(false, "Unable to abort the system shutdown because no shutdown was in progress.(1116)");
            _host.ScheduledRestartUtc = null;
            return new RestartOutcome(true);
        }
    }
}

/// <summary>WinVerifyTrust and the signer's name: the publisher of a file a vendor published, null for anything else.</summary>
public sealed class AuthenticodeInstallerVerifier(SimulatedDriverHost? host = null)
{
    private readonly SimulatedDriverHost _host = host ?? SimulatedDriverHost.Shared;

    /// <summary>
    /// No signature is checked, unlike WinVerifyTrust: the file's SHA-256 is compared with each
    /// vendor offer's content, and a match returns that offer's recorded publisher.
    /// </summary>
    public string? ReadPublisher(string filePath)
    {
        using (_host.Enter()) return _host.OfferByContent(filePath)?.Publisher;
    }
}

public sealed record InstallerLaunch(bool Started, int ExitCode);

/// <summary>An elevated (UAC) start of a downloaded installer, waited for: the installer puts its driver or program in place.</summary>
public sealed class ElevatedInstallerLauncher(SimulatedDriverHost? host = null)
{
    private readonly SimulatedDriverHost _host = host ?? SimulatedDriverHost.Shared;

    /// <summary>
    /// The file is never run, and the arguments and cancellation token are ignored; content
    /// matching no vendor offer reports a start with exit code 1, while a match writes its program
    /// version and driver straight into the host.
    /// </summary>
    public Task<InstallerLaunch> LaunchAsync(string filePath, string arguments, CancellationToken cancellationToken)
    {
        using (_host.Enter())
        {
            if (_host.OfferByContent(filePath) is not { } offer) return Task.FromResult(new InstallerLaunch(true, 1));
            if (offer.ProgramName is { } program) _host.InstalledPrograms[program] = offer.Version;
            var restart = offer.HardwareId is { } id && _host.ApplyDriver([id], offer.Vendor, offer.Version, offer.Date).RestartNeeded;
            return Task.FromResult(new InstallerLaunch(true, restart ? SystemProcessRunner.RestartRequired : 0));
        }
    }
}
