// Stand-ins for the NVIDIA GPU tuning libraries (NVML power limit and clock offsets, LibreHardwareMonitor): a simulated GPU that keeps the values written to it within the driver's limits.
namespace Sentinel.Core.GameMode;

public sealed class NvidiaNvmlPowerLimitTuningProviderFactory : IGameBoostTuningProviderFactory
{
    public string Name => "NVIDIA NVML";

    public IGameBoostTuningProvider Create() => SimulatedTuningProvider.Gpu(Name);
}

public sealed class NvidiaLibreHardwareMonitorTuningProviderFactory : IGameBoostTuningProviderFactory
{
    public string Name => "NVIDIA LibreHardwareMonitor";

    public IGameBoostTuningProvider Create() => SimulatedTuningProvider.Gpu(Name);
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

    public static SimulatedTuningProvider Gpu(string name) => new(name,
    [
        (GameBoostTuningSetting.GpuPowerLimitPercent, 50, 120, 100),
        (GameBoostTuningSetting.GpuCoreClockOffsetMhz, -500, 300, 0),
        (GameBoostTuningSetting.GpuMemoryClockOffsetMhz, -1000, 1500, 0)
    ]);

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
