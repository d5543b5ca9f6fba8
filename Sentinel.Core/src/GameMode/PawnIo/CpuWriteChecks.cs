using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.GameMode.PawnIo;

public sealed class CpuSameValueWriteSmokeService(SentinelProfileService profiles, IGameBoostTuningProvider provider, GameBoostTuningSessionEngine engine)
    : GameBoostWriteCheckService(profiles, provider, engine);

public sealed class CpuChangedValueWriteSmokeService(SentinelProfileService profiles, IGameBoostTuningProvider provider, GameBoostTuningSessionEngine engine)
    : GameBoostWriteCheckService(profiles, provider, engine);

public sealed class CpuPmTableServiceDiagnosticService(IGameBoostTuningProvider provider)
{
    public IGameBoostTuningProvider Provider { get; } = provider;
}

public sealed class CpuRecoveryJournalReconciliationService(IGameBoostTuningProvider provider, GameBoostTuningRecoveryJournal journal, SentinelProfileService profiles)
{
    public IGameBoostTuningProvider Provider { get; } = provider;
    public GameBoostTuningRecoveryJournal Journal { get; } = journal;
    public SentinelProfileService Profiles { get; } = profiles;
}

public sealed class CpuSameValueWriteSmokeIpcHandler(CpuSameValueWriteSmokeService service) : SentinelIpcCommandHandler
{
    public CpuSameValueWriteSmokeService Service { get; } = service;
}

public sealed class CpuChangedValueWriteSmokeIpcHandler(CpuChangedValueWriteSmokeService service) : SentinelIpcCommandHandler
{
    public CpuChangedValueWriteSmokeService Service { get; } = service;
}

public sealed class CpuPmTableServiceDiagnosticIpcHandler(CpuPmTableServiceDiagnosticService service) : SentinelIpcCommandHandler
{
    public CpuPmTableServiceDiagnosticService Service { get; } = service;
}

public sealed class CpuRecoveryJournalReconciliationIpcHandler(CpuRecoveryJournalReconciliationService service) : SentinelIpcCommandHandler
{
    public CpuRecoveryJournalReconciliationService Service { get; } = service;
}
