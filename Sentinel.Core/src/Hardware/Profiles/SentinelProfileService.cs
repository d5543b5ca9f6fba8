using System.Text.Json;
using Sentinel.Core.Hardware.Identity;

namespace Sentinel.Core.Hardware.Profiles;

/// <summary>GPU clock offsets and power limit; a null value is a setting left as it is.</summary>
public sealed record GpuTuningDefinition
{
    public double? CoreClockOffsetMhz { get; init; }
    public double? MemoryClockOffsetMhz { get; init; }
    public double? PowerLimitPercent { get; init; }
}

/// <summary>The GameBoost performance profiles file (Profiles/performance-profiles.json).</summary>
public sealed class SentinelProfileStore(string path)
{
    public string Path { get; } = path;
}

public sealed class SentinelProfileService(HardwareIdentityService? hardwareIdentity, SentinelProfileStore store)
{
    public HardwareIdentityService? HardwareIdentity { get; } = hardwareIdentity;

    public SentinelProfileStore Store { get; } = store;

    /// <summary>The GPU tuning the auto-calibration validated for GameBoost, or null when none was promoted.</summary>
    public GpuTuningDefinition? GetGameBoostGpuTuning() =>
        File.Exists(Store.Path) ? JsonSerializer.Deserialize<ProfileFile>(File.ReadAllText(Store.Path))?.GameBoostGpuTuning : null;

    public void SetGameBoostGpuTuning(GpuTuningDefinition? tuning)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Store.Path)!);
        File.WriteAllText(Store.Path + ".tmp", JsonSerializer.Serialize(new ProfileFile(tuning)));
        File.Move(Store.Path + ".tmp", Store.Path, overwrite: true);
    }

    private sealed record ProfileFile(GpuTuningDefinition? GameBoostGpuTuning);
}
