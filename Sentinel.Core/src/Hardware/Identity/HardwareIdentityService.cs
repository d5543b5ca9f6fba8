using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Sentinel.Core.Hardware.Identity;

/// <summary>
/// What the stored hardware profile says about this machine. NeverScanned, ScanInterrupted and
/// Invalid call for the initial check-up; Changed calls for a new analysis; Current needs none.
/// </summary>
public enum HardwareIdentityState
{
    NeverScanned,
    ScanInterrupted,
    Invalid,
    Changed,
    Current
}

/// <summary>One component found by the hardware scan. Critical components (processor, motherboard) identify the machine.</summary>
public sealed record HardwareComponent(string Kind, string Name, string Identifier, bool Critical);

/// <summary>The components a scan found and the components it could not read.</summary>
public sealed record HardwareInventory(IReadOnlyList<HardwareComponent> Components, IReadOnlyList<string> Warnings);

/// <summary>Reads the machine's hardware inventory.</summary>
public interface IHardwareScanSource
{
    HardwareInventory Scan(CancellationToken cancellationToken);
}

public sealed record HardwareFingerprint
{
    /// <summary>SHA-256 of the critical components: the base of the device id.</summary>
    public string CriticalSha256 { get; init; } = string.Empty;

    /// <summary>SHA-256 of every component: any hardware change alters it.</summary>
    public string ComponentsSha256 { get; init; } = string.Empty;
}

/// <summary>The stored hardware profile (Hardware/hardware-profile.json).</summary>
public sealed record HardwareProfileState
{
    public HardwareFingerprint? Fingerprint { get; init; }

    public IReadOnlyList<HardwareComponent> Components { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];

    public DateTimeOffset? ScanStartedAtUtc { get; init; }

    public DateTimeOffset? ScanCompletedAtUtc { get; init; }
}

public sealed record HardwareIdentityLoadResult(HardwareIdentityState Status, HardwareProfileState State);

public sealed class HardwareIdentityStore(string path)
{
    public string Path { get; } = path;

    /// <summary>The stored profile, or null when none was written; a damaged file throws <see cref="JsonException"/>.</summary>
    public HardwareProfileState? Load()
    {
        return File.Exists(Path)
            ? JsonSerializer.Deserialize<HardwareProfileState>(File.ReadAllText(Path)) ?? throw new JsonException("Profil matériel vide.")
            : null;
    }

    /// <summary>Writes through a temporary file, so a crash leaves the old profile or the new one.</summary>
    public void Save(HardwareProfileState state)
    {
        AtomicFile.WriteAllText(Path, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }
}

public sealed class HardwareIdentityService(HardwareIdentityStore store, Action<string>? log = null)
{
    public HardwareIdentityStore Store { get; } = store;

    /// <summary>
    /// Reads the stored profile. Current means a completed scan with a fingerprint is stored; whether
    /// it still matches the machine is <see cref="Compare"/>'s question.
    /// </summary>
    public HardwareIdentityLoadResult LoadState()
    {
        HardwareProfileState? state;
        try
        {
            state = Store.Load();
        }
        catch (JsonException exception)
        {
            log?.Invoke("Profil matériel illisible : " + exception.Message);
            return new HardwareIdentityLoadResult(HardwareIdentityState.Invalid, new HardwareProfileState());
        }

        if (state is null)
        {
            log?.Invoke("Profil matériel absent : " + Store.Path);
            return new HardwareIdentityLoadResult(HardwareIdentityState.NeverScanned, new HardwareProfileState());
        }

        if (state.ScanStartedAtUtc is { } started && (state.ScanCompletedAtUtc is not { } completed || completed < started))
        {
            return new HardwareIdentityLoadResult(HardwareIdentityState.ScanInterrupted, state);
        }

        return string.IsNullOrWhiteSpace(state.Fingerprint?.CriticalSha256) || string.IsNullOrWhiteSpace(state.Fingerprint.ComponentsSha256)
            ? new HardwareIdentityLoadResult(HardwareIdentityState.Invalid, state)
            : new HardwareIdentityLoadResult(HardwareIdentityState.Current, state);
    }

    /// <summary>Current when the stored fingerprint matches the inventory, Changed otherwise.</summary>
    public static HardwareIdentityState Compare(HardwareProfileState stored, HardwareInventory inventory)
    {
        var fingerprint = ComputeFingerprint(inventory);
        return fingerprint is not null && fingerprint == stored.Fingerprint ? HardwareIdentityState.Current : HardwareIdentityState.Changed;
    }

    /// <summary>The fingerprint of an inventory, or null when it holds no critical component.</summary>
    public static HardwareFingerprint? ComputeFingerprint(HardwareInventory inventory)
    {
        var critical = inventory.Components.Where(component => component.Critical).ToArray();
        return critical.Length == 0
            ? null
            : new HardwareFingerprint { CriticalSha256 = Hash(critical), ComponentsSha256 = Hash(inventory.Components) };
    }

    /// <summary>Marks a scan as begun, keeping the stored identity, so a scan cut short reads as ScanInterrupted.</summary>
    public void MarkScanStarted(DateTimeOffset now)
    {
        var current = LoadState();
        Store.Save((current.Status == HardwareIdentityState.Invalid ? new HardwareProfileState() : current.State) with { ScanStartedAtUtc = now });
    }

    public HardwareProfileState SaveScan(HardwareInventory inventory, HardwareFingerprint fingerprint, DateTimeOffset startedAtUtc, DateTimeOffset now)
    {
        var state = new HardwareProfileState
        {
            Fingerprint = fingerprint,
            Components = inventory.Components,
            Warnings = inventory.Warnings,
            ScanStartedAtUtc = startedAtUtc,
            ScanCompletedAtUtc = now
        };
        Store.Save(state);
        log?.Invoke($"Profil matériel enregistré : {inventory.Components.Count} composants.");
        return state;
    }

    private static string Hash(IEnumerable<HardwareComponent> components)
    {
        var lines = components
            .Select(component => component.Kind.Trim().ToUpperInvariant() + "|" + component.Identifier.Trim().ToUpperInvariant())
            .Order(StringComparer.Ordinal);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines))));
    }
}
