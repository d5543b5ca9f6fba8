using System.Globalization;
using Sentinel.App.Localization;
using Sentinel.Core.PerformanceTest;

namespace Sentinel.App.PerformanceTest;

public enum LiveFpsTone { Muted, Good, Warning }

/// <summary>What the live FPS card shows for a LiveFps status.</summary>
public sealed record LiveFpsCardState(
    string Value,            // the big number, or a dash
    string? Detail,          // state text (low 1% / waiting / …)
    string? Secondary,       // optional small reading line
    string? Game,            // which game it reads, when one is attached
    LiveFpsTone Tone);

public static class LiveFpsPresentation
{
    /// <summary>Every derived state the app can show.</summary>
    public static readonly string[] StateCodes =
        { "off", "starting", "waiting", "capture_missing", "capture_untrusted", "failed", "service_down" };

    public static string StateKey(string code) => "UI.LiveFps.State." + code;

    /// <summary>
    /// Maps a status to the live FPS card. Running reads with a valid frame rate show it;
    /// "running" with no figure behaves as "waiting".
    /// Non-ready is never passed off as measured data.
    /// </summary>
    public static LiveFpsCardState Describe(LiveFpsStatus? status, LocalizationService loc, CultureInfo culture)
    {
        // Both are dereferenced on every path below, so a null fails here rather than partway
        // through building the card.
        ArgumentNullException.ThrowIfNull(loc);
        ArgumentNullException.ThrowIfNull(culture);

        // No status at all is read as the service being unreachable, shown as a warning rather
        // than as off.
        if (status is null)
            return Unavailable(loc, "service_down", LiveFpsTone.Warning);

        // A NaN, infinite or negative rate falls through to the switch, where "running" shows as
        // waiting, so a bad reading never appears as a number.
        if (status.Code is "running"
            && status.Fps is { } fps && double.IsFinite(fps) && fps >= 0)
        {
            // The low 1% and frame time are each dropped on their own when invalid; the main
            // figure still shows.
            var low = status.Low1PercentFps is { } low1 && double.IsFinite(low1) && low1 >= 0
                ? loc.Format("UI.LiveFps.Low1", FormatFps(low1, culture))
                : null;
            // Zero is rejected here because a frame time of 0 ms cannot be a real frame.
            var ft = status.FrameTimeMs is { } v && double.IsFinite(v) && v > 0
                ? loc.Format("UI.LiveFps.FrameTime", v.ToString("0.0", culture))
                : null;
            return new LiveFpsCardState(FormatFps(fps, culture), low, ft, status.Application, LiveFpsTone.Good);
        }

        // Only starting, waiting and running keep the game name; warning states and off clear it.
        // Any unknown code shows as off.
        return status.Code switch
        {
            "starting" or "waiting" => Unavailable(loc, status.Code, LiveFpsTone.Muted, status.Application),
            "running" => Unavailable(loc, "waiting", LiveFpsTone.Muted, status.Application),
            "capture_missing" or "capture_untrusted" or "failed" =>
                Unavailable(loc, status.Code, LiveFpsTone.Warning),
            _ => Unavailable(loc, "off", LiveFpsTone.Muted),
        };
    }

    // Measured fps reads as a whole number.
    public static string FormatFps(double value, CultureInfo culture)
        => Math.Round(value).ToString("0", culture);

    /// <summary>
    /// Every non-measured state shows the same dash, so only the detail text tells them apart.
    /// </summary>
    private static LiveFpsCardState Unavailable(LocalizationService loc, string code, LiveFpsTone tone,
        string? game = null)
        => new("--", loc.Get(StateKey(code)), null, game, tone);
}
