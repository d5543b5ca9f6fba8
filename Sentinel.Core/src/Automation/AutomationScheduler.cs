/*
 * Keeps the rule set from RulesPath in memory and, on each Tick, evaluates it against fresh
 * inputs. The winning rule's fan profile is requested from the fan service, alert rules keep one
 * alert each, and every rule gets a status for GetState. Set checks, saves and installs a new set,
 * then ticks at once; RunAsync ticks on a timer until cancelled. One lock covers rules, hold
 * timers, alerts, statuses and the last fan request, so the callbacks also run under it.
 */
using System.Text.Json;
using Sentinel.Core.Alerts;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Automation;

/// <summary>
/// <c>FanEffect</c> says, for an active rule with a fan profile, whether the profile is in effect:
/// "applied", "mode-inactive", "profile-missing" or "overridden".
/// </summary>
public sealed record AutomationRuleStatus(Guid RuleId, AutomationRuleState State, string? FanEffect);

/// <summary><c>ProAllowed</c> is the licence: without it the rules are kept but do not run.</summary>
public sealed record AutomationState(bool ProAllowed, AutomationRuleSet Rules, IReadOnlyList<AutomationRuleStatus> Statuses);

public sealed record AutomationSetResult(bool Ok, string? ErrorCode, AutomationState State);

