/*
 * Decides whether a served update manifest can be acted on and whether it offers a newer version.
 * The verifier parses the outer document and checks the key id and the ECDSA signature over the
 * raw payload bytes. Only then does it deserialize the payload and check its fields against the
 * allowed hosts and the current time. Its result keeps a bad signature (CryptographicallyValid
 * false) apart from a signed but unusable manifest (true, with ManifestValid false). The policy
 * then compares the verified version with the running one, and both are normalized so that missing
 * parts count as zero.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Sentinel.Core.Updating;

/// <summary>
/// The manifest document as served: <c>Payload</c> is the base64 UTF-8 JSON of a
/// <see cref="SentinelUpdateManifest"/>, <c>Signature</c> the base64 ECDSA P-256/SHA-256 signature
/// (IEEE P1363) of those bytes by the key <c>KeyId</c>.
/// </summary>
public sealed record SentinelSignedUpdateManifest(string? KeyId, string? Payload, string? Signature);

/// <summary>One release: its version and the package (a zip with <c>App/</c> and <c>Service/</c>) to download.</summary>
public sealed record SentinelUpdateManifest(
    string Version,
    bool Mandatory,
    string InstallerUrl,
    string Sha256,
    long SizeBytes,
    DateTimeOffset? ExpiresAtUtc = null);

/// <summary>
/// CryptographicallyValid is true once the signature has held, even if the content was then
/// refused. Manifest is set only when both flags are true, and Error only when ManifestValid is
/// false.
/// </summary>
public sealed record SentinelUpdateManifestVerificationResult(
    bool CryptographicallyValid,
    bool ManifestValid,
    SentinelUpdateManifest? Manifest,
    string? Error);

/// <summary>
/// Checks the manifest's signature against the one trusted key, then its content: nothing in the
/// payload is read before the signature holds.
/// </summary>
public sealed class SentinelUpdateManifestVerifier
{
    /// <summary>No update package is larger than this.</summary>
    public const long MaximumPackageBytes = 2L * 1024 * 1024 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly string _keyId;
    private readonly string _publicKeyPem;
    private readonly IReadOnlyCollection<string> _installerHosts;

    /// <summary>
    /// The PEM text is kept as given and parsed again on each signature check, so a malformed key
    /// shows up as a refused signature rather than as an error here.
    /// </summary>
    public SentinelUpdateManifestVerifier(string keyId, string publicKeyPem, IReadOnlyCollection<string> installerHosts)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPem);
        ArgumentNullException.ThrowIfNull(installerHosts);
        _keyId = keyId;
        _publicKeyPem = publicKeyPem;
        _installerHosts = installerHosts;
    }

    public SentinelUpdateManifestVerificationResult Verify(ReadOnlySpan<byte> document, DateTimeOffset now)
    {
        byte[] payload;
        byte[] signature;
        SentinelSignedUpdateManifest? signed;
        try
        {
            signed = JsonSerializer.Deserialize<SentinelSignedUpdateManifest>(document, JsonOptions);
            // A missing Payload or Signature decodes from the empty string to an empty array,
            // which the length test below reports as "not signed". A document that is JSON null
            // gives a null record with the same outcome.
            payload = Convert.FromBase64String(signed?.Payload ?? string.Empty);
            signature = Convert.FromBase64String(signed?.Signature ?? string.Empty);
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            return Refused(false, "The update manifest is not a signed manifest.");
        }

        if (signed is null || payload.Length == 0 || signature.Length == 0)
        {
            return Refused(false, "The update manifest is not signed.");
        }

        // The key id is compared ordinally, so it must also match in case.
        if (!string.Equals(signed.KeyId, _keyId, StringComparison.Ordinal))
        {
            return Refused(false, "The update manifest is signed with an unknown key.");
        }

        if (!VerifySignature(payload, signature))
        {
            return Refused(false, "The update manifest signature is invalid.");
        }

        SentinelUpdateManifest? manifest;
        try
        {
            // The payload is deserialized only now, after the signature over its exact bytes has
            // held; from here on, each refusal reports CryptographicallyValid as true.
            manifest = JsonSerializer.Deserialize<SentinelUpdateManifest>(payload, JsonOptions);
        }
        catch (JsonException)
        {
            return Refused(true, "The signed update manifest cannot be read.");
        }

        var problem = manifest is null ? "The signed update manifest is empty." : FindProblem(manifest, now);
        // On success the digest is upper-cased, giving one canonical form that matches the hex
        // Convert.ToHexString produces when a download is hashed.
        return problem is null
            ? new SentinelUpdateManifestVerificationResult(true, true, manifest! with { Sha256 = manifest.Sha256.ToUpperInvariant() }, null)
            : Refused(true, problem);
    }

    /// <summary>An https address whose host is allowed; plain http only on this machine's loopback.</summary>
    public static bool IsAllowedAddress(Uri? uri, IReadOnlyCollection<string> hosts)
        => uri is { IsAbsoluteUri: true }
           && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
           && hosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the first failed check's message, or null. The checks run in order: version, package
    /// address, digest, size, expiry. The version is only checked for presence here, and its form
    /// is left to SentinelUpdatePolicy.
    /// </summary>
    private string? FindProblem(SentinelUpdateManifest manifest, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(manifest.Version))
        {
            return "The update manifest names no version.";
        }

        // The address must parse as absolute and pass IsAllowedAddress, so plain http is accepted
        // only for a loopback host that is also in the list.
        if (!Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var installer) || !IsAllowedAddress(installer, _installerHosts))
        {
            return "The update package address is not on an allowed host.";
        }

        // Exactly 64 ASCII hex characters in either case, the length of a SHA-256 digest in hex; a
        // null Sha256 fails the pattern.
        if (manifest.Sha256 is not { Length: 64 } || !manifest.Sha256.All(char.IsAsciiHexDigit))
        {
            return "The update manifest carries no valid SHA-256.";
        }

        // Accepted sizes run from 1 byte to 2 GiB (2,147,483,648 bytes) inclusive.
        if (manifest.SizeBytes <= 0 || manifest.SizeBytes > MaximumPackageBytes)
        {
            return "The update package size in the manifest is invalid.";
        }

        // Expiry is inclusive: with ExpiresAtUtc at 12:00 and now exactly 12:00, the manifest is
        // already expired. Without ExpiresAtUtc it never expires.
        return manifest.ExpiresAtUtc is { } expires && now >= expires ? "The update manifest has expired." : null;
    }

    private bool VerifySignature(byte[] payload, byte[] signature)
    {
        try
        {
            // A fresh key is built from the PEM on each call and disposed afterwards. A bad PEM
            // throws ArgumentException or CryptographicException, which the catch below turns into
            // a failed check.
            using var key = ECDsa.Create();
            key.ImportFromPem(_publicKeyPem);
            // Only a 256-bit key is accepted. VerifyData reads the signature in its default IEEE
            // P1363 form (r then s, 64 bytes for P-256).
            return key.KeySize == 256 && key.VerifyData(payload, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// A refusal never carries a manifest and always has ManifestValid false. signatureValid tells
    /// the caller whether the failure came before or after the signature held.
    /// </summary>
    private static SentinelUpdateManifestVerificationResult Refused(bool signatureValid, string error)
        => new(signatureValid, false, null, error);
}

public enum SentinelUpdateDecisionKind
{
    UpToDate,
    UpdateAvailable,
    InvalidCurrentVersion,
    InvalidManifestVersion
}

public sealed record SentinelUpdateDecision(SentinelUpdateDecisionKind Kind)
{
    public bool IsUpdateAvailable => Kind == SentinelUpdateDecisionKind.UpdateAvailable;
}

/// <summary>Whether a manifest offers a newer version than the one running.</summary>
public static class SentinelUpdatePolicy
{
    public static SentinelUpdateDecision Evaluate(string currentVersion, SentinelUpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (!TryParseVersion(currentVersion, out var current))
        {
            return new SentinelUpdateDecision(SentinelUpdateDecisionKind.InvalidCurrentVersion);
        }

        if (!TryParseVersion(manifest.Version, out var offered))
        {
            return new SentinelUpdateDecision(SentinelUpdateDecisionKind.InvalidManifestVersion);
        }

        // Only a strictly greater version counts. An equal or older offered version is UpToDate,
        // so a downgrade is never proposed.
        return new SentinelUpdateDecision(offered > current ? SentinelUpdateDecisionKind.UpdateAvailable : SentinelUpdateDecisionKind.UpToDate);
    }

    /// <summary>"0.1.41" and "0.1.41.0" are the same version: missing parts count as 0.</summary>
    public static bool TryParseVersion(string? text, out Version version)
    {
        // Assigned even on failure, as an out parameter must be.
        version = new Version();
        // Surrounding spaces are trimmed away. Version.TryParse refuses null, a single part such
        // as "1", and more than four parts.
        if (!Version.TryParse(text?.Trim(), out var parsed))
        {
            return false;
        }

        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }
}
