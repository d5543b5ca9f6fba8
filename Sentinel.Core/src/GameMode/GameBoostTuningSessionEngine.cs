/*
 * Writes GameBoost tuning values through a provider and puts the originals back, using a JSON
 * journal on disk as both the record of what to undo and the flag that the hardware is taken.
 * Apply reads every original, saves the journal, then writes and reads back each value. Restore
 * and RecoverPendingState undo it newest first and shrink or delete the journal. The write-check
 * services drive a full Apply, read-back and Restore through the same engine, and the IPC handler
 * exposes the controlled test as one command.
 */
using System.Text.Json;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.GameMode;

/// <summary>
/// NothingPending means no journal or an empty one, Recovered means every journalled value read
/// back, and Failed means the journal could not be read or some value would not restore.
/// </summary>
public enum GameBoostTuningRecoveryStatus
{
    NothingPending,
    Recovered,
    Failed
}

public sealed record GameBoostTuningRecoveryResult(GameBoostTuningRecoveryStatus Status, string Reason, string? Error = null);

/// <summary>One value a tuning changed: what the hardware had before and what was written.</summary>
public sealed record GameBoostTuningChange(GameBoostTuningSetting Setting, double Original, double Applied);

/// <summary>The journal's content: who applied which values through which provider.</summary>
public sealed record GameBoostTuningJournalEntry
{
    /// <summary>
    /// These defaults keep every member non-null when a journal is written without some fields;
    /// Owner is later compared ordinally by Restore.
    /// </summary>
    public string Owner { get; init; } = string.Empty;
    public string Provider { get; init; } = string.Empty;
    public DateTime StartedAtUtc { get; init; }
    public IReadOnlyList<GameBoostTuningChange> Changes { get; init; } = [];
}

public sealed record GameBoostTuningApplyResult(bool Applied, string Reason, IReadOnlyList<GameBoostTuningChange> Changes, string? Error = null);

public sealed record GameBoostTuningRestoreResult(bool Restored, string Reason, IReadOnlyList<GameBoostTuningChange> Failed, string? Error = null);

/// <summary>What a tuning session changed, kept on disk until it is restored (GameMode/gameboost-recovery.json).</summary>
public sealed class GameBoostTuningRecoveryJournal(string path)
{
    public string Path { get; } = path;

    /// <summary>
    /// The file's existence alone is the busy flag, so Apply refuses even when the content cannot
    /// be parsed.
    /// </summary>
    public bool HasPendingEntry => File.Exists(Path);

    /// <summary>The pending entry, or null; an unreadable file throws <see cref="InvalidDataException"/>.</summary>
    public GameBoostTuningJournalEntry? Load()
    {
        // A missing file gives null; a file holding JSON null goes through the ?? and throws
        // InvalidDataException.
        if (!File.Exists(Path)) return null;
        try
        {
            return JsonSerializer.Deserialize<GameBoostTuningJournalEntry>(File.ReadAllText(Path))
                ?? throw new InvalidDataException("Journal de récupération vide : " + Path);
        }
        catch (JsonException exception)
        {
            // Only JSON errors are wrapped; IO errors pass through, which RecoverPendingState
            // catches and Restore does not.
            throw new InvalidDataException("Journal de récupération illisible : " + Path, exception);
        }
    }

    public void Save(GameBoostTuningJournalEntry entry)
    {
        // Each save replaces the whole entry; the rollback and partial-restore paths rely on this
        // to narrow the pending list.
        AtomicFile.WriteAllText(Path, JsonSerializer.Serialize(entry));
    }

    public void Delete() => File.Delete(Path);
}

/// <summary>
/// Applies GameBoost values through the provider and restores them. The journal is written before
/// the hardware is touched and removed only once every original value reads back, so a crash at
/// any point leaves what <see cref="RecoverPendingState"/> needs. One owner holds the hardware at a time.
/// </summary>
public sealed class GameBoostTuningSessionEngine(SentinelProfileService profiles, IGameBoostTuningProvider provider, GameBoostTuningRecoveryJournal journal)
{
    /// <summary>
    /// This lock only serializes calls on this engine instance; the journal file's existence is
    /// what blocks a second session.
    /// </summary>
    private readonly object _sync = new();

