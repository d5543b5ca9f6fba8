/*
 * Checks the health report built from stored history by seeding the history database with two
 * sample runs before the host starts. It then asks the report client for 7, 30 and 10 days.
 * Reports may not be ready on the first call, so results are read through a polling helper.
 */
using Sentinel.Core.HealthReport;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Services;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.HealthReport;

public sealed class HealthReportTests
{
    /// <summary>
    /// Calls up to 50 times with no delay and returns the first result that is failed or ready;
    /// otherwise it throws TimeoutException.
    /// </summary>
    private static async Task<HealthReportResult> ReadyAsync(SentinelHealthReportClient client, int days)
    {
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var result = await client.GetAsync(days);
            if (result.Failed || result.Ready) return result;
        }

        throw new TimeoutException("The health report was never ready.");
    }

    [Fact]
    public async Task A_report_covers_the_days_asked_and_only_the_free_week_without_the_licence()
    {
        await using var site = new ServiceTestSite();
        var now = DateTime.UtcNow;
        // Fifteen minutes is step 30 of the run (30 × 30 s = 900 s), so exactly one of the 121
        // samples reads 95.
        var peakAt = now.AddDays(-2).AddMinutes(15);
        // Two days ago, an hour sampled every 30 s at 75 °C with a 95 °C peak; ten days ago, one hour in the week before.
        MonitoringSample Sample(DateTime at, double cpu) => new() { Timestamp = at, CpuTemperatureC = cpu, CpuLoadPercent = 90, MemoryLoadPercent = 50 };
        new SentinelHistoryStore(Path.Combine(site.DataDirectory, "sentinel-history.db")).AddSamples(
        [
            .. Enumerable.Range(0, 121).Select(step => now.AddDays(-2).AddSeconds(30 * step)).Select(at => Sample(at, at == peakAt ? 95 : 75)),
            .. Enumerable.Range(0, 120).Select(step => Sample(now.AddDays(-10).AddSeconds(30 * step), 60))
        ]);
        await site.StartHostAsync();
        var client = new SentinelHealthReportClient(site.Options.PipeName);

        var week = (await ReadyAsync(client, 7)).Report!;
        var month = (await ReadyAsync(client, 30)).Report!;
        // Ten days is not an accepted range, and the client surfaces the service's invalid_days
        // error as an exception.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetAsync(10));

        Assert.Equal((7, false, false), (week.Days, week.Restricted, week.ProAllowed));
        // The window must span seven days to within three decimal places.
        Assert.Equal(7, (week.Current.ToUtc - week.Current.FromUtc).TotalDays, 3);
        Assert.Equal(95, week.Current.Cpu.Maximum);
        Assert.Equal(peakAt, week.Current.Cpu.MaximumAtUtc);
        // One peak among more than a hundred readings does not move the 95th percentile.
        Assert.InRange(week.Current.Cpu.Percentile95!.Value, 70, 80);
        Assert.True(week.Current.CpuLoad.HoursHeavy >= 1 && week.Current.Cpu.HoursAbove1 >= 1);
        Assert.Contains(week.Findings, finding => finding.Kind == HealthFindingKind.CpuTemperatureRecord && finding.Value == 95);
        // The previous week holds only the ten-day-old hour: 120 samples every 30 s, one hour
        // monitored, 60 °C on average.
        Assert.Equal(120, week.Previous!.Samples);
        Assert.Equal(1, week.Previous.HoursMonitored, 3);
        Assert.Equal(60, week.Previous.Cpu.Average);
        Assert.Equal(0, week.Stops.Total);
        // Thirty days asked without the licence: the free week is shown, marked restricted.
        Assert.Equal((7, true), (month.Days, month.Restricted));
        Assert.Contains("invalid_days", refused.Message);
    }
}
