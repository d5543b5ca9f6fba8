using System.Diagnostics;

namespace Sentinel.Core.Processes;

/// <summary>
/// Lists the running processes. CPU use is the processor time a process took since the previous
/// listing, as a share of all cores; a process the account may not read keeps only its id and name.
/// </summary>
public sealed class ProcessSnapshotCollector
{
    private Dictionary<int, (TimeSpan Cpu, DateTime At)> _previous = new();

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

        _previous = current;
        return snapshots.OrderBy(snapshot => snapshot.Name, StringComparer.OrdinalIgnoreCase).ThenBy(snapshot => snapshot.ProcessId).ToArray();
    }

    private ProcessSnapshot Read(Process process, DateTime now, Dictionary<int, (TimeSpan Cpu, DateTime At)> current)
    {
        var snapshot = new ProcessSnapshot { ProcessId = process.Id, Name = process.ProcessName };
        try
        {
            var cpu = process.TotalProcessorTime;
            current[process.Id] = (cpu, now);
            double? cpuPercent = null;
            if (_previous.TryGetValue(process.Id, out var before) && now > before.At)
            {
                cpuPercent = Math.Clamp((cpu - before.Cpu).TotalMilliseconds / ((now - before.At).TotalMilliseconds * Environment.ProcessorCount) * 100, 0, 100);
            }

            return snapshot with
            {
                CpuPercent = cpuPercent,
                WorkingSetBytes = process.WorkingSet64,
                PrivateMemoryBytes = process.PrivateMemorySize64,
                ThreadCount = process.Threads.Count,
                StartTime = process.StartTime.ToUniversalTime(),
                Priority = process.PriorityClass.ToString()
            };
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or UnauthorizedAccessException or NotSupportedException)
        {
            return snapshot;
        }
    }
}
