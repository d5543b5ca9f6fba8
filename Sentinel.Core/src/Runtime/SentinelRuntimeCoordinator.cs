using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware;
using Sentinel.Core.Models;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Processes;

namespace Sentinel.Core.Runtime;

/// <summary>Reads the machine's sensors: names, loads, temperatures, memory, network and drives.</summary>
public interface ISystemSensorSource
{
    SystemSnapshot Read();
}

/// <summary>
/// Owns what the service knows about the machine: the last snapshot, the active alerts, the
/// monitoring history (kept in the history database) and the game-mode policy. Collect runs one
/// cycle; the service loop calls it at the pace <see cref="GetCollectionDelay"/> gives.
/// </summary>
public sealed class SentinelRuntimeCoordinator : IDisposable
{
    private static readonly TimeSpan HistoryRetention = TimeSpan.FromDays(30);

    private readonly ISystemSensorSource _sensors;
    private readonly ProcessSnapshotCollector _processes;
    private readonly GameModeOptions _gameModeOptions;
    private readonly SentinelHistoryStore _history;
    private readonly AlertEvaluator _alerts;
    private readonly object _sync = new();
    private readonly List<MonitoringSample> _pendingSamples = [];
    private SentinelRuntimeSnapshot? _lastSnapshot;
    private DateTime _lastFullCollectionUtc = DateTime.MinValue;
    private DateTime _lastFlushUtc = DateTime.UtcNow;
    private DateTime? _gameModeEnabledAtUtc;
    private bool _disposed;

    public SentinelRuntimeCoordinator(ISystemSensorSource sensors, ProcessSnapshotCollector processes, AlertThresholds thresholds, GameModeOptions gameModeOptions, SentinelHistoryStore history)
    {
        _sensors = sensors ?? throw new ArgumentNullException(nameof(sensors));
        _processes = processes ?? throw new ArgumentNullException(nameof(processes));
        Thresholds = thresholds ?? throw new ArgumentNullException(nameof(thresholds));
        _gameModeOptions = gameModeOptions ?? throw new ArgumentNullException(nameof(gameModeOptions));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _alerts = new AlertEvaluator(thresholds);
    }

    public AlertThresholds Thresholds { get; }

    public static SentinelRuntimeCoordinator CreateDefault(AlertThresholds thresholds, GameModeOptions gameModeOptions, string historyDatabasePath)
    {
        return new SentinelRuntimeCoordinator(new LibreHardwareMonitorSensorSource(), new ProcessSnapshotCollector(), thresholds, gameModeOptions, new SentinelHistoryStore(historyDatabasePath));
    }

    public SentinelRuntimeSnapshot? GetLastSnapshot()
    {
        lock (_sync) return _lastSnapshot;
    }

    public GameModePolicy GetGameModePolicy()
    {
        lock (_sync)
        {
            var enabled = _gameModeEnabledAtUtc is not null;
            return new GameModePolicy
            {
                IsEnabled = enabled,
                EnabledAtUtc = _gameModeEnabledAtUtc,
                CriticalTemperatureCollectionInterval = _gameModeOptions.CriticalTemperatureCollectionInterval,
                NonCriticalCollectionInterval = enabled ? _gameModeOptions.GameModeCollectionInterval : _gameModeOptions.NormalCollectionInterval,
                HistoryFlushInterval = enabled ? _gameModeOptions.GameModeHistoryFlushInterval : _gameModeOptions.NormalHistoryFlushInterval,
                MinimumNotificationSeverity = enabled ? AlertSeverity.Critical : AlertSeverity.Information,
                AnimationsEnabled = !enabled,
                ReduceDiskWrites = enabled
            };
        }
    }

    public GameModePolicy SetGameMode(bool enabled)
    {
        lock (_sync)
        {
            if (enabled != _gameModeEnabledAtUtc is not null)
            {
                _gameModeEnabledAtUtc = enabled ? DateTime.UtcNow : null;
            }
        }

        return GetGameModePolicy();
    }

    /// <summary>How long the loop waits before the next cycle.</summary>
    public TimeSpan GetCollectionDelay()
    {
        lock (_sync)
        {
            return _gameModeEnabledAtUtc is null
                ? _gameModeOptions.NormalCollectionInterval
                : Min(_gameModeOptions.CriticalTemperatureCollectionInterval, _gameModeOptions.GameModeCollectionInterval);
        }
    }

