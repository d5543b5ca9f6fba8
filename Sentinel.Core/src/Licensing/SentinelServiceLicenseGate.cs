using System.Security.Cryptography;
using System.Text;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Licensing;

public enum SentinelFeature
{
    PerformanceBoosterProfessional,
    FanGameBoost,
    FanManualMode,
    CustomFanCurves,
    AutomationBasic,
    PerformanceTestAdvanced,
    GpuLoadGenerator
}

/// <summary>
/// Answers whether the licence envelope stored for this device grants a feature at a given time.
/// No envelope ships with the product and envelope verification is not written yet, so every
/// feature answers locked.
/// </summary>
public sealed class SentinelServiceLicenseGate
{
    private readonly Func<string?> _deviceIdProvider;

    public SentinelServiceLicenseGate(string envelopePath, Func<string?> deviceIdProvider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(envelopePath);
        EnvelopePath = envelopePath;
        _deviceIdProvider = deviceIdProvider ?? throw new ArgumentNullException(nameof(deviceIdProvider));
    }

    public string EnvelopePath { get; }

    public string? GetDeviceId() => _deviceIdProvider();

    public bool CanUse(SentinelFeature feature, DateTimeOffset now) => false;
}

public sealed class SentinelLicenseIpcHandler(SentinelServiceLicenseGate gate) : SentinelIpcCommandHandler
{
    public SentinelServiceLicenseGate Gate { get; } = gate;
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
