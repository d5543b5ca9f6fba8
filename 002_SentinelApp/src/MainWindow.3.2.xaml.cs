/*
 * Drives the settings page, the updater card and the integrations page of the main window. A
 * shared `_updateOperationBusy` flag gates the update check, download and install paths: each path
 * raises it, repaints through `RenderUpdaterCard`, and lowers it in a `finally`. At startup,
 * interrupted-update recovery and an automatic update check run, and that check can open
 * `UpdateAvailableDialog` once per session. The dialog calls back into `RunUpdateFromDialogAsync`,
 * which checks, downloads and then installs through `TryInstallPreparedUpdateAsync`; a successful
 * launch ends in a full application shutdown. Integration refreshes are gated by
 * `_integrationsBusy` and cache the last Stream Deck snapshot, which the open button then reuses.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.App.Home;
using Sentinel.App.Updating;
using Sentinel.Core.Models;
using Sentinel.Core.Licensing;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Profiles;
using Sentinel.Core.MemoryCleaning;
using Sentinel.Core.Notifications;
using Sentinel.Core.Maintenance;
using Sentinel.Core.Drivers;
using Sentinel.Core.Fans;
using Sentinel.Core.Operations;
using Sentinel.Core.Services;
using Sentinel.Core.Settings;
using Sentinel.Core.Storage;
using Sentinel.Core.Integrations;
using Sentinel.Core.Updating;
using Microsoft.Win32;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Parses each item's Tag as a double and selects the first one within 0.0001 of `value`.
    /// Example: tags "1.5" and "3" with value 1.50001 select the first item; with value 2 neither
    /// matches, so index 0 is selected. Items whose Tag is null or does not parse are skipped, and
    /// an empty combo box is left untouched.
    /// </summary>
    private static void SelectComboByNumericTag(ComboBox comboBox, double value)
    {
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            // The invariant culture makes a tag such as "1.5" parse the same way under locales
            // that use a comma as the decimal separator.
            if (double.TryParse(item.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var tag)
                && Math.Abs(tag - value) < 0.0001)
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        // Fallback when nothing matched, so the box never shows a blank selection while it has
        // items.
        if (comboBox.Items.Count > 0)
        {
            comboBox.SelectedIndex = 0;
        }
    }

    private void SettingsOpenDataFolder_Click(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            // Creating the folder first means the shell is never asked to open a missing path;
            // `CreateDirectory` does nothing if the folder already exists.
            Directory.CreateDirectory(_userSettingsService.DataDirectory);
            // `UseShellExecute` hands the folder path to the Windows shell so it opens in the file
            // browser instead of being started as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = _userSettingsService.DataDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            // Any failure from either step ends up here, and only the innermost exception's
            // message is shown to the user.
            SettingsStatusText.Text = exception.GetBaseException().Message;
            SettingsStatusText.Foreground = CreateBrush(Color.FromRgb(255, 90, 157));
        }
    }

    private void RenderSettingsPage()
    {
        // The page is painted from `_pendingUserSettings`, not from disk. Each toggle sets its
        // content, background and foreground from the same flag, and its summary text follows that
        // flag too.
        var startWithTray = _pendingUserSettings.StartTrayWithWindows;
        SettingsStartupTrayButton.Content = startWithTray
            ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.ACTIVE")
            : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.DESACTIVE");
        SettingsStartupTrayButton.Background = startWithTray
            ? CreateBrush(Color.FromRgb(27, 53, 43))
            : CreateBrush(Color.FromRgb(26, 28, 35));
        SettingsStartupTrayButton.Foreground = startWithTray
            ? CreateBrush(Color.FromRgb(140, 240, 198))
            : CreateBrush(Color.FromRgb(185, 189, 202));
        SettingsStartupSummaryText.Text = startWithTray
            ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.ACTIVE")
            : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.DESACTIVE");
        SettingsStartupSummaryText.Foreground = startWithTray
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(185, 189, 202));

        var importantOnly = _pendingUserSettings.ImportantTrayNotifications;
        SettingsImportantNotificationsButton.Content = importantOnly
            ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.ACTIVE")
            : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.DESACTIVE");
        SettingsImportantNotificationsButton.Background = importantOnly
            ? CreateBrush(Color.FromRgb(27, 53, 43))
            : CreateBrush(Color.FromRgb(26, 28, 35));
        SettingsImportantNotificationsButton.Foreground = importantOnly
            ? CreateBrush(Color.FromRgb(140, 240, 198))
            : CreateBrush(Color.FromRgb(185, 189, 202));
        // Unlike the startup summary, the notification summary uses its own pair of localized keys
        // rather than the button's labels.
        SettingsNotificationsSummaryText.Text = importantOnly
            ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.IMPORTANT")
            : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Label.CRITIQUE");
        SettingsNotificationsSummaryText.Foreground = importantOnly
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(245, 196, 81));

        // Assigning `SelectedItem` and `Text` raises the controls' change events. The flag is
        // raised around these assignments, and the `finally` guarantees it is lowered even if one
        // of them throws.
        _renderingSettings = true;
        try
        {
            // Matching is an exact ordinal comparison on the Tag. If no item matches the stored
            // page, the previous selection stays as it was.
            foreach (var item in SettingsStartupPageComboBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), _pendingUserSettings.StartupPage, StringComparison.Ordinal))
                {
                    SettingsStartupPageComboBox.SelectedItem = item;
                    break;
                }
            }

            SettingsDataPathText.Text = _userSettingsService.DataDirectory;
            SettingsDisplayNameTextBox.Text = _pendingUserSettings.DisplayName;
        }
        finally
        {
            _renderingSettings = false;
        }
        // The updater card is painted last because it also reads `_pendingUserSettings` for its
        // auto-download toggle.
        RenderUpdaterCard();
    }

    private async Task CheckInterruptedUpdateRecoveryAsync()
    {
        try
        {
            // Only the `RecoveryFailed` outcome is surfaced, as a modal dialog. Every other
            // outcome, and any exception from the recovery step, passes silently, so startup
            // continues regardless.
            var result = await _updateRecoveryService.CheckAndRecoverAsync();
            if (result.Outcome == SentinelUpdateRecoveryOutcome.RecoveryFailed)
            {
                UpdaterActionDialog.ShowInfo(
                    this,
                    Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Erreur.de.mise.a.jour"),
                    Sentinel.App.Localization.LocalizationService.Current.Format(
                        "UI.SentinelUpdateRecoveryService.Une.mise.a.jour.interrompue.n.a.pas.pu.etre.re.0",
                        result.Detail ?? string.Empty),
                    Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Fermer"),
                    null);
            }
        }
        catch
        {
        }
    }

    private async Task StartupUpdateCheckAsync()
    {
        // Returns at once if a manual check, download or install already holds the flag. The flag
        // is raised before the first `await`, so clicks made during the startup check are turned
        // away too.
        if (_updateOperationBusy)
        {
            return;
        }

        _updateOperationBusy = true;
        RenderUpdaterCard();
        try
        {
            // Settings are read fresh from disk here rather than from the pending copy, and their
            // auto-download preference decides whether the coordinator also downloads.
            var settings = _userSettingsService.Load();
            var result = await _startupUpdateCoordinator.RunAsync(settings.UpdateAutoDownload);
            NotifyUpdateAvailableIfNeeded(result);
        }
        catch
        {
        }
        finally
        {
            _updateOperationBusy = false;
            RenderUpdaterCard();
        }
    }

    private void NotifyUpdateAvailableIfNeeded(SentinelStartupUpdateResult result)
    {
        // Only an update that is ready to install or available but not yet downloaded should
        // prompt the user, and the prompt appears at most once per session.
        var isRelevantOutcome = result.Outcome is SentinelStartupUpdateOutcome.ReadyToInstall or SentinelStartupUpdateOutcome.AvailableNotDownloaded;
        if (!isRelevantOutcome || _updateAvailableNotificationShownThisSession)
        {
            return;
        }

        // The flag is set before `ShowDialog`, because `ShowDialog` runs a nested message loop. A
        // second call arriving while the dialog is open is therefore already blocked.
        _updateAvailableNotificationShownThisSession = true;

        // The dialog receives `RunUpdateFromDialogAsync` as its callback, so accepting it drives
        // the whole check, download and install sequence from inside the dialog.
        var dialog = new UpdateAvailableDialog(
            result.Snapshot.CurrentVersion,
            result.Snapshot.AvailableVersion,
            RunUpdateFromDialogAsync)
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    private void RenderUpdaterCard()
    {
        var snapshot = _updateRuntime.GetSnapshot();
        // The presenter turns the runtime state and the busy flag into visibility and enabled
        // flags for each button, so the buttons are disabled while any operation runs.
        var state = SentinelUpdateUiPresenter.Resolve(snapshot.State, _updateOperationBusy);

        // An available or downloading update shows the available version, a prepared update shows
        // the version ready to install, and every other state shows the installed version.
        SettingsUpdaterVersionText.Text = snapshot.State switch
        {
            SentinelUpdateRuntimeState.UpdateAvailable or SentinelUpdateRuntimeState.Downloading => Sentinel.App.Localization.LocalizationService.Current.Format(
                "UI.MainWindow.Sentinel.0.disponible",
                snapshot.AvailableVersion),
            SentinelUpdateRuntimeState.ReadyToInstall => Sentinel.App.Localization.LocalizationService.Current.Format(
                "UI.MainWindow.Sentinel.0.prete",
                snapshot.AvailableVersion),
            _ => Sentinel.App.Localization.LocalizationService.Current.Format(
                "UI.MainWindow.Sentinel.0",
                snapshot.CurrentVersion)
        };
        SettingsUpdaterStatusText.Text = snapshot.StatusMessage ?? string.Empty;
        // Error states use a dedicated brush; otherwise the window's `MutedBrush` resource is
        // used.
        SettingsUpdaterStatusText.Foreground = state.ErrorVisible
            ? CreateBrush(Color.FromRgb(255, 177, 205))
            : (Brush)FindResource("MutedBrush");

        SettingsUpdaterCheckButton.IsEnabled = state.CheckEnabled;
        SettingsUpdaterDownloadButton.Visibility = state.DownloadVisible ? Visibility.Visible : Visibility.Collapsed;
        SettingsUpdaterDownloadButton.IsEnabled = state.DownloadEnabled;
        SettingsUpdaterInstallButton.Visibility = state.InstallVisible ? Visibility.Visible : Visibility.Collapsed;
        SettingsUpdaterInstallButton.IsEnabled = state.InstallEnabled;

        // The auto-download toggle reflects the pending setting, independently of the runtime
        // snapshot.
        var autoDownload = _pendingUserSettings.UpdateAutoDownload;
        SettingsUpdaterAutoDownloadButton.Content = autoDownload
            ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.ACTIVE")
            : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.DESACTIVE");
        SettingsUpdaterAutoDownloadButton.Background = autoDownload
            ? CreateBrush(Color.FromRgb(27, 53, 43))
            : CreateBrush(Color.FromRgb(26, 28, 35));
        SettingsUpdaterAutoDownloadButton.Foreground = autoDownload
            ? CreateBrush(Color.FromRgb(140, 240, 198))
            : CreateBrush(Color.FromRgb(185, 189, 202));
    }

    private void SettingsUpdaterAutoDownloadToggle_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Inverts the pending value and saves a copy of the settings record in which only
        // `UpdateAutoDownload` changed.
        var autoDownload = !_pendingUserSettings.UpdateAutoDownload;
        SaveUserSetting(settings => settings with { UpdateAutoDownload = autoDownload }, "UI.Settings.Saved");
    }

    private async void SettingsUpdaterCheck_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Uses the same busy pattern as the other update actions: refuse while busy, raise the
        // flag, repaint, and clear and repaint in `finally`.
        if (_updateOperationBusy)
        {
            return;
        }

        _updateOperationBusy = true;
        RenderUpdaterCard();
        try
        {
            await _updateRuntime.CheckForUpdatesAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            SettingsUpdaterStatusText.Text = Sentinel.App.Localization.LocalizationService.Current.Format(
                "UI.MainWindow.Erreur.inattendue.0",
                exception.Message);
        }
        finally
        {
            _updateOperationBusy = false;
            RenderUpdaterCard();
        }
    }

    private async void SettingsUpdaterDownload_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_updateOperationBusy)
        {
            return;
        }

        _updateOperationBusy = true;
        RenderUpdaterCard();
        // A `Progress<T>` created on the UI thread posts each report back to that thread, so
        // `ReportDownloadProgress` can touch controls directly.
        var progress = new Progress<SentinelDownloadProgress>(ReportDownloadProgress);
        try
        {
            await _updateRuntime.PrepareUpdateAsync(progress: progress);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // A failed download is reported twice, in the status line and in a modal dialog.
            var message = Sentinel.App.Localization.LocalizationService.Current.Format(
                "UI.MainWindow.Erreur.inattendue.0",
                exception.Message);
            SettingsUpdaterStatusText.Text = message;
            UpdaterActionDialog.ShowInfo(
                this,
                Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Erreur.de.mise.a.jour"),
                message,
                Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Fermer"),
                null);
        }
        finally
        {
            _updateOperationBusy = false;
            // The progress widgets are hidden and reset whatever the outcome, so the next download
            // starts from a determinate, hidden bar.
            SettingsUpdaterProgressBar.Visibility = Visibility.Collapsed;
            SettingsUpdaterProgressBar.IsIndeterminate = false;
            SettingsUpdaterProgressText.Visibility = Visibility.Collapsed;
            RenderUpdaterCard();
        }
    }

    private void ReportDownloadProgress(SentinelDownloadProgress progress)
    {
        SettingsUpdaterProgressBar.Visibility = Visibility.Visible;
        SettingsUpdaterProgressText.Visibility = Visibility.Visible;

        // During verification no byte count is meaningful, so the bar spins indeterminately and
        // the numeric text is cleared.
        if (progress.Phase == SentinelDownloadPhase.Verifying)
        {
            SettingsUpdaterProgressBar.IsIndeterminate = true;
            SettingsUpdaterStatusText.Text = Sentinel.App.Localization.LocalizationService.Current.Get(
                "UI.MainWindow.Verification.du.telechargement");
            SettingsUpdaterProgressText.Text = string.Empty;
            return;
        }

        SettingsUpdaterStatusText.Text = Sentinel.App.Localization.LocalizationService.Current.Get(
            "UI.MainWindow.Telechargement.en.cours");
        const double MegaByte = 1024.0 * 1024.0;
        var receivedMb = progress.BytesReceived / MegaByte;
        // A known, positive total gives a determinate bar. Example: 52,428,800 of 104,857,600
        // bytes gives 50 percent, "50.0" and "100.0". A missing or zero total falls through to the
        // indeterminate branch, which also avoids dividing by zero.
        if (progress.TotalBytes is { } total && total > 0)
        {
            SettingsUpdaterProgressBar.IsIndeterminate = false;
            SettingsUpdaterProgressBar.Minimum = 0;
            SettingsUpdaterProgressBar.Maximum = total;
            SettingsUpdaterProgressBar.Value = progress.BytesReceived;
            // Multiplying by 100 in long arithmetic before dividing keeps small ratios from
            // truncating to zero: 1 of 3 bytes gives 33. The clamp keeps the value at 100 if the
            // bytes received exceed the reported total.
            var percent = (int)Math.Clamp(progress.BytesReceived * 100L / total, 0L, 100L);
            var totalMb = total / MegaByte;
            SettingsUpdaterProgressText.Text = Sentinel.App.Localization.LocalizationService.Current.Format(
                "UI.MainWindow.0.pourcent.1.Mo.2.Mo",
                percent,
                receivedMb.ToString("0.0", CultureInfo.InvariantCulture),
                totalMb.ToString("0.0", CultureInfo.InvariantCulture));
        }
        else
        {
            SettingsUpdaterProgressBar.IsIndeterminate = true;
            SettingsUpdaterProgressText.Text = Sentinel.App.Localization.LocalizationService.Current.Format(
                "UI.MainWindow.0.Mo.telecharges",
                receivedMb.ToString("0.0", CultureInfo.InvariantCulture));
        }
    }

    private async void SettingsUpdaterInstall_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_updateOperationBusy)
        {
            return;
        }

        // Installation is delegated with a confirmation prompt. Only a `Failed` attempt is
        // reported here; `Cancelled` and `Started` return quietly.
        var attempt = await TryInstallPreparedUpdateAsync(askConfirmation: true);
        if (attempt.Result != SentinelUpdateAttemptResult.Failed)
        {
            return;
        }

        var message = attempt.Message ?? string.Empty;
        SettingsUpdaterStatusText.Text = message;
        UpdaterActionDialog.ShowInfo(
            this,
            Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Erreur.de.mise.a.jour"),
            message,
            Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Fermer"),
            null);
    }

    private async Task<SentinelUpdateInstallAttempt> TryInstallPreparedUpdateAsync(bool askConfirmation)
    {
        // Returns `Cancelled` when nothing is prepared, so callers treat this case as a no-op
        // rather than an error.
        var snapshot = _updateRuntime.GetSnapshot();
        if (!snapshot.IsPrepared)
        {
            return SentinelUpdateInstallAttempt.Cancelled;
        }

        var preparedUpdate = _updateRuntime.GetPreparedUpdate();
        try
        {
            // Evaluates whether the current game-mode session allows installing. If it does not,
            // the controller is asked to suspend its tuning, and the returned session is
            // re-evaluated with `Active` forced to false.
            var session = await _gameModeController.GetSessionAsync();
            var safety = SentinelUpdateSafetyGuard.Evaluate(session);
            if (!safety.SafeToInstall)
            {
                safety = SentinelUpdateSafetyGuard.Evaluate(
                    await _gameModeController.SuspendTuningForUpdateAsync() with { Active = false });
            }

            // Still blocked after the suspend attempt: the guard's reason key is localized and
            // returned as the failure message.
            if (!safety.SafeToInstall)
            {
                return SentinelUpdateInstallAttempt.Failed(
                    Sentinel.App.Localization.LocalizationService.Current.Get(safety.BlockedReasonKey));
            }
        }
        catch (Exception exception)
        {
            return SentinelUpdateInstallAttempt.Failed(Sentinel.App.Localization.LocalizationService.Current.Format(
                "UI.MainWindow.Erreur.inattendue.0",
                exception.Message));
        }

        // Confirmation is skipped when the caller already obtained consent; the dialog path passes
        // false.
        if (askConfirmation)
        {
            if (!UpdaterActionDialog.ShowConfirm(
                this,
                Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Installer.la.mise.a.jour"),
                Sentinel.App.Localization.LocalizationService.Current.Format(
                    "UI.MainWindow.EldeVo.Sentinel.0.est.pret.a.etre.installe.Sentinel.va.se.fer",
                    snapshot.AvailableVersion),
                Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Annuler"),
                Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Installer.maintenant")))
            {
                return SentinelUpdateInstallAttempt.Cancelled;
            }
        }

        // Restores the caller's previous busy value instead of a blind false on failure, so a
        // caller that already held the flag keeps it.
        var wasBusy = _updateOperationBusy;
        _updateOperationBusy = true;
        RenderUpdaterCard();

        SentinelAtomicUpdateLaunchResult launchResult;
        try
        {
            // A null available version is sent as an empty string for both version arguments, and
            // the user is allowed to cancel the launch.
            launchResult = await _atomicUpdateCoordinator.LaunchAtomicUpdateAsync(
                preparedUpdate,
                snapshot.AvailableVersion ?? string.Empty,
                snapshot.AvailableVersion ?? string.Empty,
                allowUserCancel: true);
        }
        catch (Exception exception)
        {
            _updateOperationBusy = wasBusy;
            RenderUpdaterCard();
            return SentinelUpdateInstallAttempt.Failed(Sentinel.App.Localization.LocalizationService.Current.Format(
                "UI.MainWindow.Erreur.inattendue.0",
                exception.Message));
        }

        // A launch that did not start is turned into a failure message, with the launcher's own
        // error text or a fixed fallback.
        if (!launchResult.Started)
        {
            _updateOperationBusy = wasBusy;
            RenderUpdaterCard();
            return SentinelUpdateInstallAttempt.Failed(Sentinel.App.Localization.LocalizationService.Current.Format(
                "UI.MainWindow.Installation.impossible.0",
                launchResult.Error ?? "raison inconnue."));
        }

        // After a successful launch the application is asked to shut down completely. The busy
        // flag deliberately stays raised, so no further update action can start meanwhile.
        await SentinelServiceLifecycle.RequestCompleteShutdownAsync(System.Windows.Application.Current);
        return SentinelUpdateInstallAttempt.Started;
    }

    private async Task<SentinelUpdateInstallAttempt> RunUpdateFromDialogAsync(
        IProgress<SentinelDownloadProgress> progress,
        Action reportInstalling,
        CancellationToken cancellationToken)
    {
        try
        {
            var snapshot = _updateRuntime.GetSnapshot();
            // Only checks again when the runtime is neither showing an available update nor
            // holding a prepared one. For example, `ReadyToInstall` skips both the check and the
            // download and goes straight to the prepared test.
            if (snapshot.State is not (SentinelUpdateRuntimeState.UpdateAvailable or SentinelUpdateRuntimeState.ReadyToInstall))
            {
                snapshot = await _updateRuntime.CheckForUpdatesAsync(cancellationToken);
            }

            if (snapshot.State == SentinelUpdateRuntimeState.UpdateAvailable)
            {
                // The download uses the dialog's progress sink and cancellation token, so the
                // dialog can show progress and abort.
                snapshot = await _updateRuntime.PrepareUpdateAsync(cancellationToken, progress);
            }

            // Anything short of a prepared update fails, using the runtime's status message or a
            // generic error title when that message is blank. The message is also mirrored into
            // the settings status line.
            if (!snapshot.IsPrepared)
            {
                var message = string.IsNullOrWhiteSpace(snapshot.StatusMessage)
                    ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Erreur.de.mise.a.jour")
                    : snapshot.StatusMessage;
                SettingsUpdaterStatusText.Text = message;
                return SentinelUpdateInstallAttempt.Failed(message);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the dialog is returned as `Cancelled`, not as an error.
            return SentinelUpdateInstallAttempt.Cancelled;
        }
        catch (Exception exception)
        {
            var message = Sentinel.App.Localization.LocalizationService.Current.Format(
                "UI.MainWindow.Erreur.inattendue.0",
                exception.Message);
            SettingsUpdaterStatusText.Text = message;
            return SentinelUpdateInstallAttempt.Failed(message);
        }

        // Tells the dialog the download phase is over before installation starts; no confirmation
        // is asked, since the dialog itself was the consent.
        reportInstalling();
        var attempt = await TryInstallPreparedUpdateAsync(askConfirmation: false);
        if (attempt.Result == SentinelUpdateAttemptResult.Failed)
        {
            SettingsUpdaterStatusText.Text = attempt.Message ?? string.Empty;
        }

        return attempt;
    }

    private async Task ApplyConfiguredStartupPageAsync()
    {
        // Reloads settings from disk, which replaces any unsaved pending values, and then opens
        // the page they name.
        _pendingUserSettings = _userSettingsService.Load();
        var startupPage = _pendingUserSettings.StartupPage;
        // The match is an exact string comparison. `"Accueil"`, null and any unknown value all
        // land on the same home page and refresh it the same way.
        switch (startupPage)
        {
            case "Accueil":
                ShowPage(AppPage.Accueil);
                AccueilPage.UpdateCleaningStatus(_lastMaintenanceScan);
                await RefreshAccueilGameModeStatusAsync();
                break;
            case "Monitoring":
                await OpenMonitoringPageAsync(refreshHistory: false);
                break;
            case "Diagnostic":
                ShowPage(AppPage.Diagnostic);
                // The diagnostic view is filled only if a dashboard snapshot was already captured;
                // otherwise the page is shown as it stands.
                if (_lastDashboard is not null)
                {
                    RenderDiagnosticPage(_lastDashboard.Diagnostic, _lastDashboard.IsServiceBacked);
                }
                break;
            case "GameMode":
                ShowPage(AppPage.GameMode);
                await RefreshGameModePageAsync(loadHistory: true);
                break;
            case "Dashboard":
                ShowPage(AppPage.Dashboard);
                break;
            default:
                ShowPage(AppPage.Accueil);
                AccueilPage.UpdateCleaningStatus(_lastMaintenanceScan);
                await RefreshAccueilGameModeStatusAsync();
                break;
        }
    }

    private async void IntegrationsNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The page is switched before the refresh is awaited, so navigation feels immediate while
        // the data loads.
        ShowPage(AppPage.Integrations);
        await RefreshIntegrationsAsync();
    }

    private async void IntegrationsRefresh_Click(object sender, RoutedEventArgs eventArgs)
    {
        await RefreshIntegrationsAsync();
    }

    private void OpenStreamDeck_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The license check comes first; without the feature, the summary explains this and
        // nothing is launched.
        if (!_licenseRuntime.CanUse(SentinelFeature.StreamDeck))
        {
            IntegrationsSummaryTitleText.Text = Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.Sentinel.Pro");
            IntegrationsSummaryText.Text = Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.L.integration.Stream.Deck.est.reservee.a.Sentinel.Pro");
            return;
        }
        // Uses the snapshot stored by the last successful `RefreshIntegrationsAsync`. An empty or
        // whitespace error falls back to a generic failure text.
        var opened = _streamDeckIntegration.TryOpenStreamDeck(_lastStreamDeckIntegration, out var error);
        IntegrationsSummaryTitleText.Text = opened
            ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.ouvert")
            : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Ouverture.impossible");
        IntegrationsSummaryText.Text = opened
            ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Sentinel.a.transmis.la.demande.a.l.application.Stream.Deck")
            : string.IsNullOrWhiteSpace(error) ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.n.a.pas.pu.etre.lance") : error;
    }

    private async Task RefreshIntegrationsAsync()
    {
        // Concurrent refreshes are dropped while one is in flight, and the button is disabled and
        // relabelled for the duration.
        if (_integrationsBusy)
        {
            return;
        }

        _integrationsBusy = true;
        IntegrationsRefreshButton.IsEnabled = false;
        IntegrationsRefreshButton.Content = Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Verification");
        try
        {
            var snapshot = await _streamDeckIntegration.ReadAsync();
            // The snapshot is cached only on success; after a failure the previous snapshot stays
            // in place for the open button.
            _lastStreamDeckIntegration = snapshot;
            RenderStreamDeckIntegration(snapshot);
        }
        catch (Exception exception)
        {
            IntegrationsSummaryTitleText.Text = Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Verification.impossible");
            // The innermost exception's message is shown as the summary text.
            IntegrationsSummaryText.Text = exception.GetBaseException().Message;
        }
        finally
        {
            // The `finally` always restores the busy flag, the button's enabled state and its
            // label, whether the read succeeded or failed.
            _integrationsBusy = false;
            IntegrationsRefreshButton.IsEnabled = true;
            IntegrationsRefreshButton.Content = Sentinel.App.Localization.LocalizationService.Current.Get("UI.HistoryPageControl.Actualiser");
        }
    }
}
