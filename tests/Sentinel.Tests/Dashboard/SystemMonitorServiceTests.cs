/*
 * Drives the app's monitor against a service host started for each test. The tests wait on
 * dashboard snapshots supplied by the service and check processes, storage, alert diagnostics,
 * acknowledgements and history windows. The alert tests lower the CPU temperature thresholds to 1
 * and 2 °C so that real readings cross them. The last test points the monitor at a pipe nobody
 * serves, to check the fallback in which the app collects its data itself.
 */
using System.Diagnostics;
using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Models;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Services;
using Sentinel.Core.Startup;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.Dashboard;

/// <summary>The app's SystemMonitorService against the real service host on a pipe of its own.</summary>
public sealed class SystemMonitorServiceTests
{
    private static SystemMonitorService Monitor(ServiceTestSite site) =>
        new(site.Options.PipeName, new StartupSources(WindowsStartupLocations.Create()));

    /// <summary>Reads as the app does, off the caller's thread; a busy machine may need one retry pause of the monitor.</summary>
    private static async Task<DashboardSnapshot> WaitForDashboardAsync(SystemMonitorService monitor, Func<DashboardSnapshot, bool> condition)
    {
        // Polls every 50 ms and fails after 25 seconds. Only service-backed snapshots count, so a
        // fallback snapshot from the app's own collection cannot meet the condition.
        var watch = Stopwatch.StartNew();
        while (true)
        {
            var dashboard = await Task.Run(monitor.ReadDashboardSnapshot);
            if (dashboard.IsServiceBacked && condition(dashboard)) return dashboard;
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(25), "the dashboard did not reach the expected state");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task Dashboard_comes_from_the_service_with_processes_storage_and_diagnostic()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        using var monitor = Monitor(site);

        // The condition requires at least one process before the checks below run.
        var dashboard = await WaitForDashboardAsync(monitor, value => value.Processes.Count > 0);

        Assert.False(string.IsNullOrWhiteSpace(dashboard.System.CpuName));
        // The test process itself must be listed, with its executable path resolved.
        Assert.Contains(dashboard.Processes, process => process.ProcessId == Environment.ProcessId && process.ExecutablePath is not null);
        Assert.NotNull(dashboard.ProcessDataTimestampUtc);
        Assert.NotNull(dashboard.Diagnostic);
        Assert.Equal(DateTimeKind.Local, dashboard.System.Timestamp.Kind);
        Assert.NotNull(dashboard.Startup);
        var storage = Assert.IsType<Sentinel.Core.Storage.StorageInventory>(dashboard.Storage);
        // Each reported drive must carry a positive temperature and at least one volume. With no
        // devices reported, this check passes by default.
        Assert.All(storage.Devices, device => Assert.True(device.TemperatureCelsius > 0 && device.Volumes.Count > 0));
    }

    [Fact]
    public async Task Diagnostic_of_the_dashboard_reports_the_crossed_threshold()
    {
        // With warning at 1 °C and critical at 2 °C, any real CPU reading lies above both, so the
        // diagnostic reports Critical.
        await using var site = new ServiceTestSite(options => options with { Alerts = new AlertThresholds { CpuTemperatureWarningC = 1, CpuTemperatureCriticalC = 2 } });
        await site.StartHostAsync();
        using var monitor = Monitor(site);

        var dashboard = await WaitForDashboardAsync(monitor, value => value.ActiveAlerts.Count > 0);

        Assert.Equal(DiagnosticStatus.Critical, dashboard.Diagnostic!.Status);
        var finding = Assert.Single(dashboard.Diagnostic.Findings, candidate => candidate.Source == "CPU" && candidate.Unit == "°C");
        // The finding carries the critical threshold (2), not the warning one (1).
        Assert.Equal(2, finding.Threshold);
    }

    [Fact]
    public async Task Acknowledged_alert_stays_acknowledged_in_the_dashboard_and_the_history()
    {
        await using var site = new ServiceTestSite(options => options with { Alerts = new AlertThresholds { CpuTemperatureWarningC = 1, CpuTemperatureCriticalC = 2 } });
        await site.StartHostAsync();
        using var monitor = Monitor(site);
        var alert = (await WaitForDashboardAsync(monitor, value => value.ActiveAlerts.Count > 0)).ActiveAlerts[0];

        Assert.True(monitor.TryAcknowledgeAlert(alert.Id, out var message), message);
        // The always-true condition takes the next service-backed snapshot, which must already
        // show the acknowledgement.
        var dashboard = await WaitForDashboardAsync(monitor, _ => true);
        // Reads the last seven days of history, capped at 250 entries.
        var history = monitor.GetAlertHistory(TimeSpan.FromDays(7), 250);

        Assert.True(dashboard.ActiveAlerts.Single(active => active.Id == alert.Id).IsAcknowledged);
        Assert.True(history.Single(stored => stored.Id == alert.Id).IsAcknowledged);
        // An unknown id is refused, and the refusal text names that id.
        Assert.False(monitor.TryAcknowledgeAlert("no-such-alert", out var refusal));
        Assert.Contains("no-such-alert", refusal);
        // An empty payload with no alert id is rejected by the service as invalid_payload.
        Assert.Equal("invalid_payload", (await site.SendAsync(SystemMonitorCommands.AlertAcknowledge, new { })).Error?.Code);
    }

