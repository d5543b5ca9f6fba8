// Stand-in for the Windows start-up places: the Run and RunOnce registry keys (user and machine, with their StartupApproved flags), the Startup folders and the Task Scheduler logon tasks; each keeps in memory, for this process, the entries written to it.
namespace Sentinel.Core.Startup;

public sealed class StandInStartupLocation(StartupItemSource source, StartupItemScope scope, string path, bool requiresAdministrator) : IStartupLocation
{
    private readonly Dictionary<string, StartupLocationEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public StartupItemSource Source { get; } = source;
    public StartupItemScope Scope { get; } = scope;
    public string Path { get; } = path;
    public bool RequiresAdministrator { get; } = requiresAdministrator;

    public IReadOnlyList<StartupLocationEntry> ReadEntries()
    {
        lock (_entries) return _entries.Values.OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public bool SetEnabled(string name, bool enabled)
    {
        lock (_entries)
        {
            if (!_entries.TryGetValue(name, out var entry)) return false;
            _entries[name] = entry with { IsEnabled = enabled };
            return true;
        }
    }

    /// <summary>
    /// RequiresAdministrator is only reported here, and Write and Remove succeed without elevation.
    /// On Windows, writing the HKLM Run keys or the ProgramData Startup folder needs administrator
    /// rights.
    /// </summary>
    public void Write(StartupLocationEntry entry)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entry.Name);
        lock (_entries) _entries[entry.Name] = entry;
    }

    public bool Remove(string name)
    {
        lock (_entries) return _entries.Remove(name);
    }
}

public static class WindowsStartupLocations
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupMenu = @"Microsoft\Windows\Start Menu\Programs\Startup";

    public static IReadOnlyList<IStartupLocation> Create() =>
    [
        new StandInStartupLocation(StartupItemSource.RunRegistry, StartupItemScope.CurrentUser, @"HKCU\" + RunKey, false),
        new StandInStartupLocation(StartupItemSource.RunOnceRegistry, StartupItemScope.CurrentUser, @"HKCU\" + RunKey + "Once", false),
        new StandInStartupLocation(StartupItemSource.RunRegistry, StartupItemScope.AllUsers, @"HKLM\" + RunKey, true),
        new StandInStartupLocation(StartupItemSource.RunOnceRegistry, StartupItemScope.AllUsers, @"HKLM\" + RunKey + "Once", true),
        new StandInStartupLocation(StartupItemSource.StartupFolder, StartupItemScope.CurrentUser, @"%APPDATA%\" + StartupMenu, false),
        new StandInStartupLocation(StartupItemSource.StartupFolder, StartupItemScope.AllUsers, @"%ProgramData%\" + StartupMenu, true),
        new StandInStartupLocation(StartupItemSource.ScheduledTask, StartupItemScope.CurrentUser, @"Task Scheduler\User logon tasks", false),
        new StandInStartupLocation(StartupItemSource.ScheduledTask, StartupItemScope.AllUsers, @"Task Scheduler\Machine logon tasks", true)
    ];
}
