/*
 * Exposes four CPU maintenance commands over IPC: two write checks, a read of the power-management
 * table and a recovery-journal reconciliation. Each handler constructor registers one command and
 * forwards it to its service. Both write checks use only the provider's CPU settings, map each
 * chosen setting to a target value and pass the map to the shared base class's RunCheck; refusals
 * go through Refuse with a code and a message. Reconciliation reads each CPU journal entry back
 * from the hardware, may write the original back, and then rewrites or deletes the journal from
 * the outcomes.
 */
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.GameMode.PawnIo;

/// <summary>Writes each CPU setting's current value back through the engine: the write path without a change.</summary>
public sealed class CpuSameValueWriteSmokeService(SentinelProfileService profiles, IGameBoostTuningProvider provider, GameBoostTuningSessionEngine engine)
    : GameBoostWriteCheckService(profiles, provider, engine)
{
    public GameBoostWriteCheckResult Run()
    {
        var settings = Provider.SupportedSettings.Where(setting => setting.IsCpu()).ToArray();
        // Each CPU setting maps to its current reading, so the write path runs while every target
        // equals what the hardware already holds; with no CPU setting the check is refused before
        // anything is read.
        return settings.Length == 0
            ? Refuse("cpu_unavailable", "Aucun fournisseur CPU disponible.")
            : RunCheck("cpu-same-value-smoke", settings.ToDictionary(setting => setting, Provider.Read));
    }
}

public sealed record CpuChangedValueWriteRequest(GameBoostTuningSetting? Setting, double? Delta);

/// <summary>Moves one CPU setting by a small step, checks it read back, then restores it.</summary>
public sealed class CpuChangedValueWriteSmokeService(SentinelProfileService profiles, IGameBoostTuningProvider provider, GameBoostTuningSessionEngine engine)
    : GameBoostWriteCheckService(profiles, provider, engine)
{
    /// <summary>Without a request, the package power limit is lowered by one watt.</summary>
    public const double DefaultDelta = -1;

    public GameBoostWriteCheckResult Run(CpuChangedValueWriteRequest? request)
    {
        var cpu = Provider.SupportedSettings.Where(setting => setting.IsCpu()).ToArray();
        if (cpu.Length == 0) return Refuse("cpu_unavailable", "Aucun fournisseur CPU disponible.");
        // An explicit setting wins; otherwise the package power limit when the provider supports
        // it, else the first CPU setting in provider order. The default delta applies to whichever
        // setting is chosen.
        var setting = request?.Setting ?? (cpu.Contains(GameBoostTuningSetting.CpuPackagePowerLimitWatts) ? GameBoostTuningSetting.CpuPackagePowerLimitWatts : cpu[0]);
        var delta = request?.Delta ?? DefaultDelta;
        // Checked after defaulting, so only a caller-supplied setting can fail here, such as a GPU
        // setting or one this provider lacks.
        if (!cpu.Contains(setting)) return Refuse("invalid_payload", $"{setting} n'est pas un réglage CPU de {Provider.Name}.");
        // A zero step would only repeat the same-value check, and NaN or infinity would give a
        // non-finite target.
        if (delta == 0 || !double.IsFinite(delta)) return Refuse("invalid_payload", "Le pas doit changer la valeur.");
        // Only one setting is written: its target is the current reading plus the delta, e.g. a
        // reading of 65 W with the default -1 gives 64.
        return RunCheck("cpu-changed-value-smoke", new Dictionary<GameBoostTuningSetting, double> { [setting] = Provider.Read(setting) + delta });
    }
}

public sealed record CpuPmTableDiagnostic(string Provider, DateTime ReadAtUtc, IReadOnlyList<CpuPmTableEntry> Entries);

/// <summary>Reads the CPU power-management table; nothing is written.</summary>
public sealed class CpuPmTableServiceDiagnosticService(IGameBoostTuningProvider provider)
{
    public IGameBoostTuningProvider Provider { get; } = provider;

    public CpuPmTableDiagnostic? Read()
    {
        try
        {
            // Null when the provider does not implement the table source or its read throws
            // NotSupportedException; any other exception propagates.
            return Provider is ICpuPmTableSource table ? new(Provider.Name, DateTime.UtcNow, table.ReadPmTable()) : null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }
}

public enum CpuJournalReconciliationOutcome
{
    /// <summary>The hardware already had the original value; the entry is dropped.</summary>
    AlreadyOriginal,
    /// <summary>The applied value was still there and the original was written back.</summary>
    Restored,
    /// <summary>The hardware holds neither value, or the restore did not read back; the entry stays.</summary>
    Mismatch
}

public sealed record CpuJournalReconciliationItem(GameBoostTuningSetting Setting, double Original, double Applied, double? Current, CpuJournalReconciliationOutcome Outcome);

public sealed record CpuJournalReconciliationResult(bool JournalFound, bool JournalCleared, IReadOnlyList<CpuJournalReconciliationItem> Items);

/// <summary>Brings the CPU entries of the recovery journal in line with what the CPU actually holds.</summary>
public sealed class CpuRecoveryJournalReconciliationService(IGameBoostTuningProvider provider, GameBoostTuningRecoveryJournal journal, SentinelProfileService profiles)
{
    public IGameBoostTuningProvider Provider { get; } = provider;
    public GameBoostTuningRecoveryJournal Journal { get; } = journal;
    public SentinelProfileService Profiles { get; } = profiles;

