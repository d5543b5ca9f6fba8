/*
 * Drives one update as a checkpointed sequence: RunAsync performs each step as Report, then the
 * action, then Save, and Save both writes the checkpoint file and replaces the copy held in the
 * per-run Transaction. Any exception sends control to RollBack, which decides from that saved
 * status whether the install folders must be restored and whether the service must be restarted.
 * RecoverAsync takes a checkpoint left by an interrupted run and, from its status alone, either
 * completes it or runs the same RollBack. Every rollback ends by writing a suspension file beside
 * the checkpoint, which pauses automatic updates.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Updating;

/// <summary>
/// Runs the update transaction a checkpoint describes: stop the service, back up the app and
/// service folders, install both from the staged package, verify the installed files, start the
/// service, check that it answers "ping" on the pipe, then relaunch the app. The checkpoint status
/// is saved after every step; when a step fails, both folders are restored from the backup.
/// The package is a zip archive with the app's files under "App/" and the service's under "Service/".
/// </summary>
public sealed class SentinelUpdateBootstrapperEngine
{
    /// <summary>
    /// Each prefix is matched case-insensitively after backslashes become slashes, and TargetPath
    /// cuts exactly its length off the entry name, so "App/bin/a.dll" installs as "bin/a.dll".
    /// </summary>
    public const string AppPackageFolder = "App/";
    public const string ServicePackageFolder = "Service/";

    /// <summary>
    /// ServiceTimeout bounds every Stop and Start. HealthCheckTimeout is the total time
    /// CheckHealthAsync keeps retrying.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HealthCheckTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// With 2 s pings and a 500 ms pause, a round takes 0.5 to 2.5 s. That is about 12 attempts in
    /// the 30 s window when every ping waits its full timeout, and about 60 when each fails at
    /// once.
    /// </summary>
    private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The suspension written after a rollback lasts until six hours after the rollback ends, in
    /// UTC.
    /// </summary>
    private static readonly TimeSpan SuspensionAfterRollback = TimeSpan.FromHours(6);

    private readonly ISentinelUpdateServiceController _services;
    private readonly ISentinelUpdateProcessLauncher _launcher;
    private readonly Action<string> _log;
    private readonly string _pipeName;

    public SentinelUpdateBootstrapperEngine(
        ISentinelUpdateServiceController services,
        ISentinelUpdateProcessLauncher launcher,
        Action<string>? log = null,
        string? pipeName = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(launcher);
        _services = services;
        _launcher = launcher;
        // A no-op logger lets every step call _log without a null check.
        _log = log ?? (_ => { });
        _pipeName = pipeName ?? SentinelProductNames.PipeName;
    }

    public async Task<SentinelUpdateBootstrapperResult> RunAsync(
        SentinelUpdateCheckpoint checkpoint,
        string checkpointPath,
        bool relaunchApp = true,
        IProgress<SentinelUpdateBootstrapperProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        // A checkpoint that has already moved past Pending was started by an earlier run: taking a
        // new backup now would overwrite the good one with half-installed files.
        if (checkpoint.Status != SentinelUpdateCheckpointStatus.Pending)
        {
            return await RecoverAsync(checkpoint, checkpointPath, progress);
        }

        // The Transaction carries the checkpoint as last saved. RollBack reads that copy, not the
        // argument, to know how far the run got.
        var transaction = new Transaction(checkpoint, checkpointPath, progress);
        // Tracks the step in progress when an exception is thrown. It prefixes the error message
        // and decides whether the service was touched.
        var stage = SentinelUpdateBootstrapperStage.Preparing;
        try
        {
            Report(transaction, stage, 0, $"Update {checkpoint.UpdateId} to {checkpoint.TargetAppVersion}: checking the package.");
            // The package is checked before the service is stopped. A bad package fails in
            // Preparing with the status still Pending, so the rollback neither restores nor
            // restarts anything.
            VerifyPackage(checkpoint);

            stage = SentinelUpdateBootstrapperStage.StoppingService;
            Report(transaction, stage, 15, $"Stopping the service {checkpoint.ServiceName}.");
            // If Stop times out, the status is still Pending: RollBack skips the restore but
            // starts the service again.
            _services.Stop(checkpoint.ServiceName, ServiceTimeout);
            Save(transaction, SentinelUpdateCheckpointStatus.ServiceStopped);

            stage = SentinelUpdateBootstrapperStage.Backup;
            Report(transaction, stage, 25, "Backing up the app and service folders.");
            // The rollback restores only from BackedUp onward. A failure partway through these
            // copies leaves ServiceStopped, so a partial backup is never copied back.
            BackUp(checkpoint.AppInstallDir, checkpoint.AppBackupDir);
            BackUp(checkpoint.ServiceInstallDir, checkpoint.ServiceBackupDir);
            Save(transaction, SentinelUpdateCheckpointStatus.BackedUp);

            // One open archive serves both installs and the verification. It is disposed before
            // the service starts.
            using (var package = ZipFile.OpenRead(checkpoint.PackagePath))
            {
                stage = SentinelUpdateBootstrapperStage.InstallingApp;
                Report(transaction, stage, 40, $"Installing the app into {checkpoint.AppInstallDir}.");
                // Install empties the folder first. A failure here leaves the status at BackedUp,
                // so both folders are restored.
                Install(package, AppPackageFolder, checkpoint.AppInstallDir);
                Save(transaction, SentinelUpdateCheckpointStatus.AppInstalled);

                stage = SentinelUpdateBootstrapperStage.InstallingService;
                Report(transaction, stage, 55, $"Installing the service into {checkpoint.ServiceInstallDir}.");
                Install(package, ServicePackageFolder, checkpoint.ServiceInstallDir);
                Save(transaction, SentinelUpdateCheckpointStatus.ServiceInstalled);

                stage = SentinelUpdateBootstrapperStage.Verifying;
                Report(transaction, stage, 70, "Comparing the installed files with the package.");
                // Each extracted file is hashed again and compared with its package entry, which
                // catches a file that was not written intact.
                VerifyInstalled(package, AppPackageFolder, checkpoint.AppInstallDir);
                VerifyInstalled(package, ServicePackageFolder, checkpoint.ServiceInstallDir);
                Save(transaction, SentinelUpdateCheckpointStatus.Verified);
            }

            stage = SentinelUpdateBootstrapperStage.StartingService;
            Report(transaction, stage, 80, $"Starting the service {checkpoint.ServiceName}.");
            _services.Start(checkpoint.ServiceName, ServiceTimeout);
            Save(transaction, SentinelUpdateCheckpointStatus.ServiceStarted);

            stage = SentinelUpdateBootstrapperStage.HealthCheck;
            Report(transaction, stage, 90, $"Waiting for the service to answer on the pipe {_pipeName}.");
            await CheckHealthAsync(checkpoint.ServiceName);
            Save(transaction, SentinelUpdateCheckpointStatus.HealthChecked);
        }
        catch (Exception exception)
        {
            // For example "HealthCheck: The service did not answer ping: …". The stage name tells
            // which step threw.
            var error = $"{stage}: {exception.Message}";
            _log($"Step failed, {error}");
            // serviceTouched is false only for a failure in Preparing, when the service was never
            // stopped and so is not started again.
            return RollBack(transaction, error, relaunchApp, serviceTouched: stage != SentinelUpdateBootstrapperStage.Preparing);
        }

        // The relaunch comes after every step has passed. A failed launch is only logged and does
        // not change the result.
        if (relaunchApp)
        {
            Report(transaction, SentinelUpdateBootstrapperStage.RelaunchingApp, 95, "Relaunching the app.");
            Relaunch(checkpoint);
        }

        return Complete(transaction);
    }

    /// <summary>
    /// Brings an interrupted transaction to an end from its checkpoint alone. An update whose
    /// service already answered the health check is complete; anything earlier is rolled back.
    /// The app is not relaunched: recovery is started by the running app.
    /// </summary>
    public Task<SentinelUpdateBootstrapperResult> RecoverAsync(
        SentinelUpdateCheckpoint checkpoint,
        string checkpointPath,
        IProgress<SentinelUpdateBootstrapperProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        var transaction = new Transaction(checkpoint, checkpointPath, progress);
        _log($"Recovering update {checkpoint.UpdateId} from status {checkpoint.Status}.");

        // A terminal status is reported back as it was recorded, without touching files or the
        // service. Success is true only for Succeeded.
        if (checkpoint.Status.IsTerminal())
        {
            return Task.FromResult(new SentinelUpdateBootstrapperResult(
                checkpoint.Status == SentinelUpdateCheckpointStatus.Succeeded,
                checkpoint.Status,
                checkpoint.Error));
        }

        // HealthChecked means the new service already answered; only the Succeeded record is
        // missing.
        if (checkpoint.Status == SentinelUpdateCheckpointStatus.HealthChecked)
        {
            return Task.FromResult(Complete(transaction));
        }

        // Without a recorded error, the message names the last finished step, e.g. "The update was
        // interrupted after the step AppInstalled."
        var error = checkpoint.Error ?? $"The update was interrupted after the step {checkpoint.Status}.";
        // Coming from RunAsync, the status here lies between ServiceStopped and ServiceStarted, so
        // the service was stopped and must be started again.
        return Task.FromResult(RollBack(transaction, error, relaunchApp: false, serviceTouched: true));
    }

    private SentinelUpdateBootstrapperResult Complete(Transaction transaction)
    {
        try
        {
            // A failed write is only logged, so the result below still reports success.
            Save(transaction, SentinelUpdateCheckpointStatus.Succeeded);
        }
        catch (Exception exception)
        {
            // The new version is installed and running; only the record of it could not be written.
            _log($"Could not record the success in the checkpoint: {exception.Message}");
        }

        Report(transaction, SentinelUpdateBootstrapperStage.Completed, 100, "Update completed.");
        return new SentinelUpdateBootstrapperResult(true, SentinelUpdateCheckpointStatus.Succeeded, null);
    }

    /// <summary>
    /// Restores from the backup only when the checkpoint says the backup was complete (the install
    /// folders are untouched before that), then restarts the old service. The checkpoint keeps its
    /// last step until the rollback ends, so a rollback cut short is redone the same way.
    /// </summary>
    private SentinelUpdateBootstrapperResult RollBack(Transaction transaction, string error, bool relaunchApp, bool serviceTouched)
    {
        var checkpoint = transaction.Checkpoint;
        // Percent is the last value reported, so progress does not jump back. A recovery starts
        // from 0 because its Transaction is new.
        Report(transaction, SentinelUpdateBootstrapperStage.RollingBack, transaction.Percent, $"Rolling back from the step {checkpoint.Status}.");
        try
        {
            // This relies on the enum's declaration order: every status from BackedUp onward means
            // the backup is complete. A failure in InstallingApp restores both folders; a failure
            // during Backup restores nothing.
            if (checkpoint.Status >= SentinelUpdateCheckpointStatus.BackedUp)
            {
                // After a failed health check the new service may be running. It is stopped before
                // its files are overwritten.
                if (_services.IsRunning(checkpoint.ServiceName))
                {
                    _services.Stop(checkpoint.ServiceName, ServiceTimeout);
                }

                Restore(checkpoint.AppBackupDir, checkpoint.AppInstallDir);
                Restore(checkpoint.ServiceBackupDir, checkpoint.ServiceInstallDir);
            }

            if (serviceTouched)
            {
                // Start throws if the old service does not reach the running state in time, and
                // that turns the rollback into RollbackFailed.
                _services.Start(checkpoint.ServiceName, ServiceTimeout);
            }
        }
        catch (Exception exception)
        {
            var failure = $"{error} Rollback failed: {exception.Message}";
            _log(failure);
            // RollbackFailed is terminal, so a later recovery returns it instead of retrying the
            // restore.
            TrySave(transaction, SentinelUpdateCheckpointStatus.RollbackFailed, failure);
            PauseAutomaticUpdates(transaction, failure);
            Report(transaction, SentinelUpdateBootstrapperStage.Failed, 100, failure);
            return new SentinelUpdateBootstrapperResult(false, SentinelUpdateCheckpointStatus.RollbackFailed, failure);
        }

        // RecoverAsync passes false here, so a recovery never relaunches.
        if (relaunchApp)
        {
            Relaunch(checkpoint);
        }

        // RolledBack is terminal and keeps the step's error for the next recovery call to return.
        TrySave(transaction, SentinelUpdateCheckpointStatus.RolledBack, error);
        PauseAutomaticUpdates(transaction, error);
        Report(transaction, SentinelUpdateBootstrapperStage.RolledBack, 100, "The previous version was restored.");
        return new SentinelUpdateBootstrapperResult(false, SentinelUpdateCheckpointStatus.RolledBack, error);
    }

    private async Task CheckHealthAsync(string serviceName)
    {
        // One client is reused for every ping attempt.
        var client = new SentinelIpcClient(_pipeName);
        var deadline = DateTime.UtcNow + HealthCheckTimeout;
        while (true)
        {
            // A service that stops after its start fails the check at once instead of waiting out
            // the deadline.
            if (!_services.IsRunning(serviceName))
            {
                throw new InvalidOperationException($"The service {serviceName} is not running.");
            }

            var response = await client.SendAsync(SentinelIpcProtocol.CreateRequest("ping", new { }), PingTimeout).ConfigureAwait(false);
            if (response.Success)
            {
                return;
            }

            // The service may still be opening its pipe right after the start.
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException($"The service did not answer ping: {response.Error?.Code} {response.Error?.Message}");
            }

            // The deadline is checked only after a failed ping, so the last attempt can end up to
            // one ping timeout past it.
            await Task.Delay(500).ConfigureAwait(false);
        }
    }

    private void Relaunch(SentinelUpdateCheckpoint checkpoint)
    {
        // For example, AppInstallDir "D:\App" and AppProcessName "app.exe" give "D:\App\app.exe".
        var exePath = Path.Combine(checkpoint.AppInstallDir, checkpoint.AppProcessName);
        if (!_launcher.TryStart(exePath))
        {
            // The update itself is done; the user can start the app again by hand.
            _log($"Could not relaunch {exePath}.");
        }
    }

    /// <summary>The package must be the very file the app verified when it wrote the checkpoint.</summary>
    private static void VerifyPackage(SentinelUpdateCheckpoint checkpoint)
    {
        var package = new FileInfo(checkpoint.PackagePath);
        if (!package.Exists)
        {
            throw new FileNotFoundException($"The update package {checkpoint.PackagePath} is missing.");
        }

        // The size is compared before hashing, so a file that has plainly changed is rejected
        // without being read.
        if (package.Length != checkpoint.PackageSizeBytes)
        {
            throw new InvalidDataException("The update package size has changed since it was verified.");
        }

        using (var stream = package.OpenRead())
        {
            // Convert.ToHexString returns uppercase, so the comparison ignores case to accept a
            // hash stored in lowercase.
            if (!string.Equals(Sha256Hex(stream), checkpoint.PackageSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The update package SHA-256 has changed since it was verified.");
            }
        }

        // The archive is opened only after the hash matches. Each of the two folders must hold at
        // least one file; an entry for the folder alone does not count.
        using var archive = ZipFile.OpenRead(checkpoint.PackagePath);
        foreach (var folder in new[] { AppPackageFolder, ServicePackageFolder })
        {
            if (!FilesUnder(archive, folder).Any())
            {
                throw new InvalidDataException($"The update package holds no {folder} folder.");
            }
        }
    }

    /// <summary>
    /// Backslashes are turned into slashes before the prefix test. Entries ending in either
    /// separator are directories with no content and are skipped.
    /// </summary>
    private static IEnumerable<ZipArchiveEntry> FilesUnder(ZipArchive archive, string folder)
        => archive.Entries.Where(entry =>
            entry.FullName.Replace('\\', '/').StartsWith(folder, StringComparison.OrdinalIgnoreCase)
            && !entry.FullName.EndsWith('/') && !entry.FullName.EndsWith('\\'));

    private static string TargetPath(string installDir, string folder, ZipArchiveEntry entry)
    {
        // The trailing separator keeps "D:\App2\x" from passing as inside "D:\App". With root
        // "D:\App\", entry "App/bin/a.dll" maps to "D:\App\bin\a.dll", while "App/../../x.dll"
        // resolves outside and throws.
        var root = Path.GetFullPath(installDir) + Path.DirectorySeparatorChar;
        var relative = entry.FullName.Replace('\\', '/')[folder.Length..].Replace('/', Path.DirectorySeparatorChar);
        var target = Path.GetFullPath(Path.Combine(root, relative));
        return target.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? target
            : throw new InvalidDataException($"The package entry {entry.FullName} points outside the install folder.");
    }

    /// <summary>The folder's old content goes first, so files dropped from the new version do not linger.</summary>
    private static void Install(ZipArchive package, string folder, string installDir)
    {
        ClearDirectory(installDir);
        foreach (var entry in FilesUnder(package, folder))
        {
            var target = TargetPath(installDir, folder, entry);
            // Directory entries are skipped, so each file's parent folder is created here.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    private static void VerifyInstalled(ZipArchive package, string folder, string installDir)
    {
        foreach (var entry in FilesUnder(package, folder))
        {
            var target = TargetPath(installDir, folder, entry);
            using var installed = File.OpenRead(target);
            using var packed = entry.Open();
            // Lengths are compared first. Both hashes come from Sha256Hex, so an ordinal
            // comparison is enough.
            if (installed.Length != entry.Length || Sha256Hex(installed) != Sha256Hex(packed))
            {
                throw new InvalidDataException($"The installed file {target} differs from the package.");
            }
        }
    }

    private static void BackUp(string installDir, string backupDir)
    {
        // A stale backup is deleted so its files cannot mix with the new copy.
        if (Directory.Exists(backupDir))
        {
            Directory.Delete(backupDir, recursive: true);
        }

        // The backup folder exists even when there was no install folder, so Restore finds it and
        // leaves an empty install folder.
        Directory.CreateDirectory(backupDir);
        if (Directory.Exists(installDir))
        {
            CopyDirectory(installDir, backupDir);
        }
    }

    private static void Restore(string backupDir, string installDir)
    {
        // A missing backup throws, which RollBack reports as RollbackFailed.
        if (!Directory.Exists(backupDir))
        {
            throw new DirectoryNotFoundException($"The backup {backupDir} is missing.");
        }

        ClearDirectory(installDir);
        CopyDirectory(backupDir, installDir);
    }

    /// <summary>Empties the folder but keeps it, with its permissions.</summary>
    private static void ClearDirectory(string directory)
    {
        // CreateDirectory returns the folder whether or not it already existed, so a missing
        // install folder is simply created empty.
        var info = Directory.CreateDirectory(directory);
        foreach (var file in info.EnumerateFiles())
        {
            // Normal clears a read-only attribute, which would otherwise make Delete fail.
            file.Attributes = FileAttributes.Normal;
            file.Delete();
        }

        foreach (var child in info.EnumerateDirectories())
        {
            child.Delete(recursive: true);
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        // Folders are created first, so empty folders are copied too and every file's parent
        // exists.
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)), overwrite: true);
        }
    }

    /// <summary>
    /// Hashes from the stream's position to its end and returns uppercase hex.
    /// </summary>
    private static string Sha256Hex(Stream stream) => Convert.ToHexString(SHA256.HashData(stream));

    private void Report(Transaction transaction, SentinelUpdateBootstrapperStage stage, int percent, string message)
    {
        // The percent is kept for RollBack, which reports the rollback at the point the run had
        // reached.
        transaction.Percent = percent;
        _log(message);
        transaction.Progress?.Report(new SentinelUpdateBootstrapperProgress(stage, percent, message));
    }

    private static void Save(Transaction transaction, SentinelUpdateCheckpointStatus status, string? error = null)
    {
        // Each step's Error is reset to null. The copy in memory changes only after the store
        // returns, so after a failed write RollBack still sees the previous status.
        var next = transaction.Checkpoint with { Status = status, Error = error };
        SentinelUpdateCheckpointStore.Save(transaction.CheckpointPath, next);
        transaction.Checkpoint = next;
    }

    /// <summary>A rollback's outcome is returned even when it cannot be written down.</summary>
    private void TrySave(Transaction transaction, SentinelUpdateCheckpointStatus status, string error)
    {
        try
        {
            Save(transaction, status, error);
        }
        catch (Exception exception)
        {
            _log($"Could not write the checkpoint status {status}: {exception.Message}");
        }
    }

    /// <summary>
    /// After a rollback, automatic updates pause (the suspension file beside the checkpoint), so the
    /// app does not try the same update again at its next start.
    /// </summary>
    private void PauseAutomaticUpdates(Transaction transaction, string reason)
    {
        try
        {
            // The suspension file sits in the same folder as the checkpoint, resolved from its
            // full path.
            SentinelUpdateSuspensionStore.Write(
                Path.Combine(Path.GetDirectoryName(Path.GetFullPath(transaction.CheckpointPath))!, SentinelUpdateSuspensionStore.FileName),
                new SentinelUpdateSuspensionState(DateTime.UtcNow + SuspensionAfterRollback, reason));
        }
        catch (Exception exception)
        {
            _log($"Could not pause automatic updates: {exception.Message}");
        }
    }

    /// <summary>
    /// Holds the mutable state of one run: Checkpoint changes with every Save, and Percent with
    /// every Report.
    /// </summary>
    private sealed class Transaction(
        SentinelUpdateCheckpoint checkpoint,
        string checkpointPath,
        IProgress<SentinelUpdateBootstrapperProgress>? progress)
    {
        public SentinelUpdateCheckpoint Checkpoint { get; set; } = checkpoint;

        public string CheckpointPath { get; } = checkpointPath;

        public IProgress<SentinelUpdateBootstrapperProgress>? Progress { get; } = progress;

        public int Percent { get; set; }
    }
}
