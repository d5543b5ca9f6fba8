using System.Text.Json;
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.PerformanceLab;

public enum PerformanceLabStoreStatus
{
    Missing,
    Loaded,
    Invalid
}

public sealed record PerformanceLabLoadResult(PerformanceLabStoreStatus Status, string? Warning = null);

/// <summary>A JSON file of the Performance Lab (sessions, progression, calibration).</summary>
public abstract class PerformanceLabJsonStore(string path)
{
    public string Path { get; } = path;

    /// <summary>Missing, readable JSON, or unreadable with the reason.</summary>
    public PerformanceLabLoadResult Check()
    {
        if (!File.Exists(Path)) return new PerformanceLabLoadResult(PerformanceLabStoreStatus.Missing);
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path));
            return new PerformanceLabLoadResult(PerformanceLabStoreStatus.Loaded);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return new PerformanceLabLoadResult(PerformanceLabStoreStatus.Invalid, exception.Message);
        }
    }
}

public sealed class PerformanceLabStore(string path) : PerformanceLabJsonStore(path);

public sealed class PerformanceLabGpuProgressionStore(string path) : PerformanceLabJsonStore(path);

public sealed class PerformanceLabAutoCalibrationStore(string path) : PerformanceLabJsonStore(path);

/// <summary>Validated tuning sessions: a candidate profile applied, watched, then kept or restored.</summary>
public sealed class PerformanceLabValidationService(
    SentinelProfileService profiles,
    IGameBoostTuningProvider provider,
    PerformanceLabStore store,
    GameBoostTuningSessionEngine gameBoostTuningEngine,
    Func<double?> currentGpuTemperatureReader,
    Func<double?> currentActualCpuFrequencyReader)
{
    public SentinelProfileService Profiles { get; } = profiles;
    public IGameBoostTuningProvider Provider { get; } = provider;
    public PerformanceLabStore Store { get; } = store;
    public GameBoostTuningSessionEngine GameBoostTuningEngine { get; } = gameBoostTuningEngine;
    public Func<double?> CurrentGpuTemperatureReader { get; } = currentGpuTemperatureReader;
    public Func<double?> CurrentActualCpuFrequencyReader { get; } = currentActualCpuFrequencyReader;

    /// <summary>Checks the session store after a restart; an unreadable one is reported.</summary>
    public PerformanceLabLoadResult RecoverInterruptedSessions() => Store.Check();
}
