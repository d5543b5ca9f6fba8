using Sentinel.Core.Hardware.Identity;

namespace Sentinel.Core.Hardware.Profiles;

/// <summary>The GameBoost performance profiles file (Profiles/performance-profiles.json).</summary>
public sealed class SentinelProfileStore(string path)
{
    public string Path { get; } = path;
}

public sealed class SentinelProfileService(HardwareIdentityService? hardwareIdentity, SentinelProfileStore store)
{
    public HardwareIdentityService? HardwareIdentity { get; } = hardwareIdentity;

    public SentinelProfileStore Store { get; } = store;
}
