/*
 * Evaluates DiagnosticEvaluator on runtime snapshots that each differ in one respect, showing that
 * alerts set the status first and missing readings lower it second.
 */
using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Models;
using Sentinel.Core.Processes;
using Sentinel.Core.Runtime;

namespace Sentinel.Tests.Dashboard;

/// <summary>The status both the dashboard and the diagnostic page read from one diagnostic.</summary>
public sealed class DiagnosticEvaluatorTests
{
    private static readonly SystemSnapshot FullSystem = new() { CpuTemperatureC = 50, GpuTemperatureC = 45, MemoryLoadPercent = 40 };

    [Fact]
    public void Status_follows_findings_then_missing_data()
    {
        // The same single process is given in every snapshot, so only the system readings and the
        // alerts vary.
        ProcessSnapshot[] processes = [new() { ProcessId = 1, Name = "init" }];
        var warning = new SentinelAlert { Id = "cpu", Source = "CPU", Severity = AlertSeverity.Warning, Message = "Hot" };

        var normal = DiagnosticEvaluator.Evaluate(new SentinelRuntimeSnapshot { System = FullSystem, Processes = processes });
        // A null GPU temperature drops Excellent to Good and lists GPU as unavailable.
        var partial = DiagnosticEvaluator.Evaluate(new SentinelRuntimeSnapshot { System = FullSystem with { GpuTemperatureC = null }, Processes = processes });
        var attention = DiagnosticEvaluator.Evaluate(new SentinelRuntimeSnapshot { System = FullSystem, Processes = processes, ActiveAlerts = [warning] });
        // A critical alert gives ActionRecommended, one step past the Warning that a warning alert
        // gives.
        var critical = DiagnosticEvaluator.Evaluate(new SentinelRuntimeSnapshot { System = FullSystem, Processes = processes, ActiveAlerts = [warning with { Severity = AlertSeverity.Critical }] });

        Assert.Equal(DiagnosticStatus.Excellent, normal.Status);
        Assert.Equal(DiagnosticStatus.Good, partial.Status);
        Assert.Equal(["GPU"], partial.UnavailableComponents);
        Assert.Equal(DiagnosticStatus.Warning, attention.Status);
        Assert.Equal(DiagnosticStatus.ActionRecommended, critical.Status);
    }
}
