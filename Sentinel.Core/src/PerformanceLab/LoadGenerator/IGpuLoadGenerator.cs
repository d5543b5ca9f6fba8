using Sentinel.Core.Ipc;
using Sentinel.Core.Runtime;

namespace Sentinel.Core.PerformanceLab.LoadGenerator;

/// <summary>How far the generator got in opening its GPU device, and why it stopped.</summary>
public sealed record GpuLoadGeneratorDiagnostics
{
    public string Stage { get; init; } = string.Empty;
    public string? AdapterDescription { get; init; }
    public int? VendorId { get; init; }
    public int? DeviceId { get; init; }
    public bool? IsSoftwareAdapter { get; init; }
    public string? FeatureLevel { get; init; }
    public int? HResult { get; init; }
    public string? ExceptionType { get; init; }
    public string Reason { get; init; } = string.Empty;
}

/// <summary>Puts a measured load on the GPU for the Performance Lab's stress phases.</summary>
public interface IGpuLoadGenerator : IDisposable
{
    bool IsAvailable { get; }

    GpuLoadGeneratorDiagnostics GetDiagnostics();
}

public sealed class GpuLoadGeneratorProbeIpcHandler(IGpuLoadGenerator generator, SentinelRuntimeCoordinator runtime) : SentinelIpcCommandHandler
{
    public IGpuLoadGenerator Generator { get; } = generator;
    public SentinelRuntimeCoordinator Runtime { get; } = runtime;
}
