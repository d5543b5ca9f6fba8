using System.Text.Json;

namespace Sentinel.Core.Hardware.Identity;

public sealed record HardwareFingerprint
{
    public string CriticalSha256 { get; init; } = string.Empty;
}

/// <summary>The stored hardware profile (hardware-profile.json).</summary>
public sealed record HardwareProfileState
{
    public HardwareFingerprint? Fingerprint { get; init; }
}

public sealed record HardwareIdentityLoadResult(HardwareProfileState State, bool Found);

public sealed class HardwareIdentityStore(string path)
{
    public string Path { get; } = path;

    /// <summary>The stored profile, or null when none was written.</summary>
    public HardwareProfileState? Load()
    {
        return File.Exists(Path) ? JsonSerializer.Deserialize<HardwareProfileState>(File.ReadAllText(Path)) : null;
    }
}

public sealed class HardwareIdentityService(HardwareIdentityStore store, Action<string>? log = null)
{
    public HardwareIdentityStore Store { get; } = store;

    public HardwareIdentityLoadResult LoadState()
    {
        var state = Store.Load();
        if (state is null) log?.Invoke("Profil matériel absent : " + Store.Path);
        return new HardwareIdentityLoadResult(state ?? new HardwareProfileState(), state is not null);
    }
}
