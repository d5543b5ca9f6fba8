using System.Text.Json;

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

public enum AutomationConditionKind
{
    AboveFor,
    FullscreenGame,
    ProcessRunning,
    TimeWindow
}

/// <summary>The readings a threshold condition compares; the app lists them in this order (<c>UI.Automation.Metric.*</c>).</summary>
public enum AutomationMetric
{
    CpuTemperature,
    GpuTemperature,
    CpuLoad,
    GpuLoad
}

public enum AutomationComparison
{
    Above,
    Below
}

public enum AutomationActionKind
{
    ApplyFanProfile,
    Alert
}

public enum AutomationRuleState
{
    Inactive,
    Active,
    Disabled
}

/// <summary>
/// One condition. A threshold (<c>AboveFor</c>) holds once the reading has compared so for <c>HoldSeconds</c>;
/// <c>Name</c> is the program of a game or process condition; minutes of the day bound a time window.
/// </summary>
public sealed record AutomationCondition(
    AutomationConditionKind Kind,
    AutomationMetric Metric,
    AutomationComparison Comparison,
    double Threshold,
    int HoldSeconds,
    string? Name,
    int FromMinute,
    int ToMinute);

public sealed record AutomationAction(AutomationActionKind Kind, Guid? ProfileId, string? Message);

/// <summary>A rule runs its actions while all its conditions hold.</summary>
public sealed record AutomationRule(
    Guid Id,
    string Name,
    bool Enabled,
    IReadOnlyList<AutomationCondition> Conditions,
    IReadOnlyList<AutomationAction> Actions);

/// <summary>The user's rules, in priority order: the first active rule with a fan profile sets the fans.</summary>
public sealed record AutomationRuleSet(IReadOnlyList<AutomationRule> Rules);

/// <summary>The outcome of one evaluation: the active rules and the fan profile the first of them with one asks for.</summary>
public sealed record AutomationEvaluation(IReadOnlySet<Guid> ActiveRuleIds, Guid? FanRuleId, Guid? FanProfileId);

public static class AutomationRules
{
    public const int MaximumRules = 20;
    public const int MaximumConditions = 5;
    public const int MaximumNameLength = 60;
    public const int MaximumMessageLength = 200;
    public const int MaximumHoldSeconds = 3600;
    private const int MaximumProgramNameLength = 260;
    private const int MinutesPerDay = 24 * 60;

