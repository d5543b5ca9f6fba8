// Stand-in for the PawnIO kernel driver: the AMD CPU tuning provider (the installer stand-ins are in PawnIoInstaller.cs).
namespace Sentinel.Core.GameMode.PawnIo;

public sealed class PawnIoAmdCpuTuningProviderFactory : IGameBoostTuningProviderFactory
{
    public string Name => "PawnIO AMD CPU";

    public IGameBoostTuningProvider Create() => throw new PlatformNotSupportedException("Le pilote PawnIO n'est pas présent.");
}
