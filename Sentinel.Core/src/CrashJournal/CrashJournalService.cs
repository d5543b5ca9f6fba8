using System.Text.Json;
using Sentinel.Core.Runtime;

namespace Sentinel.Core.CrashJournal;

/// <summary>A shutdown of the machine that did not go through a normal stop.</summary>
public sealed record UnexpectedShutdownRecord(string Id, DateTime DetectedUtc, string Source);

public sealed record CrashJournalSnapshot(IReadOnlyList<UnexpectedShutdownRecord> Records);

public sealed record CrashJournalScanResult(int NewRecords, string Reason);

/// <summary>The journal of unexpected shutdowns (CrashJournal/unexpected-shutdowns.json).</summary>
public sealed class CrashJournalService(string journalPath)
{
    public string JournalPath { get; } = journalPath;

    public CrashJournalSnapshot Get()
    {
        var records = File.Exists(JournalPath)
            ? JsonSerializer.Deserialize<List<UnexpectedShutdownRecord>>(File.ReadAllText(JournalPath)) ?? []
            : [];
        return new CrashJournalSnapshot(records);
    }

    /// <summary>Looks for new unexpected shutdowns; no shutdown-event source is read yet.</summary>
    public CrashJournalScanResult Scan() => new(0, "Aucune source d'événements d'arrêt.");
}

/// <summary>Scans the journal once, a while after start-up.</summary>
public sealed class CrashJournalScanScheduler(
    Func<CrashJournalScanResult> scan,
    Func<TimeSpan, CancellationToken, Task> delay,
    Action<string> informationReporter)
{
    public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(45);

    public Task RunAsync(CancellationToken cancellationToken) => ScheduledRun.AfterDelayAsync(delay, StartupDelay,
        () => informationReporter("Journal des arrêts : " + scan().Reason), cancellationToken);
}