    public SentinelProfileService Profiles { get; } = profiles;
    public IGameBoostTuningProvider Provider { get; } = provider;
    public GameBoostTuningRecoveryJournal Journal { get; } = journal;

    public bool HasPendingState => Journal.HasPendingEntry;

    /// <summary>Writes the values the provider supports; any failure puts back what was written.</summary>
    public GameBoostTuningApplyResult Apply(string owner, IReadOnlyDictionary<GameBoostTuningSetting, double> targets)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(owner);
        ArgumentNullException.ThrowIfNull(targets);
        lock (_sync)
        {
            // A pending entry from any owner, or from an earlier run of the service, blocks a new
            // apply.
            if (Journal.HasPendingEntry)
            {
                return new(false, "Un réglage matériel est déjà appliqué et doit d'abord être restauré.", [], "tuning_busy");
            }

            var supported = Provider.SupportedSettings;
            // Unsupported keys are dropped here and counted later: 3 targets with 2 supported
            // succeed with skipped = 1 in the reason.
            var wanted = targets.Where(target => supported.Contains(target.Key)).ToArray();
            if (wanted.Length == 0)
            {
                return new(false, $"{Provider.Name} ne prend en charge aucune des valeurs demandées.", [], "unsupported");
            }

            GameBoostTuningChange[] changes;
            try
            {
                // All originals are read before anything is written, so a failed read returns with
                // no journal and the hardware untouched.
                changes = wanted.Select(target => new GameBoostTuningChange(target.Key, Provider.Read(target.Key), target.Value)).ToArray();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return new(false, $"Lecture refusée par {Provider.Name} : {exception.Message}", [], exception.Message);
            }

            // The journal lists every planned change before the first write, so recovery after a
            // crash mid-loop also writes back settings not yet changed, which still hold their
            // originals.
            Journal.Save(new GameBoostTuningJournalEntry { Owner = owner, Provider = Provider.Name, StartedAtUtc = DateTime.UtcNow, Changes = changes });
            var written = new List<GameBoostTuningChange>();
            foreach (var change in changes)
            {
                try
                {
                    // Added before Write so that a value the hardware refuses, or that reads back
                    // wrong, is still rolled back.
                    written.Add(change);
                    Provider.Write(change.Setting, change.Applied);
                    var readBack = Provider.Read(change.Setting);
                    if (!GameBoostTuningSettings.Matches(readBack, change.Applied))
                    {
                        throw new InvalidOperationException($"{change.Setting} relu à {readBack} au lieu de {change.Applied}.");
                    }
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // Rollback undoes in reverse; when all read back the journal goes, otherwise
                    // it keeps only the failing originals and the engine stays busy. The result
                    // lists no changes either way.
                    var rollback = RestoreChanges(written);
                    if (rollback.Count == 0) Journal.Delete();
                    else Journal.Save(new GameBoostTuningJournalEntry { Owner = owner, Provider = Provider.Name, StartedAtUtc = DateTime.UtcNow, Changes = rollback });
                    return new(false, $"Écriture refusée par {Provider.Name} : {exception.Message}", [], exception.Message);
                }
            }

            // Counts the requested keys the provider does not support, since changes holds only
            // the supported ones.
            var skipped = targets.Count - changes.Length;
            return new(true, skipped == 0 ? $"Appliqué par {Provider.Name}." : $"Appliqué par {Provider.Name} ({skipped} valeur(s) non prise(s) en charge).", changes);
        }
    }

    /// <summary>Puts back the original values the owner's tuning changed; the journal stays while any fails.</summary>
    public GameBoostTuningRestoreResult Restore(string owner)
    {
        lock (_sync)
        {
            var entry = Journal.Load();
            // With no journal this reports Restored true and an empty list, so Restore without a
            // prior Apply succeeds.
            if (entry is null) return new(true, "Aucun réglage à restaurer.", []);
            // A different owner gets not_owner and the journalled changes, and the journal is left
            // as it is; RecoverPendingState skips this check.
            if (!string.Equals(entry.Owner, owner, StringComparison.Ordinal))
            {
                return new(false, $"Le réglage appliqué appartient à « {entry.Owner} ».", entry.Changes, "not_owner");
            }

            return RestoreEntry(entry);
        }
    }

    /// <summary>Restores what a session left applied before the service stopped, whoever owned it.</summary>
    public GameBoostTuningRecoveryResult RecoverPendingState()
    {
        lock (_sync)
        {
            if (!Journal.HasPendingEntry) return new(GameBoostTuningRecoveryStatus.NothingPending, "Aucun réglage en attente.");
            GameBoostTuningJournalEntry? entry;
            try
            {
                entry = Journal.Load();
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException)
            {
                // The journal is kept so its values stay available, and Apply keeps refusing until
                // it is gone.
                return new(GameBoostTuningRecoveryStatus.Failed, "Journal conservé : " + Journal.Path, exception.Message);
            }

            // Covers a journal that holds JSON null.
            if (entry is null) return new(GameBoostTuningRecoveryStatus.NothingPending, "Aucun réglage en attente.");
            var result = RestoreEntry(entry);
            return result.Restored
                ? new(GameBoostTuningRecoveryStatus.Recovered, $"{entry.Changes.Count} valeur(s) de « {entry.Owner} » restaurée(s) par {Provider.Name}.")
                : new(GameBoostTuningRecoveryStatus.Failed, result.Reason, result.Error);
        }
    }

    private GameBoostTuningRestoreResult RestoreEntry(GameBoostTuningJournalEntry entry)
    {
        // Only the failed changes replace Changes; owner, provider and start time stay, so the
        // next Restore retries just those.
        var failed = RestoreChanges(entry.Changes);
        if (failed.Count == 0)
        {
            Journal.Delete();
            return new(true, $"Valeurs d'origine restaurées par {Provider.Name}.", []);
        }

        Journal.Save(entry with { Changes = failed });
        return new(false, $"{failed.Count} valeur(s) non restaurée(s) : " + string.Join(", ", failed.Select(change => change.Setting)), failed, "restore_failed");
    }

    /// <summary>Writes each original value back, last change first; returns those that did not read back.</summary>
    private List<GameBoostTuningChange> RestoreChanges(IEnumerable<GameBoostTuningChange> changes)
    {
        var failed = new List<GameBoostTuningChange>();
        // Reverse order undoes later writes first: changes A, B, C restore as C, B, A, and
        // Insert(0) returns failures in original order, e.g. A and C fail gives [A, C].
        foreach (var change in changes.Reverse())
        {
            try
            {
                Provider.Write(change.Setting, change.Original);
                // A value counts as restored only when it reads back within 0.5; a thrown write or
                // read and a mismatch both land in failed, and the exception is dropped.
                if (GameBoostTuningSettings.Matches(Provider.Read(change.Setting), change.Original)) continue;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
            }

            failed.Insert(0, change);
        }

        return failed;
    }
}

