using Sentinel.Core.Ipc;
using Sentinel.Core.Runtime;

namespace Sentinel.Core.GameMode;

public enum FanChannelKind
{
    Unknown,
    Cpu,
    Gpu,
    Pump,
    Case
}

public sealed record FanChannelCapture(string ChannelId, string Name, string? CustomName, FanChannelKind Kind, double? CurrentRpm);

public sealed record FanGameBoostCaptureResult(bool Success, IReadOnlyList<FanChannelCapture> Channels, string? Error = null);

public sealed record FanGameBoostRestoreResult(bool Success, string Reason, string? Error = null);

public sealed record FanMaxRpmLearningResult(bool Learned, string Reason);

public sealed record FanStartupReassertResult(bool Applied, IReadOnlyList<string> Details);

public sealed record FanCurveProfile(Guid Id, string Name);

public sealed record FanCurveProfileSet(IReadOnlyList<FanCurveProfile> Profiles);

/// <summary>Fan modes, profiles and curves over the fan controller, with the temperatures the runtime reads.</summary>
public sealed class FanGameBoostService : IDisposable
{
    private readonly LibreHardwareMonitorFanControlSource _source;
    private readonly Func<(double? CpuTemperature, double? GpuTemperature)> _temperatures;

    public FanGameBoostService(LibreHardwareMonitorFanControlSource source, Func<(double? CpuTemperature, double? GpuTemperature)> temperatures)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _temperatures = temperatures ?? throw new ArgumentNullException(nameof(temperatures));
    }

    public FanGameBoostRestoreResult Restore() => new(true, "Aucun réglage de ventilateur à restaurer.");

    public FanMaxRpmLearningResult LearnMaxRpm(bool boostContract = false) =>
        new(false, _source.ReadChannels().Count == 0 ? "Aucun ventilateur pilotable." : "Apprentissage non pris en charge.");

    public FanStartupReassertResult ResumeManualModeAfterStartup() => new(false, []);

    public FanStartupReassertResult ReassertAutomaticAfterStartup() => new(false, []);

    public FanGameBoostCaptureResult DetectAndCapture()
    {
        var channels = _source.ReadChannels();
        return channels.Count > 0 ? new(true, channels) : new(false, [], "Aucun ventilateur détecté.");
    }

    public FanCurveProfileSet GetProfileSet() => new([]);

    /// <summary>Sets or clears the profile an automation rule forces; an unknown profile is refused.</summary>
    public bool SetRuleProfileOverride(Guid? profileId)
    {
        if (profileId is { } id && GetProfileSet().Profiles.All(profile => profile.Id != id)) return false;
        RuleProfileOverride = profileId;
        return true;
    }

    public Guid? RuleProfileOverride { get; private set; }

    public bool IsCustomModeActive() => false;

    public (double? CpuTemperature, double? GpuTemperature) ReadTemperatures() => _temperatures();

    public void Dispose()
    {
    }
}

public sealed class FanGameBoostIpcHandler(FanGameBoostService service) : SentinelIpcCommandHandler
{
    public FanGameBoostService Service { get; } = service;
}

/// <summary>Learns the fans' maximum speed once after start-up, when licensed and no game runs.</summary>
public sealed class FanMaxRpmLearningScheduler(
    Func<bool> isLicensed,
    Func<bool> isGameActive,
    Func<FanMaxRpmLearningResult> learn,
    Func<TimeSpan, CancellationToken, Task> delay,
    Action<string> informationReporter)
{
    public static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);

    public Task RunAsync(CancellationToken cancellationToken) => ScheduledRun.AfterDelayAsync(delay, StartupDelay, () =>
    {
        if (isLicensed() && !isGameActive()) informationReporter("Apprentissage RPM max : " + learn().Reason);
    }, cancellationToken);
}

/// <summary>Reasserts the fan mode once after start-up, when licensed and no game runs.</summary>
public sealed class FanStartupAutomaticScheduler(
    Func<bool> isLicensed,
    Func<bool> isGameActive,
    Func<FanStartupReassertResult> reassert,
    Func<TimeSpan, CancellationToken, Task> delay,
    Action<string> informationReporter)
{
    public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);

    public Task RunAsync(CancellationToken cancellationToken) => ScheduledRun.AfterDelayAsync(delay, StartupDelay, () =>
    {
        if (isLicensed() && !isGameActive()) informationReporter("Ventilateurs au démarrage : " + (reassert().Applied ? "mode réappliqué." : "rien à réappliquer."));
    }, cancellationToken);
}
