using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Sentinel.Core.Licensing;
using Sentinel.App.Localization;

namespace Sentinel.App;

/// <summary>
/// One device registered under the licence.
/// </summary>
internal sealed record SentinelDeviceView(
    string DeviceId,
    string MachineName,
    DateTimeOffset ActivatedAtUtc,
    DateTimeOffset LastSeenAtUtc,
    bool Active,
    bool IsCurrentDevice)
{
    /// <summary>
    /// Rebuilt on every read from the current localization service, so a language change shows on
    /// the next read. The third placeholder gets an empty string for other PCs. The last-seen time
    /// is converted to local time and formatted with a localized pattern.
    /// </summary>
    public string DisplayText =>
        LocalizationService.Current.Format(
            "UI.SentinelLicenseRuntime.0.1.2.Derniere.activite.3",
            MachineName,
            Active ? LocalizationService.Current.Get("UI.SentinelLicenseRuntime.ACTIF") : LocalizationService.Current.Get("UI.SentinelLicenseRuntime.DESACTIVE"),
            IsCurrentDevice ? LocalizationService.Current.Get("UI.SentinelLicenseRuntime.CE.PC") : string.Empty,
            LastSeenAtUtc.ToLocalTime().ToString(LocalizationService.Current.Get("UI.SentinelLicenseRuntime.dd.MM.yyyy.HH.mm")));
}

internal sealed record SentinelDeviceListResult(
    bool Success,
    bool IsWarning,
    string Message,
    IReadOnlyList<SentinelDeviceView> Devices,
    int ActiveDevices,
    int SeatLimit);
