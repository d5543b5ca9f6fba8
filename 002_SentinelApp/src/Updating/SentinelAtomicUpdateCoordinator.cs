/*
 * Re-checks a prepared installer against its recorded size and SHA-256, records the update in a
 * checkpoint file, copies the bootstrapper into place and starts it elevated.
 * SentinelAtomicUpdateCoordinator runs its checks in a fixed order and stops at the first failure,
 * returning a launch result with a localized message. The injected launcher does the actual
 * process start, so it can be swapped. The checkpoint must be saved before the launch, because the
 * bootstrapper receives only its path.
 */
using System.IO;
using System.Diagnostics;
using Sentinel.App.Localization;
using Sentinel.Core.Updating;
using SentinelCheckpointStore = Sentinel.Core.Updating.SentinelUpdateCheckpointStore;

namespace Sentinel.App.Updating;

/// <summary>
/// CheckpointPath is null whenever the flow stopped before the checkpoint was saved. It is set once
/// the checkpoint exists, even if the launch then failed.
/// </summary>
public sealed record SentinelAtomicUpdateLaunchResult(
    bool Started,
    string? Error,
    string? CheckpointPath);

public sealed class SentinelUpdateBootstrapperProcessLauncher : ISentinelUpdateBootstrapperLauncher
{
    /// <summary>
    /// Returns true only when the shell reports a started process. Any exception, such as a
    /// cancelled elevation prompt, becomes false instead of escaping.
    /// </summary>
    public bool Launch(string bootstrapperExePath, string checkpointPath, bool recover = false)
    {
        try
        {
            // Quote paths conservatively. Only the checkpoint path, the recover flag and the
            // UI language are passed on the command line.
            var arguments = $"--checkpoint {Quote(checkpointPath)}{(recover ? " --recover" : string.Empty)} --language {Sentinel.App.Localization.LocalizationService.Current.ActiveLanguage}";
            var startInfo = new ProcessStartInfo
            {
                FileName = bootstrapperExePath,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas"
            };

            // With shell execute, Process.Start may return null when no new process is created,
            // and that is treated as a failed launch.
            return Process.Start(startInfo) is not null;
        }
        catch (Exception)
        {
            // The user may cancel UAC, or the executable may have been removed between
            // validation and launch. The coordinator presents a safe localized message.
            return false;
        }
    }

    private static string Quote(string value)
    {
        // Wraps the value in double quotes and backslash-escapes any quote inside it, so a path
        // with spaces stays one argument. For example, a"b becomes "a\"b".
        return "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }
}

/// <summary>
/// Coordination for the atomic update flow.
/// It re-verifies the prepared installer, writes a durable checkpoint, stages the
/// bootstrapper and launches it.
/// </summary>
public sealed class SentinelAtomicUpdateCoordinator
{
    /// <summary>
    /// Stored as a full path so that IsInsideStagingRoot compares canonical paths.
    /// </summary>
    private readonly string _stagingRoot;
    private readonly ISentinelUpdateBootstrapperLauncher _launcher;
    private readonly string _bootstrapperExePath;
    private readonly string _appInstallDir;
    private readonly string _serviceInstallDir;
    private readonly string _checkpointPath;

    public SentinelAtomicUpdateCoordinator(
        string stagingRoot,
        ISentinelUpdateBootstrapperLauncher launcher,
        string? bootstrapperExePath = null,
        string? appInstallDir = null,
        string? serviceInstallDir = null,
        string? checkpointPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);
        ArgumentNullException.ThrowIfNull(launcher);

        _stagingRoot = Path.GetFullPath(stagingRoot);
        _launcher = launcher;
        // Each omitted path falls back to the production configuration, and passing a value
        // overrides it.
        _bootstrapperExePath = bootstrapperExePath ?? SentinelUpdateProductionConfig.GetBootstrapperExePath();
        _appInstallDir = appInstallDir ?? SentinelUpdateProductionConfig.GetCanonicalAppDir();
        _serviceInstallDir = serviceInstallDir ?? SentinelUpdateProductionConfig.GetCanonicalServiceDir();
        _checkpointPath = checkpointPath ?? SentinelCheckpointStore.GetDefaultCheckpointPath();
    }

