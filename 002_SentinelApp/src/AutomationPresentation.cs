/*
 * Turns automation rules, conditions, actions, states and daemon codes into display text, and
 * strictly parses times and numbers typed by the user. Text is never built here directly: every
 * method takes a `text` delegate for plain keys and a `format` delegate for keys with arguments,
 * and builds keys from enum names or codes, so translations must exist under those exact names.
 * DescribeRule builds on DescribeCondition and DescribeAction. No state is kept between calls.
 */
using System.Globalization;
using Sentinel.Core.Automation;

namespace Sentinel.App;

internal static class AutomationPresentation
{
    /// <summary>
    /// The key ends in the enum member's name, so renaming a member silently changes which
    /// translation is looked up.
    /// </summary>
    public static string MetricName(AutomationMetric metric, Func<string, string> text) => text("UI.Automation.Metric." + metric);
    /// <summary>
    /// Only CpuLoad and GpuLoad are shown in percent; every other metric, including any added
    /// later, gets °C.
    /// </summary>
    public static string Unit(AutomationMetric metric) => metric is AutomationMetric.CpuLoad or AutomationMetric.GpuLoad ? "%" : "°C";
    /// <summary>
    /// At most one decimal, in the user's culture, e.g. 72.46 becomes "72.5" and 80.0 becomes "80".
    /// </summary>
    public static string Number(double value) => value.ToString("0.#", CultureInfo.CurrentCulture);
    /// <summary>
    /// Formats minutes since midnight as HH:MM, e.g. 570 becomes "09:30".
    /// </summary>
    public static string Minutes(int minutes) => (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);

    // Strict HH:MM. A free-form parser silently turns "9:30am" into nonsense.
    public static bool TryParseMinutes(string? text, out int minutes)
    {
        // Callers get 0 whenever parsing fails.
        minutes = 0;
        var parts = (text ?? string.Empty).Trim().Split(':');
        // NumberStyles.None rejects signs and inner spaces. The minute part must have exactly two
        // digits, but the hour part may have one, so "9:30" passes while "9:5" and "9:30am" fail.
        if (parts.Length != 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var h)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var m)
            || parts[1].Length != 2 || h is < 0 or > 23 || m is < 0 or > 59)
        {
            return false;
        }
        // For example, "21:45" gives 21 * 60 + 45 = 1305.
        minutes = h * 60 + m;
        return true;
    }

    /// <summary>
    /// A comma is treated as the decimal point, so "1,5" and "1.5" both give 1.5. Signs and
    /// thousands separators are rejected, so negatives fail, and a non-finite result also counts as
    /// failure.
    /// </summary>
    public static bool TryParseNumber(string? text, out double value) =>
        double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    /// <summary>
    /// The hold suffix appears only when HoldSeconds is above zero. A blank game name falls back to
    /// the generic game text. Any kind not matched above is shown as a time window.
    /// </summary>
    public static string DescribeCondition(AutomationCondition condition, Func<string, string> text, Func<string, object[], string> format) => condition.Kind switch
    {
        AutomationConditionKind.AboveFor => $"{MetricName(condition.Metric, text)} {(condition.Comparison == AutomationComparison.Above ? text("UI.Automation.Above") : text("UI.Automation.Below"))} {Number(condition.Threshold)}{Unit(condition.Metric)}"
            + (condition.HoldSeconds > 0 ? " " + format("UI.Automation.Summary.Hold", new object[] { condition.HoldSeconds }) : string.Empty),
        AutomationConditionKind.FullscreenGame => string.IsNullOrWhiteSpace(condition.Name) ? text("UI.Automation.Summary.Game") : format("UI.Automation.Summary.GameNamed", new object[] { condition.Name! }),
        AutomationConditionKind.ProcessRunning => format("UI.Automation.Summary.Process", new object[] { condition.Name ?? string.Empty }),
        _ => format("UI.Automation.Summary.Time", new object[] { Minutes(condition.FromMinute), Minutes(condition.ToMinute) })
    };

    /// <summary>
    /// A missing profile id, or one not found in profileNames, shows "?". Every kind other than
    /// ApplyFanProfile is described as an alert.
    /// </summary>
    public static string DescribeAction(AutomationAction action, IReadOnlyDictionary<Guid, string> profileNames, Func<string, string> text, Func<string, object[], string> format) => action.Kind == AutomationActionKind.ApplyFanProfile
        ? format("UI.Automation.Summary.Fan", new object[] { action.ProfileId is { } id && profileNames.TryGetValue(id, out var name) ? name : "?" })
        : text("UI.Automation.Summary.Alert");

    /// <summary>
    /// Conditions and actions are each joined with " · " and passed as the two arguments of the
    /// rule key. An empty list gives an empty string for that argument.
    /// </summary>
    public static string DescribeRule(AutomationRule rule, IReadOnlyDictionary<Guid, string> profileNames, Func<string, string> text, Func<string, object[], string> format) =>
        format("UI.Automation.Summary.Rule", new object[]
        {
            string.Join(" · ", rule.Conditions.Select(condition => DescribeCondition(condition, text, format))),
            string.Join(" · ", rule.Actions.Select(action => DescribeAction(action, profileNames, text, format)))
        });
    /// <summary>
    /// The key is built from the state's enum member name.
    /// </summary>
    public static string StateText(AutomationRuleState state, Func<string, string> text) => text("UI.Automation.State." + state);

    // Fan-policy notes arrive as stable codes;
    // the frontend owns the translation.
    public static string? FanEffectText(string? effect, Func<string, string> text) =>
        effect is null ? null : text("UI.Automation.Fan." + effect.Replace('-', '_'));

    // One translated line for a daemon rejection code.
    public static string ErrorText(string? code, Func<string, string> text) => (code ?? string.Empty) switch
    {
        "pro_required" => text("UI.Automation.Error.pro_required"),
        "rules-count" or "action-kind" or "rule-id" or "rule-name" or "conditions-count" or "action-duplicate"
            or "message-too-long" or "actions-count" or "condition-kind" or "metric" or "comparison" => text("UI.Automation.Error.shape"),
        "threshold" or "number" or "hold" => text("UI.Automation.Error.values"),
        "program-name" => text("UI.Automation.Error.program_name"),
        "time-window" => text("UI.Automation.Error.time_window"),
        "profile-missing" => text("UI.Automation.Error.profile_missing"),
        _ => text("UI.Automation.Error.failed")
    };
}
