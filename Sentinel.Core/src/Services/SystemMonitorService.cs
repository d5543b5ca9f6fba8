/*
 * Declares the dashboard and alert-acknowledge commands, the service-side handler that answers
 * them, and the app-side client that reads the dashboard, the monitoring history and the alerts.
 * Every client request goes through TrySend, which blocks on the pipe. After a service_unavailable
 * answer, TrySend refuses requests for ten seconds. When the dashboard cannot come from the
 * service, the client builds it with a LocalCollector and keeps an hour of its own samples. Both
 * paths shape the dashboard with BuildDashboard and convert its timestamps to local time. The
 * client's mutable state sits behind one lock, and that lock is never held during a pipe request,
 * a local collection or a start-up read.
 */
using System.Text.Json;
using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Hardware;
using Sentinel.Core.Ipc;
using Sentinel.Core.Models;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Processes;
using Sentinel.Core.Runtime;
using Sentinel.Core.Startup;
using Sentinel.Core.Storage;

namespace Sentinel.Core.Services;

/// <summary>
/// The handler and the client must use these exact strings.
/// </summary>
public static class SystemMonitorCommands
{
    public const string DashboardGet = "dashboard.get";
    public const string AlertAcknowledge = "alert.acknowledge";
}

/// <summary>The service side of <see cref="SystemMonitorService"/>: the dashboard of the last cycle and alert acknowledgement.</summary>
public sealed class SystemMonitorIpcHandler : SentinelIpcCommandHandler
{
    /// <summary>
    /// The dashboard command fails with snapshot_unavailable until the runtime holds a first
    /// snapshot. storage.Read() is called on every dashboard request, apart from the snapshot.
    /// </summary>
    public SystemMonitorIpcHandler(SentinelRuntimeCoordinator runtime, StorageInventoryService storage)
    {
        On(SystemMonitorCommands.DashboardGet, _ => runtime.GetLastSnapshot() is { } snapshot
            ? IpcResponse.Ok(BuildDashboard(snapshot, storage.Read(), serviceBacked: true))
            : IpcResponse.Fail("snapshot_unavailable", "Aucune mesure n'a encore été collectée."));
        // A missing payload, a null id and an empty id all give invalid_payload. An id made only
        // of spaces passes this check and goes on to AcknowledgeAlert.
        On(SystemMonitorCommands.AlertAcknowledge, request => request.ReadPayload<AcknowledgeRequest>()?.Id is not { Length: > 0 } id
            ? IpcResponse.Fail("invalid_payload", "'id' est requis.")
            : runtime.AcknowledgeAlert(id) is { } alert
                ? IpcResponse.Ok(alert)
                : IpcResponse.Fail("alert_not_found", $"Aucune alerte n'a l'identifiant '{id}'."));
    }

    /// <summary>
    /// Shared by the handler and LocalCollector, so both paths give the same shape. When the
    /// sensors gave no reading, an empty SystemSnapshot stamped with the snapshot time is put in
    /// its place, so System is never null in the result.
    /// </summary>
    public static DashboardSnapshot BuildDashboard(SentinelRuntimeSnapshot snapshot, StorageInventory? storage, bool serviceBacked) => new()
    {
        System = snapshot.System ?? new SystemSnapshot { Timestamp = snapshot.Timestamp },
        Storage = storage,
        Processes = snapshot.Processes,
        ProcessDataTimestampUtc = snapshot.ProcessDataTimestampUtc,
        ActiveAlerts = snapshot.ActiveAlerts,
        CollectionErrors = snapshot.Errors,
        Diagnostic = DiagnosticEvaluator.Evaluate(snapshot),
        IsServiceBacked = serviceBacked
    };

    private sealed record AcknowledgeRequest(string? Id);
}