/// <summary>One setting of a write check: the value before, the value asked, what read back, and what read back after the restore.</summary>
public sealed record GameBoostWriteCheckSetting(GameBoostTuningSetting Setting, double Original, double Target, double? ReadBack, double? AfterRestore);

public sealed record GameBoostWriteCheckResult
{
    public bool Success { get; init; }
    public string Reason { get; init; } = string.Empty;
    public string Provider { get; init; } = string.Empty;
    public IReadOnlyList<GameBoostWriteCheckSetting> Settings { get; init; } = [];

    /// <summary>Set when the check could not run at all (the IPC error code).</summary>
    public string? Refusal { get; init; }

    /// <summary>
    /// With a Refusal the IPC call fails with that code; otherwise the whole result is returned as
    /// Ok, even when Success is false.
    /// </summary>
    public IpcResponse ToResponse() => Refusal is null ? IpcResponse.Ok(this) : IpcResponse.Fail(Refusal, Reason);
}

/// <summary>A write check of the tuning provider: the controlled GameBoost write test and the CPU smoke writes.</summary>
public abstract class GameBoostWriteCheckService(SentinelProfileService profiles, IGameBoostTuningProvider provider, GameBoostTuningSessionEngine engine)
{
    public SentinelProfileService Profiles { get; } = profiles;
    public IGameBoostTuningProvider Provider { get; } = provider;
    public GameBoostTuningSessionEngine Engine { get; } = engine;

    protected GameBoostWriteCheckResult Refuse(string code, string reason) => new() { Refusal = code, Reason = reason, Provider = Provider.Name };

