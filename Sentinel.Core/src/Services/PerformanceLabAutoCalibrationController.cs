/*
 * Sends each auto-calibration step to the service over the named pipe and returns the typed
 * answer. Each public method wraps its arguments in an anonymous payload and goes through
 * SendAsync with the same fixed timeout. The session, challenge and calibration ids these methods
 * take come from earlier answers, so the caller chains baseline, preview, start, poll and promote
 * itself.
 */
using System.Text.Json;
using Sentinel.Core.Ipc;
using Sentinel.Core.PerformanceLab;

namespace Sentinel.Core.Services;

/// <summary>
/// The app's side of the GPU auto-calibration: baseline, preview with its challenge, the confirmed
/// start, polling, cancel, promotion and the GameBoost profile reset, all run by the service.
/// A refusal comes back with Success false and its reason; an unreachable service throws.
/// </summary>
public sealed class PerformanceLabAutoCalibrationController
{
    /// <summary>
    /// Applies to every command; since no method here takes a cancellation token, this is the only
    /// limit on each wait.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly SentinelIpcClient _client;

    public PerformanceLabAutoCalibrationController()
        : this(SentinelProductNames.PipeName)
    {
    }

    public PerformanceLabAutoCalibrationController(string pipeName)
    {
        // One IPC client per controller, bound to the given pipe; the parameterless constructor
        // uses the product's pipe.
        _client = new SentinelIpcClient(pipeName);
    }

    public Task<PerformanceLabOrchestrationResult> StartBaselineAsync(double seconds) =>
        SendAsync<PerformanceLabOrchestrationResult>(PerformanceLabCommands.BaselineStart, new { Seconds = seconds });

    public Task<PerformanceLabOrchestrationResult> PollBaselineAsync(string sessionId) =>
        SendAsync<PerformanceLabOrchestrationResult>(PerformanceLabCommands.BaselinePoll, new { SessionId = sessionId });

    public Task<PerformanceLabOrchestrationResult> CancelBaselineAsync(string sessionId) =>
        SendAsync<PerformanceLabOrchestrationResult>(PerformanceLabCommands.BaselineCancel, new { SessionId = sessionId });

    public Task<PerformanceLabAutoCalibrationPreview> PreviewAsync(string baselineSessionId, double searchStepSeconds, double finalValidationSeconds) =>
        SendAsync<PerformanceLabAutoCalibrationPreview>(PerformanceLabCommands.AutoCalibrationPreview, new
        {
            BaselineSessionId = baselineSessionId,
            SearchStepSeconds = searchStepSeconds,
            FinalValidationSeconds = finalValidationSeconds
        });

    /// <summary>
    /// The challenge id comes from the preview answer; the confirmation text is passed on exactly
    /// as given.
    /// </summary>
    public Task<PerformanceLabAutoCalibrationResult> StartAsync(string challengeId, string confirmationText) =>
        SendAsync<PerformanceLabAutoCalibrationResult>(PerformanceLabCommands.AutoCalibrationStart, new { ChallengeId = challengeId, ConfirmationText = confirmationText });

    public Task<PerformanceLabAutoCalibrationResult> PollAsync(string calibrationId) =>
        SendAsync<PerformanceLabAutoCalibrationResult>(PerformanceLabCommands.AutoCalibrationPoll, new { CalibrationId = calibrationId });

    public Task<PerformanceLabAutoCalibrationResult> CancelAsync(string calibrationId) =>
        SendAsync<PerformanceLabAutoCalibrationResult>(PerformanceLabCommands.AutoCalibrationCancel, new { CalibrationId = calibrationId });

    public Task<PerformanceLabAutoCalibrationPromotion> PromoteAsync(string calibrationId) =>
        SendAsync<PerformanceLabAutoCalibrationPromotion>(PerformanceLabCommands.AutoCalibrationPromote, new { CalibrationId = calibrationId });

    /// <summary>
    /// The reset takes no arguments, but the request still carries an empty JSON object.
    /// </summary>
    public Task<PerformanceLabGameBoostResetResult> ResetGameBoostProfileAsync() =>
        SendAsync<PerformanceLabGameBoostResetResult>(PerformanceLabCommands.GameBoostProfileReset, new { });

    private async Task<T> SendAsync<T>(string command, object payload)
    {
        var response = await _client.SendAsync(SentinelIpcProtocol.CreateRequest(command, payload), Timeout).ConfigureAwait(false);
        // A failed response and a missing payload both throw; the message is the service's when it
        // gave one, else a fixed one. A refusal carried inside a successful payload is
        // deserialized like any other answer.
        if (!response.Success || response.Payload is not { } body)
        {
            throw new InvalidOperationException(response.Error?.Message ?? "Le service n'a rien répondu.");
        }

        // A payload that deserializes to null also throws, so callers never receive null.
        return body.Deserialize<T>() ?? throw new InvalidOperationException("Réponse vide du service.");
    }
}
