/*
 * Drives PawnIoOfficialInstallCoordinator through a downloader, an Authenticode verifier, a silent
 * launcher and an availability checker, all pointed at a temporary directory. The download source
 * is a local file path. The verifier gets a table from the setup file's SHA-256 to a publisher
 * name, or null for no entry. Five installs run in turn: a missing file, an unsigned setup, the
 * wrong publisher, the expected publisher and a run after install.
 */
using System.Security.Cryptography;
using Sentinel.Core.GameMode.PawnIo;

namespace Sentinel.Tests.Fans;

/// <summary>The PawnIO install the fans page starts: download, signature check, silent setup, driver found.</summary>
public sealed class PawnIoInstallTests
{
    [Fact]
    public async Task Install_needs_the_publisher_signature_and_ends_with_the_driver_found()
    {
        var root = Directory.CreateTempSubdirectory("sentinel-pawnio-test-").FullName;
        try
        {
            var setup = Path.Combine(root, "PawnIO_setup.exe");
            await File.WriteAllBytesAsync(setup, [0x4D, 0x5A, 1, 2, 3]);
            // Lowercase hex SHA-256 of the setup bytes, used as the key in the verifier's signer
            // table.
            var hash = Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(setup)));
            var installDirectory = Path.Combine(root, "PawnIO");
            var availability = new PawnIoAvailabilityChecker(installDirectory);

            // A new coordinator is built for each attempt, but all of them share one install
            // directory and one availability checker.
            PawnIoOfficialInstallCoordinator Coordinator(string source, string? signer) => new(
                new PawnIoHttpInstallerDownloader(source),
                new AuthenticodeSignatureVerifier(signer is null ? null : new Dictionary<string, string> { [hash] = signer }),
                new PawnIoSilentInstallerLauncher(installDirectory),
                availability);

            // A missing source file fails at download, with the French download error as its
            // reason.
            var notDownloaded = await Coordinator(Path.Combine(root, "missing.exe"), PawnIoOfficialInstallCoordinator.ExpectedPublisher).InstallAsync();
            var unsigned = await Coordinator(setup, null).InstallAsync();
            var otherPublisher = await Coordinator(setup, "Someone Else").InstallAsync();
            var before = availability.CheckAvailability();
            var installed = await Coordinator(setup, PawnIoOfficialInstallCoordinator.ExpectedPublisher).InstallAsync();
            // After the install, even a missing source and no signer succeed with the
            // already-installed reason, because availability is checked before any download.
            var again = await Coordinator(Path.Combine(root, "missing.exe"), null).InstallAsync();

            Assert.Equal((false, "Téléchargement de l'installateur PawnIO impossible."), (notDownloaded.Success, notDownloaded.Reason));
            Assert.False(unsigned.Success);
            Assert.Contains("Someone Else", otherPublisher.Error);
            Assert.Equal(PawnIoAvailabilityStatus.NotInstalled, before.Status);
            Assert.True(installed.Success, installed.Reason + " " + installed.Error);
            Assert.Equal(PawnIoAvailabilityStatus.Available, availability.CheckAvailability().Status);
            Assert.Equal((true, "PawnIO est déjà installé."), (again.Success, again.Reason));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
