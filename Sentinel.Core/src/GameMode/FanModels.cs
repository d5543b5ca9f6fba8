namespace Sentinel.Core.GameMode;

/// <summary>The fan modes the fans page offers; Auto hands the fans back to the firmware, Custom runs the profile curves.</summary>
public enum FanGameBoostMode
{
    Auto,
    Thermal,
    Silent,
    Normal,
    Hard,
    Extreme,
    Custom
}

/// <summary>The role of a fan channel: detected from the hardware, or set by the user.</summary>
public enum FanChannelKind
{
    Unknown,
    Cpu,
    Gpu,
    Pump,
    Case,
    Aio,
    MotherboardCase,
    Unused
}

/// <summary>How far a curve-driven fan may move per control step (Off: at once).</summary>
public enum FanSmoothing
{
    Off,
    Low,
    Medium,
    High
}

/// <summary>One channel as the fan controller reports it; a null duty means the firmware drives it.</summary>
public sealed record FanControlChannel(string Id, string Name, bool IsGpu, bool Controllable, double? Rpm, double? DutyPercent);

/// <summary>One channel as the service shows it: its detected name, the user's name and role, speed and duty.</summary>
public sealed record FanChannelInfo(
    string ChannelId,
    string Name,
    string? CustomName,
    FanChannelKind Kind,
    double? CurrentRpm,
    double? CurrentPercent,
    double? MaxRpm);

public sealed record FanGameBoostCaptureResult(bool Success, string Reason, IReadOnlyList<FanChannelInfo> Channels);

public sealed record FanGameBoostModeStatus(FanGameBoostMode PreferredMode, bool GameSessionActive);

public sealed record FanGameBoostModeResult(bool Success, string Reason, string? Error = null);

public sealed record FanGameBoostRestoreResult(bool Success, string Reason, string? Error = null);

public sealed record FanMaxRpmLearningResult(bool Learned, string Reason);

public sealed record FanStartupReassertResult(bool Applied, IReadOnlyList<string> Details);

public sealed record FanModeRequest(FanGameBoostMode Mode);

public sealed record FanCurvePoint(double TemperatureC, double Percent);

/// <summary>A named profile: the common curve and, when PerRole, one curve per CPU, GPU and case fans.</summary>
public sealed record FanCurveProfileData(
    Guid Id,
    string Name,
    IReadOnlyList<FanCurvePoint> Points,
    bool PerRole = false,
    IReadOnlyList<FanCurvePoint>? CpuPoints = null,
    IReadOnlyList<FanCurvePoint>? GpuPoints = null,
    IReadOnlyList<FanCurvePoint>? CasePoints = null,
    FanSmoothing Smoothing = FanSmoothing.Medium);

/// <summary>From FromMinute to ToMinute (minutes since midnight, local time; may cross midnight) the night profile is in effect.</summary>
public sealed record FanNightSchedule(bool Enabled, int FromMinute, int ToMinute, Guid? ProfileId)
{
    public static FanNightSchedule Disabled { get; } = new(false, 22 * 60, 7 * 60, null);

    public bool Covers(DateTime localTime)
    {
        var minute = localTime.Hour * 60 + localTime.Minute;
        return FromMinute < ToMinute
            ? minute >= FromMinute && minute < ToMinute
            : FromMinute > ToMinute && (minute >= FromMinute || minute < ToMinute);
    }
}

public sealed record FanCurveProfileSet(Guid ActiveProfileId, IReadOnlyList<FanCurveProfileData> Profiles, FanNightSchedule Schedule);

/// <summary>The stored set and the profile in effect now (a rule's or the night schedule's, else the active one).</summary>
public sealed record FanProfilesStatus(FanCurveProfileSet Set, Guid EffectiveProfileId);

/// <summary>ErrorCode names the refusal: invalid-number, profile-name, schedule-time, invalid-profile or io.</summary>
public sealed record FanProfilesSaveResult(bool Success, string? ErrorCode, FanProfilesStatus Status, string? Error = null);

/// <summary>The curve rules the editor and the service share.</summary>
public static class FanCustomCurve
{
    public const double MinimumTemperatureC = 20;
    public const double MaximumTemperatureC = 100;
    public const double MinimumPercent = 20;
    public const double MaximumPercent = 100;
    public const int MinimumPoints = 2;
    public const int MaximumPoints = 8;

    /// <summary>The canon name is stored in French; the page shows it in the interface language.</summary>
    public static FanCurveProfileData Default { get; } = new(
        new Guid("3f5a2c1e-8b7d-4e06-9a41-6c2d0f1b7e53"),
        "Par défaut",
        [new(30, 30), new(50, 40), new(65, 55), new(75, 75), new(85, 100)]);

    /// <summary>
    /// Keeps a dragged point inside the plot, at least 1 °C from its neighbours and between their
    /// speeds, so the curve stays ordered and never falls as the temperature rises.
    /// </summary>
    public static FanCurvePoint ConstrainPoint(IReadOnlyList<FanCurvePoint> points, int index, double temperatureC, double percent)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, points.Count);
        var previous = index > 0 ? points[index - 1] : null;
        var next = index < points.Count - 1 ? points[index + 1] : null;
        var temperature = Clamp(temperatureC,
            Math.Max(MinimumTemperatureC, previous is null ? MinimumTemperatureC : previous.TemperatureC + 1),
            Math.Min(MaximumTemperatureC, next is null ? MaximumTemperatureC : next.TemperatureC - 1));
        var speed = Clamp(percent,
            Math.Max(MinimumPercent, previous?.Percent ?? MinimumPercent),
            Math.Min(MaximumPercent, next?.Percent ?? MaximumPercent));
        return new FanCurvePoint(Math.Round(temperature, 1), Math.Round(speed, 1));
    }

    /// <summary>The speed at a temperature: linear between points, flat before the first and after the last.</summary>
    public static double Interpolate(IReadOnlyList<FanCurvePoint> points, double temperatureC)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count == 0) return MaximumPercent;
        var sorted = points.OrderBy(point => point.TemperatureC).ToArray();
        if (temperatureC <= sorted[0].TemperatureC) return sorted[0].Percent;
        for (var i = 1; i < sorted.Length; i++)
        {
            var (low, high) = (sorted[i - 1], sorted[i]);
            if (temperatureC <= high.TemperatureC)
            {
                var span = high.TemperatureC - low.TemperatureC;
                return span <= 0 ? high.Percent : low.Percent + (high.Percent - low.Percent) * (temperatureC - low.TemperatureC) / span;
            }
        }

        return sorted[^1].Percent;
    }

    /// <summary>The lower bound wins when the bounds cross (neighbours closer than 2 °C).</summary>
    private static double Clamp(double value, double minimum, double maximum) =>
        Math.Min(Math.Max(value, minimum), Math.Max(minimum, maximum));
}
