namespace Sentinel.Core.HealthReport;

/// <summary>A key point of a period; the app's keys are <c>UI.Health.Finding.*</c>.</summary>
public enum HealthFindingKind
{
    CpuTemperatureRecord,
    GpuTemperatureRecord,
    GpuTemperatureMax,
    GpuHotspotHigh,
    CpuHoursAbove1,
    GpuHoursAbove1,
    HeavyLoadHours,
    MemoryHotHours,
    GpuMemoryFull
}

public enum HealthFindingTone
{
    Neutral,
    Good,
    Warning
}

/// <summary><c>Value</c> is the finding's figure (°C, hours or a count), <c>Second</c> the threshold it refers to.</summary>
public sealed record HealthFinding(HealthFindingKind Kind, HealthFindingTone Tone, DateTime? AtUtc, double Value, double Second);

/// <summary>One local calendar day: hours monitored and the daily average and peak temperatures.</summary>
public sealed record HealthDay(DateTime Day, double Hours, double? CpuAverage, double? CpuMaximum, double? GpuAverage, double? GpuMaximum);

/// <summary>A temperature over a period, with the time spent at or above three thresholds (°C).</summary>
public sealed record HealthTemperature(
    double? Average,
    double? Maximum,
    DateTime? MaximumAtUtc,
    double? Percentile95,
    int Threshold1,
    double HoursAbove1,
    int Threshold2,
    double HoursAbove2,
    int Threshold3,
    double HoursAbove3);

public sealed record HealthLoad(double? AveragePercent, double HoursHeavy);

public sealed record HealthMemory(double? AveragePercent, double? MaximumPercent, double HoursHigh);

public sealed record HealthStopsSummary(int Total, int BugChecks, int Freezes, int PowerLosses, int Others);

public sealed record HealthPeriod(
    DateTime FromUtc,
    DateTime ToUtc,
    IReadOnlyList<HealthDay> Days,
    int DaysWithData,
    double HoursMonitored,
    int Samples,
    HealthTemperature Cpu,
    HealthTemperature Gpu,
    HealthLoad CpuLoad,
    HealthLoad GpuLoad,
    HealthMemory Memory);

/// <summary>
/// The health report of the last <c>Days</c> days, with the period before for comparison (null without data).
/// <c>Restricted</c> says a longer period was asked than the licence allows, so the free period is shown.
/// </summary>
public sealed record HealthReport(
    DateTime GeneratedUtc,
    int Days,
    HealthPeriod Current,
    HealthPeriod? Previous,
    IReadOnlyList<HealthFinding> Findings,
    HealthStopsSummary Stops,
    bool ProAllowed,
    bool Restricted);

/// <summary>The answer to a report request: still building (neither flag), ready with the report, or failed.</summary>
public sealed record HealthReportResult(bool Failed, bool Ready, HealthReport? Report);
