using System.Windows.Media;
using Sentinel.App.Localization;
using Sentinel.Core.RemoteAlerts;

namespace Sentinel.App;

public partial class MainWindow
{
    /// <summary>
    /// Reads the service's remote-alert settings when the Settings page opens: a configure request
    /// that changes nothing answers with the current state.
    /// </summary>
    private async Task RefreshRemoteAlertsAsync()
    {
        if (_remoteAlertsBusy)
        {
            return;
        }

        _remoteAlertsBusy = true;
        try
        {
            var result = await _remoteAlertsClient.ConfigureAsync(new RemoteAlertConfigureRequest(Lang: CurrentRemoteAlertLanguage()));
            RenderRemoteAlerts(result.State, result.Ok ? null : RemoteAlertErrorText(result.ErrorCode), error: !result.Ok);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            RenderRemoteAlerts(_remoteAlertState, Localized("UI.RemoteAlerts.Status.Unavailable"), error: true);
        }
        finally
        {
            _remoteAlertsBusy = false;
        }
    }

    /// <summary>
    /// Shows the state (a missing one keeps the last known) and the message. With no state at all,
    /// the toggles show what the toggle handlers assume: off, then on, on.
    /// </summary>
    private void RenderRemoteAlerts(RemoteAlertState? state, string? message, bool error = false)
    {
        _remoteAlertState = state ?? _remoteAlertState;
        StyleRemoteAlertToggle(RemoteAlertsEnabledButton, _remoteAlertState?.Enabled ?? false);
        StyleRemoteAlertToggle(RemoteAlertsShutdownsButton, _remoteAlertState?.NotifyShutdowns ?? true);
        StyleRemoteAlertToggle(RemoteAlertsAlertsButton, _remoteAlertState?.NotifyAlerts ?? true);
        RemoteAlertsTestButton.IsEnabled = true;
        RemoteAlertsStatusText.Text = message ?? string.Empty;
        RemoteAlertsStatusText.Foreground = error
            ? CreateBrush(Color.FromRgb(255, 177, 205))
            : (Brush)FindResource("MutedBrush");
    }

    /// <summary>The UI.RemoteAlerts.Error.* text for a service error code; an unknown code gets the generic one.</summary>
    private static string RemoteAlertErrorText(string? code)
    {
        var key = "UI.RemoteAlerts.Error." + code;
        return Localized(string.IsNullOrWhiteSpace(code) || !LocalizationService.Current.Contains(key) ? "UI.RemoteAlerts.Error.unknown" : key);
    }

    /// <summary>The service writes its alert messages in the language the app shows.</summary>
    private static string CurrentRemoteAlertLanguage() => LocalizationService.Current.ActiveLanguage;

    private static string Localized(string key) => LocalizationService.Current.Get(key);
}
