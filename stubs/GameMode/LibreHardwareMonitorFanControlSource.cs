// Stand-in for the LibreHardwareMonitor fan controller (Super I/O and GPU fan sensors and their PWM outputs): simulated channels whose speed follows the duty written to them.
namespace Sentinel.Core.GameMode;

public sealed class LibreHardwareMonitorFanControlSource
{
    /// <summary>The duty the firmware holds a fan at when nothing drives it.</summary>
    private const double FirmwarePercent = 40;

    private readonly object _sync = new();
    private readonly SimulatedFan[] _fans =
    [
        new("/lpc/nct6798d/control/0", "CPU Fan 1", false, 2200),
        new("/lpc/nct6798d/control/1", "Pump 1", false, 3000),
        new("/lpc/nct6798d/control/2", "System Fan 2", false, 1500),
        new("/lpc/nct6798d/control/3", "System Fan 3", false, 1400),
        new("/gpu-nvidia/0/control/0", "GPU Fan 1", true, 3300)
    ];

    /// <summary>Each fan turns at its top speed times the duty in force (the firmware's when none was written).</summary>
    public IReadOnlyList<FanControlChannel> ReadChannels()
    {
        lock (_sync)
        {
            return _fans.Select(fan => new FanControlChannel(
                fan.Id, fan.Name, fan.IsGpu, true, Math.Round(fan.TopRpm * (fan.Duty ?? FirmwarePercent) / 100), fan.Duty)).ToArray();
        }
    }

    public void SetDuty(string channelId, double percent)
    {
        lock (_sync)
        {
            Find(channelId).Duty = Math.Clamp(percent, 0, 100);
        }
    }

    /// <summary>Hands the channel back to the firmware.</summary>
    public void SetDefault(string channelId)
    {
        lock (_sync)
        {
            Find(channelId).Duty = null;
        }
    }

    private SimulatedFan Find(string channelId) =>
        _fans.FirstOrDefault(fan => fan.Id == channelId) ?? throw new ArgumentException("Canal de ventilation inconnu : " + channelId, nameof(channelId));

    private sealed class SimulatedFan(string id, string name, bool isGpu, double topRpm)
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public bool IsGpu { get; } = isGpu;
        public double TopRpm { get; } = topRpm;
        public double? Duty { get; set; }
    }
}
