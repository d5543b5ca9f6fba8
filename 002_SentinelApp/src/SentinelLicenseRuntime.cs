/*
 * Keeps the app's licence view from two sources: a status read over IPC from the local service,
 * which alone decides which features unlock, and account answers from a licence server for
 * sign-in, key activation and device seats. Server actions go through AskServerAsync, which stores
 * an accepted answer, re-reads the service status and records a localized message through
 * Remember. GetUiState then builds the card from the stored status, the account and that last
 * message. Create starts a status read without waiting for it, so CanUse returns false until a
 * read succeeds.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Sentinel.Core;
using Sentinel.Core.Ipc;
using Sentinel.Core.Licensing;
using Sentinel.App.Localization;

namespace Sentinel.App;

internal sealed record SentinelDeviceView(
    string DeviceId,
    string MachineName,
    DateTimeOffset ActivatedAtUtc,
    DateTimeOffset LastSeenAtUtc,
    bool Active,
    bool IsCurrentDevice)
{
    /// <summary>
    /// The time is converted to local time and formatted with a pattern taken from localization.
    /// The current-PC label becomes an empty string for other devices.
    /// </summary>
    public string DisplayText =>
        LocalizationService.Current.Format(
            "UI.SentinelLicenseRuntime.0.1.2.Derniere.activite.3",
            MachineName,
            Active ? LocalizationService.Current.Get("UI.SentinelLicenseRuntime.ACTIF") : LocalizationService.Current.Get("UI.SentinelLicenseRuntime.DESACTIVE"),
            IsCurrentDevice ? LocalizationService.Current.Get("UI.SentinelLicenseRuntime.CE.PC") : string.Empty,
            LastSeenAtUtc.ToLocalTime().ToString(LocalizationService.Current.Get("UI.SentinelLicenseRuntime.dd.MM.yyyy.HH.mm")));
}

/// <summary>
/// A failed listing always carries no devices and zero counts. ActiveDevices counts the entries in
/// Devices that are active.
/// </summary>
internal sealed record SentinelDeviceListResult(
    bool Success,
    bool IsWarning,
    string Message,
    IReadOnlyList<SentinelDeviceView> Devices,
    int ActiveDevices,
    int SeatLimit);

/// <summary>What the account and licence card shows.</summary>
public sealed record SentinelLicenseUiState(
    string BadgeText,
    string PlanText,
    string StateText,
    string DevicesText,
    string AccessText,
    string StatusText,
    bool IsWarning,
    bool Owner,
    bool HasPro,
    bool CanManageDevices,
    bool CanDeactivateCurrentDevice,
    bool CanSignOut);

public sealed record SentinelLicenseActionResult(bool Success, bool IsWarning, string Message);

/// <summary>
/// The app's view of the licence. Features come only from the service's licence check (a signed
/// envelope for this device): <see cref="CanUse"/> answers from its last status. The account side
/// (sign-in, key activation, device seats) goes to the licence server.
/// </summary>
public sealed class SentinelLicenseRuntime
{
    /// <summary>
    /// Each status request to the service waits at most five seconds.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(5);
    private readonly SentinelLicenseServer _server;
    private readonly SentinelIpcClient _service;
    private readonly string _machineName;
    /// <summary>
    /// Stays null until the first successful status read. A failed read leaves the previous status
    /// in place.
    /// </summary>
    private SentinelServiceLicenseStatus? _status;
    /// <summary>
    /// Set by sign-in or key activation, merged into by device listing, and cleared by sign-out.
    /// SignedIn depends on its session token.
    /// </summary>
    private SentinelLicenseServerAnswer? _account;
    /// <summary>
    /// These are written only by Remember and feed the card's status text and warning flag.
    /// </summary>
    private string? _lastMessage;
    private bool _lastWarning;

    internal SentinelLicenseRuntime(SentinelLicenseServer server, SentinelIpcClient service, string machineName)
    {
        _server = server;
        _service = service;
        _machineName = machineName;
    }

    /// <summary>Starts reading the service's licence status, so features a licence grants unlock without opening the card.</summary>
    public static SentinelLicenseRuntime Create()
    {
        var runtime = new SentinelLicenseRuntime(new SentinelLicenseServer(), new SentinelIpcClient(SentinelProductNames.PipeName), Environment.MachineName);
        // The task is discarded. RefreshAsync catches every exception except OutOfMemoryException
        // and turns it into an "unavailable" message.
        _ = runtime.RefreshAsync();
        return runtime;
    }

    private bool SignedIn => _account?.SessionToken is not null;

    /// <summary>
    /// A valid envelope that unlocks zero features still counts as free.
    /// </summary>
    private bool HasPro => _status is { EnvelopeState: SentinelLicenseEnvelopeState.Valid, UnlockedFeatures.Count: > 0 };

    /// <summary>
    /// A feature listed under an envelope in any state other than Valid is refused.
    /// </summary>
    public bool CanUse(SentinelFeature feature)
        => _status is { EnvelopeState: SentinelLicenseEnvelopeState.Valid } status && status.UnlockedFeatures.Contains(feature);

    public SentinelLicenseUiState GetUiState()
    {
        var text = LocalizationService.Current;
        var hasPro = HasPro;
        // For example, three unlocked features give the Pro access text formatted with 3.
        var access = hasPro
            ? text.Format("UI.SentinelLicenseRuntime.Access.Pro", _status!.UnlockedFeatures.Count)
            : text.Get("UI.SentinelLicenseRuntime.Access.Free");
        return new SentinelLicenseUiState(
            text.Get(hasPro ? "UI.SentinelLicenseRuntime.Badge.Pro" : "UI.SentinelLicenseRuntime.Badge.Free"),
            hasPro ? _status!.Plan ?? text.Get("UI.SentinelLicenseRuntime.Plan.Pro") : text.Get("UI.SentinelLicenseRuntime.Plan.Free"),
            text.Get("UI.SentinelLicenseRuntime.State." + (_status?.EnvelopeState.ToString() ?? "Unknown")),
            _account is { SeatLimit: > 0 } account
                ? text.Format("UI.SentinelLicenseRuntime.Devices", account.Devices?.Count(device => device.Active) ?? 0, account.SeatLimit)
                : text.Get("UI.SentinelLicenseRuntime.Devices.None"),
            access,
            _lastMessage ?? (hasPro ? access : text.Get("UI.SentinelLicenseRuntime.Status.SignIn")),
            _lastWarning,
            _account?.Owner ?? false,
            hasPro,
            CanManageDevices: SignedIn,
            CanDeactivateCurrentDevice: SignedIn && hasPro,
            CanSignOut: SignedIn);
    }

    /// <summary>Reads the service's licence status (device id, envelope check, unlocked features).</summary>
    public async Task<SentinelLicenseActionResult> RefreshAsync()
    {
        try
        {
            var response = await _service.SendAsync(SentinelIpcProtocol.CreateRequest(SentinelLicenseCommands.Status), ServiceTimeout);
            // A failed response, a missing payload or a payload that does not deserialize all fall
            // through to the "unavailable" result.
            if (response.Success && response.Payload is { } payload
                && payload.Deserialize<SentinelServiceLicenseStatus>(SentinelIpcProtocol.ReadOptions) is { } status)
            {
                _status = status;
                // A successful read is still flagged as a warning when no Pro features are
                // unlocked.
                return Remember(true, !HasPro, "UI.SentinelLicenseRuntime.State." + status.EnvelopeState);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }

        return Remember(false, true, "UI.SentinelLicenseRuntime.Status.Unavailable");
    }

    public Task<SentinelLicenseActionResult> LoginAsync(string email, string password)
        => AskServerAsync(() => _server.SignInAsync(email, password, _status?.DeviceId ?? string.Empty), "UI.SentinelLicenseRuntime.SignedIn", answer => _account = answer);

    public Task<SentinelLicenseActionResult> ActivateLicenseAsync(string licenseKey)
        => AskServerAsync(() => _server.ActivateAsync(licenseKey, _status?.DeviceId ?? string.Empty, _machineName), "UI.SentinelLicenseRuntime.Activated", answer => _account = answer);

    internal async Task<SentinelDeviceListResult> GetDevicesAsync()
    {
        var result = await AskServerAsync(
            () => _server.ListDevicesAsync(_account?.SessionToken),
            "UI.SentinelLicenseRuntime.Devices.Listed",
            answer => _account = (_account ?? answer) with { Devices = answer.Devices, SeatLimit = answer.SeatLimit });
        // This list is also built when the request fails, but in that case it is dropped in favour
        // of an empty result.
        var devices = (_account?.Devices ?? [])
            .Select(device => new SentinelDeviceView(device.DeviceId, device.MachineName, device.ActivatedAtUtc, device.LastSeenAtUtc, device.Active,
                string.Equals(device.DeviceId, _status?.DeviceId, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        return result.Success
            ? new SentinelDeviceListResult(true, false, result.Message, devices, devices.Count(device => device.Active), _account?.SeatLimit ?? 0)
            : new SentinelDeviceListResult(false, true, result.Message, [], 0, 0);
    }

    internal Task<SentinelLicenseActionResult> DeactivateDeviceAsync(string deviceId)
        => AskServerAsync(() => _server.DeactivateAsync(_account?.SessionToken, deviceId), "UI.SentinelLicenseRuntime.Deactivated", accepted: null);

    public Task<SentinelLicenseActionResult> DeactivateCurrentDeviceAsync()
        => DeactivateDeviceAsync(_status?.DeviceId ?? string.Empty);

    /// <summary>Signing out always ends the session here, whatever the server answers.</summary>
    public async Task<SentinelLicenseActionResult> SignOutAsync()
    {
        try
        {
            // Any failure from the server is ignored, so the local session always ends.
            await _server.SignOutAsync(_account?.SessionToken);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }

        _account = null;
        return Remember(true, false, "UI.SentinelLicenseRuntime.SignedOut");
    }

    /// <summary>
    /// An accepted answer goes to <paramref name="accepted"/>, then the service status is read
    /// again, as only the service's check unlocks features.
    /// </summary>
    private async Task<SentinelLicenseActionResult> AskServerAsync(
        Func<Task<SentinelLicenseServerAnswer>> request,
        string successKey,
        Action<SentinelLicenseServerAnswer>? accepted)
    {
        SentinelLicenseServerAnswer answer;
        try
        {
            // A thrown request returns the "unreachable" message and leaves _account unchanged.
            answer = await request();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return Remember(false, true, "UI.SentinelLicenseRuntime.Error.unreachable");
        }

        if (!answer.Accepted)
        {
            var key = "UI.SentinelLicenseRuntime.Error." + answer.ErrorCode;
            // Error codes without a matching localization entry fall back to the generic "unknown"
            // message.
            return Remember(false, true, LocalizationService.Current.Contains(key) ? key : "UI.SentinelLicenseRuntime.Error.unknown");
        }

        accepted?.Invoke(answer);
        // RefreshAsync records its own message, but the Remember call below overwrites it. The
        // user therefore sees the success text even if the refresh failed.
        await RefreshAsync();
        return Remember(true, false, successKey);
    }

    private SentinelLicenseActionResult Remember(bool success, bool warning, string key)
    {
        // The stored and returned message is the localized text, not the key.
        _lastMessage = LocalizationService.Current.Get(key);
        _lastWarning = warning;
        return new SentinelLicenseActionResult(success, warning, _lastMessage);
    }
}
