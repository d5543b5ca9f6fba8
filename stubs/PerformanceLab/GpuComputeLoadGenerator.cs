// Stand-in for the D3D11 compute GPU load generator: no Direct3D device here, so it puts its load on the simulated GPU the sensor stand-in reads.
using Sentinel.Core.Hardware;

namespace Sentinel.Core.PerformanceLab.LoadGenerator;

public sealed class GpuComputeLoadGenerator : IGpuLoadGenerator
{
    private const double LoadPercent = 97;
    private bool _disposed;

    public bool IsAvailable => !_disposed;

    public bool IsRunning { get; private set; }

    public GpuLoadGeneratorDiagnostics GetDiagnostics() => new()
    {
        Stage = _disposed ? "Disposed" : IsRunning ? "Running" : "Ready",
        AdapterDescription = "Simulated GPU",
        IsSoftwareAdapter = false,
        FeatureLevel = "11_0",
        Reason = _disposed ? "Générateur libéré." : "Périphérique de calcul prêt."
    };

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        IsRunning = true;
        SimulatedGpu.GeneratorLoadPercent = LoadPercent;
    }

    public void Stop()
    {
        if (!IsRunning) return;
        IsRunning = false;
        SimulatedGpu.GeneratorLoadPercent = 0;
    }

    public void Dispose()
    {
        Stop();
        _disposed = true;
    }
}