/// <summary>
/// The app's reading of the machine. The dashboard, the monitoring history and the alerts come
/// from the service over the pipe; while the service cannot be reached the app collects the
/// readings itself (IsServiceBacked false) and asks the service again after a pause. Start-up
/// entries belong to the user's session and are read here. Times are given in local time, except
/// the ones named Utc and the alerts' observation times.
/// </summary>
public sealed class SystemMonitorService : IDisposable
{
    /// <summary>
    /// Requests block the caller, so each one can hold it up to two seconds.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Set only after a service_unavailable answer. During this pause ReadDashboardSnapshot goes
    /// straight to local collection instead of waiting on the pipe each call.
    /// </summary>
    private static readonly TimeSpan ServiceRetryDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan StartupMaximumAge = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Local samples older than this are dropped on every local dashboard read.
    /// </summary>
    private static readonly TimeSpan LocalHistoryLength = TimeSpan.FromHours(1);
    /// <summary>
    /// Sent with every history query under the member name MaximumSamples.
    /// </summary>
    private const int MaximumSamples = 20_000;

    private readonly SentinelIpcClient _client;
    private readonly StartupInventoryReader _startup;
    /// <summary>
    /// Guards _windows and the lists inside it, _localSamples, _local, _startupSnapshot and
    /// _serviceRetryAtUtc.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Cached history per window, in local time, oldest first. A window with no entry is
    /// synchronized in full on its next read.
    /// </summary>
    private readonly Dictionary<MonitoringWindow, List<MonitoringSample>> _windows = new();
    private readonly List<MonitoringSample> _localSamples = [];
    /// <summary>
    /// Created on the first fallback and then kept. Its process timing and alert state therefore
    /// carry from one local read to the next.
    /// </summary>
    private LocalCollector? _local;
    private StartupInventory? _startupSnapshot;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first request always goes to the pipe.
    /// </summary>
    private DateTime _serviceRetryAtUtc;
    private bool _disposed;

    public SystemMonitorService()
        : this(SentinelProductNames.PipeName)
    {
    }

    public SystemMonitorService(string pipeName, StartupSources? startupSources = null)
    {
        _client = new SentinelIpcClient(pipeName);
        _startup = new StartupInventoryReader(startupSources);
    }

    public DashboardSnapshot ReadDashboardSnapshot()
    {
        // Read before the dashboard request so both paths carry it. When the cached reading is a
        // minute old or more, this reads the session inline.
        var startup = CurrentStartup();
        if (TrySend<DashboardSnapshot>(SystemMonitorCommands.DashboardGet, new { }, out var dashboard, out _))
        {
            return ToLocalTimes(dashboard) with { Startup = startup };
        }

        LocalCollector local;
        lock (_sync) local = _local ??= new LocalCollector();
        var snapshot = ToLocalTimes(local.Collect());
        lock (_sync)
        {
            // Each local dashboard read adds exactly one sample, so the local history is as dense
            // as the dashboard is polled. System is never null here because BuildDashboard fills
            // it.
            _localSamples.Add(MonitoringSample.From(snapshot.System));
            // The cutoff is in local time because the snapshot was converted just above.
            _localSamples.RemoveAll(candidate => candidate.Timestamp < DateTime.Now - LocalHistoryLength);
        }

        return snapshot with { Startup = startup };
    }

    /// <summary>Loads the window's history from the service (its newest MaximumSamples); false when the service did not answer.</summary>
    public bool SynchronizeMonitoringSamples(MonitoringWindow window)
    {
        // The service takes the window start in UTC. The samples it returns are converted to local
        // time in TryQuerySamples.
        if (!TryQuerySamples(DateTime.UtcNow - window.ToTimeSpan(), out var samples))
        {
            // Dropping the cache makes the next GetMonitoringSamples attempt a full
            // synchronization again.
            lock (_sync) _windows.Remove(window);
            return false;
        }

        lock (_sync) _windows[window] = samples.ToList();
        return true;
    }

