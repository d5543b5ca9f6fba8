/*
 * Declares the GPU load generator contract and its diagnostics, and serves the probe command over
 * IPC. The handler checks the requested duration, records availability, diagnostics and the last
 * GPU load reading, and answers at once for a zero duration or an unavailable generator.
 * Otherwise, when the licence check passes and the generator is idle, it starts the load, waits
 * the duration, reads the GPU load again and stops the generator in a finally block.
 */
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

    bool IsRunning { get; }

    GpuLoadGeneratorDiagnostics GetDiagnostics();

    void Start();

    void Stop();
}

public sealed record GpuLoadGeneratorProbeResult
{
    public bool IsAvailable { get; init; }
    public GpuLoadGeneratorDiagnostics Diagnostics { get; init; } = new();
    public bool LoadApplied { get; init; }
    public double? GpuLoadBeforePercent { get; init; }
    public double? GpuLoadDuringPercent { get; init; }
}

/// <summary>
/// Reports whether the internal GPU load generator can open its device; with a duration it also
/// runs the load that long, when the licence grants it, and reads the GPU load before and during.
/// </summary>
public sealed class GpuLoadGeneratorProbeIpcHandler : SentinelIpcCommandHandler
{
    /// <summary>
    /// The upper bound for the load duration in seconds; a duration of 0 only reports.
    /// </summary>
    private const double MaximumDurationSeconds = 60;
    private readonly Func<bool> _licensed;

    public GpuLoadGeneratorProbeIpcHandler(IGpuLoadGenerator generator, SentinelRuntimeCoordinator runtime, Func<bool>? licensed = null)
    {
        Generator = generator;
        Runtime = runtime;
        // Without a licence callback the check always fails, so a probe with a duration on an
        // available generator answers license_required.
        _licensed = licensed ?? (() => false);
        On(PerformanceLabCommands.GpuLoadGeneratorProbe, ProbeAsync);
    }

    public IGpuLoadGenerator Generator { get; }
    public SentinelRuntimeCoordinator Runtime { get; }

    private async Task<IpcResponse> ProbeAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        // A missing payload or a missing field means a duration of 0.
        var duration = request.ReadPayload<ProbeRequest>()?.DurationSeconds ?? 0;
        // NaN and infinity are caught first because comparisons with NaN are false and would pass
        // the range check; 90 is refused as too long.
        if (!double.IsFinite(duration) || duration < 0 || duration > MaximumDurationSeconds)
        {
            return IpcResponse.Fail("invalid_payload", $"DurationSeconds doit être compris entre 0 et {MaximumDurationSeconds}.");
        }

        var result = new GpuLoadGeneratorProbeResult
        {
            IsAvailable = Generator.IsAvailable,
            Diagnostics = Generator.GetDiagnostics(),
            GpuLoadBeforePercent = Runtime.GetLastSnapshot()?.System?.GpuLoadPercent
        };
        // The diagnostics and the before reading are taken before any load runs, and both also
        // appear in the loaded response.
        if (duration == 0 || !result.IsAvailable) return IpcResponse.Ok(result);
        if (!_licensed()) return IpcResponse.Fail("license_required", "La charge de test Sentinel demande la fonction GpuLoadGenerator de la licence.");
        if (Generator.IsRunning) return IpcResponse.Fail("busy", "Le générateur de charge GPU est déjà utilisé.");

        Generator.Start();
        try
        {
            // On cancellation the delay throws. The finally still stops the generator, and the
            // exception propagates instead of a response.
            await Task.Delay(TimeSpan.FromSeconds(duration), cancellationToken).ConfigureAwait(false);
            // The during value is the runtime's latest reading at the end of the wait.
            return IpcResponse.Ok(result with { LoadApplied = true, GpuLoadDuringPercent = Runtime.GetLastSnapshot()?.System?.GpuLoadPercent });
        }
        finally
        {
            Generator.Stop();
        }
    }

    /// <summary>
    /// Shape of the request payload; only the duration is read.
    /// </summary>
    private sealed record ProbeRequest(double? DurationSeconds);
}
