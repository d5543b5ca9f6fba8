/*
 * Checks that a staged installer file is still the one verified earlier, then starts it elevated
 * through a process launcher. The coordinator runs its checks in a fixed order: user confirmation,
 * a non-null staged update, path resolution, containment in the staging root, an .exe or .msi
 * extension, existence, byte size and SHA-256. The first check that fails returns a not-started
 * result with a message. Once every check passes, the injected launcher checks the extension again
 * and starts the file directly or through msiexec. Failures come back as result records rather
 * than exceptions, except cancellation during hashing, which propagates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Sentinel.Core.Updating;
using Sentinel.App.Localization;

namespace Sentinel.App.Updating;

/// <summary>
/// Résultat d'une tentative d'installation de mise à jour.
/// </summary>
public sealed record SentinelUpdateInstallAttempt(
    SentinelUpdateAttemptResult Result,
    string? Message = null)
{
    /// <summary>
    /// Only the failed outcome carries a message; the shared Started, Cancelled and Deferred
    /// instances all have a null message.
    /// </summary>
    public static SentinelUpdateInstallAttempt Failed(string message)
        => new(SentinelUpdateAttemptResult.Failed, message);

    public static SentinelUpdateInstallAttempt Started { get; } =
        new(SentinelUpdateAttemptResult.Started, null);

    public static SentinelUpdateInstallAttempt Cancelled { get; } =
        new(SentinelUpdateAttemptResult.Cancelled, null);

    /// <summary>An automatic install put off for now (a game session or tuning in the way); a later tick tries again.</summary>
    public static SentinelUpdateInstallAttempt Deferred { get; } =
        new(SentinelUpdateAttemptResult.Deferred, null);
}

public enum SentinelUpdateAttemptResult
{
    Started,
    Failed,
    Cancelled,
    Deferred
}

/// <summary>
/// The update dialog's action: prepare with progress, call <c>reportInstalling</c> once the
/// install itself begins, and say how the attempt ended.
/// </summary>
public delegate Task<SentinelUpdateInstallAttempt> SentinelUpdateDialogAction(
    IProgress<SentinelDownloadProgress> progress,
    Action reportInstalling,
    CancellationToken cancellationToken);

/// <summary>
/// Résultat du lancement d'un installateur, sans ouvrir de fenêtre ni importer d'UI.
/// </summary>
/// <param name="Started">True si Process.Start a retourné une instance.</param>
/// <param name="Error">Message non technique en cas d'échec.</param>
/// <param name="ProcessId">Identifiant du process si disponible.</param>
public sealed record SentinelInstallerLaunchResult(
    bool Started,
    string? Error,
    int? ProcessId);

/// <summary>
/// Abstraction du lancement process pour les tests.
/// </summary>
public interface ISentinelInstallerProcessLauncher
{
    /// <summary>
    /// The coordinator returns this result to its caller unchanged, so a launcher reports its own
    /// failures through Started and Error.
    /// </summary>
    SentinelInstallerLaunchResult Launch(string installerPath);
}

/// <summary>
/// Lance un installateur déjà préparé et validé.
/// Aucune exécution de script arbitraire.
/// </summary>
public sealed class SentinelInstallerProcessLauncher : ISentinelInstallerProcessLauncher
{
    public SentinelInstallerLaunchResult Launch(string installerPath)
    {
        // A blank path throws here instead of producing a failed result like the other cases.
        ArgumentException.ThrowIfNullOrWhiteSpace(installerPath);

        string extension = Path.GetExtension(installerPath);
        ProcessStartInfo startInfo;

        // The comparison ignores case, so "SETUP.EXE" is accepted.
        if (string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase))
        {
            // The runas verb only works with UseShellExecute set to true. The working directory
            // falls back to empty when the path has no parent folder.
            startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                WorkingDirectory = Path.GetDirectoryName(installerPath) ?? string.Empty,
                UseShellExecute = true,
                Verb = "runas"
            };
        }
        else if (string.Equals(extension, ".msi", StringComparison.OrdinalIgnoreCase))
        {
            // An .msi file is not executable on its own, so it is passed to msiexec with /i. The
            // path is quoted so that a folder name with spaces stays a single argument.
            startInfo = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = "/i " + QuoteArgument(installerPath),
                WorkingDirectory = Path.GetDirectoryName(installerPath) ?? string.Empty,
                UseShellExecute = true,
                Verb = "runas"
            };
        }
        else
        {
            return new SentinelInstallerLaunchResult(
                Started: false,
                Error: LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.Extension.d.installateur.non.autorisee"),
                ProcessId: null);
        }

        try
        {
            // With shell execution, Process.Start can return null when no new process is created.
            // That case is reported as a failure with no process id.
            Process? process = Process.Start(startInfo);
            if (process is null)
            {
                return new SentinelInstallerLaunchResult(
                    Started: false,
                    Error: LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.Windows.n.a.pas.demarre.l.installateur"),
                    ProcessId: null);
            }

            return new SentinelInstallerLaunchResult(
                Started: true,
                Error: null,
                ProcessId: process.Id);
        }
        catch (Exception ex)
        {
            // Any start failure ends up here, including a declined elevation prompt. Unlike the
            // other errors, the exception text is returned as is, without localization.
            return new SentinelInstallerLaunchResult(
                Started: false,
                Error: ex.Message,
                ProcessId: null);
        }
    }

    /// <summary>
    /// For example, C:\My Files\setup.msi becomes "C:\My Files\setup.msi", and any embedded double
    /// quote is escaped as \".
    /// </summary>
    private static string QuoteArgument(string value)
        => "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
}

/// <summary>
/// Contrôle qu'une mise à jour a bien été préparée dans le staging,
/// puis lance l'installateur seulement avec confirmation explicite.
/// </summary>
public sealed class SentinelUpdateInstallCoordinator
{
    /// <summary>
    /// This is stored as a full path so it compares consistently with the full candidate path in
    /// IsInsideStagingRoot.
    /// </summary>
    private readonly string _stagingRoot;
    private readonly ISentinelInstallerProcessLauncher _launcher;

    public SentinelUpdateInstallCoordinator(string stagingRoot, ISentinelInstallerProcessLauncher launcher)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);
        ArgumentNullException.ThrowIfNull(launcher);

        _stagingRoot = Path.GetFullPath(stagingRoot);
        _launcher = launcher;
    }

    /// <summary>
    /// Relance la validation locale puis démarre l'installateur si tout est cohérent.
    /// </summary>
    public async Task<SentinelInstallerLaunchResult> LaunchPreparedUpdateAsync(
        SentinelStagedUpdate? preparedUpdate,
        bool userConfirmed,
        CancellationToken cancellationToken = default)
    {
        // Confirmation is checked before anything touches the file system, so an unconfirmed call
        // has no side effects.
        if (!userConfirmed)
        {
            return new SentinelInstallerLaunchResult(
                Started: false,
                Error: LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.Installation.non.confirmee.par.l.utilisateur"),
                ProcessId: null);
        }

        if (preparedUpdate is null)
        {
            return new SentinelInstallerLaunchResult(
                Started: false,
                Error: LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.Aucune.mise.a.jour.preparee"),
                ProcessId: null);
        }

        string fullPath;
        try
        {
            // GetFullPath can throw on a malformed path. The catch turns that into a failed result
            // carrying the exception text.
            fullPath = Path.GetFullPath(preparedUpdate.FilePath);
        }
        catch (Exception ex)
        {
            return new SentinelInstallerLaunchResult(
                Started: false,
                Error: LocalizationService.Current.Format("UI.SentinelUpdateInstallCoordinator.Chemin.de.staging.invalide.0", ex.Message),
                ProcessId: null);
        }

        // Containment is checked on the resolved path, so a path like staging\..\other\setup.exe
        // has already collapsed to a path outside the root and is rejected.
        if (!IsInsideStagingRoot(fullPath))
        {
            return new SentinelInstallerLaunchResult(
                Started: false,
                Error: LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.L.installateur.prepare.est.hors.du.dossier.de.staging.Sent"),
                ProcessId: null);
        }

        string extension = Path.GetExtension(fullPath);
        if (!string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".msi", StringComparison.OrdinalIgnoreCase))
        {
            return new SentinelInstallerLaunchResult(
                Started: false,
                Error: LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.Extension.d.installateur.non.autorisee"),
                ProcessId: null);
        }

        if (!File.Exists(fullPath))
        {
            return new SentinelInstallerLaunchResult(
                Started: false,
                Error: LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.L.installateur.prepare.est.introuvable"),
                ProcessId: null);
        }

        var fileInfo = new FileInfo(fullPath);
        // Comparing sizes is cheap and catches most changed files before the full hash is read.
        if (fileInfo.Length != preparedUpdate.SizeBytes)
        {
            return new SentinelInstallerLaunchResult(
                Started: false,
                Error: LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.La.taille.de.l.installateur.a.change.depuis.sa.verificatio"),
                ProcessId: null);
        }

        bool shaOk;
        try
        {
            shaOk = await SentinelUpdateFileVerifier.VerifySha256Async(
                fullPath,
                preparedUpdate.Sha256,
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it as cancellation, not as an installer
            // failure.
            throw;
        }
        catch (Exception ex)
        {
            return new SentinelInstallerLaunchResult(
                Started: false,
                Error: LocalizationService.Current.Format("UI.SentinelUpdateInstallCoordinator.Impossible.de.reverifier.l.installateur.0", ex.Message),
                ProcessId: null);
        }

        if (!shaOk)
        {
            return new SentinelInstallerLaunchResult(
                Started: false,
                Error: LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.Le.SHA.256.de.l.installateur.a.change.depuis.sa.verificati"),
                ProcessId: null);
        }

        // The resolved full path is launched, not the stored FilePath, so the launcher runs the
        // same file that was checked.
        return _launcher.Launch(fullPath);
    }

    private bool IsInsideStagingRoot(string candidatePath)
    {
        // With root C:\S, the candidate C:\S\v1\setup.exe gives "v1\setup.exe", which is accepted.
        // C:\Other\x.exe gives "..\Other\x.exe", which is rejected. A file on another drive comes
        // back as a rooted absolute path, which is also rejected. A name that merely starts with
        // "..", such as "..data\x.exe", passes because the checks require a separator after "..".
        string relative = Path.GetRelativePath(_stagingRoot, candidatePath);
        return !Path.IsPathRooted(relative)
               && !string.Equals(relative, "..", StringComparison.Ordinal)
               && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
               && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }
}
