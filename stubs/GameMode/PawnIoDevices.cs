// Stand-ins for the PawnIO kernel driver and its official installer: driver presence, the AMD CPU tuning provider, the installer download, Authenticode check and silent launch.
namespace Sentinel.Core.GameMode.PawnIo;

public sealed class PawnIoAvailabilityChecker
{
    /// <summary>The driver is never present here.</summary>
    public bool IsAvailable() => false;
}

public sealed class PawnIoAmdCpuTuningProviderFactory : IGameBoostTuningProviderFactory
{
    public string Name => "PawnIO AMD CPU";

    public IGameBoostTuningProvider Create() => throw new PlatformNotSupportedException("Le pilote PawnIO n'est pas présent.");
}

public sealed class PawnIoHttpInstallerDownloader;

public sealed class AuthenticodeSignatureVerifier;

public sealed class PawnIoSilentInstallerLauncher;