    /// <summary>The file name of a program in lower case, without ".exe", so "C:\Games\Game.EXE" and "game" match.</summary>
    public static string NormalizeProgramName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        var fileName = Path.GetFileName(name.Trim().Replace('\\', '/')).ToLowerInvariant();
        return fileName.EndsWith(".exe", StringComparison.Ordinal) ? fileName[..^4] : fileName;
    }

    /// <summary>
    /// The first fault of a rule set as the code the app translates, or null when it is valid. A fan profile
    /// must exist unless the rule is stored already, changed at most in <c>Enabled</c> (a profile deleted since
    /// does not block other edits).
    /// </summary>
    public static string? Validate(AutomationRuleSet? set, IReadOnlyCollection<Guid> fanProfiles, AutomationRuleSet stored)
    {
        ArgumentNullException.ThrowIfNull(fanProfiles);
        ArgumentNullException.ThrowIfNull(stored);
        if (set?.Rules is not { Count: <= MaximumRules } rules) return "rules-count";
        if (rules.Any(rule => rule is null || rule.Id == Guid.Empty) || rules.Select(rule => rule.Id).Distinct().Count() != rules.Count) return "rule-id";
        foreach (var rule in rules)
        {
            if (string.IsNullOrWhiteSpace(rule.Name) || rule.Name.Trim().Length > MaximumNameLength) return "rule-name";
            if (rule.Conditions is not { Count: > 0 and <= MaximumConditions }) return "conditions-count";
            if (rule.Actions is not { Count: > 0 } || rule.Actions.Count > Enum.GetValues<AutomationActionKind>().Length) return "actions-count";
            foreach (var condition in rule.Conditions)
            {
                if (ValidateCondition(condition) is { } error) return error;
            }

            if (rule.Actions.Any(action => action is null || !Enum.IsDefined(action.Kind))) return "action-kind";
            if (rule.Actions.Select(action => action.Kind).Distinct().Count() != rule.Actions.Count) return "action-duplicate";
            if (rule.Actions.Any(action => action.Message?.Length > MaximumMessageLength)) return "message-too-long";
            var unchanged = stored.Rules.Any(old => old.Id == rule.Id && SameRule(old, rule with { Enabled = old.Enabled }));
            if (!unchanged && rule.Actions.Any(action => action.Kind == AutomationActionKind.ApplyFanProfile
                && (action.ProfileId is not { } profile || !fanProfiles.Contains(profile))))
            {
                return "profile-missing";
            }
        }

        return null;
    }

    /// <summary>
    /// Rules without the licence may only be removed, reordered or turned off: every rule must be a stored one,
    /// unchanged or with only <c>Enabled</c> set to false.
    /// </summary>
    public static bool OnlyRemovesOrDisables(AutomationRuleSet stored, AutomationRuleSet? next)
    {
        ArgumentNullException.ThrowIfNull(stored);
        if (next?.Rules is not { } rules || rules.Any(rule => rule is null) || rules.Select(rule => rule.Id).Distinct().Count() != rules.Count) return false;
        return rules.All(rule => stored.Rules.Any(old => old.Id == rule.Id
            && (SameRule(old, rule) || (!rule.Enabled && SameRule(old, rule with { Enabled = old.Enabled })))));
    }

    /// <summary>
    /// Evaluates the enabled rules. <paramref name="holdSince"/> keeps, from one tick to the next, since when each
    /// threshold condition has compared true; a condition that stops comparing true starts again from zero.
    /// </summary>
    public static AutomationEvaluation Evaluate(AutomationRuleSet set, AutomationInputs inputs, IDictionary<string, DateTime> holdSince)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(holdSince);
        var active = new HashSet<Guid>();
        var holding = new HashSet<string>(StringComparer.Ordinal);
        Guid? fanRule = null;
        Guid? fanProfile = null;
        foreach (var rule in set.Rules.Where(rule => rule.Enabled))
        {
            var met = true;
            for (var index = 0; index < rule.Conditions.Count; index++)
            {
                // Every condition is evaluated, so the hold timers of the later ones keep running.
                met &= IsMet(rule.Conditions[index], $"{rule.Id:N}:{index}", inputs, holdSince, holding);
            }

            if (!met) continue;
            active.Add(rule.Id);
            if (fanProfile is null && rule.Actions.FirstOrDefault(action => action.Kind == AutomationActionKind.ApplyFanProfile) is { ProfileId: { } profile })
            {
                fanRule = rule.Id;
                fanProfile = profile;
            }
        }

        foreach (var key in holdSince.Keys.Where(key => !holding.Contains(key)).ToArray())
        {
            holdSince.Remove(key);
        }

        return new AutomationEvaluation(active, fanRule, fanProfile);
    }

    private static bool IsMet(AutomationCondition condition, string key, AutomationInputs inputs, IDictionary<string, DateTime> holdSince, HashSet<string> holding)
    {
        switch (condition.Kind)
        {
            case AutomationConditionKind.AboveFor:
                double? reading = condition.Metric switch
                {
                    AutomationMetric.CpuTemperature => inputs.CpuTemperatureCelsius,
                    AutomationMetric.GpuTemperature => inputs.GpuTemperatureCelsius,
                    AutomationMetric.CpuLoad => inputs.CpuLoadPercent,
                    _ => inputs.GpuLoadPercent
                };
                if (reading is not { } value || (condition.Comparison == AutomationComparison.Above ? value <= condition.Threshold : value >= condition.Threshold))
                {
                    return false;
                }

                holding.Add(key);
                if (!holdSince.TryGetValue(key, out var since)) holdSince[key] = since = inputs.Now;
                return inputs.Now - since >= TimeSpan.FromSeconds(condition.HoldSeconds);
            case AutomationConditionKind.FullscreenGame:
                return inputs.ForegroundProgramName is { } game && (string.IsNullOrWhiteSpace(condition.Name)
                    || NormalizeProgramName(game) == NormalizeProgramName(condition.Name));
            case AutomationConditionKind.ProcessRunning:
                return inputs.RunningProcessNames.Contains(NormalizeProgramName(condition.Name));
            default:
                var minute = inputs.Now.Hour * 60 + inputs.Now.Minute;
                return condition.FromMinute < condition.ToMinute
                    ? minute >= condition.FromMinute && minute < condition.ToMinute
                    : minute >= condition.FromMinute || minute < condition.ToMinute;
        }
    }

    private static string? ValidateCondition(AutomationCondition? condition)
    {
        if (condition is null || !Enum.IsDefined(condition.Kind)) return "condition-kind";
        switch (condition.Kind)
        {
            case AutomationConditionKind.AboveFor:
                if (!Enum.IsDefined(condition.Metric)) return "metric";
                if (!Enum.IsDefined(condition.Comparison)) return "comparison";
                if (!double.IsFinite(condition.Threshold)) return "number";
                var maximum = condition.Metric is AutomationMetric.CpuLoad or AutomationMetric.GpuLoad ? 100 : 150;
                if (condition.Threshold < 0 || condition.Threshold > maximum) return "threshold";
                return condition.HoldSeconds is < 0 or > MaximumHoldSeconds ? "hold" : null;
            case AutomationConditionKind.FullscreenGame when string.IsNullOrWhiteSpace(condition.Name):
                return null;
            case AutomationConditionKind.FullscreenGame or AutomationConditionKind.ProcessRunning:
                var program = NormalizeProgramName(condition.Name);
                return program.Length == 0 || condition.Name!.Trim().Length > MaximumProgramNameLength
                    || program.Any(character => char.IsControl(character) || "<>:\"|?*".Contains(character))
                    ? "program-name"
                    : null;
            default:
                return condition.FromMinute is < 0 or >= MinutesPerDay || condition.ToMinute is < 0 or >= MinutesPerDay
                    || condition.FromMinute == condition.ToMinute
                    ? "time-window"
                    : null;
        }
    }

    // Records hold their lists by reference, so two rules are compared by their JSON form.
    private static bool SameRule(AutomationRule left, AutomationRule right) =>
        JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);
}
