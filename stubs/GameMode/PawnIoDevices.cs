// Stand-ins for the PawnIO kernel driver and its official installer: driver presence, the AMD CPU tuning provider (a simulated SMU that keeps its limits and fills its power table from them), the installer download, Authenticode check and silent launch.
namespace Sentinel.Core.GameMode.PawnIo;

public sealed class PawnIoAvailabilityChecker
{
    /// <summary>The driver is never present here.</summary>
    public bool IsAvailable() => false;
}

public sealed class PawnIoAmdCpuTuningProviderFactory : IGameBoostTuningProviderFactory
{
    public string Name => "PawnIO AMD CPU";

    public IGameBoostTuningProvider Create() => new PawnIoAmdCpuTuningProvider(Name);
}

public sealed class PawnIoAmdCpuTuningProvider(string name) : SimulatedTuningProvider(name,
    [
        (GameBoostTuningSetting.CpuPackagePowerLimitWatts, 45, 230, 142),
        (GameBoostTuningSetting.CpuBoostClockOffsetMhz, 0, 200, 0)
    ]), ICpuPmTableSource
{
    private const double BaseClockMhz = 3700;

    /// <summary>The limits as set, with package power and core clock simulated under them.</summary>
    public IReadOnlyList<CpuPmTableEntry> ReadPmTable()
    {
        var limit = Read(GameBoostTuningSetting.CpuPackagePowerLimitWatts);
        var offset = Read(GameBoostTuningSetting.CpuBoostClockOffsetMhz);
        var load = 0.35 + Random.Shared.NextDouble() * 0.4;
        return
        [
            new("PPT_LIMIT", limit, "W"),
            new("PPT_VALUE", Math.Round(limit * load, 1), "W"),
            new("BOOST_OFFSET", offset, "MHz"),
            new("CORE_CLOCK", Math.Round(BaseClockMhz + offset + 900 * load), "MHz")
        ];
    }
}

public sealed class PawnIoHttpInstallerDownloader;

public sealed class AuthenticodeSignatureVerifier;

public sealed class PawnIoSilentInstallerLauncher;