    /// <summary>
    /// The window's samples, oldest first: the synchronized history with what the service added
    /// since, or the app's own readings while the service is away.
    /// </summary>
    public IReadOnlyList<MonitoringSample> GetMonitoringSamples(MonitoringWindow window)
    {
        // Local time, matching the converted sample timestamps.
        var since = DateTime.Now - window.ToTimeSpan();
        List<MonitoringSample>? cached;
        lock (_sync) _windows.TryGetValue(window, out cached);
        if (cached is null)
        {
            // If the full synchronization fails, the samples this app collected itself are
            // returned instead.
            if (!SynchronizeMonitoringSamples(window)) return LocalSamples(since);
            // GetValueOrDefault covers another thread removing the window between the two locks.
            lock (_sync) return _windows.GetValueOrDefault(window)?.ToArray() ?? [];
        }

        // Only samples newer than the newest cached one are requested. The added tick keeps that
        // newest sample from coming back twice. For example, with the newest cached at 12:00:00
        // local, the query starts one tick after its UTC time. An empty cache asks from the window
        // start instead.
        var from = cached.Count > 0 ? cached[^1].Timestamp.ToUniversalTime().AddTicks(1) : since.ToUniversalTime();
        if (!TryQuerySamples(from, out var newer))
        {
            lock (_sync) _windows.Remove(window);
            return LocalSamples(since);
        }

        lock (_sync)
        {
            // New samples are appended first, then anything older than the window start is
            // trimmed. A copy is returned because the cached list keeps changing.
            cached.AddRange(newer);
            cached.RemoveAll(sample => sample.Timestamp < since);
            return cached.ToArray();
        }
    }

    /// <summary>The alerts observed in the period, newest first; throws when the service cannot give them.</summary>
    public IReadOnlyList<SentinelAlert> GetAlertHistory(TimeSpan period, int maximumCount)
    {
        // Unlike the other reads, this one throws instead of returning empty. The exception
        // message carries the service error, the unreachable text or the empty-answer text.
        return TrySend<SentinelAlert[]>(SentinelIpcCommands.AlertHistory, new { SinceUtc = DateTime.UtcNow - period, MaximumCount = maximumCount }, out var alerts, out var error)
            ? alerts
            : throw new InvalidOperationException("Historique des alertes indisponible : " + error);
    }

    public bool TryAcknowledgeAlert(string alertId, out string message)
    {
        // A null or blank id throws before any request is made.
        ArgumentException.ThrowIfNullOrWhiteSpace(alertId);
        var acknowledged = TrySend<SentinelAlert>(SystemMonitorCommands.AlertAcknowledge, new { Id = alertId }, out _, out var error);
        // On failure this is the service's error text, or the unreachable text during the retry
        // pause.
        message = acknowledged ? "Alerte acquittée." : error;
        return acknowledged;
    }

