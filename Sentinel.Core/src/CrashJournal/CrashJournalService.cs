using System.Text.Json;
using Sentinel.Core.Ipc;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Runtime;

namespace Sentinel.Core.CrashJournal;

/// <summary>What the Windows event log tells about a shutdown or about the session before it.</summary>
public enum ShutdownEventKind
{
    /// <summary>Kernel-Power 41 at the restart, with the stop code and the power button it saw, and EventLog 6008's last-alive time.</summary>
    UnexpectedShutdown,
    /// <summary>The BugCheck entry written at the restart after a stop code, with the dump it saved.</summary>
    BugCheck,
    Whea,
    DisplayDriverRestart,
    LiveKernelEvent,
    SentinelTestBugCheck
}

public sealed record ShutdownEvent(
    ShutdownEventKind Kind,
    DateTime TimeUtc,
    uint BugCheckCode = 0,
    string? DumpPath = null,
    DateTime? LastAliveUtc = null,
    bool PowerButtonPressed = false,
    string? Detail = null);

/// <summary>The system's record of shutdowns and hardware signals (the Windows event log).</summary>
public interface IShutdownEventSource
{
    IReadOnlyList<ShutdownEvent> ReadSince(DateTime sinceUtc);
}

public sealed record CrashJournalSnapshot(IReadOnlyList<UnexpectedShutdownRecord> Records, DateTime LastScanUtc, string? Warning);

public sealed record CrashJournalScanResult(int NewRecords, string Reason);

/// <summary>
/// The journal of unexpected shutdowns (CrashJournal/unexpected-shutdowns.json): each scan turns the new
/// unexpected-shutdown events into records, read against the monitoring history of the minutes before.
/// Deleted records are remembered, so a later scan does not bring them back.
/// </summary>
public sealed class CrashJournalService
{
    public static readonly TimeSpan FirstScanLookback = TimeSpan.FromDays(90);
    /// <summary>Longer than the history's normal flush pace, so samples still in memory at the stop do not read as silence.</summary>
    public static readonly TimeSpan FreezeSilence = TimeSpan.FromMinutes(3);
    /// <summary>A restart this soon after the last sign of life, without a shutdown, is a reset rather than a power loss.</summary>
    public static readonly TimeSpan QuickRestart = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan SignalWindow = TimeSpan.FromHours(1);
    public static readonly TimeSpan TelemetryWindow = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan BugCheckMatch = TimeSpan.FromMinutes(10);

    private readonly IShutdownEventSource _events;
    private readonly SentinelHistoryStore _history;
    private readonly object _sync = new();
    private string? _warning;

