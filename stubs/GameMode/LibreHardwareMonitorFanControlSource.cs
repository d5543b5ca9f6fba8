// Stand-in for the LibreHardwareMonitor fan controller (fan speed sensors and PWM outputs): this machine has no controllable fan.
namespace Sentinel.Core.GameMode;

public sealed class LibreHardwareMonitorFanControlSource
{
    public IReadOnlyList<FanChannelCapture> ReadChannels() => [];
}
