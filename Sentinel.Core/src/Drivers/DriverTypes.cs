namespace Sentinel.Core.Drivers;

/// <summary>Group of a driver on the page, in the page's order (the app's category keys follow it one for one).</summary>
public enum DriverCategory
{
    Graphics,
    Chipset,
    Network,
    Audio,
    Storage,
    Bluetooth,
    Peripheral,
    Printer,
    Other
}

public enum DriverAgeBand
{
    Unknown,
    Recent,
    Current,
    Old
}

public enum DriverBadgeTone
{
    None,
    Recent,
    Old,
    UpToDate,
    UpdateAvailable,
    Ignored
}

public enum DriverRowAction
{
    Install,
    Ignore,
    Unignore
}

public enum OperationTone
{
    Neutral,
    Success,
    Warning,
    Error
}

/// <summary>Where a candidate comes from. NVIDIA is the vendor lane and winget the software-package lane.</summary>
public enum CandidateSource
{
    WindowsUpdate,
    Nvidia,
    Amd,
    Catalog,
    Winget,
    Vendor = Nvidia,
    SoftwarePackage = Winget
}

public enum SourceStatus
{
    Completed,
    NotApplicable,
    Failed,
    Cancelled
}

public enum DriverInstallPhase
{
    Checking,
    RestorePoint,
    Downloading,
    Verifying,
    Installing,
    CheckingResult,
    CreatingRestorePoint = RestorePoint
}

public enum DriverInstallStatus
{
    Succeeded,
    SucceededRebootRequired,
    IncompleteRebootRequired,
    Cancelled,
    Refused,
    SourceFailed,
    DownloadFailed,
    VerificationFailed,
    LaunchRefused,
    LaunchFailed,
    RestorePointUnavailable,
    Failed
}

public enum DriverOperationKind
{
    WindowsUpdate,
    Nvidia,
    Amd,
    Catalog,
    Winget,
    Rollback
}

public enum DriverOperationOutcome
{
    Succeeded,
    SucceededRebootRequired,
    Incomplete,
    Cancelled,
    Refused,
    Failed
}

public enum RestorePointStatus
{
    NotCreated,
    Created,
    Skipped,
    Failed
}

public enum RollbackMethod
{
    RemoveCurrent,
    Reinstall,
    SystemRestore
}

public enum BatchStop
{
    None,
    GameRunning,
    Cancelled,
    RestorePointUnavailable
}

public enum PostRebootOutcome
{
    Applied,
    NotApplied,
    NotFound
}

/// <summary>One device's driver as the inventory source reads it.</summary>
public sealed record RawDriver(
    string? DeviceName,
    string? Provider,
    string? Version,
    DateTime? Date,
    string? DeviceClass,
    string? HardwareId,
    string? InfName = null);

/// <summary>One listed driver: devices with the same name, provider and version are one entry.</summary>
public sealed record DriverEntry(
    string Name,
    string Vendor,
    string Version,
    DateTime? Date,
    int? AgeMonths,
    DriverAgeBand AgeBand,
    int DeviceCount,
    DriverCategory Category,
    IReadOnlyList<string> HardwareIds);

public sealed record DriverInventorySnapshot(
    IReadOnlyList<DriverEntry> Entries,
    int MicrosoftDriverCount,
    int UnidentifiedDriverCount);

/// <summary>An update a source offers; CoveredEntryKeys are the inventory keys (DriverExclusionStore.KeyOf) it applies to.</summary>
public sealed record UpdateCandidate(
    string Id,
    string Title,
    string Vendor,
    CandidateSource Source,
    string? InstalledVersion,
    string AvailableVersion,
    DateTime? ReleaseDate,
    long SizeBytes,
    string? PackageId,
    bool RebootLikely,
    IReadOnlyList<string> CoveredEntryKeys,
    string? DownloadUrl = null);

public sealed record SourceReport(
    CandidateSource Source,
    SourceStatus Status,
    int Candidates,
    int ConfirmedUpToDate,
    string? Error = null);

public sealed record UpdateScan(
    IReadOnlyList<UpdateCandidate> Candidates,
    IReadOnlyList<SourceReport> Reports,
    DateTime ScannedAtUtc,
    IReadOnlySet<string> SearchedEntryKeys,
    IReadOnlySet<string> UpToDateEntryKeys);

/// <summary>What one source found: its offers, the entries it looked at and those it found current.</summary>
public sealed record SourceScan(
    IReadOnlyList<UpdateCandidate> Candidates,
    IReadOnlyList<string> SearchedEntryKeys,
    IReadOnlyList<string> UpToDateEntryKeys);

