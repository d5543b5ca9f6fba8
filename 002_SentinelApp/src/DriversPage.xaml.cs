/*
 * Builds the set of services the drivers page works with. CreateDefault makes one Sentinel admin
 * client, one HTTP client, one history store, one reboot probe and one download folder under local
 * app data, and shares them across the install lanes. It then wires NVIDIA, guided vendor (AMD),
 * Windows Update, catalog and winget coordinators into a CandidateInstallRouter, which the batch
 * coordinator drives. It also builds the scanner and the post-reboot services.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Sentinel.Core;
using Sentinel.Core.Drivers;
using Sentinel.Core.GameMode;
using Sentinel.Core.Services;

namespace Sentinel.App;

/// <summary>
/// The reboot-related members default to null, so a caller may build the record without them;
/// CreateDefault fills every one.
/// </summary>
internal sealed record DriversPageServices(
    IDriverSource Source,
    UpdateScanner Scanner,
    DriverExclusionStore Exclusions,
    DriverHistoryStore History,
    NvidiaInstallCoordinator NvidiaInstall,
    BatchInstallCoordinator Batch,
    IWindowsUpdateInstallClient? WindowsUpdateClient = null,
    PendingRebootStore? PendingReboot = null,
    IBootClock? BootClock = null,
    IPcRestarter? Restarter = null,
    PostRebootVerifier? Verifier = null)
{
    public static DriversPageServices CreateDefault(IDriverSource source, IDriverUpdateSource updates)
    {
        var sentinel = new SentinelDriverAdminClient();
        var gameModes = new SentinelGameModeController();
        var history = new DriverHistoryStore(DriverHistoryStore.DefaultPath());
        // This single client, with its 25-second timeout, is shared by the NVIDIA source, the AMD
        // chipset source and the Microsoft catalog client.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("EldeVo-Sentinel");
        var nvidia = new NvidiaDriverSource(http);
        var registry = new RegistryInstalledSoftwareReader();
        var winget = new WingetUpdateSource(new SystemWingetClient());
        // Blocks synchronously on the async session query. Any exception makes the check report
        // false, so it is treated as game mode being off. Every coordinator below receives this
        // same check.
        bool GameModeActive()
        {
            try
            {
                // Sentinel's own active session.
                return gameModes.GetSessionAsync().GetAwaiter().GetResult().Active;
            }
            catch (Exception)
            {
                return false;
            }
        }
        // Resolves the path to its drive root and reads that drive's free space. Any failure, such
        // as a path with no root, yields 0 free bytes.
        long FreeBytes(string path)
        {
            try
            {
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // One probe instance is shared by the NVIDIA, guided vendor and winget coordinators.
        var rebootProbe = new WindowsRebootProbe();
        var downloadRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EldeVo", "Sentinel", "Drivers", "Downloads");
        // The downloader here accepts only URIs that NvidiaDriverSource.IsOfficialDownloadUrl
        // approves.
        var nvidiaInstall = new NvidiaInstallCoordinator(
            nvidia,
            sentinel,
            new HttpInstallerDownloader(uri => NvidiaDriverSource.IsOfficialDownloadUrl(uri.ToString())),
            new AuthenticodeInstallerVerifier(),
            new ElevatedInstallerLauncher(),
            source,
            GameModeActive,
            FreeBytes,
            history,
            downloadRoot,
            rebootProbe: rebootProbe);
        // This chipset spec is built from the registry reader and handed to the router.
        var chipset = CandidateInstallRouter.AmdSpec(registry);

        // Guided vendor lane for AMD and any future no-silent-install owner.
        var guidedVendorInstall = new GuidedVendorInstallCoordinator(
            sentinel,
            new HttpInstallerDownloader(
                uri => AmdChipsetSource.IsOfficialDownloadUrl(uri.ToString()),
                referrer: new Uri("https://www.amd.com/")),
            new AuthenticodeInstallerVerifier(),
            new ElevatedInstallerLauncher(),
            GameModeActive,
            FreeBytes,
            history,
            downloadRoot,
            rebootProbe: rebootProbe);
        // The Sentinel admin client is passed twice, filling two separate constructor parameters.
        var windowsUpdateInstall = new WindowsUpdateInstallCoordinator(
            sentinel,
            sentinel,
            source,
            GameModeActive,
            history);
        // matchInventory returns null for a candidate with no covered entry keys. Otherwise it
        // rebuilds the inventory from a fresh source read and returns the first entry whose
        // exclusion key the candidate covers. For a Vendor-sourced candidate, the entry must also
        // be one that the NVIDIA source handles.
        var batch = new BatchInstallCoordinator(
            new CandidateInstallRouter(
                nvidiaInstall,
                windowsUpdateInstall,
                guidedVendorInstall,
                chipset,
                catalog: new CatalogInstallCoordinator(sentinel, sentinel, source, GameModeActive, history),
                new WingetInstallCoordinator(
                    sentinel,
                    winget,
                    GameModeActive,
                    history,
                    rebootProbe: rebootProbe),
                matchInventory: candidate =>
                    candidate.CoveredEntryKeys.Count == 0 ? null
                        : Enumerable.FirstOrDefault(
                            DriverInventory.Build(source.Read(), DateTime.UtcNow).Entries,
                            entry => candidate.CoveredEntryKeys.Contains(DriverExclusionStore.KeyOf(entry)) &&
                                     (candidate.Source != CandidateSource.Vendor || nvidia.Handles(entry)))),
            sentinel,
            GameModeActive);
        var scanner = new UpdateScanner(
            updates,
            nvidia,
            new AmdChipsetSource(http, registry),
            board: new WmiBoardReader(),
            catalog: new MicrosoftCatalogClient(http),
            winget: winget);
        var exclusions = new DriverExclusionStore(DriverExclusionStore.DefaultPath());
        // Wraps winget's installed-version lookup in the delegate shape that PostRebootVerifier
        // expects.
        async Task<string?> ReadInstalledVersion(string id, CancellationToken token) =>
            await winget.ReadInstalledVersionAsync(id, token);
        var pendingReboot = new PendingRebootStore(PendingRebootStore.DefaultPath());
        var bootClock = new WindowsBootClock();
        var restarter = new WindowsPcRestarter();
        var verifier = new PostRebootVerifier(
            source,
            registry,
            readInstalledVersion: ReadInstalledVersion);

        // The Sentinel admin client also fills the WindowsUpdateClient slot.
        return new DriversPageServices(
            source,
            scanner,
            exclusions,
            history,
            nvidiaInstall,
            batch,
            sentinel,
            pendingReboot,
            bootClock,
            restarter,
            verifier);
    }
}
