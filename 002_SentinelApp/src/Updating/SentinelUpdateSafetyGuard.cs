/*
 * Decides from the game-mode session status whether installing an update may proceed, blocking
 * while tuning is applied but not yet restored or while a session is active, and giving a
 * localization key for the reason.
 */
using Sentinel.Core.GameMode;

namespace Sentinel.App.Updating;

public sealed record SentinelUpdateSafetyCheck(
    bool SafeToInstall,
    string? BlockedReasonKey);

public static class SentinelUpdateSafetyGuard
{
    public static SentinelUpdateSafetyCheck Evaluate(GameModeSessionStatus session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The tuning check runs first, so its key is reported when both conditions hold.
        if (session.Tuning.Applied && !session.Tuning.Restored)
        {
            return new SentinelUpdateSafetyCheck(
                SafeToInstall: false,
                BlockedReasonKey: "UI.SentinelUpdateSafetyGuard.GameBoost.tuning.applied");
        }
        if (session.Active)
        {
            return new SentinelUpdateSafetyCheck(
                SafeToInstall: false,
                BlockedReasonKey: "UI.SentinelUpdateSafetyGuard.Game.session.active");
        }
        return new SentinelUpdateSafetyCheck(SafeToInstall: true, BlockedReasonKey: null);
    }
}