public sealed record DriverInstallProgress(DriverInstallPhase Phase, int Percent);

/// <summary>Reason is the refusal code when the point could not be made.</summary>
public sealed record RestorePointOutcome(RestorePointStatus Status, string? Name = null, string? Reason = null);

public sealed record DriverInstallResult(
    DriverInstallStatus Status,
    string? ReasonCode,
    string? Detail,
    RestorePointOutcome RestorePoint,
    string? FromVersion = null,
    string? ToVersion = null);

public sealed record BatchProgress(int Index, int Total, UpdateCandidate Candidate, DriverInstallProgress Step);

/// <summary>A null Result means the batch stopped before this item.</summary>
public sealed record BatchItem(UpdateCandidate Candidate, DriverInstallResult? Result);

public sealed record BatchResult(
    IReadOnlyList<BatchItem> Items,
    RestorePointOutcome RestorePoint,
    BatchStop Stop,
    string? StopReason)
{
    public int Succeeded => Items.Count(item => item.Result?.Status is DriverInstallStatus.Succeeded or DriverInstallStatus.SucceededRebootRequired);

    public int NotStarted => Items.Count(item => item.Result is null);
}

public sealed record RollbackOption(RollbackMethod Method, string? Version, string? PublishedName, string? RestorePointName);

public sealed record RollbackPlan(IReadOnlyList<RollbackOption> Options, string? NotPossibleReason);

/// <summary>A driver installed in this session that waits for a restart; Key is its candidate's id.</summary>
public sealed record PendingRebootItem(
    string Key,
    string DeviceName,
    CandidateSource Source,
    string? PackageId,
    IReadOnlyList<string> EntryKeys,
    string? FromVersion,
    string? ExpectedVersion,
    DateTime RecordedUtc);

public sealed record PostRebootCheck(string DeviceName, string? ExpectedVersion, string? FoundVersion, PostRebootOutcome Outcome);

public sealed record PostRebootReport(DateTime CheckedUtc, IReadOnlyList<PostRebootCheck> Checks);

public sealed record PendingRebootState(IReadOnlyList<PendingRebootItem> Items, PostRebootReport? Report)
{
    public static PendingRebootState Empty { get; } = new([], null);
}

public sealed record RestartOutcome(bool Success, string? Error = null);

/// <summary>A Windows Update install job run by the service; the last one is kept across restarts.</summary>
public sealed record WindowsUpdateJob(
    string JobId,
    IReadOnlyList<string> UpdateIds,
    DateTime StartedUtc,
    DateTime? EndedUtc,
    bool Finished,
    bool Succeeded,
    bool RebootRequired,
    string? ErrorCode);

public sealed record CatalogInstallRequest(string UpdateId, IReadOnlyList<string> HardwareIds, string? InstalledVersion);

/// <summary>The installed drivers of this PC.</summary>
public interface IDriverSource
{
    IReadOnlyList<RawDriver> Read();
}

/// <summary>A place to look for newer drivers; null means it does not apply to this PC.</summary>
public interface IDriverUpdateSource
{
    Task<SourceScan?> ScanAsync(IReadOnlyList<DriverEntry> entries, CancellationToken cancellationToken);
}

public interface IBootClock
{
    DateTime? LastBootUtc();
}

public interface IPcRestarter
{
    RestartOutcome Restart(TimeSpan delay, string message);

    RestartOutcome CancelRestart();
}

/// <summary>Restore points, made by the elevated service.</summary>
public interface IRestorePointClient
{
    Task<RestorePointOutcome> CreateRestorePointAsync(string description, CancellationToken cancellationToken);
}

/// <summary>Windows Update driver installs, run by the elevated service. An empty job id asks for the last job.</summary>
public interface IWindowsUpdateInstallClient
{
    Task<WindowsUpdateJob> StartAsync(IReadOnlyList<string> updateIds, CancellationToken cancellationToken);

    Task<WindowsUpdateJob?> GetStatusAsync(string jobId, CancellationToken cancellationToken);
}

/// <summary>Microsoft Update Catalog driver installs, run by the elevated service.</summary>
public interface ICatalogInstallClient
{
    Task<DriverInstallResult> InstallCatalogAsync(CatalogInstallRequest request, CancellationToken cancellationToken);
}

/// <summary>A refusal or failure of the driver administration, by code (the page's reason codes).</summary>
public sealed class DriverAdminException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