    public CpuJournalReconciliationResult Reconcile()
    {
        var entry = Journal.Load();
        if (entry is null) return new(false, false, []);
        // ToArray runs each CPU reconciliation once, in journal order, before the filter below;
        // left lazy, every Any query would repeat the hardware reads and writes.
        var items = entry.Changes.Where(change => change.Setting.IsCpu()).Select(Reconcile).ToArray();
        // Non-CPU changes are always kept, and a CPU change is kept when an item for its setting
        // ended in Mismatch, so two entries for one setting stay together if either mismatches.
        var kept = entry.Changes
            .Where(change => !change.Setting.IsCpu() || items.Any(item => item.Setting == change.Setting && item.Outcome == CpuJournalReconciliationOutcome.Mismatch))
            .ToArray();
        // Example: power limit Restored, another CPU setting Mismatch, one GPU setting: two of
        // three are kept and saved. If every change is kept the file is left as it was; if none is
        // kept it is deleted.
        if (kept.Length == 0) Journal.Delete();
        else if (kept.Length != entry.Changes.Count) Journal.Save(entry with { Changes = kept });
        return new(true, kept.Length == 0, items);
    }

    private CpuJournalReconciliationItem Reconcile(GameBoostTuningChange change)
    {
        // Declared outside the try so a Mismatch item carries the last successful reading, or null
        // when the first read threw.
        double? current = null;
        try
        {
            current = Provider.Read(change.Setting);
            if (GameBoostTuningSettings.Matches(current.Value, change.Original))
            {
                return new(change.Setting, change.Original, change.Applied, current, CpuJournalReconciliationOutcome.AlreadyOriginal);
            }

            // Only a value still holding what was applied is written back; a third value is left
            // alone. Example: original 65, applied 45, read 45: write 65, read 65, Restored.
            if (GameBoostTuningSettings.Matches(current.Value, change.Applied))
            {
                Provider.Write(change.Setting, change.Original);
                current = Provider.Read(change.Setting);
                if (GameBoostTuningSettings.Matches(current.Value, change.Original))
                {
                    return new(change.Setting, change.Original, change.Applied, current, CpuJournalReconciliationOutcome.Restored);
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }

        // Reached on a reading matching neither value, on a restore that does not read back, and
        // on any exception except OutOfMemoryException, which the empty catch turns into this
        // outcome.
        return new(change.Setting, change.Original, change.Applied, current, CpuJournalReconciliationOutcome.Mismatch);
    }
}

public sealed class CpuSameValueWriteSmokeIpcHandler : SentinelIpcCommandHandler
{
    public CpuSameValueWriteSmokeIpcHandler(CpuSameValueWriteSmokeService service)
    {
        Service = service;
        On(GameBoostCommands.CpuSameValueSmoke, _ => Service.Run().ToResponse());
    }

    public CpuSameValueWriteSmokeService Service { get; }
}

public sealed class CpuChangedValueWriteSmokeIpcHandler : SentinelIpcCommandHandler
{
    public CpuChangedValueWriteSmokeIpcHandler(CpuChangedValueWriteSmokeService service)
    {
        Service = service;
        // Run accepts a null request and then uses the default setting and delta.
        On(GameBoostCommands.CpuChangedValueSmoke, request => Service.Run(request.ReadPayload<CpuChangedValueWriteRequest>()).ToResponse());
    }

    public CpuChangedValueWriteSmokeService Service { get; }
}

public sealed class CpuPmTableServiceDiagnosticIpcHandler : SentinelIpcCommandHandler
{
    public CpuPmTableServiceDiagnosticIpcHandler(CpuPmTableServiceDiagnosticService service)
    {
        Service = service;
        // A null read becomes cpu_unavailable, covering both a provider without the table and one
        // that throws NotSupportedException.
        On(GameBoostCommands.CpuPmTable, _ => Service.Read() is { } table
            ? IpcResponse.Ok(table)
            : IpcResponse.Fail("cpu_unavailable", "Aucun fournisseur CPU ne lit la table de gestion d'énergie."));
    }

    public CpuPmTableServiceDiagnosticService Service { get; }
}

public sealed class CpuRecoveryJournalReconciliationIpcHandler : SentinelIpcCommandHandler
{
    public CpuRecoveryJournalReconciliationIpcHandler(CpuRecoveryJournalReconciliationService service)
    {
        Service = service;
        On(GameBoostCommands.CpuJournalReconcile, _ =>
        {
            try
            {
                return IpcResponse.Ok(Service.Reconcile());
            }
            catch (InvalidDataException exception)
            {
                // Only InvalidDataException becomes journal_unreadable; any other exception leaves
                // the handler.
                return IpcResponse.Fail("journal_unreadable", exception.Message);
            }
        });
    }

    public CpuRecoveryJournalReconciliationService Service { get; }
}
