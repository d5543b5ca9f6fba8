/*
 * Turns one runtime snapshot into a diagnostic result. It first decides which of four components
 * have data, then copies each active alert into a finding. The status comes from those findings,
 * the snapshot's errors and the component list. Recommendations and the two component lists are
 * read from the same data.
 */
using Sentinel.Core.Alerts;
using Sentinel.Core.Runtime;

namespace Sentinel.Core.Diagnostics;

/// <summary>The quick diagnostic of a runtime snapshot: one finding per active alert, one check per component.</summary>
public static class DiagnosticEvaluator
{
    public static DiagnosticResult Evaluate(SentinelRuntimeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The snapshot's System part may be null; the null-conditional reads then make CPU, GPU
        // and memory count as unavailable instead of throwing.
        var system = snapshot.System;
        (string Name, bool Available)[] components =
        [
            ("CPU", system?.CpuTemperatureC is not null || system?.CpuLoadPercent is not null),
            ("GPU", system?.GpuTemperatureC is not null || system?.GpuLoadPercent is not null),
            ("Mémoire", system?.MemoryLoadPercent is not null),
            ("Processus", snapshot.Processes.Count > 0)
        ];
        // Each alert maps one-to-one onto a finding with the same fields, so the findings keep the
        // alerts' order.
        var findings = snapshot.ActiveAlerts
            .Select(alert => new DiagnosticFinding
            {
                Severity = alert.Severity,
                Source = alert.Source,
                Message = alert.Message,
                RecommendedAction = alert.RecommendedAction,
                Value = alert.Value,
                Threshold = alert.Threshold,
                Unit = alert.Unit
            })
            .ToArray();
        // The first match decides the status. One finding at Critical or above gives Critical, and
        // any other finding gives Attention. With no findings, a collector error or an unavailable
        // component gives Good, and otherwise Normal. For example, no alerts and a GPU with
        // neither temperature nor load read gives Good.
        var status = findings.Any(finding => finding.Severity >= AlertSeverity.Critical) ? DiagnosticStatus.Critical
            : findings.Length > 0 ? DiagnosticStatus.Attention
            : snapshot.Errors.Count > 0 || components.Any(component => !component.Available) ? DiagnosticStatus.Good
            : DiagnosticStatus.Normal;
        // Actions that are empty or repeated are dropped. A component named by a collector error
        // is listed as unavailable once, even when it was also missing data.
        return new DiagnosticResult
        {
            Status = status,
            Findings = findings,
            Recommendations = findings.Select(finding => finding.RecommendedAction).Where(action => action.Length > 0).Distinct().ToArray(),
            CheckedComponents = components.Where(component => component.Available).Select(component => component.Name).ToArray(),
            UnavailableComponents = components.Where(component => !component.Available).Select(component => component.Name)
                .Concat(snapshot.Errors.Select(error => error.Component)).Distinct().ToArray(),
            Timestamp = snapshot.Timestamp
        };
    }
}
