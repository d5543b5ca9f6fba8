// Stands in for the Sentinel licence server (accounts, licence keys, device seats): it holds no account and no key, so it refuses every sign-in, activation and device request.
namespace Sentinel.Core.Licensing;

public sealed record SentinelLicenseServerDevice(
    string DeviceId,
    string MachineName,
    DateTimeOffset ActivatedAtUtc,
    DateTimeOffset LastSeenAtUtc,
    bool Active);

/// <summary>ErrorCode is set when the server refused: invalid-request, invalid-credentials, unknown-key or not-signed-in.</summary>
public sealed record SentinelLicenseServerAnswer(
    bool Accepted,
    string? ErrorCode,
    string? SessionToken = null,
    string? Plan = null,
    bool Owner = false,
    int SeatLimit = 0,
    IReadOnlyList<SentinelLicenseServerDevice>? Devices = null);

public sealed class SentinelLicenseServer
{
    public Task<SentinelLicenseServerAnswer> SignInAsync(string email, string password, string deviceId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(string.IsNullOrWhiteSpace(email) || !email.Contains('@') || string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(deviceId)
            ? Refused("invalid-request")
            : Refused("invalid-credentials"));
    }

    public Task<SentinelLicenseServerAnswer> ActivateAsync(string licenseKey, string deviceId, string machineName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(deviceId)
            ? Refused("invalid-request")
            : Refused("unknown-key"));
    }

    public Task<SentinelLicenseServerAnswer> ListDevicesAsync(string? sessionToken, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Refused("not-signed-in"));
    }

    public Task<SentinelLicenseServerAnswer> DeactivateAsync(string? sessionToken, string deviceId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Refused("not-signed-in"));
    }

    /// <summary>It opened no session, so there is none to end.</summary>
    public Task<SentinelLicenseServerAnswer> SignOutAsync(string? sessionToken, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Refused("not-signed-in"));
    }

    private static SentinelLicenseServerAnswer Refused(string errorCode) => new(false, errorCode);
}
