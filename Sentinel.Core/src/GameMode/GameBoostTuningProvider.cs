using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.GameMode;

/// <summary>A way to tune the GPU and/or CPU for GameBoost (power limit, clocks).</summary>
public interface IGameBoostTuningProvider
{
    string Name { get; }

    /// <summary>The GPU clock offsets and power limit in force; null when this provider tunes no GPU.</summary>
    GpuTuningDefinition? ReadGpuTuning() => null;

    /// <summary>Writes the GPU values the definition sets; a null value leaves that setting as it is.</summary>
    void ApplyGpuTuning(GpuTuningDefinition tuning) => throw new NotSupportedException(Name + " ne règle pas le GPU.");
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

/// <summary>The GPU provider with an optional CPU provider beside it.</summary>
public sealed class CombinedGpuCpuTuningProvider(IGameBoostTuningProvider gpu, IGameBoostTuningProvider? cpu) : IGameBoostTuningProvider, IDisposable
{
    public IGameBoostTuningProvider Gpu { get; } = gpu;

    public IGameBoostTuningProvider? Cpu { get; } = cpu;

    public string Name => Cpu is null ? Gpu.Name : $"{Gpu.Name} + {Cpu.Name}";

    public GpuTuningDefinition? ReadGpuTuning() => Gpu.ReadGpuTuning();

    public void ApplyGpuTuning(GpuTuningDefinition tuning) => Gpu.ApplyGpuTuning(tuning);

    public void Dispose()
    {
        (Gpu as IDisposable)?.Dispose();
        (Cpu as IDisposable)?.Dispose();
    }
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
