using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.PerformanceLab;

public enum PerformanceLabStoreStatus
{
    Missing,
    Loaded,
    Invalid
}

public sealed record PerformanceLabLoadResult(PerformanceLabStoreStatus Status, string? Warning = null);

/// <summary>A JSON file of the Performance Lab (sessions, progression, calibration): one array of records.</summary>
public abstract class PerformanceLabJsonStore(string path)
{
    internal const int MaximumRecords = 50;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public string Path { get; } = path;

    /// <summary>Missing, readable JSON, or unreadable with the reason.</summary>
    public PerformanceLabLoadResult Check()
    {
        if (!File.Exists(Path)) return new PerformanceLabLoadResult(PerformanceLabStoreStatus.Missing);
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path));
            return document.RootElement.ValueKind == JsonValueKind.Array
                ? new PerformanceLabLoadResult(PerformanceLabStoreStatus.Loaded)
                : new PerformanceLabLoadResult(PerformanceLabStoreStatus.Invalid, "le fichier ne contient pas une liste.");
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return new PerformanceLabLoadResult(PerformanceLabStoreStatus.Invalid, exception.Message);
        }
    }

    /// <summary>The stored records; a missing or unreadable file reads as none (Check tells which).</summary>
    public List<T> Load<T>()
    {
        if (Check().Status != PerformanceLabStoreStatus.Loaded) return [];
        return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(Path), JsonOptions) ?? [];
    }

    /// <summary>Writes the newest records through a temporary file, so a crash leaves the old file or the new one.</summary>
    public void Save<T>(IEnumerable<T> records)
    {
        AtomicFile.WriteAllText(Path, JsonSerializer.Serialize(records.TakeLast(MaximumRecords).ToList(), JsonOptions));
    }
}

public sealed class PerformanceLabStore(string path) : PerformanceLabJsonStore(path);

public sealed class PerformanceLabGpuProgressionStore(string path) : PerformanceLabJsonStore(path);

public sealed class PerformanceLabAutoCalibrationStore(string path) : PerformanceLabJsonStore(path);

