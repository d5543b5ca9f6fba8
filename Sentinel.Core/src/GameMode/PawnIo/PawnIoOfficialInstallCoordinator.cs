/*
 * Checks whether the PawnIO driver is installed at a usable version and installs it when it is
 * not. The checker looks for the driver's library in an install folder and compares the library's
 * file version with a minimum. The coordinator runs a fixed sequence in which each step gates the
 * next: check, download to a fresh temporary folder, signature check, silent launch, then check
 * again. The first step that fails ends the sequence with a failure result.
 */
using System.Diagnostics;

namespace Sentinel.Core.GameMode.PawnIo;

public enum PawnIoAvailabilityStatus
{
    Available,
    NotInstalled,
    IncompatibleVersion
}

public sealed record PawnIoAvailabilityCheck(PawnIoAvailabilityStatus Status, string? Version, string Reason);

public interface IPawnIoAvailabilitySource
{
    PawnIoAvailabilityCheck CheckAvailability();
}

/// <summary>
/// Finds the PawnIO driver by the library its installer places in its folder, and refuses a
/// version older than the one Sentinel needs (a library without a readable version is accepted).
/// </summary>
public sealed class PawnIoAvailabilityChecker(string? installDirectory = null) : IPawnIoAvailabilitySource
{
    public const string LibraryFileName = "PawnIOLib.dll";
    public static readonly Version MinimumVersion = new(2, 0);

    public static string DefaultInstallDirectory
    {
        get
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // When the Program Files path comes back empty, the common application data folder is
            // used instead.
            return Path.Combine(string.IsNullOrEmpty(programFiles)
                ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                : programFiles, "PawnIO");
        }
    }

    public string InstallDirectory { get; } = installDirectory ?? DefaultInstallDirectory;

    public PawnIoAvailabilityCheck CheckAvailability()
    {
        var library = Path.Combine(InstallDirectory, LibraryFileName);
        if (!File.Exists(library)) return new(PawnIoAvailabilityStatus.NotInstalled, null, "PawnIO n'est pas installé.");
        var text = FileVersionInfo.GetVersionInfo(library).FileVersion;
        if (!Version.TryParse(text, out var version)) return new(PawnIoAvailabilityStatus.Available, null, "PawnIO est installé.");
        return version < MinimumVersion
            ? new(PawnIoAvailabilityStatus.IncompatibleVersion, text, $"PawnIO {text} est trop ancien (version {MinimumVersion} au moins).")
            : new(PawnIoAvailabilityStatus.Available, text, $"PawnIO {text} est installé.");
    }

    public bool IsAvailable() => CheckAvailability().Status == PawnIoAvailabilityStatus.Available;
}

public sealed record PawnIoInstallResult(bool Success, string Reason, string? Error = null);

public sealed record PawnIoDownloadResult(bool Success, string? FilePath, string? Error = null);

public sealed record AuthenticodeVerificationResult(bool Valid, string? Signer, string Reason);

/// <summary>
/// Installs the official PawnIO driver: download into a staging folder of its own, check the
/// installer's signature against its publisher, run it silently, then check the driver again.
/// The staging folder is removed whatever the outcome.
/// </summary>
public sealed class PawnIoOfficialInstallCoordinator(
    PawnIoHttpInstallerDownloader downloader,
    AuthenticodeSignatureVerifier verifier,
    PawnIoSilentInstallerLauncher launcher,
    IPawnIoAvailabilitySource availability)
{
    public const string ExpectedPublisher = "Jorun Vale";

    /// <summary>The setup's exit code for a success that needs a restart.</summary>
    private const int RestartRequired = 3010;

    public async Task<PawnIoInstallResult> InstallAsync(CancellationToken cancellationToken = default)
    {
        // Only Available skips the install; NotInstalled and IncompatibleVersion both go on to the
        // download.
        if (availability.CheckAvailability().Status == PawnIoAvailabilityStatus.Available)
        {
            return new(true, "PawnIO est déjà installé.");
        }

        // A new, uniquely named folder on each call, so files from another run cannot be picked
        // up.
        var staging = Directory.CreateTempSubdirectory("sentinel-pawnio-").FullName;
        try
        {
            var download = await downloader.DownloadAsync(staging, cancellationToken).ConfigureAwait(false);
            if (!download.Success || download.FilePath is null)
            {
                return new(false, "Téléchargement de l'installateur PawnIO impossible.", download.Error);
            }

            // Verified before launch; a result that is not Valid returns here, and the downloaded
            // file is never run.
            var signature = verifier.Verify(download.FilePath, ExpectedPublisher);
            if (!signature.Valid)
            {
                return new(false, "Installateur PawnIO refusé : signature non valide.", signature.Reason);
            }

            var exitCode = await launcher.LaunchAsync(download.FilePath, cancellationToken).ConfigureAwait(false);
            // 3010 counts as a success as well; any other nonzero code fails.
            if (exitCode is not (0 or RestartRequired))
            {
                return new(false, $"L'installation de PawnIO a échoué (code {exitCode}).");
            }

            // The exit code alone is not relied on: the library must be found at a usable version
            // afterwards.
            var after = availability.CheckAvailability();
            if (after.Status != PawnIoAvailabilityStatus.Available)
            {
                return new(false, "PawnIO n'est pas détecté après l'installation.", after.Reason);
            }

            return new(true, exitCode == RestartRequired ? "PawnIO installé ; redémarrez le PC pour l'activer." : "PawnIO installé.");
        }
        finally
        {
            // Cleanup runs on success, failure and cancellation; IO and access errors are
            // swallowed so they cannot replace the result or the exception already leaving the
            // method.
            try
            {
                Directory.Delete(staging, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
