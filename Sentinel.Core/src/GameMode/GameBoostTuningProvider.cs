using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.GameMode;

/// <summary>One hardware value GameBoost can set.</summary>
public enum GameBoostTuningSetting
{
    GpuPowerLimitPercent,
    GpuCoreClockOffsetMhz,
    GpuMemoryClockOffsetMhz,
    CpuPackagePowerLimitWatts,
    CpuBoostClockOffsetMhz
}

public static class GameBoostTuningSettings
{
    public static bool IsCpu(this GameBoostTuningSetting setting) =>
        setting is GameBoostTuningSetting.CpuPackagePowerLimitWatts or GameBoostTuningSetting.CpuBoostClockOffsetMhz;

    /// <summary>Read-backs within this distance count as the value written (drivers round).</summary>
    public static bool Matches(double left, double right) => Math.Abs(left - right) < 0.5;
}

/// <summary>A way to tune the GPU and/or CPU for GameBoost (power limit, clocks).</summary>
public interface IGameBoostTuningProvider
{
    string Name { get; }

    /// <summary>The settings this provider reads and writes.</summary>
    IReadOnlyCollection<GameBoostTuningSetting> SupportedSettings => [];

    /// <summary>The value the hardware has now; throws for a setting it does not support.</summary>
    double Read(GameBoostTuningSetting setting) => throw new NotSupportedException($"{Name} ne lit pas {setting}.");

    /// <summary>Writes one value; throws when the hardware refuses it.</summary>
    void Write(GameBoostTuningSetting setting, double value) => throw new NotSupportedException($"{Name} n'écrit pas {setting}.");

    /// <summary>The GPU clock offsets and power limit in force; null when this provider tunes no GPU.</summary>
    GpuTuningDefinition? ReadGpuTuning()
    {
        var supported = SupportedSettings;
        double? Value(GameBoostTuningSetting setting) => supported.Contains(setting) ? Read(setting) : null;
        return supported.Any(setting => !setting.IsCpu())
            ? new GpuTuningDefinition
            {
                PowerLimitPercent = Value(GameBoostTuningSetting.GpuPowerLimitPercent),
                CoreClockOffsetMhz = Value(GameBoostTuningSetting.GpuCoreClockOffsetMhz),
                MemoryClockOffsetMhz = Value(GameBoostTuningSetting.GpuMemoryClockOffsetMhz)
            }
            : null;
    }

    /// <summary>Writes the GPU values the definition sets; a null value leaves that setting as it is.</summary>
    void ApplyGpuTuning(GpuTuningDefinition tuning)
    {
        if (tuning.PowerLimitPercent is { } power) Write(GameBoostTuningSetting.GpuPowerLimitPercent, power);
        if (tuning.CoreClockOffsetMhz is { } core) Write(GameBoostTuningSetting.GpuCoreClockOffsetMhz, core);
        if (tuning.MemoryClockOffsetMhz is { } memory) Write(GameBoostTuningSetting.GpuMemoryClockOffsetMhz, memory);
    }
}

/// <summary>One line of the CPU power-management table.</summary>
public sealed record CpuPmTableEntry(string Name, double Value, string Unit);

/// <summary>A CPU provider that can read the processor's power-management table.</summary>
public interface ICpuPmTableSource
{
    IReadOnlyList<CpuPmTableEntry> ReadPmTable();
}

/// <summary>Builds a provider; throws when its device or library is missing.</summary>
public interface IGameBoostTuningProviderFactory
{
    string Name { get; }

    IGameBoostTuningProvider Create();
}

public sealed class UnsupportedGameBoostTuningProvider(string reason) : IGameBoostTuningProvider
{
    public string Name => "Non pris en charge";

    public string Reason { get; } = reason;
}

/// <summary>The GPU provider with an optional CPU provider beside it: GPU settings go to the first, CPU settings to the second.</summary>
public sealed class CombinedGpuCpuTuningProvider(IGameBoostTuningProvider gpu, IGameBoostTuningProvider? cpu) : IGameBoostTuningProvider, ICpuPmTableSource, IDisposable
{
    public IGameBoostTuningProvider Gpu { get; } = gpu;

    public IGameBoostTuningProvider? Cpu { get; } = cpu;

    public string Name => Cpu is null ? Gpu.Name : $"{Gpu.Name} + {Cpu.Name}";

    public IReadOnlyCollection<GameBoostTuningSetting> SupportedSettings =>
        Gpu.SupportedSettings.Where(setting => !setting.IsCpu())
            .Concat(Cpu?.SupportedSettings.Where(setting => setting.IsCpu()) ?? [])
            .ToArray();

    public double Read(GameBoostTuningSetting setting) => For(setting).Read(setting);

    public void Write(GameBoostTuningSetting setting, double value) => For(setting).Write(setting, value);

    public GpuTuningDefinition? ReadGpuTuning() => Gpu.ReadGpuTuning();

    public void ApplyGpuTuning(GpuTuningDefinition tuning) => Gpu.ApplyGpuTuning(tuning);

    public IReadOnlyList<CpuPmTableEntry> ReadPmTable() => Cpu is ICpuPmTableSource table
        ? table.ReadPmTable()
        : throw new NotSupportedException("Aucun fournisseur CPU ne lit la table de gestion d'énergie.");

    public void Dispose()
    {
        (Gpu as IDisposable)?.Dispose();
        (Cpu as IDisposable)?.Dispose();
    }

    private IGameBoostTuningProvider For(GameBoostTuningSetting setting) => setting.IsCpu()
        ? Cpu ?? throw new NotSupportedException("Aucun fournisseur CPU disponible.")
        : Gpu;
}

public sealed record GameBoostTuningProviderSelection(IGameBoostTuningProvider Provider, string Reason, IReadOnlyList<string> Errors);

public static class GameBoostTuningProviderDiscovery
{
    /// <summary>The first factory that builds a provider wins; the failures of those before it are kept as errors.</summary>
    public static GameBoostTuningProviderSelection Select(IReadOnlyList<IGameBoostTuningProviderFactory> factories)
    {
        var errors = new List<string>();
        foreach (var factory in factories)
        {
            try
            {
                return new GameBoostTuningProviderSelection(factory.Create(), $"{factory.Name} disponible.", errors);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                errors.Add($"{factory.Name} : {exception.Message}");
            }
        }

        const string reason = "Aucun fournisseur de réglage disponible.";
        return new GameBoostTuningProviderSelection(new UnsupportedGameBoostTuningProvider(reason), reason, errors);
    }
}
