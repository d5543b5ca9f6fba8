/*
 * Drives the account, license and desktop-shortcut cards of the settings area and gives Stream
 * Deck actions a way to cycle RGB profiles and switch pages. It also holds static formatters that
 * turn optional sensor and size readings into localized text, showing "--" when a value is missing
 * or invalid. Each license handler follows the same pattern: show a pending status, await the
 * shared _licenseRuntime, re-render the card from its UI state, then show the operation's own
 * message. RenderAccountLicenseSettings writes its own status line through SetLicenseUiStatus, so
 * a result message must be set after it to stay visible. The shortcut handlers also refresh the
 * card before writing their result text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Processes;
using Sentinel.App.Localization;
using Sentinel.App.Rgb;
using Sentinel.Core.Rgb;
using Sentinel.Tray;

namespace Sentinel.App;

public partial class MainWindow
{
    /// <summary>
    /// NaN, infinities and negative values all become null, so callers can test the result with one
    /// pattern.
    /// </summary>
    private static double? ValidNonNegative(double value) => !double.IsFinite(value) || value < 0 ? null : value;
    private static string Percent(double? value) => ValidPercent(value) is { } result ? $"{result:0}%" : "-- %";
    private static string Temperature(double? value) => IsValidTemperature(value) ? $"{value:0} °C" : "-- °C";
    /// <summary>
    /// The value is divided by 1000 before it goes into the GHz resource, so a valid 3600 is shown
    /// as 3.6 in that format; an invalid input gives "--" with no unit.
    /// </summary>
    private static string Frequency(double? value) => ValidFrequency(value) is { } result ? LocalizationService.Current.Format("UI.MainWindow.0.0.00.GHz", result / 1000d) : "--";
    /// <summary>
    /// Megabytes are divided by 1024, so 6144 is shown as 6 in the Go format; null, non-finite and
    /// negative inputs give "--".
    /// </summary>
    private static string GpuMemory(double? value) => value is not { } megabytes || !double.IsFinite(megabytes) || megabytes < 0 ? "--" : LocalizationService.Current.Format("UI.MainWindow.0.0.0.Go", megabytes / 1024d);
    /// <summary>
    /// Picks the largest binary unit the rate reaches: 1536 B/s hits the 1024 branch and formats
    /// 1.5 with the KB/s resource, while 1000 stays as "1000 B/s".
    /// </summary>
    private static string Rate(double bytesPerSecond) => bytesPerSecond switch
    {
        >= 1024d * 1024d * 1024d => LocalizationService.Current.Format("UI.HistoryPageControl.0.0.00.GB.s", bytesPerSecond / (1024d * 1024d * 1024d)),
        >= 1024d * 1024d => LocalizationService.Current.Format("UI.HistoryPageControl.0.0.0.MB.s", bytesPerSecond / (1024d * 1024d)),
        >= 1024d => LocalizationService.Current.Format("UI.HistoryPageControl.0.0.KB.s", bytesPerSecond / 1024d),
        _ => $"{bytesPerSecond:0} B/s"
    };

    /// <summary>
    /// Guards the non-nullable Rate against null, non-finite and negative inputs before it picks a
    /// unit.
    /// </summary>
    private static string OptionalRate(double? bytesPerSecond) => bytesPerSecond is not { } value || !double.IsFinite(value) || value < 0 ? "--" : Rate(value);
    /// <summary>
    /// Uses the same unit ladder for byte counts, where 1073741824 is 1024³: 5242880 bytes formats
    /// 5 with the Mo resource, and null or negative counts give "--".
    /// </summary>
    private static string OptionalBytes(long? bytes) => bytes is not { } value || value < 0 ? "--" : value switch
    {
        >= 1024L * 1024 * 1024 => LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.00.Go", value / 1073741824d),
        >= 1024L * 1024 => LocalizationService.Current.Format("UI.MainWindow.0.0.Mo", value / 1048576d),
        >= 1024L => LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.Ko", value / 1024d),
        _ => $"{value:0} o"
    };
    /// <summary>
    /// Has only two units: from 1024⁴ bytes upward it uses the To resource, and below that
    /// everything is in Go, so 536870912 bytes is shown as 0.5 and not as a Mo value.
    /// </summary>
    private static string FormatStorageBytes(ulong? bytes)
    {
        if (bytes is null)
        {
            return "--";
        }

        var value = (double)bytes.Value;
        return value >= 1099511627776d
            ? LocalizationService.Current.Format("UI.MainWindow.0.0.00.To", value / 1099511627776d)
            : LocalizationService.Current.Format("UI.MainWindow.0.0.Go.1018", value / 1073741824d);
    }

    /// <summary>
    /// Renders the cached state at once so the card is not empty during the refresh, then renders
    /// again with the refreshed state. The last call replaces the status written by that render
    /// with the refresh result.
    /// </summary>
    private async void SettingsAccountLicenseCard_Loaded(object? sender, RoutedEventArgs eventArgs)
    {
        RenderAccountLicenseSettings();
        var result = await _licenseRuntime.RefreshAsync();
        RenderAccountLicenseSettings();
        SetLicenseUiStatus(result.Message, result.IsWarning);
    }

    private void RenderAccountLicenseSettings()
    {
        var state = _licenseRuntime.GetUiState();

        SettingsLicensePlanBadgeText.Text = state.BadgeText;
        SettingsLicensePlanText.Text = state.PlanText;
        SettingsLicenseStateText.Text = state.StateText;
        SettingsLicenseDevicesText.Text = state.DevicesText;
        SettingsLicenseAccessText.Text = state.AccessText;

        SettingsLicenseManageDevicesButton.IsEnabled = state.CanManageDevices;
        SettingsLicenseDeactivateButton.IsEnabled = state.CanDeactivateCurrentDevice;
        SettingsLicenseSignOutButton.IsEnabled = state.CanSignOut;

        var isOwner = state.Owner;
        var hasPro = state.HasPro;
        SettingsLicenseCommercialButton.Visibility = isOwner ? Visibility.Collapsed : Visibility.Visible;
        SettingsLicenseCommercialButton.Content = hasPro
            ? LocalizationService.Current.Get("UI.MainWindow.Gerer.mon.abonnement")
            : LocalizationService.Current.Get("UI.MainWindow.Passer.a.Sentinel.Pro");

        SetLicenseUiStatus(state.StatusText, state.IsWarning);
    }

    private async void SettingsLicenseSignIn_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The email is trimmed; the password is passed on unchanged.
        var email = SettingsLicenseEmailTextBox.Text.Trim();
        var password = SettingsLicensePasswordBox.Password;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            SetLicenseUiStatus(LocalizationService.Current.Get("UI.SentinelLicenseRuntime.Renseigne.ton.adresse.e.mail.et.ton.mot.de.passe"), true);
            return;
        }

        // Shown before the await so the status line signals progress while the login runs.
        SetLicenseUiStatus(LocalizationService.Current.Get("UI.MainWindow.Connexion.au.serveur.Sentinel"), false);

        try
        {
            var result = await _licenseRuntime.LoginAsync(email, password);
            RenderAccountLicenseSettings();
            SetLicenseUiStatus(result.Message, result.IsWarning);
        }
        finally
        {
            // Clear password from UI memory immediately
            SettingsLicensePasswordBox.Clear();
        }
    }

    private async void SettingsLicenseActivate_Click(object sender, RoutedEventArgs eventArgs)
    {
        var licenseKey = SettingsLicenseKeyTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            SetLicenseUiStatus(LocalizationService.Current.Get("UI.SentinelLicenseRuntime.Entre.une.cle.de.licence.Sentinel"), true);
            return;
        }

        SetLicenseUiStatus(LocalizationService.Current.Get("UI.MainWindow.Verification.de.la.licence"), false);

        try
        {
            var result = await _licenseRuntime.ActivateLicenseAsync(licenseKey);
            RenderAccountLicenseSettings();
            SetLicenseUiStatus(result.Message, result.IsWarning);
        }
        finally
        {
            // Runs whether activation succeeds, fails or throws, so the key must be typed again
            // for another attempt.
            SettingsLicenseKeyTextBox.Clear();
        }
    }

    private void SettingsLicenseManageDevices_Click(object sender, RoutedEventArgs eventArgs)
    {
        var window = new SentinelDeviceManagerWindow(_licenseRuntime)
        {
            Owner = this
        };

        // ShowDialog blocks until the device manager closes, and the re-render afterwards picks up
        // any change made inside it.
        _ = window.ShowDialog();
        RenderAccountLicenseSettings();
    }

    private async void SettingsLicenseDeactivate_Click(object sender, RoutedEventArgs eventArgs)
    {
        var answer = MessageBox.Show(
            this,
            LocalizationService.Current.Get("UI.MainWindow.Desactiver.la.licence.sur.ce.PC.Le.siege.sera.immediatemen"),
            LocalizationService.Current.Get("UI.App.EldeVo.Sentinel"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Closing the box or choosing No both leave the license untouched.
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        var result = await _licenseRuntime.DeactivateCurrentDeviceAsync();
        RenderAccountLicenseSettings();
        SetLicenseUiStatus(result.Message, result.IsWarning);
    }

    private async void SettingsLicenseSignOut_Click(object sender, RoutedEventArgs eventArgs)
    {
        var result = await _licenseRuntime.SignOutAsync();
        // All three inputs are cleared after the sign-out call returns and before the re-render,
        // whatever the result says, so no credentials stay in the form.
        SettingsLicenseEmailTextBox.Clear();
        SettingsLicensePasswordBox.Clear();
        SettingsLicenseKeyTextBox.Clear();
        RenderAccountLicenseSettings();
        SetLicenseUiStatus(result.Message, result.IsWarning);
    }

    private void SettingsLicenseCommercial_Click(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            // UseShellExecute lets the shell hand the address to the default browser. A launch
            // failure is reported in the status line instead of being thrown.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor.example/software/sentinel",
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            SetLicenseUiStatus(LocalizationService.Current.Format("UI.MainWindow.Impossible.d.ouvrir.la.page.Sentinel.0", exception.Message), true);
        }
    }

    private void SetLicenseUiStatus(string message, bool isWarning)
    {
        SettingsLicenseStatusText.Text = message;
        // Warnings are shown in amber (245, 196, 81), and all other messages in green (109, 215,
        // 168).
        SettingsLicenseStatusText.Foreground = isWarning
            ? CreateBrush(Color.FromRgb(245, 196, 81))
            : CreateBrush(Color.FromRgb(109, 215, 168));
    }

    private void ShortcutSettingsCard_Loaded(object? sender, RoutedEventArgs eventArgs)
    {
        RefreshShortcutSettings();
    }

    private void CreateDesktopShortcut_Click(object? sender, RoutedEventArgs eventArgs)
    {
        // The refresh runs before the result is written because RefreshShortcutSettings overwrites
        // DesktopShortcutStatusText. A failure also raises a modal warning.
        var result = WindowsShortcutService.CreateOrRepairDesktopShortcut();
        RefreshShortcutSettings();
        DesktopShortcutStatusText.Text = result.Message;
        if (!result.Succeeded)
        {
            MessageBox.Show(this, result.Message, LocalizationService.Current.Get("UI.App.EldeVo.Sentinel"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RemoveDesktopShortcut_Click(object? sender, RoutedEventArgs eventArgs)
    {
        // Same order as creation: refresh first, so the removal result is the text left on screen.
        var result = WindowsShortcutService.RemoveDesktopShortcut();
        RefreshShortcutSettings();
        DesktopShortcutStatusText.Text = result.Message;
        if (!result.Succeeded)
        {
            MessageBox.Show(this, result.Message, LocalizationService.Current.Get("UI.App.EldeVo.Sentinel"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RefreshShortcutSettings()
    {
        DesktopShortcutStatusText.Text = WindowsShortcutService.DesktopShortcutExists
            ? LocalizationService.Current.Get("UI.MainWindow.Present.tu.peux.le.recreer.a.tout.moment")
            : LocalizationService.Current.Get("UI.MainWindow.Absent.Sentinel.peut.le.recreer.immediatement");
    }

    public void CycleRgbProfileFromStreamDeck(int step)
    {
        // When there is no RGB integration the call does nothing. The returned task is discarded,
        // so the Stream Deck caller returns before the profile change finishes.
        _ = _rgbIntegration?.CycleProfileAsync(step);
    }

    public async Task NavigateFromStreamDeckAsync(string pageName)
    {
        // "History" is matched case-insensitively before enum parsing and opens the monitoring
        // page with true, while the plain Monitoring case below passes false.
        if (string.Equals(pageName, "History", StringComparison.OrdinalIgnoreCase))
        {
            await OpenMonitoringPageAsync(true);
            return;
        }

        // Unknown names are ignored silently. Parsing ignores case, and Enum.TryParse also accepts
        // numeric strings.
        if (!Enum.TryParse<AppPage>(pageName, true, out var page))
        {
            return;
        }

        // The page is shown first and its content refreshed afterwards; Automation and any page
        // not listed need no refresh.
        ShowPage(page);
        switch (page)
        {
            case AppPage.Monitoring:
                await OpenMonitoringPageAsync(false);
                break;
            case AppPage.GameMode:
                await RefreshGameModePageAsync(true);
                break;
            case AppPage.Ventilateurs:
                await VentilateursPage.RefreshAsync();
                break;
            case AppPage.Rgb:
                await RgbPage.RefreshAsync();
                break;
            case AppPage.Automation:
                break;
        }
    }
}
