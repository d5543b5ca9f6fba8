/*
 * Runs the elevated driver work of the service: restore points, Windows Update driver installs and
 * Microsoft Update Catalog installs, reached through named IPC commands. A catalog install fetches
 * the update's file list, downloads each file into a fresh staging folder, checks its SHA-1 digest
 * and expands it. It then runs pnputil and compares the installed version before and after. A
 * Windows Update install runs on a background task, one at a time under a lock. Its job record is
 * written to disk when it starts and again when it ends, so a job cut short by a restart reads
 * back as interrupted.
 */
using System.Security.Cryptography;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Drivers;

/// <summary>
/// Installs Microsoft Update Catalog drivers: the download links come from the catalog itself
/// (never from the caller), only official hosts are fetched, the catalog's digest is checked, then
/// the cabinet is expanded and pnputil installs its INF packages on the matching devices.
/// </summary>
public sealed class CatalogInstallApi(
    MicrosoftCatalogClient catalog,
    WmiDriverSource installedDrivers,
    HttpInstallerDownloader downloader,
    SystemProcessRunner processRunner,
    Func<bool> gameRunning,
    string stagingDirectory)
{
    /// <summary>
    /// The staging area sits in a Staging subfolder of the driver state directory.
    /// </summary>
    public static string DefaultStagingDirectory() => Path.Combine(DriverAdminService.DefaultStateDirectory(), "Staging");

    /// <summary>
    /// Every exit goes through the local Result helper, so each result carries the version found
    /// before the install. No catalog install creates a restore point.
    /// </summary>
    public async Task<DriverInstallResult> InstallAsync(CatalogInstallRequest request, CancellationToken cancellationToken)
    {
        var none = new RestorePointOutcome(RestorePointStatus.NotCreated);
        // The version read from WMI for the requested hardware IDs wins; the caller's version is
        // used only when no installed driver matches.
        var from = InstalledVersion(request.HardwareIds) ?? request.InstalledVersion;
        DriverInstallResult Result(DriverInstallStatus status, string? code, string? detail = null, string? to = null) => new(status, code, detail, none, from, to);

        if (gameRunning()) return Result(DriverInstallStatus.Refused, "game-running");
        // Only a GUID is accepted as the update ID, and the parsed form is what is sent to the
        // catalog.
        if (!Guid.TryParse(request.UpdateId, out var updateId)) return Result(DriverInstallStatus.Refused, "not-found", request.UpdateId);

        IReadOnlyList<CatalogFile> files;
        try
        {
            files = await catalog.GetFilesAsync(updateId.ToString(), cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            // Only HTTP failures become SourceFailed; other exceptions from the catalog call leave
            // the method.
            return Result(DriverInstallStatus.SourceFailed, "unavailable", exception.Message);
        }

        if (files.Count == 0) return Result(DriverInstallStatus.SourceFailed, "not-found", request.UpdateId);
        // The "N" format gives a folder name of 32 hex digits with no hyphens, one folder per
        // update.
        var staging = Path.Combine(stagingDirectory, updateId.ToString("N"));
        try
        {
            // Any earlier attempt's files are removed first, so the later INF search and pnputil
            // see only this run's cabinets.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            var expanded = Path.Combine(staging, "expanded");
            Directory.CreateDirectory(expanded);
            foreach (var (file, index) in files.Select((file, index) => (file, index)))
            {
                // Each URL must parse as absolute and pass the official-host check before anything
                // is downloaded.
                if (!Uri.TryCreate(file.Url, UriKind.Absolute, out var url) || !MicrosoftCatalogClient.IsOfficialDownloadUrl(file.Url))
                    return Result(DriverInstallStatus.Refused, HttpInstallerDownloader.NotOfficialReason, file.Url);
                // The file index prefixes the name, so two cabinets with the same file name do not
                // overwrite each other.
                var download = await downloader.DownloadAsync(url, Path.Combine(staging, $"{index}-{Path.GetFileName(url.LocalPath)}"), 0, null, cancellationToken).ConfigureAwait(false);
                if (!download.Succeeded)
                    return Result(download.ReasonCode == HttpInstallerDownloader.NotOfficialReason ? DriverInstallStatus.Refused : DriverInstallStatus.DownloadFailed, download.ReasonCode, download.Detail);
                // The digest is compared as Base64 of the file's SHA-1 hash, case-sensitively. A
                // file the catalog lists without a digest is not checked.
                if (file.Sha1Digest is { } digest && !digest.Equals(Convert.ToBase64String(SHA1.HashData(File.ReadAllBytes(download.FilePath!))), StringComparison.Ordinal))
                    return Result(DriverInstallStatus.VerificationFailed, "hash-mismatch", file.Url);
                // Each cabinet expands into its own numbered subfolder under "expanded".
                var expand = processRunner.Run("expand.exe", ["-F:*", download.FilePath!, Path.Combine(expanded, index.ToString())], cancellationToken);
                if (expand.ExitCode != 0) return Result(DriverInstallStatus.Failed, "extract-failed", expand.Output);
            }

            // When no INF file came out of any cabinet, pnputil is not run at all.
            if (Directory.GetFiles(expanded, "*.inf", SearchOption.AllDirectories).Length == 0) return Result(DriverInstallStatus.Failed, "no-driver-files");
            var install = processRunner.Run("pnputil.exe", ["/add-driver", Path.Combine(expanded, "*.inf"), "/subdirs", "/install"], cancellationToken);
            // The version is read again after pnputil to tell a real upgrade from a no-op.
            var to = InstalledVersion(request.HardwareIds);
            // An exit code of 0 is not enough for success. When the version after the install
            // equals the one before, the result is "not-better-match". The restart-required case
            // reports no new version.
            return install.ExitCode switch
            {
                SystemProcessRunner.RestartRequired => Result(DriverInstallStatus.SucceededRebootRequired, null, install.Output),
                SystemProcessRunner.NoDeviceUpdated => Result(DriverInstallStatus.Refused, "not-applicable", install.Output, to),
                0 when DottedVersion.AreEqual(to, from) => Result(DriverInstallStatus.Refused, "not-better-match", install.Output, to),
                0 => Result(DriverInstallStatus.Succeeded, null, install.Output, to),
                _ => Result(DriverInstallStatus.Failed, "failed", $"pnputil {install.ExitCode}: {install.Output}", to),
            };
        }
        finally
        {
            // The staging folder is removed on every path. A failure to delete it with an
            // IOException is ignored so it cannot hide the result.
            try
            {
                if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Takes the first installed driver whose hardware ID matches any requested ID, ignoring case,
    /// and returns its version; null when none match.
    /// </summary>
    private string? InstalledVersion(IReadOnlyList<string> hardwareIds) =>
        installedDrivers.Read().FirstOrDefault(driver => driver.HardwareId is { } id && hardwareIds.Contains(id, StringComparer.OrdinalIgnoreCase))?.Version;
}

/// <summary>
/// The service's elevated driver administration: restore points, Windows Update driver installs
/// (one job at a time, the last one kept on disk so the page can record it after a restart) and
/// catalog installs.
/// </summary>
public sealed class DriverAdminService(
    WmiRestorePointApi restorePoints,
    WindowsUpdateInstallApi windowsUpdate,
    SystemProcessRunner processRunner,
    PnpUtilDriverStoreReader driverStore,
    Func<bool> hasActiveGame,
    string backupDirectory,
    CatalogInstallApi? catalogApi = null) : IDisposable
{
    /// <summary>
    /// Guards _job, _running and _jobLoaded, which the IPC threads and the install task both touch.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Cancelled on Dispose; its token is passed to the running Windows Update install.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly string _jobPath = Path.Combine(backupDirectory, "windows-update-job.json");
    private WindowsUpdateJob? _job;
    private Task? _running;
    private bool _jobLoaded;

    public SystemProcessRunner ProcessRunner { get; } = processRunner;

    public PnpUtilDriverStoreReader DriverStore { get; } = driverStore;

    /// <summary>
    /// A machine-wide folder under CommonApplicationData, shared by the job file and the catalog
    /// staging area.
    /// </summary>
    public static string DefaultStateDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EldeVo", "Sentinel", "Drivers");

    /// <summary>Creates a restore point and checks that Windows lists it; the reason says why not otherwise.</summary>
    public Task<RestorePointOutcome> CreateRestorePointAsync(string description, CancellationToken cancellationToken) => Task.Run(() =>
    {
        // The start time is set a second early, so a point whose timestamp falls just before the
        // call still counts as this one.
        var started = DateTime.UtcNow.AddSeconds(-1);
        // Any non-zero code is a failure. Only the ServiceDisabled code is told apart; every other
        // code reads as busy.
        var code = restorePoints.Create(description);
        if (code != 0)
            return new RestorePointOutcome(RestorePointStatus.Failed, null, code == WmiRestorePointApi.ServiceDisabled ? "restore-point-disabled" : "restore-point-busy");
        return restorePoints.List().Any(point => point.Description == description && point.CreatedUtc >= started)
            ? new RestorePointOutcome(RestorePointStatus.Created, description)
            : new RestorePointOutcome(RestorePointStatus.Failed, null, "restore-point-not-listed");
    }, cancellationToken);

    /// <summary>Starts installing the given Windows Update driver updates; refused while a game runs or a job is running.</summary>
    public WindowsUpdateJob StartWindowsUpdate(IReadOnlyList<string> updateIds)
    {
        // These checks run outside the lock: an empty list, or any blank ID, is rejected before
        // the game and busy checks.
        if (updateIds.Count == 0 || updateIds.Any(string.IsNullOrWhiteSpace)) throw new DriverAdminException("not-found", "No update was named.");
        if (hasActiveGame()) throw new DriverAdminException("game-running", "A game is running.");
        lock (_gate)
        {
            // Only one install may run; a finished task does not block a new job.
            if (_running is { IsCompleted: false }) throw new DriverAdminException("busy", "A Windows Update install is already running.");
            var job = new WindowsUpdateJob(Guid.NewGuid().ToString("N"), updateIds.ToArray(), DateTime.UtcNow, null, false, false, false, null);
            // The job is saved before the task starts. If the service stops mid-install, the file
            // still shows it unfinished for LoadInterruptedJob.
            SaveJob(job);
            _running = Task.Run(() =>
            {
                WindowsUpdateInstallOutcome outcome;
                try
                {
                    outcome = windowsUpdate.Install(job.UpdateIds, _stop.Token);
                }
                catch (Exception exception)
                {
                    // Failures become an outcome rather than escaping the task, so the end state
                    // is always saved; cancellation is reported as "cancelled".
                    outcome = new WindowsUpdateInstallOutcome(false, false, exception is OperationCanceledException ? "cancelled" : exception.Message);
                }

                // The final record is built from the job captured at start, not from _job, and is
                // saved under the lock.
                lock (_gate) SaveJob(job with { EndedUtc = DateTime.UtcNow, Finished = true, Succeeded = outcome.Succeeded, RebootRequired = outcome.RebootRequired, ErrorCode = outcome.ErrorCode });
            });
            return job;
        }
    }

    /// <summary>The job with this id, or the last job when the id is empty; null when there is none.</summary>
    public WindowsUpdateJob? GetWindowsUpdateJob(string? jobId)
    {
        lock (_gate)
        {
            // The disk file is read at most once. A job already set by SaveJob is kept and not
            // replaced.
            if (!_jobLoaded)
            {
                _jobLoaded = true;
                _job ??= LoadInterruptedJob();
            }

            // A null or empty ID returns the last job. An ID other than the last job's gives null,
            // because only one job is kept.
            return string.IsNullOrEmpty(jobId) || _job?.JobId == jobId ? _job : null;
        }
    }

    /// <summary>
    /// Without a catalog API, every catalog install is refused as "unsupported".
    /// </summary>
    public Task<DriverInstallResult> InstallCatalogAsync(CatalogInstallRequest request, CancellationToken cancellationToken) =>
        catalogApi is null
            ? Task.FromResult(new DriverInstallResult(DriverInstallStatus.Refused, "unsupported", null, new RestorePointOutcome(RestorePointStatus.NotCreated)))
            : catalogApi.InstallAsync(request, cancellationToken);

    public void Dispose()
    {
        _stop.Cancel();
        try
        {
            // Waits at most five seconds for the install to notice cancellation before disposal
            // goes on.
            _running?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }

    /// <summary>
    /// Updates memory first, so a write that fails with an I/O or access error still leaves the job
    /// readable in this process.
    /// </summary>
    private void SaveJob(WindowsUpdateJob job)
    {
        _job = job;
        _jobLoaded = true;
        try
        {
            DriverJsonFile.Write(_jobPath, job);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The last job on disk; one that was still running when the service stopped ended then, unfinished.</summary>
    private WindowsUpdateJob? LoadInterruptedJob()
    {
        var job = DriverJsonFile.Read<WindowsUpdateJob?>(_jobPath, null);
        // The interrupted state is set only in memory; the file on disk keeps the unfinished
        // record.
        return job is { Finished: false } ? job with { Finished = true, EndedUtc = DateTime.UtcNow, ErrorCode = "interrupted" } : job;
    }
}

/// <summary>Command names shared by the driver administration's handler and SentinelDriverAdminClient.</summary>
public static class DriverAdminCommands
{
    /// <summary>
    /// These strings must match on both the handler and client sides; changing one breaks the
    /// other.
    /// </summary>
    public const string CreateRestorePoint = "drivers.restore-point.create";
    public const string StartWindowsUpdate = "drivers.windows-update.start";
    public const string GetWindowsUpdateStatus = "drivers.windows-update.status";
    public const string InstallCatalog = "drivers.catalog.install";
}

public sealed record RestorePointRequest(string Description);

public sealed record WindowsUpdateStartRequest(IReadOnlyList<string> UpdateIds);

public sealed record WindowsUpdateStatusRequest(string? JobId);

public sealed class DriverAdminIpcHandler : SentinelIpcCommandHandler
{
    public DriverAdminIpcHandler(DriverAdminService service)
    {
        // A restore point needs a non-empty description; a missing payload or an empty description
        // gets the invalid-payload reply.
        On(DriverAdminCommands.CreateRestorePoint, async (request, token) =>
            request.ReadPayload<RestorePointRequest>() is { Description: { Length: > 0 } description }
                ? IpcResponse.Ok(await service.CreateRestorePointAsync(description, token))
                : Invalid());
        On(DriverAdminCommands.StartWindowsUpdate, request =>
        {
            // A missing payload or a null ID list is invalid. An empty list reaches the service
            // and fails there as "not-found".
            if (request.ReadPayload<WindowsUpdateStartRequest>() is not { UpdateIds: { } ids }) return Invalid();
            try
            {
                return IpcResponse.Ok(service.StartWindowsUpdate(ids));
            }
            catch (DriverAdminException exception)
            {
                // The service's error code is passed through, so the client sees "busy",
                // "game-running" or "not-found".
                return IpcResponse.Fail(exception.Code, exception.Message);
            }
        });
        // A missing payload gives a null job ID, which returns the last job.
        On(DriverAdminCommands.GetWindowsUpdateStatus, request => IpcResponse.Ok(service.GetWindowsUpdateJob(request.ReadPayload<WindowsUpdateStatusRequest>()?.JobId)));
        // Both the update ID and the hardware ID list must be present; all other checks happen in
        // the install itself.
        On(DriverAdminCommands.InstallCatalog, async (request, token) =>
            request.ReadPayload<CatalogInstallRequest>() is { UpdateId: not null, HardwareIds: not null } install
                ? IpcResponse.Ok(await service.InstallCatalogAsync(install, token))
                : Invalid());
    }

    /// <summary>
    /// The one reply used for every payload that fails to read or lacks a required field.
    /// </summary>
    private static IpcResponse Invalid() => IpcResponse.Fail("invalid_payload", "The request payload is missing or malformed.");
}
