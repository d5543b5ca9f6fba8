using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Licensing;

/// <summary>The features a licence envelope can grant (the service's and the app's).</summary>
public enum SentinelFeature
{
    FanGameBoost,
    FanManualMode,
    CustomFanCurves,
    AutomationBasic,
    PerformanceTestAdvanced,
    GpuLoadGenerator,
    CustomAutoClean,
    VolatileGpuLimit,
    GpuMaximumBoost,
    FanCurveControl,
    FanCurveEditing,
    FanControl,
    FanProfiles,
    StreamDeckIntegration
}

/// <summary>The first check an envelope failed, or Valid.</summary>
public enum SentinelLicenseEnvelopeState
{
    Missing,
    Invalid,
    SignatureInvalid,
    DeviceUnknown,
    WrongDevice,
    Expired,
    Valid
}

/// <summary>
/// The stored licence file: <c>Payload</c> is the base64 UTF-8 JSON of a <see cref="SentinelLicenseGrant"/>,
/// <c>Signature</c> the base64 ECDSA P-256/SHA-256 signature (IEEE P1363) of those bytes by the key <c>KeyId</c>.
/// </summary>
public sealed record SentinelLicenseEnvelope(string? KeyId, string? Payload, string? Signature);

public sealed record SentinelLicenseGrant(
    string? DeviceId,
    string? Plan,
    IReadOnlyList<string>? Features,
    DateTimeOffset? ExpiresAtUtc);

public sealed record SentinelServiceLicenseStatus(
    string? DeviceId,
    SentinelLicenseEnvelopeState EnvelopeState,
    string? Plan,
    DateTimeOffset? ExpiresAtUtc,
    IReadOnlyList<SentinelFeature> UnlockedFeatures);

/// <summary>
/// Answers whether the licence envelope stored for this device grants a feature at a given time.
/// The file and the device id are read on every call, so a new envelope applies without a restart.
/// An envelope counts only when a trusted key signed it, it names this device and it has not expired.
/// </summary>
public sealed class SentinelServiceLicenseGate
{
    /// <summary>
    /// The product's licence-signing public keys (PEM by key id). None ships with this build, so no
    /// envelope verifies and every licensed feature stays locked.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TrustedPublicKeys = new Dictionary<string, string>(StringComparer.Ordinal);

    private readonly Func<string?> _deviceIdProvider;

    public SentinelServiceLicenseGate(string envelopePath, Func<string?> deviceIdProvider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(envelopePath);
        EnvelopePath = envelopePath;
        _deviceIdProvider = deviceIdProvider ?? throw new ArgumentNullException(nameof(deviceIdProvider));
    }

    public string EnvelopePath { get; }

    public bool CanUse(SentinelFeature feature, DateTimeOffset now) => GetStatus(now).UnlockedFeatures.Contains(feature);

    public SentinelServiceLicenseStatus GetStatus(DateTimeOffset now)
    {
        var deviceId = _deviceIdProvider();
        var (state, grant) = Verify(deviceId, now);
        var features = state == SentinelLicenseEnvelopeState.Valid
            ? Enum.GetValues<SentinelFeature>().Where(feature => grant!.Features?.Contains(feature.ToString(), StringComparer.Ordinal) == true).ToArray()
            : [];
        return new SentinelServiceLicenseStatus(deviceId, state, grant?.Plan, grant?.ExpiresAtUtc, features);
    }

    private (SentinelLicenseEnvelopeState, SentinelLicenseGrant?) Verify(string? deviceId, DateTimeOffset now)
    {
        if (!File.Exists(EnvelopePath))
        {
            return (SentinelLicenseEnvelopeState.Missing, null);
        }

        byte[] payload;
        byte[] signature;
        SentinelLicenseEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<SentinelLicenseEnvelope>(File.ReadAllText(EnvelopePath), SentinelIpcProtocol.ReadOptions);
            payload = Convert.FromBase64String(envelope?.Payload ?? string.Empty);
            signature = Convert.FromBase64String(envelope?.Signature ?? string.Empty);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or IOException)
        {
            return (SentinelLicenseEnvelopeState.Invalid, null);
        }

        if (envelope is null || payload.Length == 0 || signature.Length == 0)
        {
            return (SentinelLicenseEnvelopeState.Invalid, null);
        }

        // Nothing in the payload is trusted before the signature is.
        if (envelope.KeyId is null || !TrustedPublicKeys.TryGetValue(envelope.KeyId, out var publicKeyPem) || !VerifySignature(publicKeyPem, payload, signature))
        {
            return (SentinelLicenseEnvelopeState.SignatureInvalid, null);
        }

        SentinelLicenseGrant? grant;
        try
        {
            grant = JsonSerializer.Deserialize<SentinelLicenseGrant>(payload, SentinelIpcProtocol.ReadOptions);
        }
        catch (JsonException)
        {
            return (SentinelLicenseEnvelopeState.Invalid, null);
        }

        if (grant is null || string.IsNullOrWhiteSpace(grant.DeviceId))
        {
            return (SentinelLicenseEnvelopeState.Invalid, null);
        }

        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return (SentinelLicenseEnvelopeState.DeviceUnknown, grant);
        }

        if (!string.Equals(grant.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            return (SentinelLicenseEnvelopeState.WrongDevice, grant);
        }

        return grant.ExpiresAtUtc is { } expires && now >= expires
            ? (SentinelLicenseEnvelopeState.Expired, grant)
            : (SentinelLicenseEnvelopeState.Valid, grant);
    }

    private static bool VerifySignature(string publicKeyPem, byte[] payload, byte[] signature)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        return key.VerifyData(payload, signature, HashAlgorithmName.SHA256);
    }
}

public static class SentinelLicenseCommands
{
    public const string Status = "license.status";
}

/// <summary>Serves the service's licence status: the device id, the envelope check and the features it unlocks.</summary>
public sealed class SentinelLicenseIpcHandler : SentinelIpcCommandHandler
{
    public SentinelLicenseIpcHandler(SentinelServiceLicenseGate gate)
    {
        ArgumentNullException.ThrowIfNull(gate);
        On(SentinelLicenseCommands.Status, _ => IpcResponse.Ok(gate.GetStatus(DateTimeOffset.UtcNow)));
    }
}

public sealed record SentinelDeviceIdentity(string DeviceId);

public static class SentinelDeviceIdentityService
{
    /// <summary>The device id: SHA-256 of the hardware fingerprint and the machine name, so a new name gives a new id.</summary>
    public static SentinelDeviceIdentity Create(string criticalFingerprint, string machineName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(criticalFingerprint);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(criticalFingerprint.Trim() + "|" + machineName.Trim().ToUpperInvariant()));
        return new SentinelDeviceIdentity(Convert.ToHexStringLower(bytes));
    }
}
