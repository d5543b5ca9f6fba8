namespace Sentinel.Core.CrashJournal;

/// <summary>How a session ended without a clean stop; the app's keys are <c>UI.CrashJournal.Kind.*</c>.</summary>
public enum UnexpectedShutdownKind
{
    Crash,
    Freeze,
    Hang,
    PowerLoss,
    ForcedPowerOff,
    ForcedRestart
}

/// <summary>A system event of the same session; the app's keys are <c>UI.CrashJournal.Signal.*</c>.</summary>
public enum CrashSignalKind
{
    Whea,
    DisplayDriverRestart,
    LiveKernelEvent,
    SentinelTestBugCheck
}

/// <summary>What the recorded data suggests about a shutdown; the app's keys are <c>UI.CrashJournal.Hint.*</c>.</summary>
public enum CrashHint
{
    NothingProven,
    MeasurementDidNotDecide,
    TriggeredExternally,
    RunningHot,
    HardwareErrorReported,
    DisplayDriverUnstable
}

/// <summary>The colour family of a line of a crash card.</summary>
public enum CrashLineTone
{
    Neutral,
    Good,
    Muted,
    Warning
}

/// <summary>The broad area a stop code points at; the app's keys are <c>UI.CrashJournal.Category.*</c>.</summary>
public enum BugCheckCategory
{
    Unknown,
    Driver,
    Memory,
    Storage,
    Graphics,
    Hardware,
    System,
    Manual
}

public sealed record CrashSignal(DateTime TimeUtc, CrashSignalKind Kind, string? Detail);

/// <summary>The last monitoring sample before the shutdown and the peak temperatures of the minutes before it.</summary>
public sealed record ShutdownTelemetry(
    DateTime LastSampleUtc,
    double? CpuLoadPercent,
    double? CpuTemperatureC,
    double? GpuLoadPercent,
    double? GpuTemperatureC,
    double? MemoryLoadPercent,
    double? MaxCpuTemperatureC,
    double? MaxGpuTemperatureC);

/// <summary>
/// A shutdown of the machine that did not go through a normal stop. Times are UTC; <c>BugCheckCode</c> is 0
/// without a stop code; <c>SilenceSeconds</c> is how long nothing was heard of the PC before Windows last saw it alive.
/// </summary>
public sealed record UnexpectedShutdownRecord(
    string Id,
    UnexpectedShutdownKind Kind,
    DateTime? LastAliveUtc,
    DateTime RestartUtc,
    uint BugCheckCode,
    string? DumpPath,
    double? SilenceSeconds,
    ShutdownTelemetry? Telemetry,
    IReadOnlyList<CrashSignal> Signals);

public sealed record BugCheckInfo(uint Code, string Name, BugCheckCategory Category);

