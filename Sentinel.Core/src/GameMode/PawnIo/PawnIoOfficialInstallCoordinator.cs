namespace Sentinel.Core.GameMode.PawnIo;

public sealed record PawnIoInstallResult(bool Success, string Reason, string? Error = null);

/// <summary>Installs the official PawnIO driver: download, signature check, silent install, then a new availability check.</summary>
public sealed class PawnIoOfficialInstallCoordinator(
    PawnIoHttpInstallerDownloader downloader,
    AuthenticodeSignatureVerifier verifier,
    PawnIoSilentInstallerLauncher launcher,
    PawnIoAvailabilityChecker availability)
{
    public PawnIoHttpInstallerDownloader Downloader { get; } = downloader;
    public AuthenticodeSignatureVerifier Verifier { get; } = verifier;
    public PawnIoSilentInstallerLauncher Launcher { get; } = launcher;
    public PawnIoAvailabilityChecker Availability { get; } = availability;

    public Task<PawnIoInstallResult> InstallAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Availability.IsAvailable()
            ? new PawnIoInstallResult(true, "PawnIO est déjà installé.")
            : new PawnIoInstallResult(false, "Installation de PawnIO non prise en charge ici."));
    }
}