    /// <summary>Applies the targets through the engine, reads them back, restores and reads again.</summary>
    protected GameBoostWriteCheckResult RunCheck(string owner, IReadOnlyDictionary<GameBoostTuningSetting, double> targets)
    {
        var applied = Engine.Apply(owner, targets);
        if (!applied.Applied)
        {
            // Busy and unsupported become refusals; a refused read or write returns a normal
            // result with Success false and each target's current value.
            return applied.Error is "tuning_busy" or "unsupported"
                ? Refuse(applied.Error, applied.Reason)
                : new() { Reason = applied.Reason, Provider = Provider.Name, Settings = targets.Select(Unchanged).ToArray() };
        }

        // A second read-back, taken before Restore and apart from Apply's own check; a read that
        // throws becomes null and makes Success false.
        var readBack = applied.Changes.ToDictionary(change => change.Setting, change => TryRead(change.Setting));
        var restored = Engine.Restore(owner);
        var settings = applied.Changes
            .Select(change => new GameBoostWriteCheckSetting(change.Setting, change.Original, change.Applied, readBack[change.Setting], TryRead(change.Setting)))
            .ToArray();
        // Success needs the restore to succeed and, for each setting, the read-back within 0.5 of
        // the target and the value after restore within 0.5 of the original.
        var success = restored.Restored && settings.All(setting =>
            setting.ReadBack is { } read && GameBoostTuningSettings.Matches(read, setting.Target)
            && setting.AfterRestore is { } after && GameBoostTuningSettings.Matches(after, setting.Original));
        return new()
        {
            Success = success,
            Reason = success ? $"{settings.Length} valeur(s) écrite(s), relue(s) et restaurée(s)." : restored.Reason,
            Provider = Provider.Name,
            Settings = settings
        };
    }

    private GameBoostWriteCheckSetting Unchanged(KeyValuePair<GameBoostTuningSetting, double> target)
    {
        var current = TryRead(target.Key);
        // Nothing was written, so ReadBack and AfterRestore both equal the current value; an
        // unreadable setting gets NaN as its original.
        return new(target.Key, current ?? double.NaN, target.Value, current, current);
    }

    private double? TryRead(GameBoostTuningSetting setting)
    {
        try
        {
            return Provider.Read(setting);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return null;
        }
    }
}

/// <summary>Writes the validated GameBoost profile once, checks each value read back, then restores it.</summary>
public sealed class ControlledGameBoostWriteTestService(SentinelProfileService profiles, IGameBoostTuningProvider provider, GameBoostTuningSessionEngine engine)
    : GameBoostWriteCheckService(profiles, provider, engine)
{
    public GameBoostWriteCheckResult Run()
    {
        // A missing profile or one with no settings is refused before the engine is touched. The
        // fixed owner name means only Restore with this name, or RecoverPendingState, clears a
        // journal this test leaves behind.
        var targets = Profiles.GetGameBoostProfile()?.ToSettings();
        return targets is null || targets.Count == 0
            ? Refuse("no_gameboost_profile", "Aucun profil GameBoost validé à tester.")
            : RunCheck("controlled-write-test", targets);
    }
}

/// <summary>The command names of the GameBoost write checks.</summary>
public static class GameBoostCommands
{
    /// <summary>
    /// IPC command names; this file registers only ControlledWriteTest.
    /// </summary>
    public const string ControlledWriteTest = "gameboost.write-test";
    public const string CpuSameValueSmoke = "gameboost.cpu-same-value-smoke";
    public const string CpuChangedValueSmoke = "gameboost.cpu-changed-value-smoke";
    public const string CpuPmTable = "gameboost.cpu-pm-table";
    public const string CpuJournalReconcile = "gameboost.cpu-journal-reconcile";
}

public sealed class ControlledGameBoostWriteIpcHandler : SentinelIpcCommandHandler
{
    public ControlledGameBoostWriteIpcHandler(ControlledGameBoostWriteTestService service)
    {
        Service = service;
        // The request payload is not read; every call runs the test on the stored GameBoost
        // profile.
        On(GameBoostCommands.ControlledWriteTest, _ => Service.Run().ToResponse());
    }

    public ControlledGameBoostWriteTestService Service { get; }
}
