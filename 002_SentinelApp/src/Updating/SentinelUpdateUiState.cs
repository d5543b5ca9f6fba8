namespace Sentinel.App.Updating;

/// <summary>
/// The UI state for the updater. The UI doesn't do the logic for this part,
/// just sets the state and enabled variables so you can see what sort of
/// state the updater is in and can do what's available.
/// </summary>
public sealed record SentinelUpdateUiState(
    bool CheckEnabled,
    bool DownloadVisible,
    bool DownloadEnabled,
    bool InstallVisible,
    bool InstallEnabled,
    bool ErrorVisible);

public static class SentinelUpdateUiPresenter
{
    /// <summary>
    /// Busy covers an outside operation as well as the Checking and Preparing states. Download and
    /// install stay visible while busy but are disabled, so the buttons don't disappear during
    /// work.
    /// </summary>
    public static SentinelUpdateUiState Resolve(
        SentinelUpdateRuntimeState state,
        bool operationBusy)
    {
        bool busy = operationBusy
            || state == SentinelUpdateRuntimeState.Checking
            || state == SentinelUpdateRuntimeState.Preparing;
        // Download stays visible through Downloading as well as UpdateAvailable.
        bool download = state == SentinelUpdateRuntimeState.UpdateAvailable
            || state == SentinelUpdateRuntimeState.Downloading;
        bool install = state == SentinelUpdateRuntimeState.ReadyToInstall;

        return new SentinelUpdateUiState(
            CheckEnabled: !busy,
            DownloadVisible: download,
            DownloadEnabled: download && !busy,
            InstallVisible: install,
            InstallEnabled: install && !busy,
            ErrorVisible: state == SentinelUpdateRuntimeState.Error);
    }
}
