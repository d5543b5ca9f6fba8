using System.Diagnostics;

namespace Sentinel.Core.Processes;

/// <summary>
/// Lists the running processes. CPU use is the processor time a process took since the previous
/// listing, as a share of all cores; a process the account may not read keeps only its id and name.
/// The executable and its version information are read once per process.
/// </summary>
public sealed class ProcessSnapshotCollector
{
    /// <summary>
    /// CPU time per PID at the previous listing, the baseline for the next percent.
    /// </summary>
    private Dictionary<int, (TimeSpan Cpu, DateTime At)> _previous = new();
    /// <summary>
    /// Keyed by PID and start time, so a reused PID never inherits another executable's details.
    /// </summary>
    private Dictionary<(int, DateTime), ProcessSnapshot> _files = new();

    public IReadOnlyList<ProcessSnapshot> Collect()
    {
        var now = DateTime.UtcNow;
        var current = new Dictionary<int, (TimeSpan Cpu, DateTime At)>();
        var snapshots = new List<ProcessSnapshot>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    snapshots.Add(Read(process, now, current));
                }
                catch (InvalidOperationException)
                {
                    // The process ended while it was being read.
                }
            }
        }

        // Replaced whole, so ended processes drop out of the baseline.
        _previous = current;
        var running = snapshots.Where(snapshot => snapshot.StartTime is not null).Select(snapshot => (snapshot.ProcessId, snapshot.StartTime!.Value)).ToHashSet();
        // Only pairs still running stay cached. Unreadable processes carry no start time and never
        // keep an entry.
        _files = _files.Where(entry => running.Contains(entry.Key)).ToDictionary();
        return snapshots.OrderBy(snapshot => snapshot.Name, StringComparer.OrdinalIgnoreCase).ThenBy(snapshot => snapshot.ProcessId).ToArray();
    }

    private ProcessSnapshot Read(Process process, DateTime now, Dictionary<int, (TimeSpan Cpu, DateTime At)> current)
    {
        var snapshot = new ProcessSnapshot { ProcessId = process.Id, Name = process.ProcessName };
        try
        {
            var cpu = process.TotalProcessorTime;
            // Recorded before the percent, so a process seen for the first time has a baseline
            // next listing.
            current[process.Id] = (cpu, now);
            double? cpuPercent = null;
            // The time check keeps the division below from dividing by zero.
            if (_previous.TryGetValue(process.Id, out var before) && now > before.At)
            {
                // 500 ms of CPU over a 1000 ms gap on 8 cores is 500 / (1000 × 8) × 100 = 6.25 %.
                // Clamped to 0–100.
                cpuPercent = Math.Clamp((cpu - before.Cpu).TotalMilliseconds / ((now - before.At).TotalMilliseconds * Environment.ProcessorCount) * 100, 0, 100);
            }

            var started = process.StartTime.ToUniversalTime();
            if (!_files.TryGetValue((process.Id, started), out var files))
            {
                // An empty result is cached too, so an unreadable module is not retried for this
                // process.
                _files[(process.Id, started)] = files = ReadFiles(process);
            }

            // Per-listing values overwrite the cached file details on a copy; the cached record
            // stays unchanged.
            return files with
            {
                ProcessId = process.Id,
                Name = process.ProcessName,
                CpuPercent = cpuPercent,
                WorkingSetBytes = process.WorkingSet64,
                PrivateMemoryBytes = process.PrivateMemorySize64,
                ThreadCount = process.Threads.Count,
                StartTime = started,
                Priority = process.PriorityClass.ToString()
            };
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or UnauthorizedAccessException or NotSupportedException)
        {
            // Any unreadable property drops the whole snapshot back to id and name.
            return snapshot;
        }
    }

    private static ProcessSnapshot ReadFiles(Process process)
    {
        try
        {
            if (process.MainModule?.FileName is not { Length: > 0 } path) return new ProcessSnapshot();
            var version = FileVersionInfo.GetVersionInfo(path);
            return new ProcessSnapshot
            {
                ExecutablePath = path,
                Publisher = Text(version.CompanyName),
                FileDescription = Text(version.FileDescription),
                ProductName = Text(version.ProductName),
                FileVersion = Text(version.FileVersion)
            };
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            return new ProcessSnapshot();
        }

        static string? Text(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
