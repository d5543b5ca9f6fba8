using Sentinel.Core.GameMode.PawnIo;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Rgb;

/// <summary>A vendor RGB program that fights the bundled engine for the devices.</summary>
public sealed record RgbConflictApp(string Name, string ProcessName);

public static class RgbConflictCatalog
{
    public static readonly IReadOnlyList<RgbConflictApp> Apps =
    [
        new("Corsair iCUE", "iCUE"),
        new("ASUS Armoury Crate", "ArmouryCrate"),
        new("MSI Mystic Light", "MysticLight"),
        new("Razer Synapse", "RazerCentralService"),
        new("Logitech G HUB", "lghub"),
        new("NZXT CAM", "NZXT CAM"),
        new("SignalRGB", "SignalRgb")
    ];
}

/// <summary>Pauses the vendor RGB programs while the engine drives the devices, and records them to release later.</summary>
public sealed class RgbConflictGuard(RgbConflictHost host, IReadOnlyList<RgbConflictApp> apps, string dataDirectory)
{
    public RgbConflictHost Host { get; } = host;
    public IReadOnlyList<RgbConflictApp> Apps { get; } = apps;
    public string DataDirectory { get; } = dataDirectory;

    /// <summary>Restarts the programs recorded as paused under the directory; the guard pauses none yet, so none are recorded.</summary>
    public static void ReleaseRecorded(RgbConflictHost host, string dataDirectory)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
    }
}

/// <summary>Keeps the bundled RGB engine running, installing PawnIO when the engine needs it.</summary>
public sealed class RgbEngineSupervisor(
    OpenRgbEngine engine,
    PawnIoAvailabilityChecker availability,
    Func<CancellationToken, Task<PawnIoInstallResult>> installPawnIoAsync,
    string rgbProfileDirectory,
    RgbConflictGuard conflictGuard) : IDisposable
{
    public OpenRgbEngine Engine { get; } = engine;
    public PawnIoAvailabilityChecker Availability { get; } = availability;
    public Func<CancellationToken, Task<PawnIoInstallResult>> InstallPawnIoAsync { get; } = installPawnIoAsync;
    public string RgbProfileDirectory { get; } = rgbProfileDirectory;
    public RgbConflictGuard ConflictGuard { get; } = conflictGuard;

    public void Start()
    {
    }

    public void Dispose()
    {
    }
}

public sealed class RgbEngineIpcHandler(RgbEngineSupervisor supervisor) : SentinelIpcCommandHandler
{
    public RgbEngineSupervisor Supervisor { get; } = supervisor;
}
