// Stand-in for the LibreHardwareMonitor sensor reading (not served on NuGet): CPU name, load, frequency, memory and network come from the OS where it offers them (/proc on Linux); temperatures and the GPU are simulated from the load.
using System.Globalization;
using Sentinel.Core.Models;
using Sentinel.Core.Runtime;

namespace Sentinel.Core.Hardware;

public sealed class LibreHardwareMonitorSensorSource : ISystemSensorSource
{
    private const double GpuMemoryTotalMb = 8192;
    private readonly Random _random = new();
    private readonly string _cpuName;
    private (long Busy, long Total)? _previousCpu;
    private (long Received, long Sent, DateTime At)? _previousNetwork;
    private double _gpuLoad = 10;

    public LibreHardwareMonitorSensorSource()
    {
        _cpuName = ReadCpuInfo("model name")
            ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")
            ?? $"{Environment.ProcessorCount}-core CPU";
    }

    public SystemSnapshot Read()
    {
        // LibreHardwareMonitor reads the CPU's load sensors, but here load is the busy share of
        // /proc/stat time between two readings. The first call has no earlier reading and gives
        // null, as does a system without /proc/stat, and either case falls back to a random 5 to
        // 25 %.
        var cpuLoad = ReadCpuLoad() ?? 5 + _random.NextDouble() * 20;
        _gpuLoad = Math.Clamp(_gpuLoad + (_random.NextDouble() - 0.5) * 10, 1, 99);
        var gpuLoad = Math.Max(_gpuLoad, SimulatedGpu.GeneratorLoadPercent);
        var (totalMemoryGb, usedMemoryGb) = ReadMemory();
        var (download, upload) = ReadNetwork();
        return new SystemSnapshot
        {
            CpuName = _cpuName,
            GpuName = "Simulated GPU",
            CpuLoadPercent = Math.Round(cpuLoad, 1),
            GpuLoadPercent = Math.Round(gpuLoad, 1),
            // An idle core near 35 °C that warms with load to about 75 °C; never 0.
            CpuTemperatureC = Math.Round(35 + cpuLoad * 0.4 + _random.NextDouble(), 1),
            GpuTemperatureC = Math.Round(32 + gpuLoad * 0.45 + _random.NextDouble(), 1),
            CpuFrequencyMhz = ReadCpuFrequency() ?? 3600,
            GpuMemoryUsedMb = Math.Round(GpuMemoryTotalMb * (0.1 + gpuLoad / 200), 0),
            GpuMemoryTotalMb = GpuMemoryTotalMb,
            TotalMemoryGb = totalMemoryGb,
            UsedMemoryGb = usedMemoryGb,
            MemoryLoadPercent = totalMemoryGb > 0 ? Math.Round(usedMemoryGb / totalMemoryGb * 100, 1) : null,
            DownloadBytesPerSecond = download ?? 0,
            UploadBytesPerSecond = upload ?? 0,
            Drives = ReadDrives()
        };
    }

    private static string? ReadCpuInfo(string key)
    {
        var line = ReadLines("/proc/cpuinfo").FirstOrDefault(candidate => candidate.StartsWith(key, StringComparison.Ordinal));
        return line?[(line.IndexOf(':') + 1)..].Trim();
    }

    private static double? ReadCpuFrequency()
    {
        var values = ReadLines("/proc/cpuinfo")
            .Where(line => line.StartsWith("cpu MHz", StringComparison.Ordinal))
            .Select(line => double.TryParse(line[(line.IndexOf(':') + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz) ? mhz : 0)
            .Where(mhz => mhz > 0)
            .ToArray();
        return values.Length > 0 ? Math.Round(values.Average(), 0) : null;
    }

    /// <summary>Busy share of all cores since the previous reading, from the first line of /proc/stat.</summary>
    private double? ReadCpuLoad()
    {
        var fields = ReadLines("/proc/stat").FirstOrDefault()?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (fields is not { Length: > 5 } || fields[0] != "cpu") return null;
        var values = fields.Skip(1).Select(field => long.TryParse(field, out var value) ? value : 0).ToArray();
        var idle = values[3] + values[4];
        var total = values.Sum();
        var previous = _previousCpu;
        _previousCpu = (total - idle, total);
        if (previous is not { } before || total <= before.Total) return null;
        return Math.Clamp((double)(total - idle - before.Busy) / (total - before.Total) * 100, 0, 100);
    }

    private static (double TotalGb, double UsedGb) ReadMemory()
    {
        var info = ReadLines("/proc/meminfo")
            .Select(line => line.Split(':', 2))
            .Where(parts => parts.Length == 2)
            .ToDictionary(parts => parts[0], parts => long.TryParse(parts[1].Replace("kB", string.Empty).Trim(), out var kb) ? kb : 0);
        const double KbPerGb = 1024 * 1024;
        if (info.TryGetValue("MemTotal", out var totalKb) && totalKb > 0 && info.TryGetValue("MemAvailable", out var availableKb))
        {
            return (Math.Round(totalKb / KbPerGb, 2), Math.Round((totalKb - availableKb) / KbPerGb, 2));
        }

        // Off Linux, memory comes from the GC's view as of its last collection, and
        // TotalAvailableMemoryBytes can be a container or process limit rather than the machine's
        // physical memory.
        var gc = GC.GetGCMemoryInfo();
        const double BytesPerGb = 1024d * 1024 * 1024;
        return (Math.Round(gc.TotalAvailableMemoryBytes / BytesPerGb, 2), Math.Round(gc.MemoryLoadBytes / BytesPerGb, 2));
    }

    /// <summary>Bytes per second over every interface but loopback since the previous reading (/proc/net/dev).</summary>
    private (double? Download, double? Upload) ReadNetwork()
    {
        long received = 0, sent = 0;
        var found = false;
        foreach (var line in ReadLines("/proc/net/dev").Skip(2))
        {
            var parts = line.Split(':', 2);
            if (parts.Length != 2 || parts[0].Trim() == "lo") continue;
            var fields = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 9) continue;
            received += long.TryParse(fields[0], out var rx) ? rx : 0;
            sent += long.TryParse(fields[8], out var tx) ? tx : 0;
            found = true;
        }

        // LibreHardwareMonitor gives a speed for each network adapter, but here every interface
        // except loopback is summed into one rate. The first reading, or a system without
        // /proc/net/dev, gives no rate, and Read turns that into 0.
        if (!found) return (null, null);
        var now = DateTime.UtcNow;
        var previous = _previousNetwork;
        _previousNetwork = (received, sent, now);
        if (previous is not { } before || now <= before.At) return (null, null);
        var seconds = (now - before.At).TotalSeconds;
        return (Math.Max(0, (received - before.Received) / seconds), Math.Max(0, (sent - before.Sent) / seconds));
    }

    private static IReadOnlyList<DriveSnapshot> ReadDrives()
    {
        const double BytesPerGb = 1024d * 1024 * 1024;
        var drives = new List<DriveSnapshot>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive is not { IsReady: true, DriveType: DriveType.Fixed, TotalSize: > 0 }) continue;
                drives.Add(new DriveSnapshot
                {
                    Name = drive.Name,
                    Label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? null : drive.VolumeLabel,
                    TotalGb = Math.Round(drive.TotalSize / BytesPerGb, 1),
                    FreeGb = Math.Round(drive.AvailableFreeSpace / BytesPerGb, 1),
                    UsedPercent = Math.Round((1 - (double)drive.AvailableFreeSpace / drive.TotalSize) * 100, 1)
                });
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A drive the account may not read is left out.
            }
        }

        return drives;
    }

    private static IEnumerable<string> ReadLines(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllLines(path) : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
