using System.Diagnostics;
using Sentinel.Core.Processes;

namespace Sentinel.Core.Startup;

public enum StartupItemSource
{
    RunRegistry,
    RunOnceRegistry,
    StartupFolder,
    StartupFolderAllUsers,
    ScheduledTask,
    WindowsService
}

public enum StartupItemScope
{
    CurrentUser,
    AllUsers
}

public enum StartupImpactLevel
{
    NotMeasured,
    Low,
    Medium,
    High,
    Critical
}

/// <summary>A program Windows starts at sign-in. Null states are the ones Windows did not say.</summary>
public sealed record StartupItem
{
    /// <summary>The location and the entry name; stable from one reading to the next.</summary>
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Publisher { get; init; }
    public string? Command { get; init; }
    public string? ExecutablePath { get; init; }
    public bool? ExecutableExists { get; init; }
    public StartupItemSource Source { get; init; }
    public StartupItemScope Scope { get; init; }
    public string Location { get; init; } = string.Empty;
    public bool? IsEnabled { get; init; }
    public bool RequiresAdministrator { get; init; }
    public StartupImpactLevel ImpactLevel { get; init; }
    public double? ImpactCpuMilliseconds { get; init; }
    public long? ImpactDiskBytes { get; init; }
    public DateTime? ImpactMeasuredAt { get; init; }
}

public sealed record StartupInventoryError(string Location, string Error);

/// <summary>The start-up entries at one reading; a location that could not be read is named in Errors.</summary>
public sealed record StartupInventory
{
    public IReadOnlyList<StartupItem> Items { get; init; } = [];
    public IReadOnlyList<StartupInventoryError> Errors { get; init; } = [];
    public DateTime Timestamp { get; init; } = DateTime.Now;
}

/// <summary>An entry as its location keeps it, with the start-up cost Windows measured for it.</summary>
public sealed record StartupLocationEntry(string Name, string Command, bool? IsEnabled)
{
    public bool RequiresAdministrator { get; init; }
    public double? ImpactCpuMilliseconds { get; init; }
    public long? ImpactDiskBytes { get; init; }
    public DateTime? ImpactMeasuredAt { get; init; }
}

/// <summary>One place Windows starts programs from (a Run key, a Startup folder, the task library).</summary>
public interface IStartupLocation
{
    StartupItemSource Source { get; }
    StartupItemScope Scope { get; }
    string Path { get; }
    bool RequiresAdministrator { get; }
    IReadOnlyList<StartupLocationEntry> ReadEntries();

    /// <summary>False when no entry has that name. Disabling keeps the entry (the StartupApproved flag).</summary>
    bool SetEnabled(string name, bool enabled);

    /// <summary>Creates the entry or replaces the one of the same name.</summary>
    void Write(StartupLocationEntry entry);

    bool Remove(string name);
}

/// <summary>The start-up locations of this machine.</summary>
public sealed class StartupSources(IEnumerable<IStartupLocation> locations)
{
    public static StartupSources Default { get; } = new(WindowsStartupLocations.Create());

    public IReadOnlyList<IStartupLocation> Locations { get; } = locations.ToArray();

    public IStartupLocation? Find(StartupItem item) =>
        Locations.FirstOrDefault(location => string.Equals(location.Path, item.Location, StringComparison.OrdinalIgnoreCase));
}

/// <summary>The executable of a start-up command line and what follows it.</summary>
public static class StartupCommand
{
    public static (string? Path, string Arguments) Split(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return (null, string.Empty);
        var text = Environment.ExpandEnvironmentVariables(command.Trim());
        int end;
        if (text[0] == '"')
        {
            end = text.IndexOf('"', 1);
            return end > 1 ? (text[1..end], text[(end + 1)..].Trim()) : (null, string.Empty);
        }

        var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        end = exe > 0 ? exe + 4 : text.IndexOf(' ') is var space and > 0 ? space : text.Length;
        return (text[..end], text[end..].Trim());
    }

    /// <summary>True or false for a path that can be checked; null when a bare name is not found on the PATH.</summary>
    public static bool? Exists(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (Path.IsPathRooted(path)) return File.Exists(path);
        var onPath = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(directory => File.Exists(Path.Combine(directory, path)));
        return onPath ? true : null;
    }
}

/// <summary>
/// Reads the start-up entries of every location. Details add the publisher from the executable's
/// version information, signatures its signer where that gives none, history the start-up cost
/// Windows measured and the impact level drawn from it.
/// </summary>
public sealed class StartupInventoryReader(StartupSources? sources = null)
{
    private readonly StartupSources _sources = sources ?? StartupSources.Default;
    private readonly ProcessSignatureReader _signatures = new();

    public StartupInventory Read(bool includeDetails = true, bool includeSignatures = true, bool includeHistory = true)
    {
        var items = new List<StartupItem>();
        var errors = new List<StartupInventoryError>();
        foreach (var location in _sources.Locations)
        {
            try
            {
                items.AddRange(location.ReadEntries().Select(entry => ToItem(location, entry, includeDetails, includeSignatures, includeHistory)));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                errors.Add(new StartupInventoryError(location.Path, exception.Message));
            }
        }

        return new StartupInventory { Items = items, Errors = errors, Timestamp = DateTime.Now };
    }

    public static StartupImpactLevel ImpactOf(double? cpuMilliseconds, long? diskBytes)
    {
        if (cpuMilliseconds is null && diskBytes is null) return StartupImpactLevel.NotMeasured;
        var cpu = cpuMilliseconds ?? 0;
        var disk = diskBytes ?? 0;
        return cpu >= 3000 || disk >= 30L << 20 ? StartupImpactLevel.Critical
            : cpu >= 1000 || disk >= 3L << 20 ? StartupImpactLevel.High
            : cpu >= 300 || disk >= 300L << 10 ? StartupImpactLevel.Medium
            : StartupImpactLevel.Low;
    }

    private StartupItem ToItem(IStartupLocation location, StartupLocationEntry entry, bool includeDetails, bool includeSignatures, bool includeHistory)
    {
        var (path, _) = StartupCommand.Split(entry.Command);
        var exists = StartupCommand.Exists(path);
        string? publisher = null;
        if (exists == true && Path.IsPathRooted(path))
        {
            if (includeDetails) publisher = FileVersionInfo.GetVersionInfo(path!).CompanyName;
            if (string.IsNullOrWhiteSpace(publisher) && includeSignatures) publisher = _signatures.Read(path).Signer;
        }

        return new StartupItem
        {
            Id = location.Path + "|" + entry.Name,
            Name = entry.Name,
            Publisher = string.IsNullOrWhiteSpace(publisher) ? null : publisher.Trim(),
            Command = entry.Command,
            ExecutablePath = path,
            ExecutableExists = exists,
            Source = location.Source,
            Scope = location.Scope,
            Location = location.Path,
            IsEnabled = entry.IsEnabled,
            RequiresAdministrator = location.RequiresAdministrator || entry.RequiresAdministrator,
            ImpactLevel = includeHistory ? ImpactOf(entry.ImpactCpuMilliseconds, entry.ImpactDiskBytes) : StartupImpactLevel.NotMeasured,
            ImpactCpuMilliseconds = includeHistory ? entry.ImpactCpuMilliseconds : null,
            ImpactDiskBytes = includeHistory ? entry.ImpactDiskBytes : null,
            ImpactMeasuredAt = includeHistory ? entry.ImpactMeasuredAt : null
        };
    }
}
