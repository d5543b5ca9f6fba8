/*
 * Checks automation rule sets in two ways. AutomationRules.Validate is called directly with a
 * candidate set, the known profile ids and the stored set. The hosted service is driven through
 * SentinelAutomationClient over its pipe with no licence. Validate returns null for an acceptable
 * set and a short error code otherwise, and the shared HotCpu and Game rules are varied one field
 * at a time with record with-expressions so that each code has a single cause. The service test
 * chains its calls, so each SetAsync sees the rules left by the one before.
 */
using System.Text.Json;
using Sentinel.Core.Automation;
using Sentinel.Core.Services;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.Automation;

public sealed class AutomationTests
{
    private static readonly Guid QuietProfile = Guid.NewGuid();
    private static readonly Guid GameProfile = Guid.NewGuid();

    /// <summary>
    /// Every rule built here gets a fresh id, one condition and one ApplyFanProfile action naming
    /// the given profile, so two calls never share an id.
    /// </summary>
    private static AutomationRule Rule(string name, bool enabled, AutomationCondition condition, Guid profile) =>
        new(Guid.NewGuid(), name, enabled, [condition], [new AutomationAction(AutomationActionKind.ApplyFanProfile, profile, null)]);

    private static readonly AutomationRule HotCpu = Rule("Hot CPU", true,
        new AutomationCondition(AutomationConditionKind.AboveFor, AutomationMetric.CpuTemperature, AutomationComparison.Above, 80, 60, null, 0, 0), QuietProfile);

    private static readonly AutomationRule Game = Rule("Game", true,
        new AutomationCondition(AutomationConditionKind.ProcessRunning, default, default, 0, 0, @"C:\Games\Game.EXE", 0, 0), GameProfile);

    /// <summary>The inputs as the service builds them: process names normalised the way the rules normalise names.</summary>
    private static AutomationInputs Inputs(DateTime now, double cpu, params string[] processes) =>
        new(now, cpu, 50, 30, 30, 40, null, processes.Select(AutomationRules.NormalizeProgramName).ToHashSet(StringComparer.Ordinal));

    [Fact]
    public void A_rule_set_is_checked_before_it_is_stored()
    {
        var stored = new AutomationRuleSet([HotCpu]);
        // Keeps HotCpu's id and swaps only its conditions, so the one-rule set differs from the
        // stored one only in the field under test.
        AutomationRuleSet With(AutomationCondition condition) => new([HotCpu with { Conditions = [condition] }]);
        var metric = HotCpu.Conditions[0];

        Assert.Null(AutomationRules.Validate(new AutomationRuleSet([HotCpu, Game]), [QuietProfile, GameProfile], stored));
        // A stored rule whose profile was deleted since does not block the set; a new one naming it does.
        Assert.Null(AutomationRules.Validate(stored, [], stored));
        // Game names GameProfile, which is missing from the known ids, and Game is not in the
        // stored set, so the set is refused.
        Assert.Equal("profile-missing", AutomationRules.Validate(new AutomationRuleSet([HotCpu, Game]), [QuietProfile], stored));
        // The same rule twice gives two equal ids.
        Assert.Equal("rule-id", AutomationRules.Validate(new AutomationRuleSet([HotCpu, HotCpu]), [QuietProfile], stored));
        Assert.Equal("hold", AutomationRules.Validate(With(metric with { HoldSeconds = 3601 }), [QuietProfile], stored));
        Assert.Equal("threshold", AutomationRules.Validate(With(metric with { Metric = AutomationMetric.CpuLoad, Threshold = 101 }), [QuietProfile], stored));
        // A time window whose start and end are both 600 is refused.
        Assert.Equal("time-window", AutomationRules.Validate(With(new AutomationCondition(AutomationConditionKind.TimeWindow, default, default, 0, 0, null, 600, 600)), [QuietProfile], stored));
        Assert.Equal("program-name", AutomationRules.Validate(With(new AutomationCondition(AutomationConditionKind.ProcessRunning, default, default, 0, 0, " ", 0, 0)), [QuietProfile], stored));
    }

    [Fact]
    public async Task Without_the_licence_rules_are_kept_idle_and_may_only_be_removed_or_turned_off()
    {
        await using var site = new ServiceTestSite();
        var rulesPath = Path.Combine(site.DataDirectory, "Automation", "automation-rules.json");
        Directory.CreateDirectory(Path.GetDirectoryName(rulesPath)!);
        // The rules file is written before the host starts, so the service loads both rules from
        // disk.
        File.WriteAllText(rulesPath, JsonSerializer.Serialize(new AutomationRuleSet([HotCpu, Game])));
        await site.StartHostAsync();
        var client = new SentinelAutomationClient(site.Options.PipeName);

        var state = await client.GetStateAsync();
        var added = await client.SetAsync(new AutomationRuleSet([HotCpu, Game, Rule("New", true, HotCpu.Conditions[0], GameProfile)]));
        // Drops HotCpu and disables Game; this is accepted without the licence because it only
        // removes or turns off.
        var turnedOff = await client.SetAsync(new AutomationRuleSet([Game with { Enabled = false }]));
        var turnedOn = await client.SetAsync(new AutomationRuleSet([Game]));

        Assert.False(state.ProAllowed);
        Assert.Equal([HotCpu.Id, Game.Id], state.Rules.Rules.Select(rule => rule.Id));
        Assert.All(state.Statuses, status => Assert.NotEqual(AutomationRuleState.Active, status.State));
        // The refused addition leaves the stored set at its two rules.
        Assert.Equal((false, "pro_required", 2), (added.Ok, added.ErrorCode, added.State.Rules.Rules.Count));
        Assert.True(turnedOff.Ok, turnedOff.ErrorCode);
        Assert.Equal(AutomationRuleState.Disabled, Assert.Single(turnedOff.State.Statuses).State);
        Assert.Equal("pro_required", turnedOn.ErrorCode);
        // The file on disk ends with the accepted disabled Game, since the later attempt to
        // re-enable it was refused.
        Assert.False(Assert.Single(JsonSerializer.Deserialize<AutomationRuleSet>(File.ReadAllText(rulesPath))!.Rules).Enabled);
    }
}
