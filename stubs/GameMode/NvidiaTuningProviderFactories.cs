// Stand-ins for the NVIDIA GPU tuning libraries (NVML power limit and clock offsets, LibreHardwareMonitor): NVML tunes the one simulated GPU within the driver's limits, LibreHardwareMonitor reports itself unavailable; SimulatedTuningProvider is the simulated device the CPU stand-in builds on.
using Sentinel.Core.Hardware;
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.GameMode;

public sealed class NvidiaNvmlPowerLimitTuningProviderFactory : IGameBoostTuningProviderFactory
{
    public string Name => "NVIDIA NVML";

    public IGameBoostTuningProvider Create() => new SimulatedGpuTuningProvider(Name);
}

public sealed class NvidiaLibreHardwareMonitorTuningProviderFactory : IGameBoostTuningProviderFactory
{
    public string Name => "NVIDIA LibreHardwareMonitor";

    public IGameBoostTuningProvider Create() => throw new PlatformNotSupportedException("LibreHardwareMonitor n'est pas disponible.");
}

/// <summary>Writes the clock offsets and power limit of the simulated GPU, within the driver's ranges, and reads them back.</summary>
public sealed class SimulatedGpuTuningProvider(string name) : IGameBoostTuningProvider
{
    /// <summary>
    /// These ranges are the same for every GPU in this stub, unlike NVML, which reports the power
    /// limit constraints of each device.
    /// </summary>
    private static readonly Dictionary<GameBoostTuningSetting, (double Minimum, double Maximum)> Ranges = new()
    {
        [GameBoostTuningSetting.GpuPowerLimitPercent] = (SimulatedGpu.MinimumPowerLimitPercent, SimulatedGpu.MaximumPowerLimitPercent),
        [GameBoostTuningSetting.GpuCoreClockOffsetMhz] = (-500, 300),
        [GameBoostTuningSetting.GpuMemoryClockOffsetMhz] = (-1000, 1500)
    };

    public string Name { get; } = name;

    public IReadOnlyCollection<GameBoostTuningSetting> SupportedSettings => Ranges.Keys;

    public double Read(GameBoostTuningSetting setting)
    {
        var tuning = SimulatedGpu.Read();
        return setting switch
        {
            GameBoostTuningSetting.GpuPowerLimitPercent => tuning.PowerLimitPercent ?? 100,
            GameBoostTuningSetting.GpuCoreClockOffsetMhz => tuning.CoreClockOffsetMhz ?? 0,
            GameBoostTuningSetting.GpuMemoryClockOffsetMhz => tuning.MemoryClockOffsetMhz ?? 0,
            _ => throw new NotSupportedException($"{Name} ne lit pas {setting}.")
        };
    }

    public void Write(GameBoostTuningSetting setting, double value)
    {
        CheckRange(setting, value);
        // Neither this write nor ApplyGpuTuning asks for elevated rights, while NVML refuses to
        // change the power limit for a process without administrator or root rights.
        SimulatedGpu.Apply(setting switch
        {
            GameBoostTuningSetting.GpuPowerLimitPercent => new GpuTuningDefinition { PowerLimitPercent = value },
            GameBoostTuningSetting.GpuCoreClockOffsetMhz => new GpuTuningDefinition { CoreClockOffsetMhz = value },
            _ => new GpuTuningDefinition { MemoryClockOffsetMhz = value }
        });
    }

    public GpuTuningDefinition? ReadGpuTuning() => SimulatedGpu.Read();

    /// <summary>All values at once, as the driver takes a full clock set.</summary>
    public void ApplyGpuTuning(GpuTuningDefinition tuning)
    {
        if (tuning.PowerLimitPercent is { } power) CheckRange(GameBoostTuningSetting.GpuPowerLimitPercent, power);
        if (tuning.CoreClockOffsetMhz is { } core) CheckRange(GameBoostTuningSetting.GpuCoreClockOffsetMhz, core);
        if (tuning.MemoryClockOffsetMhz is { } memory) CheckRange(GameBoostTuningSetting.GpuMemoryClockOffsetMhz, memory);
        SimulatedGpu.Apply(tuning);
    }

    private void CheckRange(GameBoostTuningSetting setting, double value)
    {
        if (!Ranges.TryGetValue(setting, out var range)) throw new NotSupportedException($"{Name} n'écrit pas {setting}.");
        if (!double.IsFinite(value) || value < range.Minimum || value > range.Maximum)
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, $"{setting} accepte {range.Minimum} à {range.Maximum}.");
        }
    }
}

/// <summary>A device whose settings start at their defaults and keep what is written, refusing values outside their range.</summary>
public class SimulatedTuningProvider : IGameBoostTuningProvider
{
    private readonly Dictionary<GameBoostTuningSetting, (double Minimum, double Maximum)> _ranges;
    private readonly Dictionary<GameBoostTuningSetting, double> _values;

    protected SimulatedTuningProvider(string name, IEnumerable<(GameBoostTuningSetting Setting, double Minimum, double Maximum, double Default)> settings)
    {
        Name = name;
        var list = settings.ToArray();
        _ranges = list.ToDictionary(item => item.Setting, item => (item.Minimum, item.Maximum));
        _values = list.ToDictionary(item => item.Setting, item => item.Default);
    }

    public string Name { get; }

    public IReadOnlyCollection<GameBoostTuningSetting> SupportedSettings => _ranges.Keys;

    public double Read(GameBoostTuningSetting setting)
    {
        lock (_values) return _values.TryGetValue(setting, out var value) ? value : throw new NotSupportedException($"{Name} ne lit pas {setting}.");
    }

    public void Write(GameBoostTuningSetting setting, double value)
    {
        if (!_ranges.TryGetValue(setting, out var range)) throw new NotSupportedException($"{Name} n'écrit pas {setting}.");
        if (!double.IsFinite(value) || value < range.Minimum || value > range.Maximum)
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, $"{setting} accepte {range.Minimum} à {range.Maximum}.");
        }

        lock (_values) _values[setting] = value;
    }
}
