/*
 * Turns telemetry readings into display strings and runs the account/licence card, the
 * desktop-shortcut card and two Stream Deck entry points. Each licence handler follows the same
 * order: check the input, show a progress status, await the licence runtime, re-render the whole
 * card from GetUiState, and then show the operation's message. RenderAccountLicenseSettings and
 * SetLicenseUiStatus both write the same status text, so that last call is what leaves the
 * operation's result on screen instead of the snapshot's status. The shortcut handlers work the
 * same way: they refresh the presence text and then overwrite it with the result message.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.App.Rgb;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns null for NaN, infinities and negatives, so callers can treat bad readings like
    /// missing ones. Zero passes.
    /// </summary>
    private static double? ValidNonNegative(double value) => double.IsFinite(value) && value >= 0 ? value : null;
    /// <summary>
    /// When ValidPercent gives a value, it is printed with no decimals. Otherwise the placeholder
    /// "-- %" is shown.
    /// </summary>
    private static string Percent(double? value) => ValidPercent(value) is { } p ? $"{p:0}%" : "-- %";
    private static string Temperature(double? value) => IsValidTemperature(value) ? $"{value:0} °C" : "-- °C";
    /// <summary>
    /// The value is divided by 1000 before going to a GHz format key, so the input is read as MHz.
    /// For example, 3600 is passed to the format as 3.6.
    /// </summary>
    private static string Frequency(double? value) => ValidFrequency(value) is { } frequency ? Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.00.GHz", frequency / 1000.0) : "--";
    /// <summary>
    /// The value is divided by 1024 before formatting, so 8192 is passed as 8. Null, NaN, infinite
    /// or negative input gives "--".
    /// </summary>
    private static string GpuMemory(double? value) => value is { } memory && double.IsFinite(memory) && memory >= 0 ? Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.0.Go", memory / 1024.0) : "--";
    /// <summary>
    /// Picks the largest binary unit the value reaches, and each threshold is inclusive. For
    /// example, 1536 falls in the 1024 branch and is formatted as 1.5. Anything below 1024 is
    /// printed as whole bytes per second.
    /// </summary>
    private static string Rate(double bytesPerSecond) => bytesPerSecond switch
    {
        >= 1024 * 1024 * 1024 => Sentinel.App.Localization.LocalizationService.Current.Format("UI.HistoryPageControl.0.0.00.GB.s", bytesPerSecond / 1024 / 1024 / 1024),
        >= 1024 * 1024 => Sentinel.App.Localization.LocalizationService.Current.Format("UI.HistoryPageControl.0.0.0.MB.s", bytesPerSecond / 1024 / 1024),
        >= 1024 => Sentinel.App.Localization.LocalizationService.Current.Format("UI.HistoryPageControl.0.0.KB.s", bytesPerSecond / 1024),
        _ => $"{bytesPerSecond:0} B/s"
    };
    /// <summary>
    /// Filters out null, non-finite and negative rates before calling Rate, so they show "--"
    /// instead of a number.
    /// </summary>
    private static string OptionalRate(double? bytesPerSecond) => bytesPerSecond is { } value && double.IsFinite(value) && value >= 0 ? Rate(value) : "--";
    /// <summary>
    /// Uses the same binary-unit ladder as Rate, but for byte counts. Null and negative counts give
    /// "--", and zero gives "0 o".
    /// </summary>
    private static string OptionalBytes(long? bytes)
    {
        if (bytes is null || bytes < 0)
            return "--";
        // Converting to double first keeps fractions in the divisions. For example, 3,670,016
        // bytes lands in the 1024*1024 branch as 3.5.
        var value = (double)bytes.Value;
        return value switch
        {
            >= 1024 * 1024 * 1024 => Sentinel.App.Localization.LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.00.Go", value / 1024 / 1024 / 1024),
            >= 1024 * 1024 => Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.Mo", value / 1024 / 1024),
            >= 1024 => Sentinel.App.Localization.LocalizationService.Current.Format("UI.DeepCleanPageControl.0.0.Ko", value / 1024),
            _ => $"{value:0} o"
        };
    }
    /// <summary>
    /// Has only two tiers. Values at or above 1024^4 use the terabyte key, and everything smaller,
    /// even a few bytes, is shown in gigabytes. For example, 500 * 1024^3 shows 500, and 2 * 1024^4
    /// shows 2.
    /// </summary>
    private static string FormatStorageBytes(ulong? bytes) => bytes is null ? "--"
        : (double)bytes.Value >= 1024d * 1024d * 1024d * 1024d ? Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.00.To", bytes.Value / 1024d / 1024d / 1024d / 1024d)
        : Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.Go.1018", bytes.Value / 1024d / 1024d / 1024d);

    /// <summary>
    /// Renders once from the current state so the card is filled while RefreshAsync runs, then
    /// renders again with the refreshed state. The last call replaces the snapshot's status with
    /// the refresh message.
    /// </summary>
    private async void SettingsAccountLicenseCard_Loaded(object sender, RoutedEventArgs eventArgs)
    {
        RenderAccountLicenseSettings();
        var refresh = await _licenseRuntime.RefreshAsync();
        RenderAccountLicenseSettings();
        SetLicenseUiStatus(refresh.Message, refresh.IsWarning);
    }

    /// <summary>
    /// Copies a full snapshot from the licence runtime onto every control each time it runs.
    /// Because nothing is tracked between calls, it can follow any operation. The commercial button
    /// is hidden for owners, and its label depends on HasPro.
    /// </summary>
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
        SettingsLicenseCommercialButton.Visibility = state.Owner
            ? Visibility.Collapsed
            : Visibility.Visible;
        SettingsLicenseCommercialButton.Content = state.HasPro
            ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Gerer.mon.abonnement")
            : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Passer.a.Sentinel.Pro");
        SetLicenseUiStatus(state.StatusText, state.IsWarning);
    }

    private async void SettingsLicenseSignIn_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The email is trimmed but the password is used as typed. If either is empty or
        // whitespace, a warning is shown and the server is never called.
        var email = SettingsLicenseEmailTextBox.Text.Trim();
        var password = SettingsLicensePasswordBox.Password;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            SetLicenseUiStatus(Sentinel.App.Localization.LocalizationService.Current.Get("UI.SentinelLicenseRuntime.Renseigne.ton.adresse.e.mail.et.ton.mot.de.passe"), true);
            return;
        }

        SetLicenseUiStatus(Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Connexion.au.serveur.Sentinel"), false);
        try
        {
            var result = await _licenseRuntime.LoginAsync(email, password);
            RenderAccountLicenseSettings();
            SetLicenseUiStatus(result.Message, result.IsWarning);
        }
        finally
        {
            // The finally block clears the password box whether the login succeeds, returns a
            // failure or throws, so the typed password never stays in the control.
            SettingsLicensePasswordBox.Clear();
        }
    }

    private async void SettingsLicenseActivate_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The key is trimmed, and a blank key stops here with a warning and no runtime call.
        var key = SettingsLicenseKeyTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            SetLicenseUiStatus(Sentinel.App.Localization.LocalizationService.Current.Get("UI.SentinelLicenseRuntime.Entre.une.cle.de.licence.Sentinel"), true);
            return;
        }

        SetLicenseUiStatus(Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Verification.de.la.licence"), false);
        try
        {
            var result = await _licenseRuntime.ActivateLicenseAsync(key);
            RenderAccountLicenseSettings();
            SetLicenseUiStatus(result.Message, result.IsWarning);
        }
        finally
        {
            // Like the password, the key box is cleared on every outcome, including exceptions.
            SettingsLicenseKeyTextBox.Clear();
        }
    }

    private void SettingsLicenseManageDevices_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Setting Owner ties the dialog to this window. ShowDialog blocks until the dialog closes,
        // so the render that follows shows any device changes made in it.
        var window = new SentinelDeviceManagerWindow(_licenseRuntime)
        {
            Owner = this
        };
        window.ShowDialog();
        RenderAccountLicenseSettings();
    }

    private async void SettingsLicenseDeactivate_Click(object sender, RoutedEventArgs eventArgs)
    {
        var confirmation = MessageBox.Show(
            this,
            Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Desactiver.la.licence.sur.ce.PC.Le.siege.sera.immediatemen"),
            Sentinel.App.Localization.LocalizationService.Current.Get("UI.App.EldeVo.Sentinel"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Any answer other than Yes, including closing the box, returns without contacting the
        // runtime.
        if (confirmation != MessageBoxResult.Yes)
            return;
        var result = await _licenseRuntime.DeactivateCurrentDeviceAsync();
        RenderAccountLicenseSettings();
        SetLicenseUiStatus(result.Message, result.IsWarning);
    }

    private async void SettingsLicenseSignOut_Click(object sender, RoutedEventArgs eventArgs)
    {
        var result = await _licenseRuntime.SignOutAsync();
        // All three input fields are cleared before re-rendering, so nothing from the signed-out
        // account is left in the form.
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
            const string url = "https://vendor.example/software/sentinel";
            // UseShellExecute hands the address to the shell, which opens it in the default
            // handler. Any failure is reported as a warning that includes the exception message.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            SetLicenseUiStatus(
                Sentinel.App.Localization.LocalizationService.Current.Format(
                    "UI.MainWindow.Impossible.d.ouvrir.la.page.Sentinel.0",
                    exception.Message),
                true);
        }
    }

    private void SetLicenseUiStatus(string message, bool isWarning)
    {
        SettingsLicenseStatusText.Text = message;
        // A new brush is built on every call, in one fixed colour for warnings and another for
        // normal messages.
        SettingsLicenseStatusText.Foreground = isWarning
            ? CreateBrush(Color.FromRgb(245, 196, 81))
            : CreateBrush(Color.FromRgb(109, 215, 168));
    }

    private void ShortcutSettingsCard_Loaded(object sender, RoutedEventArgs eventArgs)
    {
        RefreshShortcutSettings();
    }

    private void CreateDesktopShortcut_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The handler refreshes the presence text first and then overwrites it with the result, so
        // the result stays visible. A warning box appears only when the operation fails.
        var result = WindowsShortcutService.CreateOrRepairDesktopShortcut();
        RefreshShortcutSettings();
        DesktopShortcutStatusText.Text = result.Message;

        if (!result.Succeeded)
        {
            MessageBox.Show(
                this,
                result.Message,
                Sentinel.App.Localization.LocalizationService.Current.Get("UI.App.EldeVo.Sentinel"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void RemoveDesktopShortcut_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Works like the create handler: the result message replaces the presence text, and a
        // warning box is shown only on failure.
        var result = WindowsShortcutService.RemoveDesktopShortcut();
        RefreshShortcutSettings();
        DesktopShortcutStatusText.Text = result.Message;

        if (!result.Succeeded)
        {
            MessageBox.Show(
                this,
                result.Message,
                Sentinel.App.Localization.LocalizationService.Current.Get("UI.App.EldeVo.Sentinel"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void RefreshShortcutSettings()
    {
        // Reads the shortcut's current presence, so the card reflects changes made outside the
        // app.
        DesktopShortcutStatusText.Text = WindowsShortcutService.DesktopShortcutExists
            ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Present.tu.peux.le.recreer.a.tout.moment")
            : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Absent.Sentinel.peut.le.recreer.immediatement");
    }

    /// <summary>
    /// If the RGB integration is null, the call does nothing. The returned task is not awaited, so
    /// the method returns at once.
    /// </summary>
    public void CycleRgbProfileFromStreamDeck(int step) =>
        _rgbIntegration?.CycleProfileAsync(step);

    public async Task NavigateFromStreamDeckAsync(string pageName)
    {
        // "History" is checked before the enum parse and opens the monitoring page with its
        // history tab, so ShowPage is not called for it here.
        if (string.Equals(pageName, "History", StringComparison.OrdinalIgnoreCase))
        {
            await OpenMonitoringPageAsync(showHistoryTab: true);
            return;
        }

        // The parse ignores case, so "rgb" gives AppPage.Rgb. Names that do not parse are ignored
        // without any message.
        if (!Enum.TryParse<AppPage>(pageName, true, out var page))
            return;

        // The page is shown first and then refreshed. Pages without a case below are only shown.
        ShowPage(page);
        switch (page)
        {
            case AppPage.Monitoring:
                await OpenMonitoringPageAsync(showHistoryTab: false);
                break;
            case AppPage.GameMode:
                // forceRefresh: true makes the Game Mode page reload when it is opened from the
                // Stream Deck.
                await RefreshGameModePageAsync(forceRefresh: true);
                break;
            case AppPage.Ventilateurs:
                await VentilateursPage.RefreshAsync();
                break;
            case AppPage.Rgb:
                await RgbPage.RefreshAsync();
                break;
        }
    }
}
