using Sentinel.Core.GameMode;
using Sentinel.Core.Settings;

namespace Sentinel.App.Updating;

public enum SentinelAutoInstallVerdict
{
    /// <summary>Automatic install is off.</summary>
    Disabled,
    /// <summary>No verified package is staged yet.</summary>
    NothingPrepared,
    /// <summary>Automatic updates are suspended.</summary>
    Suspended,
    /// <summary>An automatic install of this version already failed; it is not retried.</summary>
    AlreadyAttempted,
    /// <summary>A game session runs, or GameBoost tuning is not restored yet.</summary>
    SessionBusy,
    /// <summary>Sentinel started moments ago; the install waits for the quiet start to end.</summary>
    WaitForQuietStart,
    InstallNow
}

/// <summary>When a staged update may install on its own, with nobody asked.</summary>
public static class SentinelAutoInstallPolicy
{
    /// <summary>How long after start-up the user is left alone with a responsive window.</summary>
    public static TimeSpan QuietStartDuration { get; } = TimeSpan.FromMinutes(2);

    /// <summary>The cadence of the automatic re-check while Sentinel stays open.</summary>
    public static TimeSpan RetryInterval { get; } = TimeSpan.FromHours(6);

    /// <summary>
    /// The reasons are checked in this order, so the verdict names the first that holds. A session
    /// that could not be read (null) does not block here: the install itself asks again and defers.
    /// </summary>
    public static SentinelAutoInstallVerdict Evaluate(
        SentinelUserSettings settings,
        SentinelUpdateRuntimeSnapshot snapshot,
        GameModeSessionStatus? session,
        bool suspension,
        TimeSpan sinceProcessStart)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!settings.UpdateAutoInstall)
        {
            return SentinelAutoInstallVerdict.Disabled;
        }

        if (!snapshot.IsPrepared)
        {
            return SentinelAutoInstallVerdict.NothingPrepared;
        }

        if (suspension)
        {
            return SentinelAutoInstallVerdict.Suspended;
        }

        if (!string.IsNullOrWhiteSpace(settings.UpdateAutoInstallSkippedVersion)
            && string.Equals(settings.UpdateAutoInstallSkippedVersion, snapshot.AvailableVersion, StringComparison.OrdinalIgnoreCase))
        {
            return SentinelAutoInstallVerdict.AlreadyAttempted;
        }

        if (session is not null && !SentinelUpdateSafetyGuard.Evaluate(session).SafeToInstall)
        {
            return SentinelAutoInstallVerdict.SessionBusy;
        }

        return sinceProcessStart < QuietStartDuration
            ? SentinelAutoInstallVerdict.WaitForQuietStart
            : SentinelAutoInstallVerdict.InstallNow;
    }

    /// <summary>The time left before the quiet start ends (zero once it has).</summary>
    public static TimeSpan QuietStartRemaining(TimeSpan sinceProcessStart)
        => sinceProcessStart >= QuietStartDuration ? TimeSpan.Zero : QuietStartDuration - sinceProcessStart;

    /// <summary>
    /// True when no check or download is under way and the last check is older than half the retry
    /// interval, so a check that ended just after a tick is still redone at the next one.
    /// </summary>
    public static bool ShouldRecheck(SentinelUpdateRuntimeSnapshot snapshot, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.State is SentinelUpdateRuntimeState.Checking or SentinelUpdateRuntimeState.Preparing or SentinelUpdateRuntimeState.Downloading)
        {
            return false;
        }

        return snapshot.LastCheckedAtUtc is not { } last || now - last >= RetryInterval / 2;
    }
}
