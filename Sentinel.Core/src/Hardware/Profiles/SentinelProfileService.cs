using System.Text.Json;
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware.Identity;

namespace Sentinel.Core.Hardware.Profiles;

/// <summary>GPU values validated for GameBoost; a null value is left as the driver has it.</summary>
public sealed record GpuTuningDefinition
{
    public double? PowerLimitPercent { get; init; }
    public double? CoreClockOffsetMhz { get; init; }
    public double? MemoryClockOffsetMhz { get; init; }
}

/// <summary>CPU values validated for GameBoost; a null value is left as the firmware has it.</summary>
public sealed record CpuTuningDefinition
{
    public double? PackagePowerLimitWatts { get; init; }
    public double? BoostClockOffsetMhz { get; init; }
}

/// <summary>The hardware values a game session applies, for the machine they were validated on.</summary>
public sealed record GameBoostProfile
{
    public GpuTuningDefinition? Gpu { get; init; }
    public CpuTuningDefinition? Cpu { get; init; }
    public string? HardwareFingerprint { get; init; }
    public DateTime? ValidatedAtUtc { get; init; }

    /// <summary>The values this profile sets, one per tuning setting.</summary>
    public IReadOnlyDictionary<GameBoostTuningSetting, double> ToSettings()
    {
        var settings = new Dictionary<GameBoostTuningSetting, double>();
        void Add(GameBoostTuningSetting setting, double? value)
        {
            if (value is { } number) settings[setting] = number;
        }

        Add(GameBoostTuningSetting.GpuPowerLimitPercent, Gpu?.PowerLimitPercent);
        Add(GameBoostTuningSetting.GpuCoreClockOffsetMhz, Gpu?.CoreClockOffsetMhz);
        Add(GameBoostTuningSetting.GpuMemoryClockOffsetMhz, Gpu?.MemoryClockOffsetMhz);
        Add(GameBoostTuningSetting.CpuPackagePowerLimitWatts, Cpu?.PackagePowerLimitWatts);
        Add(GameBoostTuningSetting.CpuBoostClockOffsetMhz, Cpu?.BoostClockOffsetMhz);
        return settings;
    }
}

public sealed record SentinelProfileDocument
{
    public GameBoostProfile? GameBoost { get; init; }
}

/// <summary>The GameBoost performance profiles file (Profiles/performance-profiles.json).</summary>
public sealed class SentinelProfileStore(string path)
{
    public string Path { get; } = path;

    /// <summary>The stored document; a missing or unreadable file reads as empty.</summary>
    public SentinelProfileDocument Load()
    {
        try
        {
            return File.Exists(Path) ? JsonSerializer.Deserialize<SentinelProfileDocument>(File.ReadAllText(Path)) ?? new() : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    public void Save(SentinelProfileDocument document)
    {
        AtomicFile.WriteAllText(Path, JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>
/// Keeps the GameBoost profile. With a hardware identity, a profile is stamped with the machine's
/// fingerprint and one stamped for other hardware is not handed out.
/// </summary>
public sealed class SentinelProfileService(HardwareIdentityService? hardwareIdentity, SentinelProfileStore store)
{
    private readonly object _sync = new();

    public HardwareIdentityService? HardwareIdentity { get; } = hardwareIdentity;

    public SentinelProfileStore Store { get; } = store;

    public GameBoostProfile? GetGameBoostProfile()
    {
        lock (_sync)
        {
            var profile = Store.Load().GameBoost;
            var fingerprint = CurrentFingerprint();
            return profile is null || fingerprint is null || profile.HardwareFingerprint == fingerprint ? profile : null;
        }
    }

    public GameBoostProfile SaveGameBoostProfile(GameBoostProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        lock (_sync)
        {
            var stamped = profile with { HardwareFingerprint = CurrentFingerprint() ?? profile.HardwareFingerprint };
            Store.Save(Store.Load() with { GameBoost = stamped });
            return stamped;
        }
    }

    /// <summary>Forgets the GameBoost profile; false when there was none.</summary>
    public bool ResetGameBoostProfile()
    {
        lock (_sync)
        {
            var document = Store.Load();
            if (document.GameBoost is null) return false;
            Store.Save(document with { GameBoost = null });
            return true;
        }
    }

    private string? CurrentFingerprint()
    {
        var fingerprint = HardwareIdentity?.LoadState().State.Fingerprint?.CriticalSha256;
        return string.IsNullOrWhiteSpace(fingerprint) ? null : fingerprint;
    }

    /// <summary>The GPU tuning the auto-calibration validated for GameBoost, or null when none was promoted.</summary>
    public GpuTuningDefinition? GetGameBoostGpuTuning() => GetGameBoostProfile()?.Gpu;

    /// <summary>Promotes a validated GPU tuning into the GameBoost profile; null forgets the profile.</summary>
    public void SetGameBoostGpuTuning(GpuTuningDefinition? tuning)
    {
        if (tuning is null)
        {
            ResetGameBoostProfile();
            return;
        }

        SaveGameBoostProfile((GetGameBoostProfile() ?? new GameBoostProfile()) with { Gpu = tuning, ValidatedAtUtc = DateTime.UtcNow });
    }
}
