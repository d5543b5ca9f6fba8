// Stand-in for the PawnIO kernel driver's AMD CPU tuning provider: a simulated SMU that keeps its limits and fills its power table from them (the installer stand-ins are in PawnIoInstaller.cs).
namespace Sentinel.Core.GameMode.PawnIo;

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
