/*
 * Checks the process-ending rules against real processes. A child process the test starts is
 * listed by the snapshot collector, refused until the end is confirmed, and then ended. Snapshots
 * naming the app itself, a critical or service name, PID 4, or a PID whose recorded start time no
 * longer matches are all refused, and the live child is left running.
 */
using System.Diagnostics;
using Sentinel.Core.Processes;

namespace Sentinel.Tests.Dashboard;

public sealed class ProcessActionTests
{
    /// <summary>
    /// Starts a child that stays alive for about a minute, so each test owns a real PID it may end.
    /// The null-forgiving mark covers the nullable return of Process.Start.
    /// </summary>
    private static Process StartSleeper() => Process.Start(OperatingSystem.IsWindows()
        ? new ProcessStartInfo("cmd.exe", "/c ping -n 60 127.0.0.1 >nul") { CreateNoWindow = true }
        : new ProcessStartInfo("sleep", "60"))!;

    [Fact]
    public void A_listed_process_the_test_started_is_ended_once_confirmed()
    {
        using var sleeper = StartSleeper();
        var actions = new ProcessActionService();
        // Single throws unless exactly one listed process has the child's PID, so the child must
        // already appear in the collector's listing.
        var snapshot = new ProcessSnapshotCollector().Collect().Single(process => process.ProcessId == sleeper.Id);

        var unconfirmed = actions.Terminate(snapshot, Environment.ProcessId, confirmed: false);
        var ended = actions.Terminate(snapshot, Environment.ProcessId, confirmed: true);

        Assert.Equal(ProcessTerminationDecision.Allowed, actions.AssessTermination(snapshot, Environment.ProcessId).Decision);
        Assert.Equal(ProcessActionStatus.Blocked, unconfirmed.Status);
        Assert.True(ended.Succeeded, ended.Message);
        Assert.True(sleeper.HasExited);
    }

    [Fact]
    public void Sentinel_system_processes_and_a_reused_pid_are_refused()
    {
        using var sleeper = StartSleeper();
        var actions = new ProcessActionService();
        var self = new ProcessSnapshot { ProcessId = Environment.ProcessId, Name = "EldeVo Sentinel" };
        // These snapshots reuse the live child's PID, so only the name can explain each refusal.
        var critical = new ProcessSnapshot { ProcessId = sleeper.Id, Name = "csrss" };
        var service = new ProcessSnapshot { ProcessId = sleeper.Id, Name = "EldeVo.Sentinel.Service" };
        // Same PID and name as a live process, but with a start time a day off, so it must be
        // treated as a process that is gone and reported as NotFound.
        var reused = new ProcessSnapshot { ProcessId = sleeper.Id, Name = "sleep", StartTime = DateTime.UtcNow.AddDays(-1) };

        Assert.Equal(ProcessActionStatus.Blocked, actions.Terminate(self, Environment.ProcessId, confirmed: true).Status);
        Assert.Equal(ProcessTerminationDecision.Protected, actions.AssessTermination(critical, Environment.ProcessId).Decision);
        Assert.Equal(ProcessActionStatus.Blocked, actions.Terminate(service, Environment.ProcessId, confirmed: true).Status);
        Assert.Equal(ProcessTerminationDecision.Protected, actions.AssessTermination(new ProcessSnapshot { ProcessId = 4, Name = "x" }, Environment.ProcessId).Decision);
        Assert.Equal(ProcessActionStatus.NotFound, actions.Terminate(reused, Environment.ProcessId, confirmed: true).Status);
        Assert.False(sleeper.HasExited);
        // Ends the child here, because every refusal above had to leave it running.
        sleeper.Kill();
    }
}
