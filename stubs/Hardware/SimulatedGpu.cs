// Stand-in for the graphics card itself: the one simulated GPU that the tuning, load-generator, stability and sensor stand-ins share. Clock offsets past its stable limits make its driver reset, and its power limit takes only the range the card allows.
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.Hardware;

internal static class SimulatedGpu
{
    public const double StableCoreOffsetMhz = 150;
    public const double StableMemoryOffsetMhz = 600;
    public const double MinimumPowerLimitPercent = 50;
    public const double MaximumPowerLimitPercent = 115;

    private static readonly object Sync = new();
    private static readonly List<DateTime> DriverResets = [];
    private static GpuTuningDefinition _tuning = new() { CoreClockOffsetMhz = 0, MemoryClockOffsetMhz = 0, PowerLimitPercent = 100 };
    private static double _generatorLoadPercent;

    /// <summary>The load a running compute load generator keeps on the GPU; 0 when none runs.</summary>
    public static double GeneratorLoadPercent
    {
        get => Volatile.Read(ref _generatorLoadPercent);
        set => Volatile.Write(ref _generatorLoadPercent, value);
    }

    public static GpuTuningDefinition Read()
    {
        lock (Sync) return _tuning;
    }

    public static void Apply(GpuTuningDefinition tuning)
    {
        lock (Sync)
        {
            var power = tuning.PowerLimitPercent ?? _tuning.PowerLimitPercent!.Value;
            if (power is < MinimumPowerLimitPercent or > MaximumPowerLimitPercent)
            {
                throw new ArgumentOutOfRangeException(nameof(tuning), $"Limite de puissance {power} % hors de la plage de la carte ({MinimumPowerLimitPercent}-{MaximumPowerLimitPercent} %).");
            }

            _tuning = new GpuTuningDefinition
            {
                CoreClockOffsetMhz = tuning.CoreClockOffsetMhz ?? _tuning.CoreClockOffsetMhz,
                MemoryClockOffsetMhz = tuning.MemoryClockOffsetMhz ?? _tuning.MemoryClockOffsetMhz,
                PowerLimitPercent = power
            };
            if (_tuning.CoreClockOffsetMhz > StableCoreOffsetMhz || _tuning.MemoryClockOffsetMhz > StableMemoryOffsetMhz)
            {
                DriverResets.Add(DateTime.UtcNow);
                if (DriverResets.Count > 100) DriverResets.RemoveAt(0);
            }
        }
    }

    public static IReadOnlyList<DateTime> DriverResetsSince(DateTime sinceUtc)
    {
        lock (Sync) return DriverResets.Where(at => at >= sinceUtc).ToArray();
    }
}
