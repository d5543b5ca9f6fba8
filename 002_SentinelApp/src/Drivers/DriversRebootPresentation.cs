/*
 * Turns driver reboot data into localised view records: the prompt that lists the drivers waiting
 * for a restart, the countdown sentence, and the report of the check made after the restart. Each
 * method is pure and builds its text only through the localisation service passed in.
 */
using System.Collections.Generic;
using System.Linq;
using Sentinel.App.Localization;
using Sentinel.Core.Drivers;

namespace Sentinel.App.Drivers;

public sealed record RebootCardView(string Title, string Text, IReadOnlyList<string> Items, string Now, string Later, string Cancel);

public sealed record RebootReportLine(string Text, OperationTone Tone);

public sealed record RebootReportView(string Title, string Summary, OperationTone Tone, IReadOnlyList<RebootReportLine> Lines, string Close);

/// <summary>Sentences of the reboot card (drivers waiting for a restart) and of the check made after it.</summary>
public static class DriversRebootPresentation
{
    /// <summary>
    /// Each list item names the device, and adds the expected version when one is known.
    /// </summary>
    public static RebootCardView DescribeRebootCard(IReadOnlyList<PendingRebootItem> waiting, LocalizationService loc) => new(
        loc.Get("UI.Drivers.Reboot.Title"),
        loc.Format("UI.Drivers.Reboot.Text", waiting.Count),
        waiting.Select(item => item.ExpectedVersion is null ? item.DeviceName : loc.Format("UI.Drivers.Reboot.Item", item.DeviceName, item.ExpectedVersion)).ToArray(),
        loc.Get("UI.Drivers.Reboot.Now"),
        loc.Get("UI.Drivers.Reboot.Later"),
        loc.Get("UI.Drivers.Reboot.Cancel"));

    /// <summary>
    /// `seconds` is inserted into the localised countdown sentence.
    /// </summary>
    public static string DescribeScheduled(int seconds, LocalizationService loc) => loc.Format("UI.Drivers.Reboot.Scheduled", seconds);

    /// <summary>Success when every driver took its new version, error when none did, a warning in between.</summary>
    public static RebootReportView DescribeReport(PostRebootReport report, LocalizationService loc)
    {
        // For example, 2 of 3 checks applied gives the partial summary "2/3" as a warning. No
        // checks at all counts as all applied, with a neutral tone.
        var applied = report.Checks.Count(check => check.Outcome == PostRebootOutcome.Applied);
        var total = report.Checks.Count;
        var (summary, tone) = applied == total
            ? (loc.Format("UI.Drivers.Verify.AllApplied", total), total == 0 ? OperationTone.Neutral : OperationTone.Success)
            : applied == 0
                ? (loc.Get("UI.Drivers.Verify.NoneApplied"), OperationTone.Error)
                : (loc.Format("UI.Drivers.Verify.Partial", applied, total), OperationTone.Warning);
        // Every outcome other than applied or not applied, such as not found, becomes an error
        // line. Versions that are missing print as "?".
        var lines = report.Checks.Select(check => check.Outcome switch
        {
            PostRebootOutcome.Applied => new RebootReportLine(loc.Format("UI.Drivers.Verify.Line.Applied", check.DeviceName, check.FoundVersion ?? "?"), OperationTone.Success),
            PostRebootOutcome.NotApplied => new RebootReportLine(loc.Format("UI.Drivers.Verify.Line.NotApplied", check.DeviceName, check.FoundVersion ?? "?", check.ExpectedVersion ?? "?"), OperationTone.Warning),
            _ => new RebootReportLine(loc.Format("UI.Drivers.Verify.Line.NotFound", check.DeviceName), OperationTone.Error),
        }).ToArray();
        return new RebootReportView(loc.Get("UI.Drivers.Verify.Title"), summary, tone, lines, loc.Get("UI.Drivers.Verify.Close"));
    }
}
