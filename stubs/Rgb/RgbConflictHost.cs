// Stand-in for the host of the vendor RGB programs: stops and restarts their processes by name (their Windows services are left alone).
using System.ComponentModel;
using System.Diagnostics;

namespace Sentinel.Core.Rgb;

/// <summary>How to start a stopped program again.</summary>
public sealed record RgbProcessLaunch(string ExecutablePath, IReadOnlyList<string> Arguments);

public sealed class RgbConflictHost
{
    /// <summary>The programs running under the process name, as they can be started again.</summary>
    public IReadOnlyList<RgbProcessLaunch> FindRunning(string processName)
    {
        var launches = new List<RgbProcessLaunch>();
        foreach (var process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                try
                {
                    if (process.Id != Environment.ProcessId && process.MainModule?.FileName is { } path)
                    {
                        launches.Add(new RgbProcessLaunch(path, Arguments(process.Id)));
                    }
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
                {
                    // Gone already, or not ours to read.
                }
            }
        }

        return launches;
    }

    /// <summary>Ends every process of that name; returns how many ended.</summary>
    public int Stop(string processName)
    {
        var stopped = 0;
        foreach (var process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                try
                {
                    if (process.Id == Environment.ProcessId)
                    {
                        continue;
                    }

                    process.Kill();
                    stopped += process.WaitForExit(3000) ? 1 : 0;
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
                {
                }
            }
        }

        return stopped;
    }

    public bool Start(RgbProcessLaunch launch)
    {
        var start = new ProcessStartInfo(launch.ExecutablePath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(launch.ExecutablePath) ?? string.Empty };
        foreach (var argument in launch.Arguments)
        {
            start.ArgumentList.Add(argument);
        }

        try
        {
            Process.Start(start)?.Dispose();
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The command-line arguments, where the system shows them (/proc on Linux).</summary>
    private static string[] Arguments(int processId)
    {
        var path = $"/proc/{processId}/cmdline";
        return OperatingSystem.IsLinux() && File.Exists(path)
            ? File.ReadAllText(path).Split('\0', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray()
            : [];
    }
}
