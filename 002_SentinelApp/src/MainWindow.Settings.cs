/*
 * Implements the settings page of the main window: user preferences, the service scheduling form
 * and the updater card, plus the update checks and automatic installs behind that card. Preference
 * handlers write through _userSettingsService and then reload _pendingUserSettings, which is the
 * mirror that the Render methods paint from. While RenderSettingsPage assigns control values,
 * _renderingSettings is true so that the change handlers do not save those values back. The update
 * paths share _updateOperationBusy and _autoInstallInProgress, so a check and an install never
 * overlap. A startup check can chain into an automatic install once its own busy flag is cleared,
 * and a dispatcher timer repeats that decision while the window stays open.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Sentinel.App.Drivers;
using Sentinel.App.Localization;
using Sentinel.App.Updating;
using Sentinel.Core.Drivers;
using Sentinel.Core.GameMode;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Flips the notification preference and saves it with a status message key passed to
    /// SaveUserSetting.
    /// </summary>
    private void SettingsImportantNotificationsToggle_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The new value is the negation of the loaded mirror, not of the button's look, so each
        // click toggles relative to the last saved state.
        var enabled = !_pendingUserSettings.ImportantTrayNotifications;

        SaveUserSetting(
            settings => settings with { ImportantTrayNotifications = enabled },
            "UI.MainWindow.Preferences.enregistrees.Le.Tray.prend.les.notifications.e");
    }

    private void SettingsStartupPage_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs eventArgs)
    {
        // RenderSettingsPage sets this flag while it selects the stored page; without the guard,
        // painting the page would immediately save the value it just loaded.
        if (_renderingSettings)
        {
            return;
        }

        var item = SettingsStartupPageComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
        // Items without a string Tag are ignored, and an ordinal match with the stored page writes
        // nothing, so reselecting the current page causes no save.
        if (item?.Tag is not string page ||
            string.Equals(page, _pendingUserSettings.StartupPage, StringComparison.Ordinal))
        {
            return;
        }

        SaveUserSetting(
            settings => settings with { StartupPage = page },
            "UI.Settings.Saved");
    }

    private void SettingsDisplayName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs eventArgs)
    {
        if (_renderingSettings)
        {
            return;
        }

        // Debounces typing: the timer is created once and reused, and Stop followed by Start
        // restarts the 700 ms countdown on each change, so quickly typing four letters produces
        // one save 700 ms after the last key.
        _displayNameSaveTimer ??= CreateDisplayNameSaveTimer();
        _displayNameSaveTimer.Stop();
        _displayNameSaveTimer.Start();
    }

    /// <summary>
    /// Builds the debounce timer used by the display-name box; a DispatcherTimer ticks on the UI
    /// thread, so the save can touch controls directly.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer CreateDisplayNameSaveTimer()
    {
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(700)
        };
        // The tick never stops the timer itself; SaveDisplayNameNow stops it first, which makes
        // each countdown fire at most once.
        timer.Tick += (_, _) => SaveDisplayNameNow();
        return timer;
    }

    /// <summary>
    /// Losing focus saves right away instead of waiting for the debounce tick.
    /// </summary>
    private void SettingsDisplayName_LostFocus(object sender, RoutedEventArgs eventArgs)
    {
        SaveDisplayNameNow();
    }

    private void SettingsDisplayName_KeyDown(object sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key != Key.Enter)
        {
            return;
        }

        SaveDisplayNameNow();
        // Marking Enter as handled stops the key from routing any further once the name has been
        // saved.
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Shared by the timer tick, LostFocus and Enter; repeated calls are harmless because an
    /// unchanged name returns early.
    /// </summary>
    private void SaveDisplayNameNow()
    {
        _displayNameSaveTimer?.Stop();
        // The comparison uses the normalized text, so an edit that normalizes to the stored name
        // writes nothing.
        var displayName = Core.Settings.SentinelUserSettingsService.NormalizeDisplayName(
            SettingsDisplayNameTextBox.Text);
        if (string.Equals(displayName, _pendingUserSettings.DisplayName, StringComparison.Ordinal))
        {
            return;
        }

        // Starts from a fresh Load and changes only DisplayName, so other fields on disk are kept
        // rather than replaced by the possibly older mirror.
        _userSettingsService.Save(_userSettingsService.Load() with
        {
            DisplayName = displayName
        });
        // Reloading keeps the mirror equal to what Load now returns, which the next equality check
        // depends on.
        _pendingUserSettings = _userSettingsService.Load();
        SettingsLastSavedText.Text = LocalizationService.Current.Format(
            "UI.MainWindow.Enregistre.0.HH.mm.ss",
            DateTime.Now);
        // An empty name and a non-empty name get different status messages.
        SettingsStatusText.Text = string.IsNullOrEmpty(displayName)
            ? LocalizationService.Current.Get("UI.MainWindow.Nom.efface.Accueil.redemandera.un.nom.au.prochain.lancemen")
            : LocalizationService.Current.Get("UI.MainWindow.Nom.mis.a.jour.Le.nouveau.Bonjour.apparaitra.au.prochain.l");
        SettingsStatusText.Foreground = CreateBrush(Color.FromRgb(109, 215, 168));
    }

    /// <summary>
    /// Replaces every user setting with the defaults except StartTrayWithWindows, which is copied
    /// from the settings loaded just before; the lambda ignores its argument.
    /// </summary>
    private void SettingsReset_Click(object sender, RoutedEventArgs eventArgs)
    {
        var existing = _userSettingsService.Load();
        SaveUserSetting(
            _ => Core.Settings.SentinelUserSettings.Default with
            {
                StartTrayWithWindows = existing.StartTrayWithWindows
            },
            "UI.Settings.ResetDone");
    }

    /// <summary>
    /// Only fills the form with the recommended cadence; nothing reaches the service until Apply is
    /// clicked.
    /// </summary>
    private void SettingsRecommendedAdvanced_Click(object sender, RoutedEventArgs eventArgs)
    {
        _pendingServiceScheduling = Core.Settings.SentinelServiceSchedulingSettings.Recommended;
        RenderAdvancedSettings();
        SettingsAdvancedStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Valeurs.recommandees.chargees.Clique.sur.Appliquer.au.serv");
        SettingsAdvancedStatusText.Foreground = CreateBrush(Color.FromRgb(245, 196, 81));
    }

    /// <summary>
    /// Validates the form on the UI thread, disables the button, applies on the thread pool, then
    /// reloads, re-renders and refreshes; as an async void handler, it catches all exceptions
    /// itself.
    /// </summary>
    private async void SettingsApplyAdvanced_Click(object sender, RoutedEventArgs eventArgs)
    {
        // A validation failure returns before the button is disabled, so there is no state to
        // restore.
        if (!TryReadAdvancedSettings(out var settings, out var validationMessage))
        {
            SettingsAdvancedStatusText.Text = validationMessage;
            SettingsAdvancedStatusText.Foreground = CreateBrush(Color.FromRgb(255, 90, 157));
            return;
        }

        SettingsAdvancedApplyButton.IsEnabled = false;
        SettingsAdvancedApplyButton.Content = LocalizationService.Current.Get("UI.MainWindow.Application.632");
        SettingsAdvancedStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Mise.a.jour.de.la.configuration.et.redemarrage.du.service");
        SettingsAdvancedStatusText.Foreground = CreateBrush(Color.FromRgb(245, 196, 81));

        try
        {
            // Apply runs through Task.Run, off the UI thread; after the await, execution resumes
            // on the dispatcher, so the controls below can be set directly.
            var result = await Task.Run(() => _serviceConfiguration.Apply(settings));
            if (!result.Success)
            {
                SettingsAdvancedStatusText.Text = result.Message;
                SettingsAdvancedStatusText.Foreground = CreateBrush(Color.FromRgb(255, 90, 157));
                return;
            }

            // The form is reloaded from the service configuration instead of keeping the typed
            // values, so it shows what Load returns after the write.
            _pendingServiceScheduling = _serviceConfiguration.Load();
            RenderAdvancedSettings();
            SettingsAdvancedStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Configuration.appliquee.Service.Sentinel.reconnecte");
            SettingsAdvancedStatusText.Foreground = CreateBrush(Color.FromRgb(109, 215, 168));
            // RefreshAsync runs only after a 700 ms pause; if it throws, the catch below replaces
            // the success message with the generic error.
            await Task.Delay(700);
            await RefreshAsync();
        }
        catch (Exception)
        {
            // Any exception lands here, from Apply, Load or the refresh.
            SettingsAdvancedStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Application.impossible.une.erreur.inattendue.est.survenue");
            SettingsAdvancedStatusText.Foreground = CreateBrush(Color.FromRgb(255, 90, 157));
        }
        finally
        {
            // Runs on every path, including the early return on a failed result, so the button is
            // always re-enabled and relabelled.
            SettingsAdvancedApplyButton.IsEnabled = true;
            SettingsAdvancedApplyButton.Content = LocalizationService.Current.Get("UI.MainWindow.Appliquer.au.service");
        }
    }

    /// <summary>
    /// Puts the four pending cadence values into their combos and shows the service settings path;
    /// a value missing from a combo falls back to its first item.
    /// </summary>
    private void RenderAdvancedSettings()
    {
        SelectComboByNumericTag(SettingsNormalCollectionComboBox, _pendingServiceScheduling.NormalCollectionSeconds);
        SelectComboByNumericTag(SettingsGameCollectionComboBox, _pendingServiceScheduling.GameModeCollectionSeconds);
        SelectComboByNumericTag(SettingsNormalHistoryComboBox, _pendingServiceScheduling.NormalHistoryFlushSeconds);
        SelectComboByNumericTag(SettingsGameHistoryComboBox, _pendingServiceScheduling.GameModeHistoryFlushSeconds);
        SettingsServiceConfigPathText.Text = _serviceConfiguration.SettingsPath;
    }

    /// <summary>
    /// Both outs are assigned up front, so callers always receive values. The four combos are
    /// parsed in order, and the first unreadable one stops the chain with a single generic message.
    /// </summary>
    private bool TryReadAdvancedSettings(
        out Core.Settings.SentinelServiceSchedulingSettings settings,
        out string error)
    {
        settings = Core.Settings.SentinelServiceSchedulingSettings.Recommended;
        error = string.Empty;

        if (!TryReadComboDouble(SettingsNormalCollectionComboBox, out var normalCollection) ||
            !TryReadComboDouble(SettingsGameCollectionComboBox, out var gameCollection) ||
            !TryReadComboDouble(SettingsNormalHistoryComboBox, out var normalHistory) ||
            !TryReadComboDouble(SettingsGameHistoryComboBox, out var gameHistory))
        {
            error = LocalizationService.Current.Get("UI.MainWindow.Une.valeur.de.cadence.est.invalide");
            return false;
        }

        // The constructor takes normal collection, game collection, normal history and game
        // history, in that order.
        settings = new Core.Settings.SentinelServiceSchedulingSettings(
            normalCollection,
            gameCollection,
            normalHistory,
            gameHistory);

        try
        {
            // Validate reports a problem by throwing; the message of the innermost exception
            // becomes the text shown to the user.
            _serviceConfiguration.Validate(settings);
            return true;
        }
        catch (Exception exception)
        {
            error = exception.GetBaseException().Message;
            return false;
        }
    }

    /// <summary>
    /// Returns false with value 0 when nothing is selected or when the selected Tag is null or not
    /// a number.
    /// </summary>
    private static bool TryReadComboDouble(System.Windows.Controls.ComboBox comboBox, out double value)
    {
        value = 0;
        if (comboBox.SelectedItem is not System.Windows.Controls.ComboBoxItem item)
        {
            return false;
        }

        // Parsing uses the invariant culture, so a Tag of "0.5" reads as one half even under a
        // locale that writes decimals with a comma.
        return double.TryParse(
            item.Tag?.ToString(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Selects the first item whose numeric Tag matches value; items that are not ComboBoxItem, or
    /// whose Tag does not parse, are skipped.
    /// </summary>
    private static void SelectComboByNumericTag(System.Windows.Controls.ComboBox comboBox, double value)
    {
        foreach (var item in comboBox.Items)
        {
            if (item is not System.Windows.Controls.ComboBoxItem comboItem)
            {
                continue;
            }

            // The 0.0001 tolerance absorbs floating-point noise, so a stored 0.5 still matches a
            // Tag of "0.5".
            if (double.TryParse(
                    comboItem.Tag?.ToString(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var itemValue) &&
                Math.Abs(itemValue - value) < 0.0001)
            {
                comboBox.SelectedItem = comboItem;
                return;
            }
        }

        // When nothing matches, the first item is shown, and Apply would then send that item's
        // value; an empty combo is left untouched.
        if (comboBox.Items.Count > 0)
        {
            comboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Creates the data folder if it is missing (this does nothing when it already exists), then
    /// opens it; any failure shows in the status text.
    /// </summary>
    private void SettingsOpenDataFolder_Click(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            Directory.CreateDirectory(_userSettingsService.DataDirectory);
            // UseShellExecute lets the shell open the folder path with its default handler instead
            // of treating it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = _userSettingsService.DataDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            SettingsStatusText.Text = exception.GetBaseException().Message;
            SettingsStatusText.Foreground = CreateBrush(Color.FromRgb(255, 90, 157));
        }
    }

    /// <summary>
    /// Paints the settings page from _pendingUserSettings, then refreshes the updater card. The two
    /// toggle buttons use the same pair of active and inactive brushes.
    /// </summary>
    private void RenderSettingsPage()
    {
        var trayStartupEnabled = _pendingUserSettings.StartTrayWithWindows;
        SettingsStartupTrayButton.Content = trayStartupEnabled ? LocalizationService.Current.Get("UI.MainWindow.ACTIVE") : LocalizationService.Current.Get("UI.MainWindow.DESACTIVE");
        SettingsStartupTrayButton.Background = trayStartupEnabled
            ? CreateBrush(Color.FromRgb(27, 53, 43))
            : CreateBrush(Color.FromRgb(26, 28, 35));
        SettingsStartupTrayButton.Foreground = trayStartupEnabled
            ? CreateBrush(Color.FromRgb(140, 240, 198))
            : CreateBrush(Color.FromRgb(185, 189, 202));
        SettingsStartupSummaryText.Text = trayStartupEnabled ? LocalizationService.Current.Get("UI.MainWindow.ACTIVE") : LocalizationService.Current.Get("UI.MainWindow.DESACTIVE");
        SettingsStartupSummaryText.Foreground = trayStartupEnabled
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(185, 189, 202));

        var importantNotifications = _pendingUserSettings.ImportantTrayNotifications;
        SettingsImportantNotificationsButton.Content = importantNotifications
            ? LocalizationService.Current.Get("UI.MainWindow.ACTIVE")
            : LocalizationService.Current.Get("UI.MainWindow.DESACTIVE");
        SettingsImportantNotificationsButton.Background = importantNotifications
            ? CreateBrush(Color.FromRgb(27, 53, 43))
            : CreateBrush(Color.FromRgb(26, 28, 35));
        SettingsImportantNotificationsButton.Foreground = importantNotifications
            ? CreateBrush(Color.FromRgb(140, 240, 198))
            : CreateBrush(Color.FromRgb(185, 189, 202));
        // The summary shows one of two labels depending on the notification flag.
        SettingsNotificationsSummaryText.Text = importantNotifications
            ? LocalizationService.Current.Get("UI.MainWindow.IMPORTANT")
            : LocalizationService.Current.Get("UI.MainWindow.Label.CRITIQUE");
        SettingsNotificationsSummaryText.Foreground = importantNotifications
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(245, 196, 81));

        // The guard covers only the assignments that raise change events; the finally clears it
        // even if one throws, since otherwise both change handlers would stay muted.
        _renderingSettings = true;
        try
        {
            // If no item's Tag matches the stored page, the current selection is left as it is.
            foreach (var item in SettingsStartupPageComboBox.Items)
            {
                if (item is System.Windows.Controls.ComboBoxItem comboItem &&
                    string.Equals(comboItem.Tag?.ToString(), _pendingUserSettings.StartupPage, StringComparison.Ordinal))
                {
                    SettingsStartupPageComboBox.SelectedItem = comboItem;
                    break;
                }
            }

            SettingsDataPathText.Text = _userSettingsService.DataDirectory;
            // Setting Text raises TextChanged; the guard keeps this from starting the debounce
            // timer.
            SettingsDisplayNameTextBox.Text = _pendingUserSettings.DisplayName;
        }
        finally
        {
            _renderingSettings = false;
        }

        // The updater card is painted outside the guard because it raises none of the guarded
        // handlers.
        RenderUpdaterCard();
    }

    /// <summary>
    /// Shows a dialog only when recovery of an interrupted update reports RecoveryFailed; every
    /// other outcome is silent, and exceptions are swallowed so none reach the caller.
    /// </summary>
    private async Task CheckInterruptedUpdateRecoveryAsync()
    {
        try
        {
            var result = await _updateRecoveryService.CheckAndRecoverAsync();
            if (result.Outcome != SentinelUpdateRecoveryOutcome.RecoveryFailed)
            {
                return;
            }

            // A null Detail is formatted as an empty string.
            UpdaterActionDialog.ShowInfo(
                this,
                LocalizationService.Current.Get("UI.MainWindow.Erreur.de.mise.a.jour"),
                LocalizationService.Current.Format(
                    "UI.SentinelUpdateRecoveryService.Une.mise.a.jour.interrompue.n.a.pas.pu.etre.re.0",
                    result.Detail ?? string.Empty),
                LocalizationService.Current.Get("UI.MainWindow.Fermer"));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns at once if an update operation is already running. Otherwise it marks itself busy
    /// and re-renders, so the card reflects the busy state during the check.
    /// </summary>
    private async Task StartupUpdateCheckAsync()
    {
        if (_updateOperationBusy)
        {
            return;
        }

        _updateOperationBusy = true;
        RenderUpdaterCard();
        SentinelStartupUpdateResult? readyForAutoInstall = null;
        try
        {
            var settings = _userSettingsService.Load();
            // Auto-install implies auto-download: with UpdateAutoDownload false and
            // UpdateAutoInstall true, the coordinator still receives true.
            var autoDownload = settings.UpdateAutoDownload || settings.UpdateAutoInstall;
            var result = await _startupUpdateCoordinator.RunAsync(autoDownload);
            if (settings.UpdateAutoInstall &&
                result.Outcome == SentinelStartupUpdateOutcome.SecureUpdateReady)
            {
                // Defer the "update available" prompt so the chained install can
                // decide whether it is shown at all.
                readyForAutoInstall = result;
            }
            else
            {
                NotifyUpdateAvailableIfNeeded(result);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // The flag must be cleared before the chained install below, because
            // AutoInstallIfAllowedAsync returns immediately while _updateOperationBusy is true.
            _updateOperationBusy = false;
            RenderUpdaterCard();
        }

        // The install runs after the finally, outside the busy section; it catches its own
        // exceptions.
        if (readyForAutoInstall is not null)
        {
            await AutoInstallIfAllowedAsync(readyForAutoInstall);
        }
    }

    /// <summary>
    /// Starts the repeating check that drives automatic installs after startup.
    /// </summary>
    private void StartAutoUpdateTimer()
    {
        _autoUpdateTimer = new System.Windows.Threading.DispatcherTimer
        {
            // Re-check for a staged download (or a new version once an install
            // attempt was handled) at the policy cadence while Sentinel stays open.
            Interval = SentinelAutoInstallPolicy.RetryInterval
        };
        // The async lambda awaits a method that catches every exception, so a failing tick does
        // not escape the dispatcher.
        _autoUpdateTimer.Tick += async (_, _) => await AutoUpdateTimerTickAsync();
        _autoUpdateTimer.Start();
    }

    /// <summary>
    /// Each tick skips while busy and skips unless auto-install is on. It installs a prepared
    /// update when one exists, and otherwise lets the policy decide whether to check again.
    /// </summary>
    private async Task AutoUpdateTimerTickAsync()
    {
        try
        {
            if (_updateOperationBusy || _autoInstallInProgress)
            {
                return;
            }

            // Reads the setting fresh from the service rather than from the mirror.
            if (!_userSettingsService.Load().UpdateAutoInstall)
            {
                return;
            }

            // A prepared update takes priority over a recheck, and the timer passes no startup
            // result.
            var snapshot = _updateRuntime.GetSnapshot();
            if (snapshot.IsPrepared)
            {
                await AutoInstallIfAllowedAsync(null);
                return;
            }

            if (SentinelAutoInstallPolicy.ShouldRecheck(snapshot, DateTimeOffset.UtcNow))
            {
                await StartupUpdateCheckAsync();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Wall time since this process started, clamped at zero, so a clock moved backwards yields
    /// zero rather than a negative span; on failure it returns QuietStartDuration.
    /// </summary>
    private static TimeSpan SinceProcessStart()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            var elapsed = DateTime.Now - self.StartTime;
            return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
        }
        catch (Exception)
        {
            // Fail open: assume the app has been up long enough.
            return SentinelAutoInstallPolicy.QuietStartDuration;
        }
    }

    /// <summary>
    /// Gathers the inputs for SentinelAutoInstallPolicy.Evaluate from freshly loaded settings, the
    /// runtime snapshot, the game mode session, the suspension file and the process uptime.
    /// </summary>
    private async Task<SentinelAutoInstallVerdict> EvaluateAutoInstallAsync()
    {
        var settings = _userSettingsService.Load();
        var snapshot = _updateRuntime.GetSnapshot();

        GameModeSessionStatus? session = null;
        // When auto-install is off or nothing is prepared, session stays null.
        if (settings.UpdateAutoInstall && snapshot.IsPrepared)
        {
            // Only fetched in auto-install mode, and only when a staged update
            // actually exists. A failed lookup passes no session.
            try
            {
                session = await _gameModeController.GetSessionAsync();
            }
            catch (Exception)
            {
                session = null;
            }
        }

        // Suspension is passed as a flag: true whenever the store returns a suspension state.
        return SentinelAutoInstallPolicy.Evaluate(
            settings,
            snapshot,
            session,
            suspension: ReadUpdateSuspension() is not null,
            SinceProcessStart());
    }

    /// <summary>
    /// Runs at most once at a time, through _autoInstallInProgress, which is cleared in the
    /// finally. startupResult is non-null only when the startup check chains here, and the timer
    /// passes null.
    /// </summary>
    private async Task AutoInstallIfAllowedAsync(SentinelStartupUpdateResult? startupResult)
    {
        if (_autoInstallInProgress || _updateOperationBusy)
        {
            return;
        }

        _autoInstallInProgress = true;
        try
        {
            var verdict = await EvaluateAutoInstallAsync();
            // The delay waits out the remaining quiet period plus one second; if 20 s remain, it
            // waits 21 s. The verdict is then re-evaluated, because settings or the snapshot may
            // have changed.
            if (verdict == SentinelAutoInstallVerdict.WaitForQuietStart)
            {
                // Let the user land on a responsive UI before the install starts.
                await Task.Delay(SentinelAutoInstallPolicy.QuietStartRemaining(SinceProcessStart()) + TimeSpan.FromSeconds(1));
                // A check that began during the wait wins, and this attempt is dropped.
                if (_updateOperationBusy)
                {
                    return;
                }

                verdict = await EvaluateAutoInstallAsync();
            }

            // On AlreadyAttempted, the update notification deferred by the startup check is shown
            // here instead.
            if (verdict == SentinelAutoInstallVerdict.AlreadyAttempted)
            {
                // No install is chained, so the deferred startup notification
                // may still appear.
                if (startupResult is not null)
                {
                    // The busy flag is held while the modal dialog is open, so the card shows the
                    // busy state and a timer tick does not start a check meanwhile.
                    _updateOperationBusy = true;
                    RenderUpdaterCard();
                    try
                    {
                        NotifyUpdateAvailableIfNeeded(startupResult);
                    }
                    finally
                    {
                        _updateOperationBusy = false;
                        RenderUpdaterCard();
                    }
                }
                return;
            }

            // Every verdict other than InstallNow ends without any visible change.
            if (verdict != SentinelAutoInstallVerdict.InstallNow)
            {
                return;
            }

            // The snapshot is re-read to get the version shown in the status and the version
            // recorded on failure.
            var snapshot = _updateRuntime.GetSnapshot();
            SettingsUpdaterStatusText.Text = LocalizationService.Current.Format(
                "UI.Updater.AutoInstall.Starting",
                snapshot.AvailableVersion ?? string.Empty);
            // automatic: true and no confirmation prompt; a Started result means the app is
            // closing to install.
            var attempt = await TryInstallPreparedUpdateAsync(askConfirmation: false, automatic: true);
            if (attempt.Result == SentinelUpdateAttemptResult.Started)
            {
                // The app is closing to install silently; nothing else to do.
                return;
            }

            RenderUpdaterCard();
            // Only Failed records the version; other non-Started results just re-render the card.
            if (attempt.Result == SentinelUpdateAttemptResult.Failed)
            {
                // Remember the failed attempt so this version is not retried.
                RememberFailedAutoInstall(snapshot.AvailableVersion);
                SettingsUpdaterStatusText.Text = attempt.Message ?? string.Empty;
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _autoInstallInProgress = false;
        }
    }

    /// <summary>
    /// Records the version that failed to install automatically, using a fresh Load so other fields
    /// are kept; blank versions are ignored and errors are swallowed.
    /// </summary>
    private void RememberFailedAutoInstall(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        try
        {
            // The mirror is reloaded after saving so later renders and comparisons see the skipped
            // version.
            var current = _userSettingsService.Load();
            _userSettingsService.Save(current with
            {
                UpdateAutoInstallSkippedVersion = version
            });
            _pendingUserSettings = _userSettingsService.Load();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Shows the update dialog only for UpdateAvailableNotDownloaded or SecureUpdateReady, and at
    /// most once per session.
    /// </summary>
    private void NotifyUpdateAvailableIfNeeded(SentinelStartupUpdateResult result)
    {
        var show = result.Outcome == SentinelStartupUpdateOutcome.UpdateAvailableNotDownloaded ||
            result.Outcome == SentinelStartupUpdateOutcome.SecureUpdateReady;
        if (!show || _updateAvailableNotificationShownThisSession)
        {
            return;
        }

        // The flag is set before the modal dialog opens, so a second call while it is showing
        // returns early.
        _updateAvailableNotificationShownThisSession = true;

        var dialog = new UpdateAvailableDialog(
            result.Snapshot.CurrentVersion,
            result.Snapshot.AvailableVersion,
            RunUpdateFromDialogAsync)
        {
            Owner = this
        };
        // ShowDialog blocks until the dialog closes; an update started from it goes through
        // RunUpdateFromDialogAsync.
        dialog.ShowDialog();
    }

    /// <summary>
    /// Shows the post-reboot driver report as an info dialog, with each report line prefixed by a
    /// bullet and joined by newlines.
    /// </summary>
    private void OnDriversPostRebootVerified(PostRebootReport report)
    {
        // A result belongs on screen, where the user is, not lost behind a
        // minimized window.
        if (!IsVisible || WindowState == WindowState.Minimized)
        {
            // A hidden or minimized window drops the report; this method does not queue it.
            return;
        }

        // The verdict lands as an informative dialog on this window.
        var view = DriversRebootPresentation.DescribeReport(
            report,
            LocalizationService.Current);
        // The lines go in the optional details argument, and the title, summary and close label
        // come from the presentation.
        UpdaterActionDialog.ShowInfo(
            this,
            view.Title,
            view.Summary,
            view.Close,
            string.Join(
                Environment.NewLine,
                view.Lines.Select(line => "• " + line.Text)));
    }

    /// <summary>
    /// Repaints every updater control from the current runtime snapshot and the busy flag, which is
    /// why each change to _updateOperationBusy is followed by a call here.
    /// </summary>
    private void RenderUpdaterCard()
    {
        var snapshot = _updateRuntime.GetSnapshot();
        // The presenter maps the state and busy flag to the visibility, enabled state and error
        // flags of the buttons.
        var ui = SentinelUpdateUiPresenter.Resolve(snapshot.State, _updateOperationBusy);

        // The available and downloading states show the available version, ready-to-install shows
        // it with a different message, and every other state shows the current version.
        SettingsUpdaterVersionText.Text = snapshot.State switch
        {
            SentinelUpdateRuntimeState.UpdateAvailable or SentinelUpdateRuntimeState.Downloading => LocalizationService.Current.Format("UI.MainWindow.Sentinel.0.disponible", snapshot.AvailableVersion),
            SentinelUpdateRuntimeState.ReadyToInstall => LocalizationService.Current.Format("UI.MainWindow.Sentinel.0.prete", snapshot.AvailableVersion),
            _ => LocalizationService.Current.Format("UI.MainWindow.Sentinel.0", snapshot.CurrentVersion)
        };
        SettingsUpdaterStatusText.Text = snapshot.StatusMessage ?? string.Empty;
        SettingsUpdaterStatusText.Foreground = ui.ErrorVisible
            ? CreateBrush(Color.FromRgb(255, 177, 205))
            : (Brush)FindResource("MutedBrush");
        SettingsUpdaterCheckButton.IsEnabled = ui.CheckEnabled;

        // The suspension file is read on every render, so the banner follows changes on disk.
        var suspension = ReadUpdateSuspension();
        SettingsUpdaterSuspendedBanner.Visibility = suspension is null ? Visibility.Collapsed : Visibility.Visible;
        if (suspension is not null)
        {
            // The UTC suspension end is converted to local time and shown with the current
            // culture's short time pattern ("t").
            SettingsUpdaterSuspendedText.Text = LocalizationService.Current.Format(
                "UI.Updater.Suspended",
                suspension.SuspendedUntilUtc.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture));
        }

        SettingsUpdaterDownloadButton.Visibility = ui.DownloadVisible ? Visibility.Visible : Visibility.Collapsed;
        SettingsUpdaterDownloadButton.IsEnabled = ui.DownloadEnabled;
        SettingsUpdaterInstallButton.Visibility = ui.InstallVisible ? Visibility.Visible : Visibility.Collapsed;
        SettingsUpdaterInstallButton.IsEnabled = ui.InstallEnabled;

        // Both auto toggles are painted from the mirror, not from disk.
        var autoEnabled = _pendingUserSettings.UpdateAutoDownload;
        SettingsUpdaterAutoDownloadButton.Content = autoEnabled
            ? LocalizationService.Current.Get("UI.MainWindow.ACTIVE")
            : LocalizationService.Current.Get("UI.MainWindow.DESACTIVE");
        SettingsUpdaterAutoDownloadButton.Background = autoEnabled
            ? CreateBrush(Color.FromRgb(27, 53, 43))
            : CreateBrush(Color.FromRgb(26, 28, 35));
        SettingsUpdaterAutoDownloadButton.Foreground = autoEnabled
            ? CreateBrush(Color.FromRgb(140, 240, 198))
            : CreateBrush(Color.FromRgb(185, 189, 202));

        var autoInstallEnabled = _pendingUserSettings.UpdateAutoInstall;
        SettingsUpdaterAutoInstallButton.Content = autoInstallEnabled
            ? LocalizationService.Current.Get("UI.MainWindow.ACTIVE")
            : LocalizationService.Current.Get("UI.MainWindow.DESACTIVE");
        SettingsUpdaterAutoInstallButton.Background = autoInstallEnabled
            ? CreateBrush(Color.FromRgb(27, 53, 43))
            : CreateBrush(Color.FromRgb(26, 28, 35));
        SettingsUpdaterAutoInstallButton.Foreground = autoInstallEnabled
            ? CreateBrush(Color.FromRgb(140, 240, 198))
            : CreateBrush(Color.FromRgb(185, 189, 202));
    }

    /// <summary>
    /// Reads the suspension state from the default path, evaluated against the current UTC time;
    /// callers treat null as not suspended.
    /// </summary>
    private static Sentinel.Core.Updating.SentinelUpdateSuspensionState? ReadUpdateSuspension()
    {
        return Sentinel.Core.Updating.SentinelUpdateSuspensionStore.Read(
            Sentinel.Core.Updating.SentinelUpdateSuspensionStore.GetDefaultPath(),
            DateTime.UtcNow);
    }

    /// <summary>
    /// If the suspension cannot be cleared, a status message is shown and nothing is re-rendered.
    /// </summary>
    private void SettingsUpdaterResume_Click(object sender, RoutedEventArgs eventArgs)
    {
        var removed = Sentinel.Core.Updating.SentinelUpdateSuspensionStore.TryClear(
            Sentinel.Core.Updating.SentinelUpdateSuspensionStore.GetDefaultPath());
        if (!removed)
        {
            SettingsUpdaterStatusText.Text = LocalizationService.Current.Get("UI.Updater.ResumeFailed");
            return;
        }

        // After a successful clear, the card is repainted and a check starts immediately; its task
        // is discarded rather than awaited.
        RenderUpdaterCard();
        // Resuming starts an immediate check instead of waiting for the next launch.
        _ = StartupUpdateCheckAsync();
    }
}