    public CrashJournalService(string journalPath, IShutdownEventSource events, SentinelHistoryStore history)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(journalPath);
        JournalPath = journalPath;
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _history = history ?? throw new ArgumentNullException(nameof(history));
    }

    public string JournalPath { get; }

    /// <summary>The records, newest first, the time of the last scan and the last scan's or read's warning.</summary>
    public CrashJournalSnapshot Get()
    {
        lock (_sync)
        {
            var file = Load();
            return new CrashJournalSnapshot(file.Records, file.LastScanUtc, _warning);
        }
    }

    public CrashJournalScanResult Scan()
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            var file = Load();
            var from = file.ScannedThroughUtc > DateTime.MinValue ? file.ScannedThroughUtc - SignalWindow : now - FirstScanLookback;
            IReadOnlyList<ShutdownEvent> events;
            try
            {
                events = _events.ReadSince(from - SignalWindow);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                _warning = exception.Message;
                return new CrashJournalScanResult(0, "journal des événements illisible : " + exception.Message);
            }

            var known = file.Records.Select(record => record.Id).Concat(file.DismissedIds).ToHashSet(StringComparer.Ordinal);
            var added = events
                .Where(item => item.Kind == ShutdownEventKind.UnexpectedShutdown && item.TimeUtc >= from)
                .Select(shutdown => Describe(shutdown, events))
                .Where(record => known.Add(record.Id))
                .ToList();
            _warning = null;
            Save(file with
            {
                Records = [.. added.Concat(file.Records).OrderByDescending(record => record.RestartUtc)],
                LastScanUtc = now,
                ScannedThroughUtc = now
            });
            return new CrashJournalScanResult(added.Count, added.Count == 0 ? "aucun nouvel arrêt anormal." : $"{added.Count} nouvel(s) arrêt(s) anormal(aux).");
        }
    }

    /// <summary>Removes one record; an unknown id changes nothing.</summary>
    public CrashJournalSnapshot Delete(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        return Remove(record => string.Equals(record.Id, id, StringComparison.Ordinal));
    }

    public CrashJournalSnapshot Clear() => Remove(_ => true);

    private CrashJournalSnapshot Remove(Func<UnexpectedShutdownRecord, bool> match)
    {
        lock (_sync)
        {
            var file = Load();
            var removed = file.Records.Where(match).ToArray();
            if (removed.Length > 0)
            {
                file = file with
                {
                    Records = [.. file.Records.Except(removed)],
                    DismissedIds = [.. file.DismissedIds.Concat(removed.Select(record => record.Id)).Distinct(StringComparer.Ordinal)]
                };
                Save(file);
            }

            return new CrashJournalSnapshot(file.Records, file.LastScanUtc, _warning);
        }
    }

    private UnexpectedShutdownRecord Describe(ShutdownEvent shutdown, IReadOnlyList<ShutdownEvent> events)
    {
        var restart = shutdown.TimeUtc;
        var end = shutdown.LastAliveUtc is { } windowsAlive && windowsAlive <= restart ? windowsAlive : restart;
        var restarts = events.Where(item => item.Kind == ShutdownEventKind.UnexpectedShutdown).Select(item => item.TimeUtc).ToArray();
        var bugCheck = events.FirstOrDefault(item => item.Kind == ShutdownEventKind.BugCheck && OwnRestart(item.TimeUtc, restarts) == restart);
        var code = shutdown.BugCheckCode != 0 ? shutdown.BugCheckCode : bugCheck?.BugCheckCode ?? 0;
        var dumpPath = shutdown.DumpPath ?? bugCheck?.DumpPath;

        // Signals and samples come from the session that ended: the hour before its end, but not before the restart that began it.
        var sessionStart = restarts.Where(item => item < restart).Append(end - SignalWindow).Max();
        var samples = _history.ReadSamples(sessionStart, end.AddTicks(1)).ToList();
        var last = samples.LastOrDefault();
        ShutdownTelemetry? telemetry = null;
        if (last is not null)
        {
            var before = samples.Where(sample => sample.Timestamp >= last.Timestamp - TelemetryWindow).ToList();
            telemetry = new ShutdownTelemetry(
                last.Timestamp, last.CpuLoadPercent, last.CpuTemperatureC, last.GpuLoadPercent, last.GpuTemperatureC, last.MemoryLoadPercent,
                before.Max(sample => sample.CpuTemperatureC), before.Max(sample => sample.GpuTemperatureC));
        }

        double? silence = shutdown.LastAliveUtc is not null && last is not null && end > last.Timestamp ? (end - last.Timestamp).TotalSeconds : null;
        DateTime? lastAlive = shutdown.LastAliveUtc is not null ? end : last?.Timestamp;
        var signals = events
            .Where(item => item.Kind >= ShutdownEventKind.Whea && item.TimeUtc >= sessionStart && item.TimeUtc <= end)
            .OrderBy(item => item.TimeUtc)
            .Select(item => new CrashSignal(item.TimeUtc, item.Kind switch
            {
                ShutdownEventKind.Whea => CrashSignalKind.Whea,
                ShutdownEventKind.DisplayDriverRestart => CrashSignalKind.DisplayDriverRestart,
                ShutdownEventKind.LiveKernelEvent => CrashSignalKind.LiveKernelEvent,
                _ => CrashSignalKind.SentinelTestBugCheck
            }, item.Detail))
            .ToArray();
        return new UnexpectedShutdownRecord(
            "shutdown-" + restart.ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture),
            Classify(code, shutdown.PowerButtonPressed, silence, lastAlive is { } alive ? restart - alive : null),
            lastAlive,
            restart,
            code,
            code == 0 ? null : dumpPath,
            silence,
            telemetry,
            signals);
    }

    /// <summary>
    /// The one restart a BugCheck entry belongs to: the restart of the boot it was written in (the latest one at or
    /// before it), else the restart it was written just before; none further than ten minutes away.
    /// </summary>
    private static DateTime? OwnRestart(DateTime bugCheckUtc, IReadOnlyList<DateTime> restarts)
    {
        var before = restarts.Where(item => item <= bugCheckUtc && bugCheckUtc - item <= BugCheckMatch).ToArray();
        var after = restarts.Where(item => item > bugCheckUtc && item - bugCheckUtc <= BugCheckMatch).ToArray();
        return before.Length > 0 ? before.Max() : after.Length > 0 ? after.Min() : null;
    }

    /// <summary>
    /// A stop code is a crash; a long silence before the end is a freeze, or a hang when the power button
    /// ended it; otherwise the power button is a forced power-off, a quick restart a reset, anything else a power loss.
    /// </summary>
    public static UnexpectedShutdownKind Classify(uint bugCheckCode, bool powerButtonPressed, double? silenceSeconds, TimeSpan? downtime)
    {
        if (bugCheckCode != 0) return UnexpectedShutdownKind.Crash;
        var frozen = silenceSeconds >= FreezeSilence.TotalSeconds;
        if (powerButtonPressed) return frozen ? UnexpectedShutdownKind.Hang : UnexpectedShutdownKind.ForcedPowerOff;
        if (frozen) return UnexpectedShutdownKind.Freeze;
        return downtime <= QuickRestart ? UnexpectedShutdownKind.ForcedRestart : UnexpectedShutdownKind.PowerLoss;
    }

    private CrashJournalFile Load()
    {
        if (!File.Exists(JournalPath)) return new CrashJournalFile([], DateTime.MinValue, DateTime.MinValue, []);
        try
        {
            return JsonSerializer.Deserialize<CrashJournalFile>(File.ReadAllText(JournalPath))
                ?? throw new JsonException("empty journal");
        }
        catch (JsonException exception)
        {
            // A damaged journal is set aside and the journal starts again; the next scan rebuilds it.
            File.Move(JournalPath, JournalPath + ".damaged", overwrite: true);
            _warning = "journal endommagé, recommencé : " + exception.Message;
            return new CrashJournalFile([], DateTime.MinValue, DateTime.MinValue, []);
        }
    }

    private void Save(CrashJournalFile file)
    {
        AtomicFile.WriteAllText(JournalPath, JsonSerializer.Serialize(file));
    }

    private sealed record CrashJournalFile(
        IReadOnlyList<UnexpectedShutdownRecord> Records,
        DateTime LastScanUtc,
        DateTime ScannedThroughUtc,
        IReadOnlyList<string> DismissedIds);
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

