/*
 * Turns stored monitoring samples and the unexpected-shutdown list into a health report for a
 * period and for the equal-length period before it. HealthReportBuilder reads each period's
 * samples once, weights each sample by the time it covers, and feeds running means and 0.1 °C
 * temperature histograms. The totals then yield findings, sorted with warnings first.
 * HealthReportService keeps one background build per pair of period and licence flag, waits up to
 * two seconds for it, and answers not ready, ready or failed. HealthReportIpcHandler serves this
 * through the "health-report.get" command.
 */
using Sentinel.Core.CrashJournal;
using Sentinel.Core.Ipc;
using Sentinel.Core.Monitoring;

namespace Sentinel.Core.HealthReport;

/// <summary>Builds a health report from the monitoring history and the crash journal.</summary>
public static class HealthReportBuilder
{
    /// <summary>
    /// TemperatureStats.Result reads indices 0 to 2, so each array needs at least three entries.
    /// Findings compare peaks with index 1 and time with index 0; for example, a CPU peak of 82 °C
    /// is at or above 80 and becomes a warning.
    /// </summary>
    public static readonly int[] CpuThresholds = [70, 80, 90];
    public static readonly int[] GpuThresholds = [70, 80, 85];
    /// <summary>
    /// Load and memory percents count as heavy or high when at or above these limits, never only
    /// above them.
    /// </summary>
    public const double HeavyLoadPercent = 80;
    public const double MemoryHighPercent = 90;
    public const double GpuMemoryFullPercent = 95;
    /// <summary>A gap between two samples longer than this is time the service did not monitor.</summary>
    public static readonly TimeSpan MaximumSampleSpan = TimeSpan.FromMinutes(1);
    /// <summary>
    /// This is one minute in hours. Time-based findings need at least this much, so a single
    /// 30-second sample above a threshold adds no finding.
    /// </summary>
    private const double OneMinute = 1d / 60d;

