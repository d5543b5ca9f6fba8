using Sentinel.Core.Alerts;
using Sentinel.Core.CrashJournal;
using Sentinel.Core.HealthReport;
using Sentinel.Core.Runtime;

namespace Sentinel.Core.RemoteAlerts;

/// <summary>Posts alert messages to the webhook the user configured.</summary>
public sealed class HttpRemoteAlertTransport(HttpClient? httpClient = null) : IDisposable
{
    public HttpClient HttpClient { get; } = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    public void Dispose() => HttpClient.Dispose();
}

/// <summary>Sends the new alerts and unexpected shutdowns to the configured webhook (RemoteAlerts/remote-alerts.json).</summary>
public sealed class RemoteAlertScheduler(
    HttpRemoteAlertTransport transport,
    string settingsPath,
    Func<IReadOnlyList<SentinelAlert>> currentAlerts,
    Func<IReadOnlyList<FanReading>> fanReadings,
    Func<IReadOnlyList<UnexpectedShutdownRecord>> criticalCrashes,
    Action<string> criticalCrashLog)
{
    public HttpRemoteAlertTransport Transport { get; } = transport;
    public string SettingsPath { get; } = settingsPath;
    public Func<IReadOnlyList<SentinelAlert>> CurrentAlerts { get; } = currentAlerts;
    public Func<IReadOnlyList<FanReading>> FanReadings { get; } = fanReadings;
    public Func<IReadOnlyList<UnexpectedShutdownRecord>> CriticalCrashes { get; } = criticalCrashes;
    public Action<string> CriticalCrashLog { get; } = criticalCrashLog;

    /// <summary>Runs until cancelled; nothing is sent yet.</summary>
    public Task RunAsync(CancellationToken cancellationToken) => ScheduledRun.UntilCancelledAsync(cancellationToken);
}
