/*
 * Brings an update onto disk. It fetches the manifest document within a size cap and hands its
 * bytes to SentinelUpdateManifestVerifier. Then, for a verified result, it streams the named
 * package into a version folder under staging. Each request is checked against the allowed hosts
 * before it is sent and again on the final address the response came from, so a redirect to
 * another host is refused. The package is hashed while it is written to a .partial file, and it
 * takes its final name only when its byte count and digest match the signed manifest.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Sentinel.Core.Updating;

public enum SentinelDownloadPhase
{
    Downloading,
    Verifying
}

/// <summary>TotalBytes is null while the size is unknown.</summary>
public sealed record SentinelDownloadProgress(long BytesReceived, long? TotalBytes, SentinelDownloadPhase Phase);

/// <summary>A package in staging whose size and SHA-256 matched the signed manifest.</summary>
public sealed record SentinelStagedUpdate(string FilePath, string Sha256, long SizeBytes, bool ReusedExistingFile);

/// <summary>
/// Fetches the signed manifest and downloads the package it names into staging. Only the allowed
/// hosts are contacted, also after a redirect; a package is kept only when its size and SHA-256 are
/// those the signed manifest gives.
/// </summary>
public sealed class SentinelUpdateTransport
{
    /// <summary>
    /// Cap of 256 KiB (262,144 bytes) for the manifest document, enforced both from Content-Length
    /// and while reading.
    /// </summary>
    private const int MaximumManifestBytes = 256 * 1024;
    private readonly HttpClient _http;
    private readonly Uri _manifestUri;
    private readonly IReadOnlyCollection<string> _manifestHosts;
    private readonly IReadOnlyCollection<string> _installerHosts;

    public SentinelUpdateTransport(
        HttpClient http,
        Uri manifestUri,
        IReadOnlyCollection<string> allowedManifestHosts,
        IReadOnlyCollection<string> allowedInstallerHosts)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(manifestUri);
        ArgumentNullException.ThrowIfNull(allowedManifestHosts);
        ArgumentNullException.ThrowIfNull(allowedInstallerHosts);
        _http = http;
        _manifestUri = manifestUri;
        _manifestHosts = allowedManifestHosts;
        _installerHosts = allowedInstallerHosts;
    }

    /// <summary>Transport and content failures come back as an unverified result with its error.</summary>
    public async Task<SentinelUpdateManifestVerificationResult> FetchAndVerifyManifestAsync(
        SentinelUpdateManifestVerifier verifier,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        // The configured address is checked before any request is sent.
        if (!SentinelUpdateManifestVerifier.IsAllowedAddress(_manifestUri, _manifestHosts))
        {
            return Unverified($"The manifest host {_manifestUri.Host} is not allowed.");
        }

        try
        {
            // ResponseHeadersRead lets the final address, status and announced length be checked
            // before any of the body is read.
            using var response = await _http.GetAsync(_manifestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // RequestMessage.RequestUri holds the address reached after any redirects the handler
            // followed.
            if (!SentinelUpdateManifestVerifier.IsAllowedAddress(response.RequestMessage?.RequestUri, _manifestHosts))
            {
                return Unverified("The manifest request was redirected to a host that is not allowed.");
            }

            if (!response.IsSuccessStatusCode)
            {
                return Unverified($"The update server answered {(int)response.StatusCode} for the manifest.");
            }

            // A missing Content-Length compares as false and passes; the limited copy below still
            // enforces the cap.
            if (response.Content.Headers.ContentLength > MaximumManifestBytes)
            {
                return Unverified("The update manifest is too large.");
            }

            await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var buffer = new MemoryStream();
            await CopyLimitedAsync(body, buffer, MaximumManifestBytes, cancellationToken);
            // GetBuffer avoids a copy. The span is cut to Length because the underlying array can
            // be larger than the data written.
            return verifier.Verify(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), now);
        }
        catch (HttpRequestException exception)
        {
            return Unverified($"The update server cannot be reached: {exception.Message}");
        }
        catch (InvalidDataException)
        {
            // Raised by CopyLimitedAsync when the body grows past the cap, whatever Content-Length
            // said.
            return Unverified("The update manifest is too large.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException while the caller's token is not cancelled is taken as the
            // HttpClient timeout; a cancellation by the caller propagates.
            return Unverified("The update server did not answer in time.");
        }
    }

    /// <summary>
    /// Stages the package as <c>staging/version/file</c>. A staged file that already matches is
    /// reused; otherwise it is downloaded to a <c>.partial</c> file that replaces it only once its
    /// size and hash are right. Throws on a refused host, a wrong size or a wrong hash.
    /// </summary>
    public async Task<SentinelStagedUpdate> DownloadInstallerToStagingAsync(
        SentinelUpdateManifestVerificationResult verified,
        string stagingDirectory,
        CancellationToken cancellationToken,
        IProgress<SentinelDownloadProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(verified);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingDirectory);
        // Both flags and the manifest are required, so a signed manifest whose content was refused
        // cannot be downloaded either.
        if (!verified.CryptographicallyValid || !verified.ManifestValid || verified.Manifest is not { } manifest)
        {
            throw new InvalidOperationException("Only a verified manifest can be downloaded.");
        }

        var source = new Uri(manifest.InstallerUrl, UriKind.Absolute);
        // The host is checked again because a result record can be built by anyone, not only by
        // the verifier.
        if (!SentinelUpdateManifestVerifier.IsAllowedAddress(source, _installerHosts))
        {
            throw new InvalidOperationException($"The package host {source.Host} is not allowed.");
        }

        // Both path segments go through SafeName. A version of ".." becomes "update", and an
        // address ending in "/" yields an empty file name and so the fallback
        // EldeVo-Sentinel-{version}.zip.
        var targetDirectory = Path.Combine(Path.GetFullPath(stagingDirectory), SafeName(manifest.Version, "update"));
        var targetPath = Path.Combine(targetDirectory, SafeName(Path.GetFileName(source.AbsolutePath), $"EldeVo-Sentinel-{manifest.Version}.zip"));
        // The cheap length test runs first, so a staged file of the wrong size is never hashed.
        if (File.Exists(targetPath)
            && new FileInfo(targetPath).Length == manifest.SizeBytes
            && await SentinelUpdateFileVerifier.VerifySha256Async(targetPath, manifest.Sha256, cancellationToken))
        {
            return new SentinelStagedUpdate(targetPath, manifest.Sha256, manifest.SizeBytes, ReusedExistingFile: true);
        }

        Directory.CreateDirectory(targetDirectory);
        // The download goes to a side file, so an interrupted or refused transfer never leaves a
        // file at targetPath that looks complete.
        var partialPath = targetPath + ".partial";
        try
        {
            var sha256 = await DownloadAsync(source, partialPath, manifest.SizeBytes, progress, cancellationToken);
            // The hash was computed while streaming, so the Verifying phase is only the comparison
            // that follows.
            progress?.Report(new SentinelDownloadProgress(manifest.SizeBytes, manifest.SizeBytes, SentinelDownloadPhase.Verifying));
            if (!string.Equals(sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The downloaded package SHA-256 differs from the signed manifest.");
            }

            // overwrite replaces a staged file that failed the reuse test above.
            File.Move(partialPath, targetPath, overwrite: true);
        }
        finally
        {
            // This also runs on success: after the move the partial file no longer exists, and
            // File.Delete of a missing file does nothing. On failure the incomplete file is
            // removed and the exception still propagates.
            File.Delete(partialPath);
        }

        return new SentinelStagedUpdate(targetPath, manifest.Sha256, manifest.SizeBytes, ReusedExistingFile: false);
    }

    /// <summary>Writes the body to <paramref name="path"/> and returns its SHA-256 (hex).</summary>
    private async Task<string> DownloadAsync(
        Uri source,
        string path,
        long expectedBytes,
        IProgress<SentinelDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, source);
        // no-cache asks intermediate caches to revalidate rather than serve a stored copy of the
        // package.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // Checked before EnsureSuccessStatusCode, so a redirect off the allowed hosts is reported
        // as such even when that host answered with an error.
        if (!SentinelUpdateManifestVerifier.IsAllowedAddress(response.RequestMessage?.RequestUri, _installerHosts))
        {
            throw new InvalidOperationException("The package request was redirected to a host that is not allowed.");
        }

        response.EnsureSuccessStatusCode();
        // An announced length that differs from the manifest fails before any byte is written; a
        // missing length is left to the counting below.
        if (response.Content.Headers.ContentLength is { } announced && announced != expectedBytes)
        {
            throw new InvalidDataException("The package size differs from the signed manifest.");
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var received = 0L;
        var buffer = new byte[81920];
        // FileMode.Create truncates any .partial left behind. Both streams close at the end of
        // this block, before the size check and before the caller moves or deletes the file.
        await using (var body = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            progress?.Report(new SentinelDownloadProgress(0, expectedBytes, SentinelDownloadPhase.Downloading));
            int read;
            while ((read = await body.ReadAsync(buffer, cancellationToken)) > 0)
            {
                received += read;
                // Tested before the chunk is hashed or written, so the file never holds more than
                // expectedBytes. With 1,000 expected and 900 received, a further 200-byte read
                // throws here.
                if (received > expectedBytes)
                {
                    throw new InvalidDataException("The package is larger than the signed manifest says.");
                }

                hash.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                progress?.Report(new SentinelDownloadProgress(received, expectedBytes, SentinelDownloadPhase.Downloading));
            }
        }

        // Catches a body that ended early, such as 900 of 1,000 bytes.
        if (received != expectedBytes)
        {
            throw new InvalidDataException("The package is smaller than the signed manifest says.");
        }

        // Upper-case hex; the caller compares it without regard to case.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Throws InvalidDataException as soon as one more chunk would pass limit. With limit 262,144,
    /// 250,000 bytes held and a 16,384-byte read, the total of 266,384 exceeds it; a body of
    /// exactly limit bytes passes.
    /// </summary>
    private static async Task CopyLimitedAsync(Stream source, Stream destination, long limit, CancellationToken cancellationToken)
    {
        var buffer = new byte[16384];
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            if (destination.Length + read > limit)
            {
                throw new InvalidDataException();
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
    }

    /// <summary>A single path segment: invalid characters, separators and dot-only names are refused.</summary>
    private static string SafeName(string? name, string fallback)
        => string.IsNullOrWhiteSpace(name) || name.Trim('.').Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('\\') || name.Contains(':')
            ? fallback
            : name;

    /// <summary>
    /// Transport failures report both flags false, the same as a bad signature.
    /// </summary>
    private static SentinelUpdateManifestVerificationResult Unverified(string error) => new(false, false, null, error);
}

public static class SentinelUpdateFileVerifier
{
    /// <summary>True when the file's SHA-256 is the expected hex digest (any case).</summary>
    public static async Task<bool> VerifySha256Async(string path, string expectedSha256, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // FileShare.Read lets other readers keep the file open while it is hashed.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        // The expected digest is trimmed first; a null one gives null, which compares unequal, so
        // the result is false.
        return string.Equals(actual, expectedSha256?.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
