using Sentinel.Core.Hardware.Identity;

namespace Sentinel.Core.Hardware.FirstRun;

public enum FirstRunState
{
    NotStarted,
    Running,
    Completed,
    CompletedWithWarnings,
    NoUpdateRequired,
    Failed
}

/// <summary>Whether the app must show the check-up screen, and what the stored hardware profile said.</summary>
public sealed record FirstRunEvaluationResult(bool RequiresFirstRunUi, HardwareIdentityState HardwareIdentityState);

public sealed record FirstRunProgress(int Percent, string Message, bool IsCompleted);

public sealed record FirstRunResult(
    FirstRunState Status,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    DateTimeOffset CompletedAtUtc);

/// <summary>What the app polls while the check-up runs (it reads these members by name).</summary>
public sealed record FirstRunStatusSnapshot
{
    public FirstRunState State { get; init; }

    public bool IsRunning { get; init; }

    public FirstRunProgress? Progress { get; init; }

    public FirstRunResult? LastResult { get; init; }

    public string? Error { get; init; }
}

/// <summary>
/// The first-run hardware check-up of one data directory: scans the hardware, fingerprints it and
/// stores the hardware profile the licence device id and the later evaluations read.
/// </summary>
public sealed class SentinelFirstRunCoordinator
{
    private readonly IHardwareScanSource _scanSource;
    private readonly HardwareIdentityService _identity;

    private SentinelFirstRunCoordinator(string dataDirectory, IHardwareScanSource scanSource)
    {
        DataDirectory = dataDirectory;
        _scanSource = scanSource;
        _identity = new HardwareIdentityService(new HardwareIdentityStore(Path.Combine(dataDirectory, "Hardware", "hardware-profile.json")));
    }

    public string DataDirectory { get; }

    public static SentinelFirstRunCoordinator CreateForDataDirectory(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        return new SentinelFirstRunCoordinator(dataDirectory, new WmiHardwareScanSource());
    }

    /// <summary>A stored, complete profile is checked against a fresh scan; anything else calls for the check-up.</summary>
    public FirstRunEvaluationResult Evaluate(CancellationToken cancellationToken)
    {
        var loaded = _identity.LoadState();
        var state = loaded.Status == HardwareIdentityState.Current
            ? HardwareIdentityService.Compare(loaded.State, _scanSource.Scan(cancellationToken))
            : loaded.Status;
        return new FirstRunEvaluationResult(state != HardwareIdentityState.Current, state);
    }

    /// <summary>Runs the check-up, reporting each step. A failure is returned as a Failed result; cancellation throws.</summary>
    public FirstRunResult Run(Action<FirstRunProgress> report, CancellationToken cancellationToken)
    {
        try
        {
            var before = _identity.LoadState();
            var startedAtUtc = DateTimeOffset.UtcNow;
            report(new FirstRunProgress(10, "Analyse du matériel…", false));
            _identity.MarkScanStarted(startedAtUtc);

            var inventory = _scanSource.Scan(cancellationToken);
            report(new FirstRunProgress(60, "Calcul de l'empreinte matérielle…", false));
            var fingerprint = HardwareIdentityService.ComputeFingerprint(inventory);
            if (fingerprint is null)
            {
                return Fail("Aucun composant critique (processeur, carte mère) n'a pu être lu.");
            }

            cancellationToken.ThrowIfCancellationRequested();
            report(new FirstRunProgress(85, "Enregistrement du profil matériel…", false));
            _identity.SaveScan(inventory, fingerprint, startedAtUtc, DateTimeOffset.UtcNow);

            var status = before.Status == HardwareIdentityState.Current && before.State.Fingerprint == fingerprint
                ? FirstRunState.NoUpdateRequired
                : inventory.Warnings.Count > 0 ? FirstRunState.CompletedWithWarnings : FirstRunState.Completed;
            report(new FirstRunProgress(100, "Check-up matériel terminé.", true));
            return new FirstRunResult(status, [], inventory.Warnings, DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return Fail(exception.Message);
        }
    }

    private static FirstRunResult Fail(string error) => new(FirstRunState.Failed, [error], [], DateTimeOffset.UtcNow);
}