    public static HealthReport Build(
        SentinelHistoryStore history, IReadOnlyList<UnexpectedShutdownRecord> shutdowns, int days, DateTime nowUtc, bool proAllowed, bool restricted)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(shutdowns);
        // The current period is the last days days. The previous period, built next, ends where it
        // starts and has the same length.
        var from = nowUtc.AddDays(-days);
        var (current, gpuMemoryFull, heavyHours) = BuildPeriod(history, from, nowUtc);
        // Only the period is kept here; the previous period's full-memory count and heavy hours
        // feed no findings.
        var previous = BuildPeriod(history, from.AddDays(-days), from).Period;
        // Stops are matched by restart time, inclusive at both ends, and only for the current
        // period.
        var stops = shutdowns.Where(record => record.RestartUtc >= from && record.RestartUtc <= nowUtc).ToArray();
        // Freeze and Hang both count as freezes, ForcedPowerOff and ForcedRestart as others. Any
        // kind not named below counts in Total only. A previous period with no samples is reported
        // as null.
        return new HealthReport(
            nowUtc,
            days,
            current,
            previous.Samples == 0 ? null : previous,
            Findings(current, gpuMemoryFull, heavyHours),
            new HealthStopsSummary(
                stops.Length,
                stops.Count(record => record.Kind == UnexpectedShutdownKind.Crash),
                stops.Count(record => record.Kind is UnexpectedShutdownKind.Freeze or UnexpectedShutdownKind.Hang),
                stops.Count(record => record.Kind == UnexpectedShutdownKind.PowerLoss),
                stops.Count(record => record.Kind is UnexpectedShutdownKind.ForcedPowerOff or UnexpectedShutdownKind.ForcedRestart)),
            proAllowed,
            restricted);
    }

    /// <summary>
    /// Each sample stands for the time until the next one (at most <see cref="MaximumSampleSpan"/>); the last one
    /// for the gap before it. Days are local calendar days.
    /// </summary>
    private static (HealthPeriod Period, int GpuMemoryFull, double HeavyHours) BuildPeriod(SentinelHistoryStore history, DateTime fromUtc, DateTime toUtc)
    {
        var cpu = new TemperatureStats(CpuThresholds);
        var gpu = new TemperatureStats(GpuThresholds);
        var cpuLoad = new Mean();
        var gpuLoad = new Mean();
        var memory = new Mean();
        double cpuHeavy = 0, gpuHeavy = 0, memoryHigh = 0, hours = 0, heavyHours = 0;
        int count = 0, gpuMemoryFull = 0;
        // The dictionary is sorted so the Days list comes out in date order.
        var dayStats = new SortedDictionary<DateTime, (double Hours, TemperatureStats Cpu, TemperatureStats Gpu)>();
        // This holds the previous sample's state, so gpuMemoryFull counts entries into a full
        // state, not full samples. For example, full, full, not full, full gives 2.
        var wasFull = false;
        // A sample is added only once the next one is read, because its weight is the gap to that
        // next sample.
        MonitoringSample? pending = null;
        // The final sample reuses the last gap, because it has no next sample.
        var lastSpan = TimeSpan.Zero;

        void Add(MonitoringSample sample, TimeSpan span)
        {
            // Weight is in hours and only feeds the hour totals. Averages, maxima and the
            // percentile count every sample equally, whatever time it covers.
            var weight = span.TotalHours;
            count++;
            hours += weight;
            cpu.Add(sample.CpuTemperatureC, sample.Timestamp, weight);
            gpu.Add(sample.GpuTemperatureC, sample.Timestamp, weight);
            cpuLoad.Add(sample.CpuLoadPercent);
            gpuLoad.Add(sample.GpuLoadPercent);
            memory.Add(sample.MemoryLoadPercent);
            cpuHeavy += sample.CpuLoadPercent >= HeavyLoadPercent ? weight : 0;
            gpuHeavy += sample.GpuLoadPercent >= HeavyLoadPercent ? weight : 0;
            // Time when the CPU, the GPU or both are heavy is counted once. A minute with both at
            // 90% adds 1/60 h, not 2/60.
            heavyHours += sample.CpuLoadPercent >= HeavyLoadPercent || sample.GpuLoadPercent >= HeavyLoadPercent ? weight : 0;
            memoryHigh += sample.MemoryLoadPercent >= MemoryHighPercent ? weight : 0;
            var full = sample.GpuMemoryUsagePercent >= GpuMemoryFullPercent;
            gpuMemoryFull += full && !wasFull ? 1 : 0;
            wasFull = full;

            // Days split at local midnight, and the key is a plain date. A sample's whole weight
            // goes to the day of its timestamp, even when its span crosses midnight.
            var day = DateTime.SpecifyKind(sample.Timestamp.ToLocalTime().Date, DateTimeKind.Unspecified);
            // The tuple is a value, so it is written back below. The two TemperatureStats are
            // references that Add updates in place.
            if (!dayStats.TryGetValue(day, out var stats)) stats = (0, new TemperatureStats(CpuThresholds), new TemperatureStats(GpuThresholds));
            stats.Cpu.Add(sample.CpuTemperatureC, sample.Timestamp, weight);
            stats.Gpu.Add(sample.GpuTemperatureC, sample.Timestamp, weight);
            dayStats[day] = (stats.Hours + weight, stats.Cpu, stats.Gpu);
        }

        foreach (var sample in history.ReadSamples(fromUtc, toUtc))
        {
            if (pending is not null)
            {
                var gap = sample.Timestamp - pending.Timestamp;
                // A gap is capped, so a pause counts as unmonitored time. For example, a 20 s gap
                // counts 20 s, while a 10 min gap counts 1 min.
                lastSpan = gap < MaximumSampleSpan ? gap : MaximumSampleSpan;
                Add(pending, lastSpan);
            }

            pending = sample;
        }

        // With a single sample, lastSpan is still zero. That sample counts as one sample with no
        // hours.
        if (pending is not null) Add(pending, lastSpan);

        // DaysWithData counts only local days that had at least one sample.
        return (new HealthPeriod(
            fromUtc,
            toUtc,
            [.. dayStats.Select(day => new HealthDay(day.Key, day.Value.Hours, day.Value.Cpu.Average, day.Value.Cpu.Maximum, day.Value.Gpu.Average, day.Value.Gpu.Maximum))],
            dayStats.Count,
            hours,
            count,
            cpu.Result(),
            gpu.Result(),
            new HealthLoad(cpuLoad.Value, cpuHeavy),
            new HealthLoad(gpuLoad.Value, gpuHeavy),
            new HealthMemory(memory.Value, memory.Maximum, memoryHigh)), gpuMemoryFull, heavyHours);
    }

    /// <summary>Warnings first: peaks at or above the second threshold, time at or above the first, full memories; then the rest.</summary>
    private static IReadOnlyList<HealthFinding> Findings(HealthPeriod period, int gpuMemoryFull, double heavyHours)
    {
        var findings = new List<HealthFinding>();
        // A CPU peak below the second threshold adds nothing. A GPU peak, below, always adds a
        // finding: a warning when at or above the threshold, otherwise a Good "maximum".
        if (period.Cpu.Maximum is { } cpuPeak && cpuPeak >= period.Cpu.Threshold2)
        {
            findings.Add(new HealthFinding(HealthFindingKind.CpuTemperatureRecord, HealthFindingTone.Warning, period.Cpu.MaximumAtUtc, cpuPeak, period.Cpu.Threshold2));
        }

        if (period.Gpu.Maximum is { } gpuPeak)
        {
            findings.Add(gpuPeak >= period.Gpu.Threshold2
                ? new HealthFinding(HealthFindingKind.GpuTemperatureRecord, HealthFindingTone.Warning, period.Gpu.MaximumAtUtc, gpuPeak, period.Gpu.Threshold2)
                : new HealthFinding(HealthFindingKind.GpuTemperatureMax, HealthFindingTone.Good, period.Gpu.MaximumAtUtc, gpuPeak, period.Gpu.Threshold2));
        }

        if (period.Cpu.HoursAbove1 >= OneMinute)
        {
            findings.Add(new HealthFinding(HealthFindingKind.CpuHoursAbove1, HealthFindingTone.Warning, null, period.Cpu.HoursAbove1, period.Cpu.Threshold1));
        }

        if (period.Gpu.HoursAbove1 >= OneMinute)
        {
            findings.Add(new HealthFinding(HealthFindingKind.GpuHoursAbove1, HealthFindingTone.Warning, null, period.Gpu.HoursAbove1, period.Gpu.Threshold1));
        }

        if (period.Memory.HoursHigh >= OneMinute)
        {
            findings.Add(new HealthFinding(HealthFindingKind.MemoryHotHours, HealthFindingTone.Warning, null, period.Memory.HoursHigh, MemoryHighPercent));
        }

        if (gpuMemoryFull > 0)
        {
            findings.Add(new HealthFinding(HealthFindingKind.GpuMemoryFull, HealthFindingTone.Warning, null, gpuMemoryFull, GpuMemoryFullPercent));
        }

        if (heavyHours >= OneMinute)
        {
            findings.Add(new HealthFinding(HealthFindingKind.HeavyLoadHours, HealthFindingTone.Neutral, null, heavyHours, HeavyLoadPercent));
        }

        // OrderBy is stable, so warnings keep the order they were added in. The Good GPU maximum
        // then comes before the Neutral heavy-load finding.
        return [.. findings.OrderBy(finding => finding.Tone == HealthFindingTone.Warning ? 0 : 1)];
    }

    private sealed class Mean
    {
        private double _sum;
        private int _count;

        public double? Maximum { get; private set; }

        public double? Value => _count == 0 ? null : _sum / _count;

        public void Add(double? value)
        {
            // Null, NaN and infinite values are skipped. Value therefore stays null until a finite
            // value arrives, which avoids dividing by zero.
            if (value is not { } number || !double.IsFinite(number)) return;
            _sum += number;
            _count++;
            Maximum = Maximum is { } maximum && maximum >= number ? maximum : number;
        }
    }

    /// <summary>Average, peak and its time, 95th percentile (from a 0.1 °C histogram) and the hours at or above each threshold.</summary>
    private sealed class TemperatureStats(int[] thresholds)
    {
        /// <summary>
        /// With 0.1 °C steps, 2001 buckets cover 0.0 to 200.0 °C.
        /// </summary>
        private const int Buckets = 2001;
        private readonly Mean _mean = new();
        private readonly int[] _histogram = new int[Buckets];
        private readonly double[] _hoursAbove = new double[thresholds.Length];
        private DateTime? _maximumAt;
        private int _count;

        public double? Average => _mean.Value;

        public double? Maximum => _mean.Maximum;

        public void Add(double? value, DateTime at, double hours)
        {
            if (value is not { } number || !double.IsFinite(number)) return;
            // This is checked before the mean takes the value, so it compares with the previous
            // maximum. Because the test is strict, a tie keeps the earlier time.
            if (_mean.Maximum is not { } maximum || number > maximum) _maximumAt = at;
            _mean.Add(number);
            // Values outside the range are clamped to the end buckets. For example, 65.34 goes to
            // bucket 653, −5 to bucket 0 and 250 to bucket 2000.
            _histogram[Math.Clamp((int)Math.Round(number * 10), 0, Buckets - 1)]++;
            _count++;
            for (var index = 0; index < thresholds.Length; index++)
            {
                _hoursAbove[index] += number >= thresholds[index] ? hours : 0;
            }
        }

        public HealthTemperature Result()
        {
            double? percentile = null;
            // For 100 samples the rank is 95. The walk stops at the first bucket where the running
            // count reaches 95, and that bucket divided by 10 (653 gives 65.3) is the result. With
            // no samples the loop does not run and the percentile stays null.
            var rank = (int)Math.Ceiling(_count * 0.95);
            for (int bucket = 0, seen = 0; bucket < Buckets && _count > 0; bucket++)
            {
                seen += _histogram[bucket];
                if (seen >= rank)
                {
                    percentile = bucket / 10d;
                    break;
                }
            }

            return new HealthTemperature(Average, Maximum, _maximumAt, percentile,
                thresholds[0], _hoursAbove[0], thresholds[1], _hoursAbove[1], thresholds[2], _hoursAbove[2]);
        }
    }
}

