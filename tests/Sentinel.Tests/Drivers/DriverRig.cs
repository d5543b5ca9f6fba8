/*
 * Assembles the drivers page's collaborators around one simulated PC. The constructor creates
 * temp-folder stores and an HttpClient whose handler is Site. The parameterless path also seeds
 * devices, update offers, a winget package and catalog pages, then builds a DriverAdminService
 * with an IPC server for it, which StartAsync sets listening. OnService instead attaches to a
 * service that already serves a pipe. ScanAsync and Batch build fresh pipelines on each call over
 * the same Host, Http and stores, so installs made through the pipe show up in later inventories.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Sentinel.Core.Drivers;
using Sentinel.Core.Ipc;
using Sentinel.Core.Services;

namespace Sentinel.Tests.Drivers;

/// <summary>
/// A simulated PC with four devices, the catalog's pages on a stand-in web site, the real driver
/// administration served on a pipe of its own, and the page's pieces joined as DriversPage.xaml.cs
/// joins them, with every store in a temp folder.
/// </summary>
internal sealed class DriverRig : IAsyncDisposable
{
    /// <summary>
    /// The catalog update id of the newer Ethernet package. Tests compare it with the catalog
    /// candidate's PackageId and send it in direct install requests.
    /// </summary>
    public const string EthernetUpdateId = "3f0c2a4e-1b7d-4c55-9a51-0c6f1e2d7b11";
    /// <summary>
    /// The cabinet's download URL, announced by SetDownload and served by Site.
    /// </summary>
    public const string CabUrl = "https://catalog.s.download.windowsupdate.com/d/msdownload/update/driver/drvs/2024/05/ethernet.cab";

    /// <summary>
    /// Both are null when the rig attaches to an existing service through OnService; the rig then
    /// owns no server to stop.
    /// </summary>
    private readonly SentinelIpcServer? _server;
    private readonly DriverAdminService? _service;
    private readonly string _pipe;

    /// <summary>The page's pieces on the given PC and a service already serving <paramref name="servicePipe"/>.</summary>
    private DriverRig(SimulatedDriverHost host, string servicePipe)
    {
        Root = Directory.CreateTempSubdirectory("sentinel-drivers-").FullName;
        // Site is the client's handler, so every request made through Http is answered by Site.
        Http = new HttpClient(Site);
        Host = host;
        _pipe = servicePipe;
        Admin = new SentinelDriverAdminClient(servicePipe);
        Source = new WmiDriverSource(Host);
        History = new DriverHistoryStore(Path.Combine(Root, "history.json"));
        Exclusions = new DriverExclusionStore(Path.Combine(Root, "exclusions.json"));
        Pending = new PendingRebootStore(Path.Combine(Root, "pending-reboot.json"));
    }

    private DriverRig()
        : this(new SimulatedDriverHost(), TestPipe.NewName())
    {
        // Four devices: an old Ethernet driver; the audio driver, which has a newer Windows Update
        // offer; a system driver dated two months back, which the catalog lists only at its
        // installed version; and a root port whose provider makes it count as a Microsoft driver.
        Host.Devices.AddRange(
        [
            new SimulatedDevice { Name = "Intel(R) Ethernet Controller I225-V", Provider = "Intel", Version = "1.0.2.14", Date = new DateTime(2020, 3, 2), DeviceClass = "NET", HardwareId = @"PCI\VEN_8086&DEV_15F3&REV_03" },
            new SimulatedDevice { Name = "Realtek High Definition Audio", Provider = "Realtek", Version = "6.0.9235.1", Date = new DateTime(2021, 9, 1), DeviceClass = "MEDIA", HardwareId = @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0897" },
            new SimulatedDevice { Name = "Intel(R) Serial IO I2C Host Controller", Provider = "Intel", Version = "30.100.2031.2", Date = DateTime.UtcNow.AddMonths(-2), DeviceClass = "SYSTEM", HardwareId = @"PCI\VEN_8086&DEV_7AE8" },
            new SimulatedDevice { Name = "PCI Express Root Port", Provider = "Microsoft", Version = "10.0.22621.1", Date = new DateTime(2006, 6, 21), DeviceClass = "SYSTEM", HardwareId = @"PCI\VEN_8086&DEV_7ABA" },
        ]);
        // The only seeded Windows Update offer. It targets the audio device's hardware id with a
        // newer version.
        Host.WindowsUpdateOffers.Add(new SimulatedUpdate("wu-audio-9600", "Realtek Semiconductor Corp. - MEDIA - 6.0.9600.1", @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0897", "Realtek", "6.0.9600.1", new DateTime(2024, 1, 10), 42_000_000));
        Host.WingetPackages.Add(new SimulatedPackage { Id = "Intel.IntelDriverAndSupportAssistant", Name = "Intel Driver & Support Assistant", Publisher = "Intel", InstalledVersion = "23.4.39.9", AvailableVersion = "24.1.13.10" });

        var cab = Cabinet(@"PCI\VEN_8086&DEV_15F3", "1.1.0.28");
        // The Ethernet search returns the newer package first, plus a row at the installed
        // version. The scan test asserts that the newer one is offered.
        Site.Put(CatalogSearchUrl(@"PCI\VEN_8086&DEV_15F3"), SearchPage((EthernetUpdateId, "Intel - Net - 1.1.0.28", "1.1.0.28", cab.Length), ("9a1d0c2e-0000-4c55-9a51-0c6f1e2d7b12", "Intel - Net - 1.0.2.14", "1.0.2.14", 1000)));
        // A single row at the installed version, so this device is reported as up to date rather
        // than offered an update.
        Site.Put(CatalogSearchUrl(@"PCI\VEN_8086&DEV_7AE8"), SearchPage(("5b2e6f10-7a3c-4d8e-9f01-2c3d4e5f6a7b", "Intel - System - 30.100.2031.2", "30.100.2031.2", 2000)));
        // The digest is the Base64 SHA-1 hash of the cabinet served below, so a catalog install of
        // it passes verification.
        SetDownload(CabUrl, Convert.ToBase64String(SHA1.HashData(cab)));
        Site.Put(CabUrl, cab);

        var state = Path.Combine(Root, "service");
        // The service works on the simulated Host and keeps its state under Root/service. Its
        // catalog installs download through Http, accept only URLs that the catalog client calls
        // official, and stage files under state/Staging.
        _service = new DriverAdminService(new WmiRestorePointApi(_ => { }, Host), new WindowsUpdateInstallApi(Host), new SystemProcessRunner(Host), new PnpUtilDriverStoreReader(), () => false, state,
            catalogApi: new CatalogInstallApi(new MicrosoftCatalogClient(Http), new WmiDriverSource(Host),
                new HttpInstallerDownloader(uri => MicrosoftCatalogClient.IsOfficialDownloadUrl(uri.ToString())) { HttpClient = Http },
                new SystemProcessRunner(Host), () => false, Path.Combine(state, "Staging")));
        // The server is created here but listens only after StartAsync.
        _server = new SentinelIpcServer(_pipe, new DriverAdminIpcHandler(_service).HandleAsync);
    }

    public SimulatedDriverHost Host { get; }
    public DriverWebSite Site { get; } = new();
    public HttpClient Http { get; }
    public string Root { get; }
    public SentinelDriverAdminClient Admin { get; }
    public WmiDriverSource Source { get; }
    public DriverHistoryStore History { get; }
    public DriverExclusionStore Exclusions { get; }
    public PendingRebootStore Pending { get; }

    public static async Task<DriverRig> StartAsync()
    {
        var rig = new DriverRig();
        // The parameterless constructor always creates the server, hence the null-forgiving mark.
        await rig._server!.StartAsync();
        return rig;
    }

    /// <summary>
    /// Here the rig creates no service or server of its own, so DisposeAsync only disposes Http and
    /// deletes Root.
    /// </summary>
    public static DriverRig OnService(SimulatedDriverHost host, string servicePipe) => new(host, servicePipe);

    /// <summary>
    /// The current UTC time is passed in so that age bands are judged against now.
    /// </summary>
    public DriverInventorySnapshot Inventory() => DriverInventory.Build(Source.Read(), DateTime.UtcNow);

    /// <summary>
    /// Single throws when no device, or more than one device, has the given name.
    /// </summary>
    public string Version(string name) => Host.Devices.Single(device => device.Name == name).Version;

    /// <summary>
    /// A new scanner is built on each call. The exclusion keys currently in the store are passed in
    /// so that excluded entries are skipped.
    /// </summary>
    public Task<UpdateScan> ScanAsync() => new UpdateScanner(
            new WindowsUpdateDriverSource(Host),
            new NvidiaDriverSource(Http, Host),
            new AmdChipsetSource(Http, new RegistryInstalledSoftwareReader(Host), Host),
            board: new WmiBoardReader(Host),
            catalog: new MicrosoftCatalogClient(Http),
            winget: new WingetUpdateSource(new SystemWingetClient(Host)))
        .ScanAsync(Inventory(), Exclusions.Load().Select(exclusion => exclusion.Key).ToHashSet(), CancellationToken.None);

    /// <summary>The batch pipeline as the drivers page builds it (no game running).</summary>
    public BatchInstallCoordinator Batch()
    {
        bool NoGame() => false;
        var registry = new RegistryInstalledSoftwareReader(Host);
        var nvidia = new NvidiaDriverSource(Http, Host);
        var downloads = Path.Combine(Root, "Downloads");
        var launcher = new ElevatedInstallerLauncher(Host);
        var verifier = new AuthenticodeInstallerVerifier(Host);
        // Each source gets its own coordinator, and each downloader accepts only URLs that its
        // matching source calls official.
        var router = new CandidateInstallRouter(
            new NvidiaInstallCoordinator(nvidia, Admin, new HttpInstallerDownloader(uri => NvidiaDriverSource.IsOfficialDownloadUrl(uri.ToString())) { HttpClient = Http },
                verifier, launcher, Source, NoGame, _ => long.MaxValue, History, downloads),
            new WindowsUpdateInstallCoordinator(Admin, Admin, Source, NoGame, History) { PollInterval = TimeSpan.FromMilliseconds(20) },
            new GuidedVendorInstallCoordinator(Admin, new HttpInstallerDownloader(uri => AmdChipsetSource.IsOfficialDownloadUrl(uri.ToString())) { HttpClient = Http },
                verifier, launcher, NoGame, _ => long.MaxValue, History, downloads),
            CandidateInstallRouter.AmdSpec(registry),
            catalog: new CatalogInstallCoordinator(Admin, Admin, Source, NoGame, History),
            new WingetInstallCoordinator(Admin, new WingetUpdateSource(new SystemWingetClient(Host)), NoGame, History),
            matchInventory: candidate => Inventory().Entries.FirstOrDefault(entry => candidate.CoveredEntryKeys.Contains(DriverExclusionStore.KeyOf(entry))));
        return new BatchInstallCoordinator(router, Admin, NoGame);
    }

    /// <summary>
    /// Serves the download dialog script at the catalog's DownloadDialog.aspx address. A null
    /// digest leaves the digest line out entirely.
    /// </summary>
    public void SetDownload(string url, string? digest) => Site.Put(MicrosoftCatalogClient.SiteUrl + "DownloadDialog.aspx",
        $"var downloadInformation = new Array();\ndownloadInformation[0].files[0].url = '{url}';\n" + (digest is null ? string.Empty : $"downloadInformation[0].files[0].digest = '{digest}';\n"));

    /// <summary>
    /// Search pages are registered under the site URL with the escaped hardware id as the query, so
    /// Site serves a page only when the client builds the same query string.
    /// </summary>
    public static string CatalogSearchUrl(string hardwareId) => MicrosoftCatalogClient.SiteUrl + "Search.aspx?q=" + Uri.EscapeDataString(hardwareId);

    /// <summary>The catalog's result table, one row per update.</summary>
    public static string SearchPage(params (string Id, string Title, string Version, long Size)[] rows) =>
        "<table id=\"ctl00_catalogBody_updateMatches\">" + string.Concat(rows.Select((row, index) =>
            $"<tr id=\"{row.Id}_R{index + 1}\"><td id=\"{row.Id}_C1_R{index + 1}\"><a href=\"javascript:void(0);\">\n  {row.Title}\n</a></td>" +
            $"<td id=\"{row.Id}_C2_R{index + 1}\">Windows 10 and later drivers</td><td id=\"{row.Id}_C3_R{index + 1}\">Drivers (Networking)</td>" +
            $"<td id=\"{row.Id}_C4_R{index + 1}\">5/14/2024</td><td id=\"{row.Id}_C5_R{index + 1}\">{row.Version}</td>" +
            $"<td id=\"{row.Id}_C6_R{index + 1}\"><span id=\"{row.Id}_size\">1 MB</span><span style=\"display: none;\" id=\"{row.Id}_originalSize\">{row.Size}</span></td></tr>")) + "</table>";

    /// <summary>A driver package: one INF for the hardware id (the stand-in's expand reads it as a zip).</summary>
    public static byte[] Cabinet(string hardwareId, string version)
    {
        using var buffer = new MemoryStream();
        // The archive is disposed before ToArray so that its central directory gets written;
        // reading the buffer inside this block would give an incomplete zip.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(archive.CreateEntry("e2f.inf").Open(), Encoding.UTF8);
            // The DriverVer line carries the version, and the model line maps the device to the
            // hardware id.
            writer.Write($"[Version]\nSignature=\"$WINDOWS NT$\"\nClass=Net\nProvider=Intel\nDriverVer=05/14/2024,{version}\n\n[Intel.NTamd64]\n%E15F3.DeviceDesc% = E15F3, {hardwareId}\n");
        }

        return buffer.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the server before disposing the service it dispatches to, then deletes the temp
        // folder along with every store in it.
        if (_server is not null) await _server.DisposeAsync();
        _service?.Dispose();
        Http.Dispose();
        Directory.Delete(Root, recursive: true);
    }
}