    [Fact]
    public async Task Monitoring_history_is_read_per_window_and_follows_new_samples()
    {
        await using var site = new ServiceTestSite();
        var now = DateTime.UtcNow;
        // Seeds the history database before the host starts, with one row 30 minutes old and one 3
        // hours old. Their unusual CPU values mark these rows apart from live samples.
        new SentinelHistoryStore(Path.Combine(site.DataDirectory, "sentinel-history.db")).AddSamples(
        [
            new MonitoringSample { Timestamp = now.AddMinutes(-30), CpuLoadPercent = 11.125 },
            new MonitoringSample { Timestamp = now.AddHours(-3), CpuLoadPercent = 33.375 }
        ]);
        await site.StartHostAsync();
        using var monitor = Monitor(site);

        Assert.True(monitor.SynchronizeMonitoringSamples(MonitoringWindow.OneHour));
        // Traced: the 30-minute row falls inside the one-hour window, the 3-hour row falls only
        // inside the six-hour window, and neither falls inside the one-minute window.
        var hour = monitor.GetMonitoringSamples(MonitoringWindow.OneHour);
        var sixHours = monitor.GetMonitoringSamples(MonitoringWindow.SixHours);
        var minute = monitor.GetMonitoringSamples(MonitoringWindow.OneMinute);
        var watch = Stopwatch.StartNew();
        // Polls for up to 10 seconds until the one-minute window gains a sample, showing that new
        // live samples are picked up.
        var later = monitor.GetMonitoringSamples(MonitoringWindow.OneMinute);
        while (later.Count <= minute.Count && watch.Elapsed < TimeSpan.FromSeconds(10))
        {
            await Task.Delay(50);
            later = monitor.GetMonitoringSamples(MonitoringWindow.OneMinute);
        }

        Assert.Contains(hour, sample => sample.CpuLoadPercent == 11.125);
        Assert.DoesNotContain(hour, sample => sample.CpuLoadPercent == 33.375);
        Assert.Contains(sixHours, sample => sample.CpuLoadPercent == 33.375);
        Assert.DoesNotContain(minute, sample => sample.CpuLoadPercent is 11.125 or 33.375);
        Assert.True(later.Count > minute.Count);
        // Consecutive timestamps must strictly increase, so no sample is repeated or out of order.
        Assert.True(later.Zip(later.Skip(1)).All(pair => pair.First.Timestamp < pair.Second.Timestamp));
        Assert.All(later, sample => Assert.Equal(DateTimeKind.Local, sample.Timestamp.Kind));
        Assert.Equal(TimeSpan.FromMinutes(30), MonitoringWindow.ThirtyMinutes.ToTimeSpan());
    }

    [Fact]
    public void Without_the_service_the_app_collects_itself_and_refuses_the_service_jobs()
    {
        // A fresh pipe name that no host serves, so the monitor has to fall back to collecting on
        // its own.
        using var monitor = new SystemMonitorService(TestPipe.NewName(), new StartupSources(WindowsStartupLocations.Create()));

        var dashboard = monitor.ReadDashboardSnapshot();
        var samples = monitor.GetMonitoringSamples(MonitoringWindow.OneMinute);

        Assert.False(dashboard.IsServiceBacked);
        Assert.False(string.IsNullOrWhiteSpace(dashboard.System.CpuName));
        Assert.NotEmpty(dashboard.Processes);
        // After one dashboard read in fallback mode, exactly one sample is available.
        Assert.Single(samples);
        Assert.False(monitor.SynchronizeMonitoringSamples(MonitoringWindow.OneMinute));
        // Alert history requires the service; in fallback mode the call throws instead of
        // returning an empty list.
        Assert.Throws<InvalidOperationException>(() => monitor.GetAlertHistory(TimeSpan.FromDays(7), 250));
        Assert.False(monitor.TryAcknowledgeAlert("cpu-temperature-1", out _));
    }
}
