// Stand-ins for the NVIDIA GPU tuning libraries (NVML power limit, LibreHardwareMonitor): no NVIDIA GPU here, so NVML tunes the simulated GPU and LibreHardwareMonitor reports itself unavailable.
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

/// <summary>Writes the clock offsets and power limit of the simulated GPU and reads them back.</summary>
public sealed class SimulatedGpuTuningProvider(string name) : IGameBoostTuningProvider
{
    public string Name { get; } = name;

    public GpuTuningDefinition? ReadGpuTuning() => SimulatedGpu.Read();

    public void ApplyGpuTuning(GpuTuningDefinition tuning) => SimulatedGpu.Apply(tuning);
}
