using Sentinel.Core.Runtime;

namespace Sentinel.Core.Automation;

/// <summary>What the automation rules are evaluated against at one tick.</summary>
public sealed record AutomationInputs(
    DateTime Now,
    double? CpuTemperatureCelsius,
    double? GpuTemperatureCelsius,
    double? CpuLoadPercent,
    double? GpuLoadPercent,
    double? MemoryLoadPercent,
    string? ForegroundProgramName,
    IReadOnlySet<string> RunningProcessNames);

public static class AutomationRules
{
    /// <summary>The file name of a program in lower case, without ".exe", so "C:\Games\Game.EXE" and "game" match.</summary>
    public static string NormalizeProgramName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        var fileName = Path.GetFileName(name.Trim().Replace('\\', '/')).ToLowerInvariant();
        return fileName.EndsWith(".exe", StringComparison.Ordinal) ? fileName[..^4] : fileName;
    }
}

/// <summary>Evaluates the user's automation rules (Automation/automation-rules.json) and runs their actions.</summary>
public sealed class AutomationScheduler(
    string rulesPath,
    Func<AutomationInputs> inputs,
    Func<bool> isLicensed,
    Func<IReadOnlyCollection<Guid>> fanProfiles,
    Func<Guid?, bool> setFanProfileOverride,
    Func<bool> isFanCustomModeActive,
    Func<bool> isFanCustomModeLicensed,
    Action<string> log,
    Action<string> fanLog)
{
    public string RulesPath { get; } = rulesPath;
    public Func<AutomationInputs> Inputs { get; } = inputs;
    public Func<bool> IsLicensed { get; } = isLicensed;
    public Func<IReadOnlyCollection<Guid>> FanProfiles { get; } = fanProfiles;
    public Func<Guid?, bool> SetFanProfileOverride { get; } = setFanProfileOverride;
    public Func<bool> IsFanCustomModeActive { get; } = isFanCustomModeActive;
    public Func<bool> IsFanCustomModeLicensed { get; } = isFanCustomModeLicensed;
    public Action<string> Log { get; } = log;
    public Action<string> FanLog { get; } = fanLog;

    /// <summary>Runs until cancelled; no rule is evaluated yet.</summary>
    public Task RunAsync(CancellationToken cancellationToken) => ScheduledRun.UntilCancelledAsync(cancellationToken);
}