    public async Task<SentinelAtomicUpdateLaunchResult> LaunchAtomicUpdateAsync(
        SentinelStagedUpdate preparedUpdate,
        string appVersion,
        string serviceVersion,
        bool userConfirmed,
        CancellationToken cancellationToken = default)
    {
        // The checks run cheapest first, and each failure returns Started false with no checkpoint
        // path. Nothing is written to disk until every check passes.
        if (!userConfirmed)
        {
            return new SentinelAtomicUpdateLaunchResult(
                false,
                LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.Installation.non.confirmee.par.l.utilisateur"),
                CheckpointPath: null);
        }

        if (preparedUpdate is null)
        {
            return new SentinelAtomicUpdateLaunchResult(
                false,
                LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.Aucune.mise.a.jour.preparee"),
                CheckpointPath: null);
        }

        if (!File.Exists(_bootstrapperExePath))
        {
            return new SentinelAtomicUpdateLaunchResult(
                false,
                LocalizationService.Current.Get("UI.SentinelAtomicUpdateCoordinator.Bootstrapper.introuvable"),
                CheckpointPath: null);
        }

        string fullPackagePath;
        try
        {
            // GetFullPath resolves relative segments, so a path such as staging\..\x is judged by
            // where it really points. An invalid path is reported as a result rather than thrown.
            fullPackagePath = Path.GetFullPath(preparedUpdate.FilePath);
        }
        catch (Exception ex)
        {
            return new SentinelAtomicUpdateLaunchResult(
                false,
                LocalizationService.Current.Format("UI.SentinelUpdateInstallCoordinator.Chemin.de.staging.invalide.0", ex.Message),
                CheckpointPath: null);
        }

        if (!IsInsideStagingRoot(fullPackagePath))
        {
            return new SentinelAtomicUpdateLaunchResult(
                false,
                LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.L.installateur.prepare.est.hors.du.dossier.de.staging.Sent"),
                CheckpointPath: null);
        }

        if (!File.Exists(fullPackagePath))
        {
            return new SentinelAtomicUpdateLaunchResult(
                false,
                LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.L.installateur.prepare.est.introuvable"),
                CheckpointPath: null);
        }

        var fileInfo = new FileInfo(fullPackagePath);
        // A length mismatch fails fast, before the installer is hashed.
        if (fileInfo.Length != preparedUpdate.SizeBytes)
        {
            return new SentinelAtomicUpdateLaunchResult(
                false,
                LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.La.taille.de.l.installateur.a.change.depuis.sa.verificatio"),
                CheckpointPath: null);
        }

        bool hashVerified;
        try
        {
            hashVerified = await SentinelUpdateFileVerifier.VerifySha256Async(
                fullPackagePath,
                preparedUpdate.Sha256,
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of becoming an error result.
            throw;
        }
        catch (Exception ex)
        {
            return new SentinelAtomicUpdateLaunchResult(
                false,
                LocalizationService.Current.Format("UI.SentinelUpdateInstallCoordinator.Impossible.de.reverifier.l.installateur.0", ex.Message),
                CheckpointPath: null);
        }

        if (!hashVerified)
        {
            return new SentinelAtomicUpdateLaunchResult(
                false,
                LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.Le.SHA.256.de.l.installateur.a.change.depuis.sa.verificati"),
                CheckpointPath: null);
        }

        // Each launch gets a fresh 32-character hex id. The id is reused to name the two backup
        // directories with -app and -service suffixes, so each run has its own backups.
        var updateId = Guid.NewGuid().ToString("N");
        var checkpoint = new SentinelUpdateCheckpoint(
            UpdateId: updateId,
            CreatedAtUtc: DateTimeOffset.UtcNow,
            SourceVersion: "0.1.41",
            TargetAppVersion: appVersion,
            TargetServiceVersion: serviceVersion,
            PackagePath: fullPackagePath,
            PackageSha256: preparedUpdate.Sha256,
            PackageSizeBytes: preparedUpdate.SizeBytes,
            AppInstallDir: _appInstallDir,
            ServiceInstallDir: _serviceInstallDir,
            ServiceName: "EldeVoSentinel",
            AppProcessName: "EldeVo Sentinel.exe",
            AppBackupDir: SentinelUpdateProductionConfig.GetBackupDirectory(updateId + "-app"),
            ServiceBackupDir: SentinelUpdateProductionConfig.GetBackupDirectory(updateId + "-service"));

        try
        {
            // Failing here returns before the bootstrapper is staged or launched.
            SentinelCheckpointStore.Save(_checkpointPath, checkpoint);
        }
        catch (Exception ex)
        {
            return new SentinelAtomicUpdateLaunchResult(
                false,
                LocalizationService.Current.Format("UI.SentinelAtomicUpdateCoordinator.Impossible.d.ecrire.le.checkpoint.0", ex.Message),
                CheckpointPath: null);
        }

        // The bootstrapper is copied to the parent of the staging root, or to the root itself when
        // it has no parent. The staged copy, not the original, is what gets launched.
        var stagedBootstrapper = SentinelUpdateBootstrapperStaging.StageForLaunch(
            _bootstrapperExePath,
            Path.GetDirectoryName(_stagingRoot) ?? _stagingRoot);

        if (!_launcher.Launch(stagedBootstrapper, _checkpointPath, recover: false))
        {
            // The checkpoint already exists on disk at this point, so its path is returned
            // alongside the error.
            return new SentinelAtomicUpdateLaunchResult(
                false,
                LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.Windows.n.a.pas.demarre.l.installateur"),
                _checkpointPath);
        }

        return new SentinelAtomicUpdateLaunchResult(
            Started: true,
            Error: null,
            CheckpointPath: _checkpointPath);
    }

    /// <summary>
    /// Returns true only when candidatePath stays beneath stagingRoot after canonicalization,
    /// rejecting any parent-directory escape (../ or ..\).
    /// </summary>
    private bool IsInsideStagingRoot(string candidatePath)
    {
        // Examples with root C:\S: C:\S\p\x.exe gives p\x.exe and passes, and C:\T\x.exe gives
        // ..\T\x.exe and fails. D:\x.exe stays rooted and fails, while the root itself gives . and
        // passes.
        var relative = Path.GetRelativePath(_stagingRoot, candidatePath);
        if (Path.IsPathRooted(relative))
        {
            return false;
        }

        // Only a leading .. segment is rejected, so an entry named ..data directly under the root
        // still passes.
        if (string.Equals(relative, "..", StringComparison.Ordinal) ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
        {
            return false;
        }

        return true;
    }
}
