/*
 * Maps the Performance Lab's pipe command names to the service objects that run them. Each handler
 * registers one lambda per command with On. The lambda reads the request payload, fills in
 * defaults where it is missing, and wraps the method's result in IpcResponse.Ok. A refusal
 * therefore normally travels as an Ok response whose result has Success false. GPU progression
 * start is the only command that answers with IpcResponse.Fail, and only when its payload is
 * absent.
 */
using Sentinel.Core.Ipc;

namespace Sentinel.Core.PerformanceLab;

/// <summary>The Performance Lab's pipe commands, shared by the handlers and the app's client.</summary>
public static class PerformanceLabCommands
{
    public const string BaselineStart = "performance-lab.baseline.start";
    public const string BaselinePoll = "performance-lab.baseline.poll";
    public const string BaselineCancel = "performance-lab.baseline.cancel";
    public const string AutoCalibrationPreview = "performance-lab.auto-calibration.preview";
    public const string AutoCalibrationStart = "performance-lab.auto-calibration.start";
    public const string AutoCalibrationPoll = "performance-lab.auto-calibration.poll";
    public const string AutoCalibrationCancel = "performance-lab.auto-calibration.cancel";
    public const string AutoCalibrationPromote = "performance-lab.auto-calibration.promote";
    public const string GameBoostProfileReset = "performance-lab.gameboost-profile.reset";
    public const string GpuProgressionStart = "performance-lab.gpu-progression.start";
    public const string GpuProgressionGet = "performance-lab.gpu-progression.get";
    public const string GpuProgressionCancel = "performance-lab.gpu-progression.cancel";
    public const string GpuLoadGeneratorProbe = "gpu-load-generator.probe";
}

/// <summary>
/// One payload shape for the three baseline commands: start reads only Seconds, and poll and cancel
/// read only SessionId.
/// </summary>
public sealed record PerformanceLabBaselineRequest(double? Seconds, string? SessionId);

/// <summary>
/// One payload shape for every calibration command, each reading only its own fields. Preview uses
/// the baseline id and durations, start uses the challenge and its confirmation text, and poll,
/// cancel and promote use the calibration id.
/// </summary>
public sealed record PerformanceLabAutoCalibrationRequest(
    string? BaselineSessionId,
    double? SearchStepSeconds,
    double? FinalValidationSeconds,
    string? ChallengeId,
    string? ConfirmationText,
    string? CalibrationId);

public sealed class PerformanceLabIpcHandler : SentinelIpcCommandHandler
{
    public PerformanceLabIpcHandler(PerformanceLabServiceOrchestrator orchestrator)
    {
        Orchestrator = orchestrator;
        // A missing payload or missing Seconds becomes 0, which StartBaseline refuses because it
        // requires a duration above 0. A missing SessionId on poll or cancel likewise reaches the
        // orchestrator as null and comes back as a refusal.
        On(PerformanceLabCommands.BaselineStart, request => IpcResponse.Ok(Orchestrator.StartBaseline(request.ReadPayload<PerformanceLabBaselineRequest>()?.Seconds ?? 0)));
        On(PerformanceLabCommands.BaselinePoll, request => IpcResponse.Ok(Orchestrator.PollBaseline(request.ReadPayload<PerformanceLabBaselineRequest>()?.SessionId)));
        On(PerformanceLabCommands.BaselineCancel, request => IpcResponse.Ok(Orchestrator.CancelBaseline(request.ReadPayload<PerformanceLabBaselineRequest>()?.SessionId)));
    }

    public PerformanceLabServiceOrchestrator Orchestrator { get; }
}

public sealed class PerformanceLabGpuProgressionIpcHandler : SentinelIpcCommandHandler
{
    public PerformanceLabGpuProgressionIpcHandler(PerformanceLabGpuProgressionEngine engine)
    {
        Engine = engine;
        // Start needs the whole progression request, so an absent payload is answered with the
        // invalid_payload failure instead of calling the engine.
        On(PerformanceLabCommands.GpuProgressionStart, request => request.ReadPayload<PerformanceLabGpuProgressionRequest>() is { } start
            ? IpcResponse.Ok(Engine.Start(start))
            : IpcResponse.Fail("invalid_payload", "Contrôle, pas, maximum et durée d'étape sont requis."));
        // Get and cancel pass the id through even when the payload is absent, so the engine
        // receives null.
        On(PerformanceLabCommands.GpuProgressionGet, request => IpcResponse.Ok(Engine.Get(request.ReadPayload<ProgressionIdRequest>()?.ProgressionId)));
        On(PerformanceLabCommands.GpuProgressionCancel, request => IpcResponse.Ok(Engine.Cancel(request.ReadPayload<ProgressionIdRequest>()?.ProgressionId)));
    }

    public PerformanceLabGpuProgressionEngine Engine { get; }

    /// <summary>
    /// Only the id is read here, so get and cancel need no wider request type.
    /// </summary>
    private sealed record ProgressionIdRequest(string? ProgressionId);
}

public sealed class PerformanceLabAutoCalibrationIpcHandler : SentinelIpcCommandHandler
{
    public PerformanceLabAutoCalibrationIpcHandler(PerformanceLabAutoCalibrationEngine engine)
    {
        Engine = engine;
        On(PerformanceLabCommands.AutoCalibrationPreview, request => Answer(request, payload => Engine.Preview(payload.BaselineSessionId, payload.SearchStepSeconds ?? 0, payload.FinalValidationSeconds ?? 0)));
        On(PerformanceLabCommands.AutoCalibrationStart, request => Answer(request, payload => Engine.Start(payload.ChallengeId, payload.ConfirmationText)));
        On(PerformanceLabCommands.AutoCalibrationPoll, request => Answer(request, payload => Engine.Poll(payload.CalibrationId)));
        On(PerformanceLabCommands.AutoCalibrationCancel, request => Answer(request, payload => Engine.Cancel(payload.CalibrationId)));
        On(PerformanceLabCommands.AutoCalibrationPromote, request => Answer(request, payload => Engine.Promote(payload.CalibrationId)));
        // The reset takes no payload, so the request is ignored.
        On(PerformanceLabCommands.GameBoostProfileReset, _ => IpcResponse.Ok(Engine.ResetGameBoostProfile()));
    }

    public PerformanceLabAutoCalibrationEngine Engine { get; }

    /// <summary>
    /// Replaces an absent payload with an all-null request so every action can read its fields
    /// without null checks. For preview, the missing durations then become 0 through the ?? 0 in
    /// its lambda.
    /// </summary>
    private static IpcResponse Answer(IpcRequest request, Func<PerformanceLabAutoCalibrationRequest, object> action) =>
        IpcResponse.Ok(action(request.ReadPayload<PerformanceLabAutoCalibrationRequest>() ?? new PerformanceLabAutoCalibrationRequest(null, null, null, null, null, null)));
}