    /// <summary>Reads the session's start-up entries now; the dashboard shows this reading until it is a minute old.</summary>
    public StartupInventory ReadStartupSnapshot(bool includeDetails = true, bool includeSignatures = true, bool includeHistory = true)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The cache keeps whichever reading ran last. A reading taken with fewer details is what
        // the dashboard shows until it is a minute old.
        var snapshot = _startup.Read(includeDetails, includeSignatures, includeHistory);
        lock (_sync) _startupSnapshot = snapshot;
        return snapshot;
    }

    /// <summary>
    /// Only sets the flag; TrySend and ReadStartupSnapshot then throw ObjectDisposedException.
    /// </summary>
    public void Dispose() => _disposed = true;

    private StartupInventory CurrentStartup()
    {
        StartupInventory? current;
        lock (_sync) current = _startupSnapshot;
        // The timestamp is compared with local now. For example, a reading taken at 10:00:00 is
        // reused at 10:00:59, and a new one is taken at 10:01:00.
        return current is not null && DateTime.Now - current.Timestamp < StartupMaximumAge ? current : ReadStartupSnapshot();
    }

    /// <summary>
    /// Only these three timestamps are converted. Process data and alert times stay as the service
    /// sent them.
    /// </summary>
    private static DashboardSnapshot ToLocalTimes(DashboardSnapshot dashboard) => dashboard with
    {
        System = dashboard.System with { Timestamp = dashboard.System.Timestamp.ToLocalTime() },
        Storage = dashboard.Storage is { } storage ? storage with { Timestamp = storage.Timestamp.ToLocalTime() } : null,
        Diagnostic = dashboard.Diagnostic is { } diagnostic ? diagnostic with { Timestamp = diagnostic.Timestamp.ToLocalTime() } : null
    };

    private IReadOnlyList<MonitoringSample> LocalSamples(DateTime since)
    {
        lock (_sync) return _localSamples.Where(sample => sample.Timestamp >= since).ToArray();
    }

    private bool TryQuerySamples(DateTime sinceUtc, out IReadOnlyList<MonitoringSample> samples)
    {
        var sent = TrySend<MonitoringSample[]>(SentinelIpcCommands.MonitoringGet, new { SinceUtc = sinceUtc, MaximumSamples }, out var received, out _);
        // On failure the out list is empty and never null.
        samples = sent ? received.Select(sample => sample with { Timestamp = sample.Timestamp.ToLocalTime() }).ToArray() : [];
        return sent;
    }

    /// <summary>One request; after the service could not be reached, no request is made until the retry time.</summary>
    private bool TrySend<T>(string command, object payload, out T value, out string error)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        value = default!;
        lock (_sync)
        {
            // During the pause, no request reaches the pipe.
            if (DateTime.UtcNow < _serviceRetryAtUtc)
            {
                error = "Le service Sentinel est injoignable.";
                return false;
            }
        }

        // Blocks the calling thread on the async send.
        var response = _client.SendAsync(SentinelIpcProtocol.CreateRequest(command, payload), RequestTimeout).GetAwaiter().GetResult();
        // A success whose payload deserializes to null counts as a failure.
        if (response is { Success: true, Payload: { } json } && json.Deserialize<T>() is { } result)
        {
            value = result;
            error = string.Empty;
            return true;
        }

        // Only this error code starts the pause. Any other failure leaves the next call free to
        // try the pipe again.
        if (response.Error?.Code == "service_unavailable")
        {
            lock (_sync) _serviceRetryAtUtc = DateTime.UtcNow + ServiceRetryDelay;
        }

        error = response.Error?.Message ?? "Réponse vide du service Sentinel.";
        return false;
    }

    /// <summary>The readings the app takes itself while the service is away: processes every few seconds, the rest every call.</summary>
    private sealed class LocalCollector
    {
        private static readonly TimeSpan ProcessInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The collector has its own sensors, alert evaluator and storage reader, apart from the
        /// service's. Its alerts therefore start fresh on the first fallback.
        /// </summary>
        private readonly ISystemSensorSource _sensors = new LibreHardwareMonitorSensorSource();
        private readonly ProcessSnapshotCollector _processCollector = new();
        private readonly AlertEvaluator _alerts = new(new AlertThresholds());
        private readonly StorageInventoryService _storage = new(new SmartStorageDeviceSource());
        private IReadOnlyList<ProcessSnapshot> _processes = [];
        /// <summary>
        /// Null until the first Collect, which forces a process collection.
        /// </summary>
        private DateTime? _processesAtUtc;

        public DashboardSnapshot Collect()
        {
            var now = DateTime.UtcNow;
            var errors = new List<SentinelCollectionError>();
            SystemSnapshot? system = null;
            try
            {
                // The collection time overrides the sensor timestamp, so the reading and the
                // snapshot share one time.
                system = _sensors.Read() with { Timestamp = now };
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // The failure is recorded and system stays null. BuildDashboard then puts an empty
                // SystemSnapshot in its place.
                errors.Add(new SentinelCollectionError("Capteurs", exception.Message));
            }

            // For example, with the last process collection at 10:00:00, a call at 10:00:03 reuses
            // that list and a call at 10:00:05 collects again.
            if (_processesAtUtc is not { } last || now - last >= ProcessInterval)
            {
                _processes = _processCollector.Collect();
                _processesAtUtc = now;
            }

            // Alerts are evaluated only when there is a reading. The active list from earlier
            // readings is still reported.
            if (system is not null) _alerts.Evaluate(system, now);
            var snapshot = new SentinelRuntimeSnapshot
            {
                System = system,
                Processes = _processes,
                ProcessDataTimestampUtc = _processesAtUtc,
                ActiveAlerts = _alerts.Active,
                Errors = errors,
                Timestamp = now
            };
            return SystemMonitorIpcHandler.BuildDashboard(snapshot, _storage.Read(), serviceBacked: false);
        }
    }
}