/// <summary>
/// Serves reports by period. A report is built in the background and kept a minute; a request that finds it
/// still building answers "not ready", and the app asks again. Without the licence only the last 7 days are shown.
/// </summary>
public sealed class HealthReportService(SentinelHistoryStore history, Func<IReadOnlyList<UnexpectedShutdownRecord>> shutdowns, Func<bool> proAllowed)
{
    public static readonly IReadOnlyList<int> AllowedDays = [7, 30, 90];
    public const int FreeDays = 7;
    public static readonly TimeSpan Freshness = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ReadyWait = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The key includes the licence flag, so a licence change leads to a separate build. StartedUtc
    /// times the cache from the start of the build, not its end.
    /// </summary>
    private readonly Dictionary<(int Days, bool Pro), (DateTime StartedUtc, Task<HealthReport> Build)> _builds = [];

    public async Task<HealthReportResult> GetAsync(int days, CancellationToken cancellationToken)
    {
        // The IPC handler checks the days first, so this exception only reaches direct callers.
        if (!AllowedDays.Contains(days)) throw new ArgumentOutOfRangeException(nameof(days), days, "La période doit être de 7, 30 ou 90 jours.");
        var pro = proAllowed();
        var now = DateTime.UtcNow;
        Task<HealthReport> build;
        lock (_builds)
        {
            // A running build is never replaced, so concurrent requests share it. A finished build
            // is rebuilt once it started more than a minute ago.
            if (!_builds.TryGetValue((days, pro), out var entry) || (entry.Build.IsCompleted && now - entry.StartedUtc > Freshness))
            {
                // Without the licence the build covers FreeDays. For example, asking for 30 days
                // builds 7, and restricted is set to true.
                var shown = pro ? days : FreeDays;
                // The build is not tied to this request's token, so a cancelled request leaves it
                // running for the next one. The shutdown list is read inside the task.
                entry = (now, Task.Run(() => HealthReportBuilder.Build(history, shutdowns(), shown, now, pro, restricted: shown < days), CancellationToken.None));
                _builds[(days, pro)] = entry;
            }

            build = entry.Build;
        }

        // WhenAny does not throw. Either a timeout or a cancelled request falls through to the
        // not-ready answer.
        await Task.WhenAny(build, Task.Delay(ReadyWait, cancellationToken)).ConfigureAwait(false);
        if (!build.IsCompleted) return new HealthReportResult(false, false, null);
        if (build.IsCompletedSuccessfully) return new HealthReportResult(false, true, build.Result);
        // This is reached when the build faulted or was cancelled.
        lock (_builds)
        {
            // A failed build is forgotten, so the next request tries again.
            _builds.Remove((days, pro));
        }

        return new HealthReportResult(true, false, null);
    }
}

public sealed record HealthReportRequest(int Days);

public static class HealthReportCommands
{
    public const string Get = "health-report.get";
}

public sealed class HealthReportIpcHandler : SentinelIpcCommandHandler
{
    public HealthReportIpcHandler(HealthReportService reports)
    {
        ArgumentNullException.ThrowIfNull(reports);
        On(HealthReportCommands.Get, async (request, cancellationToken) =>
        {
            // When the payload reads as null, the free period of 7 days is used.
            var days = request.ReadPayload<HealthReportRequest>()?.Days ?? HealthReportService.FreeDays;
            // The period is checked here so a bad value returns "invalid_days" instead of the
            // exception GetAsync would throw.
            return HealthReportService.AllowedDays.Contains(days)
                ? IpcResponse.Ok(await reports.GetAsync(days, cancellationToken).ConfigureAwait(false))
                : IpcResponse.Fail("invalid_days", "La période doit être de 7, 30 ou 90 jours.");
        });
    }
}
