using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.GameMode;

public enum GameBoostTuningRecoveryStatus
{
    NothingPending,
    Recovered,
    Failed
}

public sealed record GameBoostTuningRecoveryResult(GameBoostTuningRecoveryStatus Status, string Reason, string? Error = null);

/// <summary>What a tuning session changed, kept on disk until it is restored (GameMode/gameboost-recovery.json).</summary>
public sealed class GameBoostTuningRecoveryJournal(string path)
{
    public string Path { get; } = path;

    public bool HasPendingEntry => File.Exists(Path);
}

/// <summary>Applies a GameBoost profile through the provider for a game session and restores it afterwards.</summary>
public sealed class GameBoostTuningSessionEngine(SentinelProfileService profiles, IGameBoostTuningProvider provider, GameBoostTuningRecoveryJournal journal)
{
    public SentinelProfileService Profiles { get; } = profiles;
    public IGameBoostTuningProvider Provider { get; } = provider;
    public GameBoostTuningRecoveryJournal Journal { get; } = journal;

    /// <summary>A journal left by an interrupted session cannot be replayed yet, so it is reported and kept.</summary>
    public GameBoostTuningRecoveryResult RecoverPendingState()
    {
        return Journal.HasPendingEntry
            ? new GameBoostTuningRecoveryResult(GameBoostTuningRecoveryStatus.Failed, "Journal de récupération présent : " + Journal.Path, "Restauration non prise en charge par " + Provider.Name)
            : new GameBoostTuningRecoveryResult(GameBoostTuningRecoveryStatus.NothingPending, "Aucun réglage en attente.");
    }
}

/// <summary>A write check of the tuning provider: the controlled GameBoost write test and the CPU smoke writes.</summary>
public abstract class GameBoostWriteCheckService(SentinelProfileService profiles, IGameBoostTuningProvider provider, GameBoostTuningSessionEngine engine)
{
    public SentinelProfileService Profiles { get; } = profiles;
    public IGameBoostTuningProvider Provider { get; } = provider;
    public GameBoostTuningSessionEngine Engine { get; } = engine;
}

public sealed class ControlledGameBoostWriteTestService(SentinelProfileService profiles, IGameBoostTuningProvider provider, GameBoostTuningSessionEngine engine)
    : GameBoostWriteCheckService(profiles, provider, engine);

public sealed class ControlledGameBoostWriteIpcHandler(ControlledGameBoostWriteTestService service) : SentinelIpcCommandHandler
{
    public ControlledGameBoostWriteTestService Service { get; } = service;
}