/// <summary>The names of the common Windows stop codes and the area each points at.</summary>
public static class BugCheckCatalog
{
    private static readonly Dictionary<uint, (string Name, BugCheckCategory Category)> Known = new()
    {
        [0x0A] = ("IRQL_NOT_LESS_OR_EQUAL", BugCheckCategory.Driver),
        [0x1A] = ("MEMORY_MANAGEMENT", BugCheckCategory.Memory),
        [0x1E] = ("KMODE_EXCEPTION_NOT_HANDLED", BugCheckCategory.Driver),
        [0x24] = ("NTFS_FILE_SYSTEM", BugCheckCategory.Storage),
        [0x3B] = ("SYSTEM_SERVICE_EXCEPTION", BugCheckCategory.Driver),
        [0x50] = ("PAGE_FAULT_IN_NONPAGED_AREA", BugCheckCategory.Memory),
        [0x7A] = ("KERNEL_DATA_INPAGE_ERROR", BugCheckCategory.Storage),
        [0x7E] = ("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", BugCheckCategory.Driver),
        [0x7F] = ("UNEXPECTED_KERNEL_MODE_TRAP", BugCheckCategory.Hardware),
        [0x9F] = ("DRIVER_POWER_STATE_FAILURE", BugCheckCategory.Driver),
        [0xC2] = ("BAD_POOL_CALLER", BugCheckCategory.Driver),
        [0xD1] = ("DRIVER_IRQL_NOT_LESS_OR_EQUAL", BugCheckCategory.Driver),
        [0xE2] = ("MANUALLY_INITIATED_CRASH", BugCheckCategory.Manual),
        [0xEF] = ("CRITICAL_PROCESS_DIED", BugCheckCategory.System),
        [0xF4] = ("CRITICAL_OBJECT_TERMINATION", BugCheckCategory.System),
        [0x101] = ("CLOCK_WATCHDOG_TIMEOUT", BugCheckCategory.Hardware),
        [0x116] = ("VIDEO_TDR_FAILURE", BugCheckCategory.Graphics),
        [0x117] = ("VIDEO_TDR_TIMEOUT_DETECTED", BugCheckCategory.Graphics),
        [0x119] = ("VIDEO_SCHEDULER_INTERNAL_ERROR", BugCheckCategory.Graphics),
        [0x124] = ("WHEA_UNCORRECTABLE_ERROR", BugCheckCategory.Hardware),
        [0x133] = ("DPC_WATCHDOG_VIOLATION", BugCheckCategory.Driver),
        [0x139] = ("KERNEL_SECURITY_CHECK_FAILURE", BugCheckCategory.System),
        [0x154] = ("UNEXPECTED_STORE_EXCEPTION", BugCheckCategory.Storage),
        [0x1D2] = ("WORKER_THREAD_INVALID_STATE", BugCheckCategory.Driver),
        [0xDEADDEAD] = ("MANUALLY_INITIATED_CRASH1", BugCheckCategory.Manual)
    };

    /// <summary>Null for 0 (no stop code); a code the catalogue does not list is named by its number.</summary>
    public static BugCheckInfo? Describe(uint code)
    {
        if (code == 0) return null;
        return Known.TryGetValue(code, out var known)
            ? new BugCheckInfo(code, known.Name, known.Category)
            : new BugCheckInfo(code, "BUGCHECK_0x" + code.ToString("X"), BugCheckCategory.Unknown);
    }
}

/// <summary>Reads the recorded facts of a shutdown into hints, in the order the card shows them.</summary>
public static class CrashHints
{
    /// <summary>CPU and GPU temperatures at or above these, just before the stop, count as running hot.</summary>
    public const double HotCpuTemperatureC = 90;
    public const double HotGpuTemperatureC = 85;

    public static IEnumerable<CrashHint> For(UnexpectedShutdownRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var hints = new List<CrashHint>();
        if (record.Kind == UnexpectedShutdownKind.ForcedPowerOff || record.Signals.Any(signal => signal.Kind == CrashSignalKind.SentinelTestBugCheck))
        {
            hints.Add(CrashHint.TriggeredExternally);
        }

        if (record.Signals.Any(signal => signal.Kind == CrashSignalKind.Whea))
        {
            hints.Add(CrashHint.HardwareErrorReported);
        }

        if (record.Signals.Any(signal => signal.Kind is CrashSignalKind.DisplayDriverRestart or CrashSignalKind.LiveKernelEvent))
        {
            hints.Add(CrashHint.DisplayDriverUnstable);
        }

        if (record.Telemetry is { } telemetry)
        {
            var cpu = Math.Max(telemetry.CpuTemperatureC ?? double.MinValue, telemetry.MaxCpuTemperatureC ?? double.MinValue);
            var gpu = Math.Max(telemetry.GpuTemperatureC ?? double.MinValue, telemetry.MaxGpuTemperatureC ?? double.MinValue);
            hints.Add(cpu >= HotCpuTemperatureC || gpu >= HotGpuTemperatureC ? CrashHint.RunningHot : CrashHint.MeasurementDidNotDecide);
        }

        if (hints.Count == 0)
        {
            hints.Add(CrashHint.NothingProven);
        }

        return hints;
    }
}
