using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Sentinel.Core.Drivers;
using Sentinel.Core.Services;

namespace Sentinel.App;

// The real (production) driver pipeline composition: one shared set of vendor driver sources, stores
// and install coordinators for scanning and installing. Nothing here touches the network at composition time.
internal sealed record DriversPageServices(
    IDriverSource Source,
    UpdateScanner Scanner,
    DriverExclusionStore? Exclusions,
    DriverHistoryStore History,
    NvidiaInstallCoordinator NvidiaInstall,
    BatchInstallCoordinator Batch,
    IWindowsUpdateInstallClient WindowsUpdateClient)
{
    public static DriversPageServices CreateDefault(IDriverSource source, IDriverUpdateSource? updates)
    {
        // One shared vendor HTTP client for the NVIDIA resolver, the AMD fetcher and the catalog client.
        var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        // Every request from the shared client carries this user agent, including catalog and AMD
        // traffic.
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("EldeVo-Sentinel");

        var nvidia = new NvidiaDriverSource(httpClient);
        var installedRegistry = new RegistryInstalledSoftwareReader();
        var winget = new WingetUpdateSource(new SystemWingetClient());
        var admin = new SentinelDriverAdminClient();
        var gameModes = new SentinelGameModeController();
        // Free space of the drive holding the path; an unresolvable path or drive reports 0 bytes
        // rather than throwing.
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

        bool GameModeActive()
        {
            try
            {
                // A game is running while the game-mode session is Active, read
                // synchronously; any failure counts as no game running.
                return gameModes.GetSessionAsync(default).GetAwaiter().GetResult().Active;
            }
            catch (Exception)
            {
                return false;
            }
        }
        // One history store is shared by every coordinator, so all install paths record to the
        // same file.
        var history = new DriverHistoryStore(DriverHistoryStore.DefaultPath());
        var rebootProbe = new WindowsRebootProbe();
        // Vendor-download staging root under Sentinel's own local app-data dir, shared by the NVIDIA and
        // AMD coordinators.
        var downloadsRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EldeVo", "Sentinel", "Drivers", "Downloads");
        // Downloads are limited to URLs the NVIDIA source accepts as official, then checked by
        // Authenticode before the elevated launcher runs them.
        var nvidiaInstall = new NvidiaInstallCoordinator(
            nvidia,
            admin,
            new HttpInstallerDownloader(uri => NvidiaDriverSource.IsOfficialDownloadUrl(uri.ToString())),
            new AuthenticodeInstallerVerifier(),
            new ElevatedInstallerLauncher(),
            source,
            GameModeActive,
            FreeBytes,
            history,
            downloadsRoot: downloadsRoot,
            rebootProbe: rebootProbe);
        // AMD-class driver (chipset-gated) — wired with its own official-URL allowlist.
        var amdInstall = new GuidedVendorInstallCoordinator(
            admin,
            new HttpInstallerDownloader(uri => AmdChipsetSource.IsOfficialDownloadUrl(uri.ToString()), referer: new Uri("https://www.amd.com/")),
            new AuthenticodeInstallerVerifier(),
            new ElevatedInstallerLauncher(),
            GameModeActive,
            FreeBytes,
            history,
            downloadsRoot: downloadsRoot,
            rebootProbe: rebootProbe);
        var router = new CandidateInstallRouter(
            nvidiaInstall,
            new WindowsUpdateInstallCoordinator(admin, admin, source, GameModeActive, history),
            amdInstall,
            CandidateInstallRouter.AmdSpec(installedRegistry),
            new CatalogInstallCoordinator(admin, admin, source, GameModeActive, history),
            new WingetInstallCoordinator(admin, winget, GameModeActive, history, rebootProbe: rebootProbe),
            candidate =>
            {
                // A candidate that covers no inventory entries has nothing to select, so the
                // router gets null and no source read happens.
                if (candidate.CoveredEntryKeys.Count == 0)
                {
                    return null;
                }

                // Re-read the source at selection time (same point as the consent click) so the NVIDIA
                // PCI-DeviceID gate decides from a fresh inventory.
                var raw = source.Read();
                var entries = DriverInventory.Build(raw, DateTime.UtcNow).Entries;
                // Vendor candidates only match entries the NVIDIA source handles; other sources
                // match on the exclusion key alone. The first match wins, so duplicate keys
                // resolve by inventory order.
                return entries.FirstOrDefault(entry =>
                    candidate.CoveredEntryKeys.Contains(DriverExclusionStore.KeyOf(entry))
                    && (candidate.Source != CandidateSource.Vendor || nvidia.Handles(entry)));
            });

        // The scanner reuses the shared client and registry reader, so its AMD lookups match the
        // AMD install gate's inputs.
        return new DriversPageServices(
            source,
            new UpdateScanner(updates, nvidia, new AmdChipsetSource(httpClient, installedRegistry), new WmiBoardReader(), new MicrosoftCatalogClient(httpClient), winget),
            new DriverExclusionStore(DriverExclusionStore.DefaultPath()),
            history,
            nvidiaInstall,
            new BatchInstallCoordinator(router, admin, GameModeActive),
            admin);
    }
}