/// <summary>
/// Validated tuning sessions: a candidate GPU tuning is journaled, then applied, watched, and put
/// back to what it replaced. A session still active when the service died is put back at the next
/// start. Also holds the finished baselines and the GameBoost profile the calibration promotes.
/// </summary>
public sealed class PerformanceLabValidationService(
    SentinelProfileService profiles,
    IGameBoostTuningProvider provider,
    PerformanceLabStore store,
    GameBoostTuningSessionEngine gameBoostTuningEngine,
    Func<double?> currentGpuTemperatureReader,
    Func<double?> currentActualCpuFrequencyReader)
{
    private static readonly GpuTuningDefinition StockTuning = new() { CoreClockOffsetMhz = 0, MemoryClockOffsetMhz = 0, PowerLimitPercent = 100 };
    private readonly object _sync = new();
    private List<PerformanceLabValidationSession>? _sessions;

    public SentinelProfileService Profiles { get; } = profiles;
    public IGameBoostTuningProvider Provider { get; } = provider;
    public PerformanceLabStore Store { get; } = store;
    public GameBoostTuningSessionEngine GameBoostTuningEngine { get; } = gameBoostTuningEngine;
    public Func<double?> CurrentGpuTemperatureReader { get; } = currentGpuTemperatureReader;
    public Func<double?> CurrentActualCpuFrequencyReader { get; } = currentActualCpuFrequencyReader;

    /// <summary>Baselines by session id, kept while the service runs.</summary>
    public ConcurrentDictionary<string, PerformanceLabOrchestrationResult> Baselines { get; } = new(StringComparer.Ordinal);

    public GpuTuningDefinition? ReadGpuTuning() => Provider.ReadGpuTuning();

    /// <summary>A GameBoost profile with a non-zero offset exists, so a calibration is a recalibration.</summary>
    public bool HasValidatedProfile =>
        Profiles.GetGameBoostGpuTuning() is { } tuning && (tuning.CoreClockOffsetMhz is not (null or 0) || tuning.MemoryClockOffsetMhz is not (null or 0));

    public bool HasActiveSession
    {
        get
        {
            lock (_sync) return Sessions.Any(session => session.Status == PerformanceLabSessionStatus.Active);
        }
    }

    public PerformanceLabValidationSession? GetSession(string? id)
    {
        lock (_sync) return Sessions.LastOrDefault(session => session.Id == id);
    }

    /// <summary>Journals the session, then writes the candidate; a refused write puts the previous tuning back and throws.</summary>
    public PerformanceLabValidationSession StartSession(string owner, GpuTuningDefinition candidate)
    {
        lock (_sync)
        {
            if (Sessions.FirstOrDefault(session => session.Status == PerformanceLabSessionStatus.Active) is { } active)
            {
                throw new InvalidOperationException($"Une session de validation est déjà active ({active.Owner}).");
            }

            var now = DateTime.UtcNow;
            var session = new PerformanceLabValidationSession
            {
                Id = Guid.NewGuid().ToString("N"),
                Owner = owner,
                Status = PerformanceLabSessionStatus.Active,
                Previous = ReadGpuTuning() ?? throw new InvalidOperationException(Provider.Name + " ne règle pas le GPU."),
                Candidate = candidate,
                StartedAtUtc = now,
                CandidateAppliedAtUtc = now
            };
            Sessions.Add(session);
            Save();
            try
            {
                Provider.ApplyGpuTuning(candidate);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                RestoreLocked(session.Id, PerformanceLabSessionStatus.Failed, "Écriture refusée : " + exception.Message);
                throw;
            }

            return session;
        }
    }

    /// <summary>Journals the next candidate of an active session, then writes it.</summary>
    public void UpdateCandidate(string sessionId, GpuTuningDefinition candidate)
    {
        lock (_sync)
        {
            var index = ActiveIndex(sessionId);
            Sessions[index] = Sessions[index] with { Candidate = candidate, CandidateAppliedAtUtc = DateTime.UtcNow };
            Save();
            Provider.ApplyGpuTuning(candidate);
        }
    }

    /// <summary>Puts back the tuning an active session replaced; a failed write leaves it RecoveryRequired.</summary>
    public PerformanceLabValidationSession? Restore(string sessionId, PerformanceLabSessionStatus status, string reason)
    {
        lock (_sync) return RestoreLocked(sessionId, status, reason);
    }

    /// <summary>Restores every active session (service stop); returns their ids.</summary>
    public IReadOnlyList<string> RestoreAllActive(string reason)
    {
        lock (_sync)
        {
            var active = Sessions.Where(session => session.Status == PerformanceLabSessionStatus.Active).Select(session => session.Id).ToArray();
            foreach (var id in active) RestoreLocked(id, PerformanceLabSessionStatus.Restored, reason);
            return active;
        }
    }

    /// <summary>The watchdog's hard limit: at the critical GPU temperature every active candidate is put back.</summary>
    public IReadOnlyList<string> RestoreIfGpuTooHot(double criticalTemperatureC)
    {
        if (CurrentGpuTemperatureReader() is not { } temperature || temperature < criticalTemperatureC) return [];
        lock (_sync)
        {
            var active = Sessions.Where(session => session.Status == PerformanceLabSessionStatus.Active).Select(session => session.Id).ToArray();
            foreach (var id in active)
            {
                RestoreLocked(id, PerformanceLabSessionStatus.Failed, $"GPU à {temperature:0.#} °C, seuil critique {criticalTemperatureC:0.#} °C : réglage restauré par le watchdog.");
            }

            return active;
        }
    }

    /// <summary>After a restart: every session the journal still shows active is put back to its previous tuning.</summary>
    public PerformanceLabLoadResult RecoverInterruptedSessions()
    {
        var check = Store.Check();
        lock (_sync)
        {
            _sessions = Store.Load<PerformanceLabValidationSession>();
            if (check.Status != PerformanceLabStoreStatus.Loaded) return check;
            var interrupted = _sessions.Where(session => session.Status == PerformanceLabSessionStatus.Active).Select(session => session.Id).ToArray();
            foreach (var id in interrupted)
            {
                RestoreLocked(id, PerformanceLabSessionStatus.RecoveredAfterRestart, "Session interrompue par un arrêt du service : réglage précédent restauré au démarrage.");
            }

            return new PerformanceLabLoadResult(
                PerformanceLabStoreStatus.Loaded,
                interrupted.Length == 0 ? null : $"{interrupted.Length} session(s) interrompue(s) restaurée(s).");
        }
    }

    /// <summary>Deletes the promoted GameBoost profile and puts the GPU back to its stock values.</summary>
    public PerformanceLabGameBoostResetResult ResetGameBoostProfile()
    {
        lock (_sync)
        {
            if (Sessions.Any(session => session.Status == PerformanceLabSessionStatus.Active))
            {
                return new PerformanceLabGameBoostResetResult(false, "Un réglage candidat est en cours de validation.");
            }

            try
            {
                Profiles.SetGameBoostGpuTuning(null);
                if (ReadGpuTuning() is null)
                {
                    return new PerformanceLabGameBoostResetResult(true, "Profil GameBoost supprimé ; aucun GPU réglable à remettre par défaut.");
                }

                Provider.ApplyGpuTuning(StockTuning);
                return new PerformanceLabGameBoostResetResult(true, "Profil GameBoost supprimé, GPU remis à ses valeurs par défaut.");
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return new PerformanceLabGameBoostResetResult(false, "Réinitialisation incomplète.", exception.Message);
            }
        }
    }

    private List<PerformanceLabValidationSession> Sessions => _sessions ??= Store.Load<PerformanceLabValidationSession>();

    private int ActiveIndex(string sessionId)
    {
        var index = Sessions.FindLastIndex(session => session.Id == sessionId);
        return index >= 0 && Sessions[index].Status == PerformanceLabSessionStatus.Active
            ? index
            : throw new InvalidOperationException("La session de validation n'est plus active.");
    }

    private PerformanceLabValidationSession? RestoreLocked(string sessionId, PerformanceLabSessionStatus status, string reason)
    {
        var index = Sessions.FindLastIndex(session => session.Id == sessionId);
        if (index < 0) return null;
        var session = Sessions[index];
        if (session.Status != PerformanceLabSessionStatus.Active) return session;
        try
        {
            Provider.ApplyGpuTuning(session.Previous);
            session = session with { Status = status, Reason = reason };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            session = session with { Status = PerformanceLabSessionStatus.RecoveryRequired, Reason = reason + " Restauration impossible : " + exception.Message };
        }

        Sessions[index] = session with { EndedAtUtc = DateTime.UtcNow };
        Save();
        return Sessions[index];
    }

    private void Save()
    {
        if (Sessions.Count > PerformanceLabJsonStore.MaximumRecords) Sessions.RemoveAt(0);
        Store.Save(Sessions);
    }
}
