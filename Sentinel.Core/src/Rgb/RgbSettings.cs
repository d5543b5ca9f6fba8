using System.Text.Json;

namespace Sentinel.Core.Rgb;

public enum RgbDeviceKind
{
    Unknown,
    Motherboard,
    Dram,
    DramKit,
    Gpu,
    CaseFan,
    Radiator,
    Keyboard,
    Mouse,
    MousePad,
    Headset,
    HeadsetStand,
    LedStrip,
    Light,
    LightingController,
    Accessory
}

/// <summary>How a device is lit: not at all, frame by frame by Sentinel, or by one of its own firmware modes.</summary>
public enum RgbDriveMode
{
    Off,
    FullControl,
    Hardware
}

public enum RgbConnectionState
{
    Disconnected,
    Connecting,
    Connected
}

/// <summary>What a running game does to the lighting.</summary>
public enum RgbGamePolicy
{
    /// <summary>Only a game given a profile of its own changes the profile.</summary>
    Never,

    /// <summary>Every game switches to the game profile, or to its own profile.</summary>
    Profile,

    /// <summary>Only while a selected game (one given a profile of its own) runs, its profile is used.</summary>
    WhileRunningSelected
}

/// <summary>A zone of LEDs; an addressable header can be resized between its bounds.</summary>
public sealed record RgbZoneInfo(string Name, int LedCount, int MinLeds, int MaxLeds)
{
    public bool Resizable => MinLeds != MaxLeds;
}

/// <summary>A lighting mode the device's firmware runs by itself.</summary>
public sealed record RgbModeInfo(string Name, bool UsesColors, int MaxColors);

public sealed record RgbDeviceInfo
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public RgbDeviceKind Kind { get; init; }
    public IReadOnlyList<RgbZoneInfo> Zones { get; init; } = [];
    public IReadOnlyList<RgbModeInfo> Modes { get; init; } = [];

    /// <summary>Whether Sentinel can set each LED itself (the device has a direct mode).</summary>
    public bool SupportsDirectControl { get; init; }

    /// <summary>False while the device does not answer.</summary>
    public bool IsControllable { get; init; } = true;

    public int LedCount => Zones.Sum(zone => zone.LedCount);

    /// <summary>Nothing to light: no LED, or neither direct control nor a firmware mode.</summary>
    public bool IsUnsupported => LedCount == 0 || (!SupportsDirectControl && Modes.Count == 0);
}

public sealed record RgbHardwareSetting
{
    public int ModeIndex { get; init; }
    public IReadOnlyList<RgbColor> Colors { get; init; } = [];
}

public sealed record RgbDeviceSetting
{
    public string Key { get; init; } = string.Empty;
    public RgbDriveMode Drive { get; init; }
    public RgbEffectSettings Effect { get; init; } = RgbEffects.CreateDefault("rainbow-wave");
    public RgbHardwareSetting Hardware { get; init; } = new();
}

public sealed record RgbProfile
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;

    /// <summary>Scales every device of the profile, 0 to 100.</summary>
    public int MasterBrightness { get; init; } = 100;

    public IReadOnlyList<RgbDeviceSetting> Devices { get; init; } = [];

    public RgbDeviceSetting? FindDevice(string key) =>
        Devices.FirstOrDefault(device => string.Equals(device.Key, key, StringComparison.OrdinalIgnoreCase));
}

/// <summary>A game seen running; the key is its executable name in lower case.</summary>
public sealed record RgbGameEntry
{
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    /// <summary>The profile this game uses instead of the policy's choice.</summary>
    public Guid? ProfileId { get; init; }

    /// <summary>A game given a profile of its own counts as selected.</summary>
    public bool Enabled => ProfileId is not null;
}

public sealed record RgbSettings
{
    /// <summary>The name of the profile Sentinel creates; the app shows it translated.</summary>
    public const string BuiltinProfileName = "Par défaut";

    public string Host { get; init; } = "127.0.0.1";
    public int Port { get; init; } = 6742;

    /// <summary>An OpenRGB of the user's own instead of the bundled engine.</summary>
    public string? OpenRgbPath { get; init; }

    public bool ExclusiveControl { get; init; }
    public bool ApplyOnStartup { get; init; } = true;
    public int FrameRate { get; init; } = 30;
    public bool SeparateMemoryModules { get; init; }
    public Guid ActiveProfileId { get; init; }
    public Guid? StartupProfileId { get; init; }
    public RgbGamePolicy GamePolicy { get; init; }
    public Guid? GameProfileId { get; init; }
    public IReadOnlyList<RgbProfile> Profiles { get; init; } = [];
    public IReadOnlyList<RgbGameEntry> Games { get; init; } = [];

    public RgbProfile? FindProfile(Guid? id) => Profiles.FirstOrDefault(profile => profile.Id == id);

    /// <summary>At least one profile, an active profile that exists, no reference to a deleted profile, values in range.</summary>
    public RgbSettings Normalize()
    {
        var profiles = Profiles.Count > 0 ? Profiles : [new RgbProfile { Name = BuiltinProfileName }];
        var settings = this with
        {
            Profiles = profiles.Select(profile => profile with { MasterBrightness = Math.Clamp(profile.MasterBrightness, 0, 100) }).ToArray(),
            FrameRate = Math.Clamp(FrameRate, 10, 60)
        };
        return settings with
        {
            ActiveProfileId = settings.FindProfile(ActiveProfileId)?.Id ?? profiles[0].Id,
            StartupProfileId = settings.FindProfile(StartupProfileId)?.Id,
            GameProfileId = settings.FindProfile(GameProfileId)?.Id,
            Games = Games.Select(game => game with { ProfileId = settings.FindProfile(game.ProfileId)?.Id }).ToArray()
        };
    }
}

/// <summary>Keeps the RGB settings and profiles in <c>rgb-settings.json</c> of a directory.</summary>
public sealed class RgbSettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly object _gate = new();

    /// <param name="directory">Null for the user's own folder (%LOCALAPPDATA%\EldeVo\Sentinel\Rgb).</param>
    public RgbSettingsStore(string? directory = null)
    {
        Directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EldeVo", "Sentinel", "Rgb");
        FilePath = Path.Combine(Directory, "rgb-settings.json");
    }

    public string Directory { get; }

    public string FilePath { get; }

    /// <summary>The saved settings; defaults when there is no file or it cannot be read.</summary>
    public RgbSettings Load()
    {
        lock (_gate)
        {
            try
            {
                if (File.Exists(FilePath) && JsonSerializer.Deserialize<RgbSettings>(File.ReadAllText(FilePath), Json) is { } saved)
                {
                    return saved.Normalize();
                }
            }
            catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
            {
            }

            return new RgbSettings().Normalize();
        }
    }

    public void Save(RgbSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_gate)
        {
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Json));
        }
    }
}