    /// <summary>
    /// One cycle: sensors and alerts every time; processes and a history sample at the non-critical
    /// pace; the pending samples written at the history flush pace. A part that fails is named in
    /// the snapshot's errors and the others go on.
    /// </summary>
    public SentinelRuntimeSnapshot Collect()
    {
        var now = DateTime.UtcNow;
        var errors = new List<SentinelCollectionError>();
        SystemSnapshot? system = null;
        try
        {
            system = _sensors.Read() with { Timestamp = now };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            errors.Add(new SentinelCollectionError("Capteurs", exception.Message));
        }

        var policy = GetGameModePolicy();
        IReadOnlyList<ProcessSnapshot>? processes = null;
        bool full;
        lock (_sync) full = now - _lastFullCollectionUtc >= policy.NonCriticalCollectionInterval - TimeSpan.FromMilliseconds(1);
        if (full)
        {
            try
            {
                processes = _processes.Collect();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                errors.Add(new SentinelCollectionError("Processus", exception.Message));
            }
        }

        IReadOnlyList<SentinelAlert> changedAlerts;
        SentinelRuntimeSnapshot snapshot;
        bool flush;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            changedAlerts = system is null ? [] : _alerts.Evaluate(system, now);
            snapshot = new SentinelRuntimeSnapshot
            {
                System = system,
                Processes = processes ?? _lastSnapshot?.Processes ?? [],
                ProcessDataTimestampUtc = processes is null ? _lastSnapshot?.ProcessDataTimestampUtc : now,
                ActiveAlerts = _alerts.Active,
                Errors = errors,
                Timestamp = now
            };
            _lastSnapshot = snapshot;
            if (full)
            {
                _lastFullCollectionUtc = now;
                if (system is not null) _pendingSamples.Add(MonitoringSample.From(system));
            }

            flush = now - _lastFlushUtc >= policy.HistoryFlushInterval;
        }

        foreach (var alert in changedAlerts)
        {
            _history.SaveAlert(alert);
        }

        if (flush) FlushHistory();
        return snapshot;
    }

    /// <summary>The newest samples since the given time, written or still pending, oldest first.</summary>
    public IReadOnlyList<MonitoringSample> GetMonitoringSamples(DateTime sinceUtc, int maximumCount)
    {
        MonitoringSample[] pending;
        lock (_sync) pending = _pendingSamples.Where(sample => sample.Timestamp >= sinceUtc).ToArray();
        var stored = _history.GetSamples(sinceUtc, maximumCount);
        // A flush between the two reads puts the pending samples in the database too: keep one copy.
        var lastStored = stored.Count > 0 ? stored[^1].Timestamp : DateTime.MinValue;
        return stored.Concat(pending.Where(sample => sample.Timestamp > lastStored)).TakeLast(maximumCount).ToArray();
    }

    /// <summary>Alerts observed since the given time, newest first, with the active ones as they stand now.</summary>
    public IReadOnlyList<SentinelAlert> GetAlertHistory(DateTime sinceUtc, int maximumCount)
    {
        IReadOnlyList<SentinelAlert> active;
        lock (_sync) active = _alerts.Active;
        var current = active.ToDictionary(alert => alert.Id, StringComparer.Ordinal);
        return _history.GetAlerts(sinceUtc, maximumCount)
            .Select(alert => current.GetValueOrDefault(alert.Id, alert))
            .ToArray();
    }

    /// <summary>Acknowledges an active or stored alert and keeps the change in the history; null when no alert has that id.</summary>
    public SentinelAlert? AcknowledgeAlert(string id)
    {
        SentinelAlert? alert;
        lock (_sync)
        {
            alert = _alerts.Acknowledge(id);
            if (alert is not null && _lastSnapshot is not null) _lastSnapshot = _lastSnapshot with { ActiveAlerts = _alerts.Active };
        }

        alert ??= _history.GetAlert(id) is { } stored ? stored with { IsAcknowledged = true } : null;
        if (alert is not null) _history.SaveAlert(alert);
        return alert;
    }

    public DiagnosticResult? GetDiagnostic()
    {
        return GetLastSnapshot() is { } snapshot ? DiagnosticEvaluator.Evaluate(snapshot) : null;
    }

    /// <summary>Writes the pending samples and the active alerts' last observation, then drops history past 30 days.</summary>
    public void FlushHistory()
    {
        MonitoringSample[] pending;
        IReadOnlyList<SentinelAlert> active;
        lock (_sync)
        {
            pending = _pendingSamples.ToArray();
            _pendingSamples.Clear();
            active = _alerts.Active;
            _lastFlushUtc = DateTime.UtcNow;
        }

        _history.AddSamples(pending);
        foreach (var alert in active)
        {
            _history.SaveAlert(alert);
        }

        _history.Prune(DateTime.UtcNow - HistoryRetention);
    }

    public void Dispose()
    {
        if (_disposed) return;
        FlushHistory();
        lock (_sync) _disposed = true;
    }

    private static TimeSpan Min(TimeSpan left, TimeSpan right) => left < right ? left : right;
}
