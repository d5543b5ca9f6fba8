// Stand-in for the D3D11 compute GPU load generator: no Direct3D device here, so it reports itself unavailable.
namespace Sentinel.Core.PerformanceLab.LoadGenerator;

public sealed class GpuComputeLoadGenerator : IGpuLoadGenerator
{
    public bool IsAvailable => false;

    public GpuLoadGeneratorDiagnostics GetDiagnostics() => new()
    {
        Stage = "DeviceCreation",
        Reason = "Aucun périphérique Direct3D 11 sur ce système."
    };

    public void Dispose()
    {
    }
}
