using Sentinel.Core.Alerts;
using Sentinel.Core.Monitoring;
using Sentinel.Core.PerformanceLab.LoadGenerator;
using Sentinel.Core.Runtime;

namespace Sentinel.Core.PerformanceLab;

public sealed record PerformanceLabHardwareNames(string? CpuName, string? GpuName);

/// <summary>What a candidate must respect before it is shown for confirmation.</summary>
public sealed record PerformanceLabPreviewPolicy(AlertThresholds Thresholds, TimeSpan SampleInterval);

/// <summary>The runtime's readings as the Performance Lab reads them.</summary>
public sealed class SentinelRuntimePerformanceLabTelemetrySource(SentinelRuntimeCoordinator runtime)
{
    public SentinelRuntimeCoordinator Runtime { get; } = runtime;
}

/// <summary>The runtime's sampling pace over a monitoring window.</summary>
public sealed class SentinelRuntimePerformanceLabCadenceSource(SentinelRuntimeCoordinator runtime, MonitoringWindow window)
{
    public SentinelRuntimeCoordinator Runtime { get; } = runtime;
    public MonitoringWindow Window { get; } = window;
}

public sealed class PerformanceLabServiceOrchestrator(
    PerformanceLabValidationService validation,
    SentinelRuntimePerformanceLabTelemetrySource telemetry,
    WindowsPerformanceLabStabilitySource stability,
    SentinelRuntimePerformanceLabCadenceSource cadence,
    AlertThresholds thresholds,
    TimeSpan criticalTemperatureCollectionInterval,
    Func<PerformanceLabHardwareNames> hardwareNames)
{
    public PerformanceLabValidationService Validation { get; } = validation;
    public SentinelRuntimePerformanceLabTelemetrySource Telemetry { get; } = telemetry;
    public WindowsPerformanceLabStabilitySource Stability { get; } = stability;
    public SentinelRuntimePerformanceLabCadenceSource Cadence { get; } = cadence;
    public Func<PerformanceLabHardwareNames> HardwareNames { get; } = hardwareNames;
    public PerformanceLabPreviewPolicy PreviewPolicy { get; } = new(thresholds, criticalTemperatureCollectionInterval);
}

/// <summary>Watches the validated sessions while the service runs and restores their candidates when it stops.</summary>
public sealed class PerformanceLabValidationWatchdog(
    PerformanceLabServiceOrchestrator orchestrator,
    Action<string> errorReporter,
    PerformanceLabGpuProgressionEngine gpuProgressionEngine,
    PerformanceLabAutoCalibrationEngine autoCalibrationEngine) : IAsyncDisposable
{
    public PerformanceLabServiceOrchestrator Orchestrator { get; } = orchestrator;
    public Action<string> ErrorReporter { get; } = errorReporter;
    public PerformanceLabGpuProgressionEngine GpuProgressionEngine { get; } = gpuProgressionEngine;
    public PerformanceLabAutoCalibrationEngine AutoCalibrationEngine { get; } = autoCalibrationEngine;

    public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task StopAsync() => Task.CompletedTask;

    /// <summary>The sessions whose candidate was restored; none run yet.</summary>
    public IReadOnlyList<string> TryRestoreActiveCandidatesOnShutdown() => [];

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public abstract class PerformanceLabEngine(
    PerformanceLabValidationService validation,
    SentinelRuntimePerformanceLabTelemetrySource telemetry,
    WindowsPerformanceLabStabilitySource stability,
    PerformanceLabJsonStore store,
    PerformanceLabPreviewPolicy previewPolicy)
{
    public PerformanceLabValidationService Validation { get; } = validation;
    public SentinelRuntimePerformanceLabTelemetrySource Telemetry { get; } = telemetry;
    public WindowsPerformanceLabStabilitySource Stability { get; } = stability;
    public PerformanceLabJsonStore Store { get; } = store;
    public PerformanceLabPreviewPolicy PreviewPolicy { get; } = previewPolicy;

    /// <summary>Checks the engine's store after a restart; an unreadable store throws.</summary>
    public void ReconcileAfterRestart()
    {
        var result = Store.Check();
        if (result.Status == PerformanceLabStoreStatus.Invalid) throw new InvalidDataException($"{Store.Path} : {result.Warning}");
    }
}

public sealed class PerformanceLabGpuProgressionEngine(
    PerformanceLabValidationService validation,
    SentinelRuntimePerformanceLabTelemetrySource telemetry,
    WindowsPerformanceLabStabilitySource stability,
    PerformanceLabGpuProgressionStore store,
    PerformanceLabPreviewPolicy previewPolicy) : PerformanceLabEngine(validation, telemetry, stability, store, previewPolicy);

public sealed class PerformanceLabAutoCalibrationEngine(
    PerformanceLabValidationService validation,
    SentinelRuntimePerformanceLabTelemetrySource telemetry,
    WindowsPerformanceLabStabilitySource stability,
    PerformanceLabAutoCalibrationStore store,
    PerformanceLabPreviewPolicy previewPolicy,
    IGpuLoadGenerator gpuStressGenerator,
    Action<string> operatorNotifier) : PerformanceLabEngine(validation, telemetry, stability, store, previewPolicy)
{
    public IGpuLoadGenerator GpuStressGenerator { get; } = gpuStressGenerator;
    public Action<string> OperatorNotifier { get; } = operatorNotifier;
}
