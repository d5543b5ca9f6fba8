/*
 * Each IPC command name is mapped to a call on the fan service, and its result is wrapped in an
 * IPC response. Both startup schedulers delegate to `RunOnceAllowedAsync`. They differ only in
 * their delays, the message prefix and the action they run. That loop waits, re-checks the licence
 * and the game state on every wake, runs the action at most once and reports its message before
 * ending.
 */
using Sentinel.Core.Ipc;

namespace Sentinel.Core.GameMode;

/// <summary>The fan commands, shared by <see cref="FanGameBoostIpcHandler"/> and the app's SentinelFanController.</summary>
public static class FanGameBoostCommands
{
    public const string ModeGet = "fan-mode.get";
    public const string ModeSet = "fan-mode.set";
    public const string ChannelsGet = "fan-channels.get";
    public const string ProfilesGet = "fan-profiles.get";
    public const string ProfilesSet = "fan-profiles.set";
}

public sealed class FanGameBoostIpcHandler : SentinelIpcCommandHandler
{
    public FanGameBoostIpcHandler(FanGameBoostService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        On(FanGameBoostCommands.ModeGet, _ => IpcResponse.Ok(service.GetModeStatus()));
        // A missing or unreadable payload reaches `SetMode` as nothing at all and is answered with
        // the `invalid_payload` code.
        On(FanGameBoostCommands.ModeSet, request => request.ReadPayload<FanModeRequest>() is { } payload
            ? IpcResponse.Ok(service.SetMode(payload.Mode))
            : IpcResponse.Fail("invalid_payload", "'mode' est requis."));
        On(FanGameBoostCommands.ChannelsGet, _ => IpcResponse.Ok(service.DetectAndCapture()));
        On(FanGameBoostCommands.ProfilesGet, _ => IpcResponse.Ok(service.GetProfiles()));
        // A null payload is not refused here. `SetProfiles` normalizes it to "invalid-profile" and
        // returns the stored profiles unchanged.
        On(FanGameBoostCommands.ProfilesSet, request => IpcResponse.Ok(service.SetProfiles(request.ReadPayload<FanCurveProfileSet>())));
    }
}

/// <summary>
/// Learns the fans' maximum speed once after start-up. The licence and the game are checked
/// again at every try, so a licence granted or a game ended later takes effect without a restart.
/// </summary>
public sealed class FanMaxRpmLearningScheduler(
    Func<bool> isLicensed,
    Func<bool> isGameActive,
    Func<FanMaxRpmLearningResult> learn,
    Func<TimeSpan, CancellationToken, Task> delay,
    Action<string> informationReporter)
{
    /// <summary>
    /// The first learning attempt comes after two minutes; later attempts follow every five minutes
    /// while the fans are unlicensed or a game is running.
    /// </summary>
    public static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

    public Task RunAsync(CancellationToken cancellationToken) => FanStartupJob.RunOnceAllowedAsync(
        isLicensed, isGameActive, "Apprentissage RPM max : ", () => learn().Reason,
        delay, StartupDelay, RetryInterval, informationReporter, cancellationToken);
}

/// <summary>Reasserts the fan mode once after start-up, when licensed and no game runs (checked again at every try).</summary>
public sealed class FanStartupAutomaticScheduler(
    Func<bool> isLicensed,
    Func<bool> isGameActive,
    Func<FanStartupReassertResult> reassert,
    Func<TimeSpan, CancellationToken, Task> delay,
    Action<string> informationReporter)
{
    public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(1);

    public Task RunAsync(CancellationToken cancellationToken) => FanStartupJob.RunOnceAllowedAsync(
        isLicensed, isGameActive, "Ventilateurs au démarrage : ", () =>
        {
            var result = reassert();
            // For example, `Applied` true with the detail "Mode Normal réappliqué à 3
            // ventilateur(s)." reports "Ventilateurs au démarrage : réappliqué. Mode Normal
            // réappliqué à 3 ventilateur(s)."; with no details, the trailing space is removed by
            // the later `Trim`.
            return (result.Applied ? "réappliqué. " : "rien de réappliqué. ") + string.Join(" ", result.Details);
        },
        delay, StartupDelay, RetryInterval, informationReporter, cancellationToken);
}

internal static class FanStartupJob
{
    /// <summary>Waits, then tries at each interval until licensed with no game running; runs once and reports.</summary>
    public static async Task RunOnceAllowedAsync(
        Func<bool> isLicensed,
        Func<bool> isGameActive,
        string prefix,
        Func<string> run,
        Func<TimeSpan, CancellationToken, Task> delay,
        TimeSpan startupDelay,
        TimeSpan retryInterval,
        Action<string> informationReporter,
        CancellationToken cancellationToken)
    {
        // With the fan-mode values, the checks happen at 30 s, 1 min 30 s, 2 min 30 s and so on.
        var wait = startupDelay;
        while (true)
        {
            try
            {
                await delay(wait, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during a wait ends the job silently, with no report.
                return;
            }

            // An injected delay may return normally after cancellation, so the token is checked
            // again here.
            if (cancellationToken.IsCancellationRequested) return;
            wait = retryInterval;
            // Both conditions are re-read on each pass, so a blocked check simply waits one more
            // interval.
            if (!isLicensed() || isGameActive()) continue;
            string message;
            try
            {
                message = run();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // An exception still yields a reported message and ends the job;
                // `OutOfMemoryException` propagates instead.
                message = "échec : " + exception.Message;
            }

            informationReporter(prefix + message.Trim());
            return;
        }
    }
}
