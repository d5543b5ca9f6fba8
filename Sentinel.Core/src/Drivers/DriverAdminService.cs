using Sentinel.Core.Ipc;

namespace Sentinel.Core.Drivers;

/// <summary>Runs the system tools the driver administration calls (pnputil, installers).</summary>
public sealed class SystemProcessRunner;

/// <summary>The Microsoft Update Catalog, searched and downloaded from over the shared HTTP client.</summary>
public sealed class MicrosoftCatalogClient(HttpClient httpClient)
{
    public HttpClient HttpClient { get; } = httpClient;

    /// <summary>Only HTTPS downloads from Windows Update's download hosts are official.</summary>
    public static bool IsOfficialDownloadUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && (uri.Host.Equals("download.windowsupdate.com", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".download.windowsupdate.com", StringComparison.OrdinalIgnoreCase));
    }
}

public sealed class HttpInstallerDownloader(Func<Uri, bool> isAllowed)
{
    public Func<Uri, bool> IsAllowed { get; } = isAllowed;
}

/// <summary>Installs catalog drivers: download to staging, then install through the process runner.</summary>
public sealed class CatalogInstallApi(
    MicrosoftCatalogClient catalog,
    WmiDriverSource installedDrivers,
    HttpInstallerDownloader downloader,
    SystemProcessRunner processRunner,
    Func<bool> deferInstall,
    string stagingDirectory)
{
    public MicrosoftCatalogClient Catalog { get; } = catalog;
    public WmiDriverSource InstalledDrivers { get; } = installedDrivers;
    public HttpInstallerDownloader Downloader { get; } = downloader;
    public SystemProcessRunner ProcessRunner { get; } = processRunner;
    public Func<bool> DeferInstall { get; } = deferInstall;
    public string StagingDirectory { get; } = stagingDirectory;

    public static string DefaultStagingDirectory() => Path.Combine(DriverAdminService.DefaultStateDirectory(), "Staging");
}

/// <summary>The service's elevated driver administration: restore points, Windows Update, driver store, catalog installs.</summary>
public sealed class DriverAdminService(
    WmiRestorePointApi restorePoints,
    WindowsUpdateInstallApi windowsUpdate,
    SystemProcessRunner processRunner,
    PnpUtilDriverStoreReader driverStore,
    Func<bool> hasActiveGame,
    string backupDirectory,
    CatalogInstallApi? catalogApi = null) : IDisposable
{
    public WmiRestorePointApi RestorePoints { get; } = restorePoints;
    public WindowsUpdateInstallApi WindowsUpdate { get; } = windowsUpdate;
    public SystemProcessRunner ProcessRunner { get; } = processRunner;
    public PnpUtilDriverStoreReader DriverStore { get; } = driverStore;
    public Func<bool> HasActiveGame { get; } = hasActiveGame;
    public string BackupDirectory { get; } = backupDirectory;
    public CatalogInstallApi? CatalogApi { get; } = catalogApi;

    public static string DefaultStateDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EldeVo", "Sentinel", "Drivers");

    public void Dispose()
    {
    }
}

public sealed class DriverAdminIpcHandler(DriverAdminService service) : SentinelIpcCommandHandler
{
    public DriverAdminService Service { get; } = service;
}