/// <summary>
/// Evaluates the user's automation rules (Automation/automation-rules.json) every tick and runs their actions:
/// the first active rule's fan profile becomes the fan service's rule override, and an alert rule raises an
/// alert while it is active. Everything runs only with the AutomationBasic licence.
/// </summary>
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
    public const string AlertSource = "Automation";
    /// <summary>
    /// Pause between ticks in RunAsync; with inputs whose Now advances 2 s a tick, a 5 s hold first
    /// seen at t is met on the tick at t+6 s (elapsed 0, 2, 4, then 6 ≥ 5).
    /// </summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(2);
    private readonly object _sync = new();
    /// <summary>
    /// Hold timers keyed "&lt;rule id&gt;:&lt;condition index&gt;"; AutomationRules.Evaluate adds
    /// and prunes them, and losing the licence clears them so every hold restarts from zero.
    /// </summary>
    private readonly Dictionary<string, DateTime> _holds = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, SentinelAlert> _alerts = [];
    private AutomationRuleSet? _rules;
    private IReadOnlyList<AutomationRuleStatus> _statuses = [];
    /// <summary>
    /// Last profile sent to the fan service; null, the start value, means none, so giving the fans
    /// back before any request sends nothing.
    /// </summary>
    private Guid? _requestedProfile;
    private bool _overrideAccepted = true;

    public string RulesPath { get; } = rulesPath;

    /// <summary>The alerts the active alert rules raise, for the places that send alerts on.</summary>
    public IReadOnlyList<SentinelAlert> ActiveAlerts
    {
        get
        {
            lock (_sync) return [.. _alerts.Values];
        }
    }

    public AutomationState GetState()
    {
        lock (_sync) return new AutomationState(isLicensed(), Rules, _statuses);
    }

    /// <summary>Replaces the rule set. Without the licence only removing, reordering and turning rules off is accepted.</summary>
    public AutomationSetResult Set(AutomationRuleSet? next)
    {
        lock (_sync)
        {
            var stored = Rules;
            // The licence check comes first, so an unlicensed caller gets pro_required even for an
            // otherwise invalid set, and a null set fails here too.
            if (!isLicensed() && !AutomationRules.OnlyRemovesOrDisables(stored, next))
            {
                return new AutomationSetResult(false, "pro_required", GetState());
            }

            if (AutomationRules.Validate(next, fanProfiles(), stored) is { } error)
            {
                return new AutomationSetResult(false, error, GetState());
            }

            // Saved before the in-memory swap: if the write throws, the exception leaves Set and
            // the running rules stay the old ones.
            AtomicFile.WriteAllText(RulesPath, JsonSerializer.Serialize(next));
            _rules = next;
            log($"Automatisation : {next!.Rules.Count} règle(s) enregistrée(s).");
            // Ticks at once so the returned state already reflects the new rules; the lock is
            // reentrant, so Tick's own lock does not block here.
            Tick();
            return new AutomationSetResult(true, null, GetState());
        }
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                Tick();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                log("Automatisation : évaluation impossible : " + exception.Message);
            }

            try
            {
                await Task.Delay(TickInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>One evaluation: statuses, fan override and alerts. Without the licence nothing runs and what ran is undone.</summary>
    public void Tick()
    {
        lock (_sync)
        {
            var rules = Rules;
            if (!isLicensed())
            {
                // Without the licence the timers and alerts are dropped, the fans are given back
                // and every rule shows Inactive or Disabled with no fan effect.
                _holds.Clear();
                _alerts.Clear();
                RequestFanProfile(null);
                _statuses = [.. rules.Rules.Select(rule => new AutomationRuleStatus(rule.Id, rule.Enabled ? AutomationRuleState.Inactive : AutomationRuleState.Disabled, null))];
                return;
            }

            var now = DateTime.UtcNow;
            var evaluation = AutomationRules.Evaluate(rules, inputs(), _holds);
            // A winning profile deleted since it was saved is not requested; the fans are given
            // back instead and the winner reports profile-missing.
            var profileExists = evaluation.FanProfileId is { } profile && fanProfiles().Contains(profile);
            RequestFanProfile(profileExists ? evaluation.FanProfileId : null);
            // Checked in order: for example, a profile that exists and was accepted while custom
            // mode is licensed but off gives mode-inactive.
            var winnerEffect = !profileExists ? "profile-missing"
                : !_overrideAccepted ? "overridden"
                : isFanCustomModeLicensed() && isFanCustomModeActive() ? "applied"
                : "mode-inactive";

            var statuses = new List<AutomationRuleStatus>();
            foreach (var rule in rules.Rules)
            {
                var active = evaluation.ActiveRuleIds.Contains(rule.Id);
                var hasFan = rule.Actions.Any(action => action.Kind == AutomationActionKind.ApplyFanProfile);
                // Only an active rule with a fan action gets an effect: the winner gets
                // winnerEffect, and any other such rule reports overridden.
                statuses.Add(new AutomationRuleStatus(
                    rule.Id,
                    !rule.Enabled ? AutomationRuleState.Disabled : active ? AutomationRuleState.Active : AutomationRuleState.Inactive,
                    active && hasFan ? rule.Id == evaluation.FanRuleId ? winnerEffect : "overridden" : null));
                if (active && rule.Actions.FirstOrDefault(action => action.Kind == AutomationActionKind.Alert) is { } alert)
                {
                    Raise(rule, alert, now);
                }
            }

            // Alerts of rules no longer active are dropped; reactivation builds a fresh alert with
            // a new FirstObserved but the same rule-based Id.
            foreach (var ended in _alerts.Keys.Where(id => !evaluation.ActiveRuleIds.Contains(id)).ToArray())
            {
                _alerts.Remove(ended);
            }

            _statuses = statuses;
        }
    }

    /// <summary>
    /// Loaded once and cached, including the empty set that replaces an unreadable file; if Load
    /// throws, nothing is cached and the next access retries.
    /// </summary>
    private AutomationRuleSet Rules => _rules ??= Load();

    private AutomationRuleSet Load()
    {
        try
        {
            // A missing file, or JSON without Rules, gives an empty set; only JsonException is
            // handled here, so other read failures reach the caller.
            return File.Exists(RulesPath) && JsonSerializer.Deserialize<AutomationRuleSet>(File.ReadAllText(RulesPath)) is { Rules: not null } stored
                ? stored
                : new AutomationRuleSet([]);
        }
        catch (JsonException exception)
        {
            log("Automatisation : règles illisibles, ignorées : " + exception.Message);
            return new AutomationRuleSet([]);
        }
    }

    /// <summary>Asks the fan service for a rule profile (null gives the fans back) when it differs from the last request.</summary>
    private void RequestFanProfile(Guid? profile)
    {
        // Repeated requests for the same profile are skipped, so a refused profile is not asked
        // for again until the requested profile changes.
        if (profile == _requestedProfile) return;
        _requestedProfile = profile;
        _overrideAccepted = setFanProfileOverride(profile);
        fanLog(profile is null
            ? "Automatisation : profil de ventilation rendu."
            : $"Automatisation : profil de ventilation {profile} {(_overrideAccepted ? "appliqué" : "refusé")}.");
    }

    private void Raise(AutomationRule rule, AutomationAction action, DateTime now)
    {
        if (_alerts.TryGetValue(rule.Id, out var raised))
        {
            _alerts[rule.Id] = raised with { LastObserved = now };
            return;
        }

        var message = string.IsNullOrWhiteSpace(action.Message) ? rule.Name : action.Message.Trim();
        _alerts[rule.Id] = new SentinelAlert
        {
            Id = "automation-" + rule.Id.ToString("N"),
            Source = AlertSource,
            Message = message,
            Severity = AlertSeverity.Warning,
            FirstObserved = now,
            LastObserved = now
        };
        log($"Automatisation : alerte de la règle « {rule.Name} » : {message}");
    }
}

public static class AutomationCommands
{
    public const string Get = "automation.get";
    public const string Set = "automation.set";
}

public sealed class AutomationIpcHandler : SentinelIpcCommandHandler
{
    public AutomationIpcHandler(AutomationScheduler scheduler)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        // A rejected set still answers Ok at the IPC level; the refusal and its code travel inside
        // AutomationSetResult.
        On(AutomationCommands.Get, _ => IpcResponse.Ok(scheduler.GetState()));
        On(AutomationCommands.Set, request => IpcResponse.Ok(scheduler.Set(request.ReadPayload<AutomationRuleSet>())));
    }
}
