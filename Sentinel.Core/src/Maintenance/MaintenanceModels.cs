namespace Sentinel.Core.Maintenance;

public enum MaintenanceCategory
{
    UserTemporaryFiles,
    WindowsTemporaryFiles,
    SentinelCache
}

/// <summary>Why a file was left in place: in use by a program, refused by the system, or another failure.</summary>
public enum MaintenanceCleanErrorKind
{
    InUse,
    Protected,
    Unexpected
}

/// <summary>
/// The folder behind each category; null where the category does not exist on this machine
/// (the Windows temporary folder off Windows).
/// </summary>
public sealed record MaintenanceLocations(string? UserTemporaryFiles, string? WindowsTemporaryFiles, string? SentinelCache)
{
    public static MaintenanceLocations Default { get; } = new(
        Path.GetTempPath(),
        OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp") : null,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EldeVo", "Sentinel", "Cache"));

    public string? Get(MaintenanceCategory category) => category switch
    {
        MaintenanceCategory.UserTemporaryFiles => UserTemporaryFiles,
        MaintenanceCategory.WindowsTemporaryFiles => WindowsTemporaryFiles,
        MaintenanceCategory.SentinelCache => SentinelCache,
        _ => null
    };

    public static string DisplayName(MaintenanceCategory category) => category switch
    {
        MaintenanceCategory.UserTemporaryFiles => "User temporary files",
        MaintenanceCategory.WindowsTemporaryFiles => "Windows temporary files",
        MaintenanceCategory.SentinelCache => "Sentinel cache",
        _ => category.ToString()
    };
}

public sealed record MaintenanceTargetSnapshot(
    MaintenanceCategory Category,
    string DisplayName,
    string Location,
    long ReclaimableBytes,
    int FileCount,
    bool CanClean,
    bool IsAvailable,
    int ErrorCount = 0);

public sealed record MaintenanceScanResult(IReadOnlyList<MaintenanceTargetSnapshot> Targets, DateTime Timestamp)
{
    public long ReclaimableBytes => Targets.Sum(target => target.ReclaimableBytes);

    public int FileCount => Targets.Sum(target => target.FileCount);

    /// <summary>True when every category could be read whole.</summary>
    public bool IsComplete => Targets.All(target => target.CanClean && target.ErrorCount == 0);
}

public sealed record MaintenanceCleanError(MaintenanceCleanErrorKind Kind, string Location, string Message);

public sealed record MaintenanceCleanResult(
    int DeletedFiles,
    int DeletedDirectories,
    long ReclaimedBytes,
    IReadOnlyList<MaintenanceCleanError> Errors)
{
    public int InUseCount => Errors.Count(error => error.Kind == MaintenanceCleanErrorKind.InUse);

    /// <summary>Files left on purpose: in use or protected; nothing is forced.</summary>
    public int ExpectedSkipCount => Errors.Count(error => error.Kind != MaintenanceCleanErrorKind.Unexpected);

    public int HardErrorCount => Errors.Count(error => error.Kind == MaintenanceCleanErrorKind.Unexpected);
}