/// <summary>One journal entry as the app shows it; the analysis is locked without the licence.</summary>
public sealed record CrashJournalEntry(UnexpectedShutdownRecord Record, bool AnalysisLocked);

public sealed record CrashJournalIpcResult(IReadOnlyList<CrashJournalEntry> Entries, DateTime LastScanUtc, string? Warning);

public sealed record CrashJournalGetRequest(bool Rescan);

public sealed record CrashJournalDeleteRequest(string? Id);

public static class CrashJournalCommands
{
    public const string Get = "crash-journal.get";
    public const string Clear = "crash-journal.clear";
    public const string Delete = "crash-journal.delete";
}

public sealed class CrashJournalIpcHandler : SentinelIpcCommandHandler
{
    public CrashJournalIpcHandler(CrashJournalService journal, Func<bool> analysisAllowed)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(analysisAllowed);
        IpcResponse Answer(CrashJournalSnapshot snapshot)
        {
            var locked = !analysisAllowed();
            return IpcResponse.Ok(new CrashJournalIpcResult(
                [.. snapshot.Records.Select(record => new CrashJournalEntry(record, locked))], snapshot.LastScanUtc, snapshot.Warning));
        }

        On(CrashJournalCommands.Get, request =>
        {
            if (request.ReadPayload<CrashJournalGetRequest>()?.Rescan == true) journal.Scan();
            return Answer(journal.Get());
        });
        On(CrashJournalCommands.Clear, _ => Answer(journal.Clear()));
        On(CrashJournalCommands.Delete, request => request.ReadPayload<CrashJournalDeleteRequest>()?.Id is { Length: > 0 } id
            ? Answer(journal.Delete(id))
            : IpcResponse.Fail("invalid_payload", "Identifiant d'entrée absent."));
    }
}
