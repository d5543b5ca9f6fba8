// Stand-ins for the NVIDIA GPU tuning libraries (NVML power limit, LibreHardwareMonitor): no NVIDIA GPU or library here, so each factory reports itself unavailable.
namespace Sentinel.Core.GameMode;

public sealed class NvidiaNvmlPowerLimitTuningProviderFactory : IGameBoostTuningProviderFactory
{
    public string Name => "NVIDIA NVML";

    public IGameBoostTuningProvider Create() => throw new PlatformNotSupportedException("NVML n'est pas disponible.");
}

public sealed class NvidiaLibreHardwareMonitorTuningProviderFactory : IGameBoostTuningProviderFactory
{
    public string Name => "NVIDIA LibreHardwareMonitor";

    public IGameBoostTuningProvider Create() => throw new PlatformNotSupportedException("LibreHardwareMonitor n'est pas disponible.");
}
