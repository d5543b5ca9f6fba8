using Sentinel.App.Localization;
using Sentinel.Core.Updating;

namespace Sentinel.App.Updating;

/// <summary>
/// Outcome of an explicit update check.
/// </summary>
public enum SentinelStartupUpdateOutcome
{
    /// <summary>Another check is still running, or updates are suspended; this request was a no-op.</summary>
    Skipped = 0,

    /// <summary>The check reported no newer release.</summary>
    UpToDate = 1,

    /// <summary>A newer release exists but the caller did not request a download.</summary>
    UpdateAvailableNotDownloaded = 2,

    /// <summary>An installer has been prepared, ready for user-driven install.</summary>
    SecureUpdateReady = 3,

    /// <summary>The check or requested download produced an error.</summary>
    Error = 4
}

/// <summary>
/// Snapshot always accompanies the outcome so callers can show state even for Skipped or Error.
/// </summary>
public sealed record SentinelStartupUpdateResult(
    SentinelStartupUpdateOutcome Outcome,
    SentinelUpdateRuntimeSnapshot Snapshot);

/// <summary>
/// Coordinator for the update check action.
/// Drives <see cref="SentinelUpdateRuntime.CheckForUpdatesAsync"/> and, only when explicitly
/// requested, <see cref="SentinelUpdateRuntime.PrepareUpdateAsync"/>.
/// Never applies an update itself.
/// </summary>
public sealed class SentinelStartupUpdateCoordinator
{
    private readonly SentinelUpdateRuntime _runtime;
    private readonly Func<SentinelUpdateSuspensionState?> _readSuspension;
    /// <summary>
    /// 1 while a check runs, 0 otherwise; changed only through Interlocked/Volatile so concurrent
    /// callers see a consistent flag.
    /// </summary>
    private int _inFlight;

    /// <summary><paramref name="readSuspension"/> gives the suspension in force, if any; while there is one, no check runs.</summary>
    public SentinelStartupUpdateCoordinator(SentinelUpdateRuntime runtime, Func<SentinelUpdateSuspensionState?>? readSuspension = null)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        _runtime = runtime;
        _readSuspension = readSuspension ?? (() => null);
    }

    public bool IsCheckInProgress => Volatile.Read(ref _inFlight) == 1;

    /// <summary>
    /// Runs one check. <paramref name="autoDownloadEnabled"/> is the user's explicit opt-in
    /// for preparing the installer after a successful check; it never triggers installation.
    /// </summary>
    public async Task<SentinelStartupUpdateResult> RunAsync(
        bool autoDownloadEnabled,
        CancellationToken cancellationToken = default)
    {
        // Atomically claims the slot; a second concurrent call, or any call while updates are
        // suspended, returns Skipped immediately without touching the runtime.
        if (_readSuspension() is not null || Interlocked.CompareExchange(ref _inFlight, value: 1, comparand: 0) != 0)
        {
            return new SentinelStartupUpdateResult(SentinelStartupUpdateOutcome.Skipped, _runtime.GetSnapshot());
        }

        try
        {
            SentinelUpdateRuntimeSnapshot checkSnapshot;
            try
            {
                checkSnapshot = await _runtime.CheckForUpdatesAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown; the finally block still clears the in-flight flag.
                throw;
            }
            catch (Exception)
            {
                // Exceptions are turned into Error with the runtime's current snapshot, since no
                // check snapshot was produced.
                return new SentinelStartupUpdateResult(
                    SentinelStartupUpdateOutcome.Error,
                    _runtime.GetSnapshot());
            }

            if (checkSnapshot.State == SentinelUpdateRuntimeState.Error)
            {
                return new SentinelStartupUpdateResult(SentinelStartupUpdateOutcome.Error, checkSnapshot);
            }

            // Any state other than Error or UpdateAvailable is reported as UpToDate.
            if (checkSnapshot.State != SentinelUpdateRuntimeState.UpdateAvailable)
            {
                return new SentinelStartupUpdateResult(SentinelStartupUpdateOutcome.UpToDate, checkSnapshot);
            }

            if (!autoDownloadEnabled)
            {
                return new SentinelStartupUpdateResult(SentinelStartupUpdateOutcome.UpdateAvailableNotDownloaded, checkSnapshot);
            }

            SentinelUpdateRuntimeSnapshot prepareSnapshot;
            try
            {
                // Preparing only downloads and verifies; installation stays a separate
                // user-confirmed step.
                prepareSnapshot = await _runtime.PrepareUpdateAsync(cancellationToken, null);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return new SentinelStartupUpdateResult(
                    SentinelStartupUpdateOutcome.Error,
                    _runtime.GetSnapshot());
            }

            // Anything short of ReadyToInstall after preparation is treated as an error.
            var outcome = prepareSnapshot.State == SentinelUpdateRuntimeState.ReadyToInstall
                ? SentinelStartupUpdateOutcome.SecureUpdateReady
                : SentinelStartupUpdateOutcome.Error;
            return new SentinelStartupUpdateResult(outcome, prepareSnapshot);
        }
        finally
        {
            // Reset in finally so an exception or cancellation cannot leave checks permanently
            // blocked.
            Volatile.Write(ref _inFlight, value: 0);
        }
    }
}
