// Stand-ins for the outside parts of the PawnIO install: the HTTPS download of the official setup, the Authenticode check and the elevated silent setup run.
using System.Security.Cryptography;

namespace Sentinel.Core.GameMode.PawnIo;

/// <summary>No network here: the "download" copies the setup from a local file (the given one, or the one beside the program).</summary>
public sealed class PawnIoHttpInstallerDownloader(string? sourceFile = null)
{
    public const string InstallerFileName = "PawnIO_setup.exe";

    public string SourceFile { get; } = sourceFile ?? Path.Combine(AppContext.BaseDirectory, InstallerFileName);

    public async Task<PawnIoDownloadResult> DownloadAsync(string destinationDirectory, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(SourceFile)) return new(false, null, "Pas d'accès réseau ici et aucun installateur local : " + SourceFile);
        var target = Path.Combine(destinationDirectory, InstallerFileName);
        await using (var source = File.OpenRead(SourceFile))
        await using (var destination = File.Create(target))
        {
            await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
        }

        return new(true, target);
    }
}

/// <summary>Knows a file's signer only from the SHA-256 it was given for it; any other file counts as unsigned.</summary>
public sealed class AuthenticodeSignatureVerifier(IReadOnlyDictionary<string, string>? signersBySha256 = null)
{
    private readonly IReadOnlyDictionary<string, string> _signers = signersBySha256 ?? new Dictionary<string, string>();

    public AuthenticodeVerificationResult Verify(string filePath, string expectedSigner)
    {
        if (!File.Exists(filePath)) return new(false, null, "Fichier introuvable : " + filePath);
        string hash;
        using (var stream = File.OpenRead(filePath))
        {
            hash = Convert.ToHexStringLower(SHA256.HashData(stream));
        }

        var signer = _signers.FirstOrDefault(pair => string.Equals(pair.Key, hash, StringComparison.OrdinalIgnoreCase)).Value;
        if (signer is null) return new(false, null, "Aucune signature Authenticode valide.");
        return string.Equals(signer, expectedSigner, StringComparison.OrdinalIgnoreCase)
            ? new(true, signer, "Signé par " + signer + ".")
            : new(false, signer, $"Signé par {signer}, et non par {expectedSigner}.");
    }
}

/// <summary>Runs the "setup": places the driver library where the availability check looks, and answers with the setup's exit code.</summary>
public sealed class PawnIoSilentInstallerLauncher(string? installDirectory = null)
{
    private const int FileNotFound = 2;
    private const int AccessDenied = 5;

    public string InstallDirectory { get; } = installDirectory ?? PawnIoAvailabilityChecker.DefaultInstallDirectory;

    public Task<int> LaunchAsync(string installerPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(installerPath)) return Task.FromResult(FileNotFound);
        try
        {
            Directory.CreateDirectory(InstallDirectory);
            File.Copy(installerPath, Path.Combine(InstallDirectory, PawnIoAvailabilityChecker.LibraryFileName), overwrite: true);
            return Task.FromResult(0);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(AccessDenied);
        }
    }
}
