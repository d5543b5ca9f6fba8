using Sentinel.Core.Ipc;

namespace Sentinel.Core.PerformanceLab;

public sealed class PerformanceLabIpcHandler(PerformanceLabServiceOrchestrator orchestrator) : SentinelIpcCommandHandler
{
    public PerformanceLabServiceOrchestrator Orchestrator { get; } = orchestrator;
}

public sealed class PerformanceLabGpuProgressionIpcHandler(PerformanceLabGpuProgressionEngine engine) : SentinelIpcCommandHandler
{
    public PerformanceLabGpuProgressionEngine Engine { get; } = engine;
}

public sealed class PerformanceLabAutoCalibrationIpcHandler(PerformanceLabAutoCalibrationEngine engine) : SentinelIpcCommandHandler
{
    public PerformanceLabAutoCalibrationEngine Engine { get; } = engine;
}
