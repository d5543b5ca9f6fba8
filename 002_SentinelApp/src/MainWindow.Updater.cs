/*
 * Drives the settings page's archive export and import, the updater card, the startup page choice,
 * the Stream Deck integrations page and several navigation buttons of the main window. The update
 * handlers share the `_updateOperationBusy` flag so that only one check, download or install runs
 * at a time, and they call `RenderUpdaterCard` after changing it. Installation always goes through
 * `TryInstallPreparedUpdateAsync`. It needs an update already prepared by `_updateRuntime`, checks
 * game-mode safety, asks for confirmation where required, backs up settings, launches the atomic
 * update and then shuts the application down. `RunUpdateFromDialogAsync` chains check, prepare and
 * install for a caller that supplies its own progress sink. The integrations page caches the last
 * Stream Deck snapshot and gates actions on the license.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Sentinel.App.Localization;
using Sentinel.App.Updating;
using Sentinel.Core;
using Sentinel.Core.Integrations;
using Sentinel.Core.Licensing;
using Sentinel.Core.Maintenance;
using Sentinel.Core.Models;
using Sentinel.Core.Settings;
using Sentinel.Core.Services;
using Sentinel.Core.Startup;
using Sentinel.Core.Updating;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows a message in the shared archive status line, which stays visible afterwards. Errors
    /// get a fixed color brush and other messages the `MutedBrush` resource, so the same control
    /// serves both success and failure text.
    /// </summary>
    private void ShowArchiveStatus(string text, bool error)
    {
        SettingsArchiveStatusText.Text = text;
        SettingsArchiveStatusText.Foreground = error
            ? CreateBrush(Color.FromRgb(255, 177, 205))
            : (Brush)FindResource("MutedBrush");
        SettingsArchiveStatusText.Visibility = Visibility.Visible;
    }

    private static string ArchiveErrorText(string? code)
    {
        // Builds the localization key from the archive error code. A null code falls back to the
        // `io` suffix, so an operation that failed without a code still shows a generic I/O
        // message.
        return LocalizationService.Current.Get("UI.Settings.Archive.Error." + (code ?? "io"));
    }

    private void SettingsArchiveExport_Click(object sender, RoutedEventArgs eventArgs)
    {
        var localization = LocalizationService.Current;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = localization.Get("UI.Settings.Archive.ExportTitle"),
            Filter = "ZIP (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            FileName = "EldeVo-Sentinel-settings-" + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".zip"
        };

        // `ShowDialog` returns a nullable bool, so cancelling and closing both give something
        // other than `true` and end the export silently.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Exports the default settings layout, stamped with the running version and a UTC time. A
        // null current version is passed as an empty string rather than null.
        var result = SentinelSettingsArchive.Export(
            SentinelSettingsLayout.Default(),
            dialog.FileName,
            _updateRuntime.GetSnapshot().CurrentVersion ?? string.Empty,
            DateTime.UtcNow);

        if (result.Success)
        {
            // On success, the message reports how many files went into the archive and where it
            // was written.
            ShowArchiveStatus(localization.Format("UI.Settings.Archive.Exported", result.Files.Count, dialog.FileName), false);
        }
        else
        {
            ShowArchiveStatus(ArchiveErrorText(result.ErrorCode), true);
        }
    }

    private void SettingsArchiveImport_Click(object sender, RoutedEventArgs eventArgs)
    {
        var localization = LocalizationService.Current;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = localization.Get("UI.Settings.Archive.ImportTitle"),
            Filter = "ZIP (*.zip)|*.zip",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Reads and validates the archive before asking the user anything. Only the validation
        // part of the returned tuple is used here, and an invalid archive stops the import with
        // its error code.
        var validation = SentinelSettingsArchive.Read(dialog.FileName).Item1;
        if (!validation.Success)
        {
            ShowArchiveStatus(ArchiveErrorText(validation.ErrorCode), true);
            return;
        }

        // The confirmation shows the number of files the validated archive contains. Declining
        // leaves the current settings untouched.
        if (!UpdaterActionDialog.ShowConfirm(
                this,
                localization.Get("UI.Settings.Archive.ConfirmTitle"),
                localization.Format("UI.Settings.Archive.ConfirmText", validation.Files.Count),
                localization.Get("UI.MainWindow.Annuler"),
                localization.Get("UI.Settings.Archive.ConfirmImport")))
        {
            return;
        }

        // After confirmation the archive is staged against the default layout. The status line
        // reports success with the staging message or shows the error text in error color.
        var staged = SentinelSettingsArchive.StageImport(SentinelSettingsLayout.Default(), dialog.FileName);
        ShowArchiveStatus(
            staged.Success
                ? localization.Get("UI.Settings.Archive.Staged")
                : ArchiveErrorText(staged.ErrorCode),
            !staged.Success);
    }

    private void SettingsUpdaterAutoDownloadToggle_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Flips the pending auto-download value. Turning auto-download off also clears
        // auto-install (`value && settings.UpdateAutoInstall`), because auto-install cannot stay
        // on without downloads.
        var value = !_pendingUserSettings.UpdateAutoDownload;
        SaveUserSetting(settings => settings with
        {
            UpdateAutoDownload = value,
            UpdateAutoInstall = value && settings.UpdateAutoInstall
        },
        "UI.Settings.Saved");
    }

    private void SettingsUpdaterAutoInstallToggle_Click(object sender, RoutedEventArgs eventArgs)
    {
        var value = !_pendingUserSettings.UpdateAutoInstall;
        // Flips auto-install. Turning it on forces auto-download on (`value || ...`), while
        // turning it off leaves auto-download as it was. Either way it clears any version whose
        // auto-install was skipped.
        SaveUserSetting(settings => settings with
        {
            UpdateAutoInstall = value,
            UpdateAutoDownload = value || settings.UpdateAutoDownload,
            UpdateAutoInstallSkippedVersion = string.Empty
        },
        "UI.Settings.Saved");
    }

    private async void SettingsUpdaterCheck_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Re-entrancy guard shared with download and install: a click while another update
        // operation runs is ignored.
        if (_updateOperationBusy)
        {
            return;
        }

        // The busy flag is set and the card rendered before the await, so the card can reflect the
        // running check. The `finally` block resets both whatever the outcome.
        _updateOperationBusy = true;
        RenderUpdaterCard();
        try
        {
            // The returned snapshot is not used here; the final `RenderUpdaterCard` call reads the
            // runtime's new state. Cancellation is swallowed without a message, while other
            // exceptions show their message in the status text.
            await _updateRuntime.CheckForUpdatesAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            SettingsUpdaterStatusText.Text = LocalizationService.Current.Format("UI.MainWindow.Erreur.inattendue.0", exception.Message);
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
        // `Progress<T>` created on the UI thread posts each report back to that thread's
        // synchronization context. This is why `ReportDownloadProgress` can touch controls
        // directly.
        var downloadProgress = new Progress<SentinelDownloadProgress>(ReportDownloadProgress);
        try
        {
            // Downloads and prepares the update with no cancellation token, so only the runtime
            // itself can end it early. A failure is shown both in the status text and in a dialog.
            await _updateRuntime.PrepareUpdateAsync(cancellationToken: default, progress: downloadProgress);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            var message = LocalizationService.Current.Format("UI.MainWindow.Erreur.inattendue.0", exception.Message);
            SettingsUpdaterStatusText.Text = message;
            UpdaterActionDialog.ShowInfo(
                this,
                LocalizationService.Current.Get("UI.MainWindow.Erreur.de.mise.a.jour"),
                message,
                LocalizationService.Current.Get("UI.MainWindow.Fermer"));
        }
        finally
        {
            // The progress bar and text are hidden and the bar reset to determinate in every case,
            // so a later download starts from a clean state.
            _updateOperationBusy = false;
            SettingsUpdaterProgressBar.Visibility = Visibility.Collapsed;
            SettingsUpdaterProgressBar.IsIndeterminate = false;
            SettingsUpdaterProgressText.Visibility = Visibility.Collapsed;
            RenderUpdaterCard();
        }
    }

    /// <summary>
    /// Receives download progress and switches the card between verifying, determinate and
    /// indeterminate display. It always makes the progress controls visible first.
    /// </summary>
    private void ReportDownloadProgress(SentinelDownloadProgress progress)
    {
        SettingsUpdaterProgressBar.Visibility = Visibility.Visible;
        SettingsUpdaterProgressText.Visibility = Visibility.Visible;

        // During verification the byte counts no longer matter, so the bar spins indeterminately
        // and the size text is cleared.
        if (progress.Phase == SentinelDownloadPhase.Verifying)
        {
            SettingsUpdaterProgressBar.IsIndeterminate = true;
            SettingsUpdaterStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Verification.du.telechargement");
            SettingsUpdaterProgressText.Text = string.Empty;
            return;
        }

        SettingsUpdaterStatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Telechargement.en.cours");

        const double megabyte = 1024.0 * 1024.0;
        var receivedMegabytes = progress.BytesReceived / megabyte;
        // A known, positive total gives a determinate bar in raw bytes. A null or zero total falls
        // through to the indeterminate branch below, which shows only the megabytes received.
        if (progress.TotalBytes is { } total && total > 0)
        {
            SettingsUpdaterProgressBar.IsIndeterminate = false;
            SettingsUpdaterProgressBar.Minimum = 0;
            SettingsUpdaterProgressBar.Maximum = total;
            SettingsUpdaterProgressBar.Value = progress.BytesReceived;
            // For example, 5,242,880 of 10,485,760 bytes gives 50 percent, with "5.0" and "10.0"
            // megabytes shown. The percentage is clamped to 0–100 so over-reporting cannot exceed
            // the bar.
            var percent = (int)Math.Clamp(progress.BytesReceived * 100 / total, 0, 100);
            var totalMegabytes = total / megabyte;
            SettingsUpdaterProgressText.Text = LocalizationService.Current.Format(
                "UI.MainWindow.0.pourcent.1.Mo.2.Mo",
                percent,
                receivedMegabytes.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                totalMegabytes.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            return;
        }

        SettingsUpdaterProgressBar.IsIndeterminate = true;
        SettingsUpdaterProgressText.Text = LocalizationService.Current.Format(
            "UI.MainWindow.0.Mo.telecharges",
            receivedMegabytes.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
    }

    private async void SettingsUpdaterInstall_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_updateOperationBusy)
        {
            return;
        }

        // Runs the install with a confirmation prompt. Only a `Failed` result is reported here;
        // cancelled, deferred or started attempts return quietly.
        var result = await TryInstallPreparedUpdateAsync(askConfirmation: true);
        if (result.Result != SentinelUpdateAttemptResult.Failed)
        {
            return;
        }

        var failureMessage = result.Message ?? string.Empty;
        SettingsUpdaterStatusText.Text = failureMessage;
        UpdaterActionDialog.ShowInfo(
            this,
            LocalizationService.Current.Get("UI.MainWindow.Erreur.de.mise.a.jour"),
            failureMessage,
            LocalizationService.Current.Get("UI.MainWindow.Fermer"));
    }

    /// <summary>
    /// Shared install path for the card button and for `RunUpdateFromDialogAsync`. `automatic`
    /// makes it defer instead of interrupting an active game-mode session. It returns `Cancelled`
    /// when nothing is prepared or the user declines.
    /// </summary>
    private async Task<SentinelUpdateInstallAttempt> TryInstallPreparedUpdateAsync(bool askConfirmation, bool automatic = false)
    {
        var runtimeSnapshot = _updateRuntime.GetSnapshot();
        // Without a prepared update the method reports `Cancelled`, not `Failed`, so the install
        // button shows no error dialog in that case.
        if (!runtimeSnapshot.IsPrepared)
        {
            return SentinelUpdateInstallAttempt.Cancelled;
        }

        var staged = _updateRuntime.GetPreparedUpdate();

        try
        {
            // The game-mode session is evaluated by `SentinelUpdateSafetyGuard` before anything is
            // changed on disk.
            var session = await _gameModeController.GetSessionAsync();
            var safety = SentinelUpdateSafetyGuard.Evaluate(session);
            if (!safety.SafeToInstall)
            {
                // Automatic installs never suspend tuning: an unsafe session just postpones them.
                if (automatic)
                {
                    return SentinelUpdateInstallAttempt.Deferred;
                }

                // For a user-driven install, tuning is suspended. The returned session is then
                // evaluated with `Active` forced to false, so the check covers the remaining
                // conditions rather than the session that was just released.
                var releaseSession = await _gameModeController.SuspendTuningForUpdateAsync();
                safety = SentinelUpdateSafetyGuard.Evaluate(releaseSession with { Active = false });
            }

            if (!safety.SafeToInstall)
            {
                // Still unsafe after suspension: the localized reason from the guard becomes the
                // failure message.
                return SentinelUpdateInstallAttempt.Failed(LocalizationService.Current.Get(safety.BlockedReasonKey));
            }
        }
        catch (Exception exception)
        {
            // Errors while reading or suspending the session defer automatic installs and fail
            // manual ones with the exception message.
            if (automatic)
            {
                return SentinelUpdateInstallAttempt.Deferred;
            }

            return SentinelUpdateInstallAttempt.Failed(LocalizationService.Current.Format("UI.MainWindow.Erreur.inattendue.0", exception.Message));
        }

        // Confirmation comes after the safety check, so the user is only asked once installation
        // can actually proceed.
        if (askConfirmation
            && !UpdaterActionDialog.ShowConfirm(
                this,
                LocalizationService.Current.Get("UI.MainWindow.Installer.la.mise.a.jour"),
                LocalizationService.Current.Format(
                    "UI.MainWindow.EldeVo.Sentinel.0.est.pret.a.etre.installe.Sentinel.va.se.fer",
                    runtimeSnapshot.AvailableVersion),
                LocalizationService.Current.Get("UI.MainWindow.Annuler"),
                LocalizationService.Current.Get("UI.MainWindow.Installer.maintenant")))
        {
            return SentinelUpdateInstallAttempt.Cancelled;
        }

        // Settings are backed up with the current version and a UTC time before the updater is
        // launched, and only after the user has agreed.
        SentinelSettingsArchive.BackupBeforeUpdate(
            SentinelSettingsLayout.Default(),
            runtimeSnapshot.CurrentVersion ?? string.Empty,
            DateTime.UtcNow);

        // The previous busy value is remembered so that a failed launch restores it exactly. On
        // success the flag stays set while the application shuts down.
        var wasBusy = _updateOperationBusy;
        _updateOperationBusy = true;
        RenderUpdaterCard();

        SentinelAtomicUpdateLaunchResult launch;
        try
        {
            // Both the app and the service version are set to the available version.
            // `userConfirmed` is true even when `askConfirmation` was false, as in the dialog path
            // where the caller already obtained consent.
            launch = await _atomicUpdateCoordinator.LaunchAtomicUpdateAsync(
                staged,
                appVersion: runtimeSnapshot.AvailableVersion ?? string.Empty,
                serviceVersion: runtimeSnapshot.AvailableVersion ?? string.Empty,
                userConfirmed: true,
                cancellationToken: default);
        }
        catch (Exception exception)
        {
            _updateOperationBusy = wasBusy;
            RenderUpdaterCard();
            return SentinelUpdateInstallAttempt.Failed(LocalizationService.Current.Format("UI.MainWindow.Erreur.inattendue.0", exception.Message));
        }

        // A launch that did not start fails with its error text, or with a fixed fallback phrase
        // when `Error` is null.
        if (!launch.Started)
        {
            _updateOperationBusy = wasBusy;
            RenderUpdaterCard();
            return SentinelUpdateInstallAttempt.Failed(
                LocalizationService.Current.Format("UI.MainWindow.Installation.impossible.0", launch.Error ?? "raison inconnue."));
        }

        // Once the atomic update has started, the whole application, including the service side
        // handled by `SentinelServiceLifecycle`, is asked to shut down so files can be replaced.
        await SentinelServiceLifecycle.RequestCompleteShutdownAsync(Application.Current);
        return SentinelUpdateInstallAttempt.Started;
    }

    /// <summary>
    /// Performs check, prepare and install in one call for a dialog that shows its own progress.
    /// The dialog's cancellation token reaches the check and download but not the install step.
    /// Failures are also written to the card's status text.
    /// </summary>
    private async Task<SentinelUpdateInstallAttempt> RunUpdateFromDialogAsync(
        IProgress<SentinelDownloadProgress> progress,
        Action reportInstalling,
        CancellationToken cancellationToken)
    {
        try
        {
            var snapshot = _updateRuntime.GetSnapshot();
            // A snapshot already at `UpdateAvailable` or `ReadyToInstall` skips the network check;
            // any other state first checks for updates.
            var needsPreparation = snapshot.State is not (
                SentinelUpdateRuntimeState.UpdateAvailable or SentinelUpdateRuntimeState.ReadyToInstall);
            if (needsPreparation)
            {
                snapshot = await _updateRuntime.CheckForUpdatesAsync(cancellationToken);
            }

            // Only an available but not yet prepared update is downloaded. A `ReadyToInstall`
            // snapshot goes straight to the prepared check.
            if (snapshot.State == SentinelUpdateRuntimeState.UpdateAvailable)
            {
                snapshot = await _updateRuntime.PrepareUpdateAsync(cancellationToken, progress);
            }

            if (!snapshot.IsPrepared)
            {
                // When the runtime gives no status message, the generic update-error text is used
                // so the failure is never shown blank.
                var failureMessage = string.IsNullOrWhiteSpace(snapshot.StatusMessage)
                    ? LocalizationService.Current.Get("UI.MainWindow.Erreur.de.mise.a.jour")
                    : snapshot.StatusMessage!;
                SettingsUpdaterStatusText.Text = failureMessage;
                return SentinelUpdateInstallAttempt.Failed(failureMessage);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation during check or download returns `Cancelled` without touching the
            // status text.
            return SentinelUpdateInstallAttempt.Cancelled;
        }
        catch (Exception exception)
        {
            var message = LocalizationService.Current.Format("UI.MainWindow.Erreur.inattendue.0", exception.Message);
            SettingsUpdaterStatusText.Text = message;
            return SentinelUpdateInstallAttempt.Failed(message);
        }

        // The caller is told installation is starting before the safety check and launch, which
        // may take time or end in shutdown.
        reportInstalling();
        // No second prompt is shown here. `automatic` keeps its default of false, so an active
        // game session is suspended rather than deferred.
        var result = await TryInstallPreparedUpdateAsync(askConfirmation: false);
        if (result.Result == SentinelUpdateAttemptResult.Failed)
        {
            SettingsUpdaterStatusText.Text = result.Message ?? string.Empty;
        }

        return result;
    }

    private async Task ApplyConfiguredStartupPageAsync()
    {
        // Settings are reloaded from storage, replacing any pending in-memory values, before the
        // startup page is chosen.
        _pendingUserSettings = _userSettingsService.Load();

        switch (_pendingUserSettings.StartupPage)
        {
            // Each case shows its page and then refreshes that page's data. Unknown or empty
            // values fall to `default`, which behaves like `Accueil`.
            case "Accueil":
                ShowPage(AppPage.Accueil);
                AccueilPage.UpdateCleaningStatus(_lastMaintenanceScan);
                await RefreshAccueilGameModeStatusAsync();
                break;
            case "Monitoring":
                // Monitoring opens at the top, not on the history section.
                await OpenMonitoringPageAsync(scrollToHistory: false);
                break;
            case "Diagnostic":
                ShowPage(AppPage.Diagnostic);
                // Diagnostic content is drawn only when a dashboard has already been loaded;
                // otherwise the page opens without it.
                if (_lastDashboard is not null)
                {
                    RenderDiagnosticPage(_lastDashboard.Diagnostic, _lastDashboard.IsServiceBacked);
                }

                break;
            case "GameMode":
                ShowPage(AppPage.GameMode);
                await RefreshGameModePageAsync(force: true);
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
        ShowPage(AppPage.Integrations);
        await RefreshIntegrationsAsync();
    }

    private async void IntegrationsRefresh_Click(object sender, RoutedEventArgs eventArgs)
    {
        await RefreshIntegrationsAsync();
    }

    private void OpenStreamDeck_Click(object sender, RoutedEventArgs eventArgs)
    {
        // The license is checked again on click, so the Pro-only message appears even if the
        // button was enabled earlier.
        if (!_licenseRuntime.CanUse(SentinelFeature.StreamDeckIntegration))
        {
            IntegrationsSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.Sentinel.Pro");
            IntegrationsSummaryText.Text = LocalizationService.Current.Get("UI.MainWindow.L.integration.Stream.Deck.est.reservee.a.Sentinel.Pro");
            return;
        }

        // Opening uses the last cached snapshot from `RefreshIntegrationsAsync`. A blank error
        // falls back to a generic "could not be launched" text.
        if (_streamDeckIntegration.TryOpenStreamDeck(_lastStreamDeckIntegration, out var error))
        {
            IntegrationsSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.ouvert");
            IntegrationsSummaryText.Text = LocalizationService.Current.Get("UI.MainWindow.Sentinel.a.transmis.la.demande.a.l.application.Stream.Deck");
            return;
        }

        IntegrationsSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Ouverture.impossible");
        IntegrationsSummaryText.Text = string.IsNullOrWhiteSpace(error)
            ? LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.n.a.pas.pu.etre.lance")
            : error;
    }

    private async Task RefreshIntegrationsAsync()
    {
        // A refresh already in progress makes further calls return at once, and the button is
        // disabled while the read runs.
        if (_integrationsBusy)
        {
            return;
        }

        _integrationsBusy = true;
        IntegrationsRefreshButton.IsEnabled = false;
        IntegrationsRefreshButton.Content = LocalizationService.Current.Get("UI.MainWindow.Verification");

        try
        {
            var snapshot = await _streamDeckIntegration.ReadAsync();
            // The snapshot is cached before rendering so `OpenStreamDeck_Click` can use it.
            _lastStreamDeckIntegration = snapshot;
            RenderStreamDeckIntegration(snapshot);
        }
        catch (Exception exception)
        {
            IntegrationsSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Verification.impossible");
            // The innermost exception's message is shown, since wrappers around the read may hide
            // the real cause.
            IntegrationsSummaryText.Text = exception.GetBaseException().Message;
        }
        finally
        {
            _integrationsBusy = false;
            IntegrationsRefreshButton.IsEnabled = true;
            // The button label is restored from the shared "refresh" key used by the history page.
            IntegrationsRefreshButton.Content = LocalizationService.Current.Get("UI.HistoryPageControl.Actualiser");
        }
    }

    /// <summary>
    /// Renders the application, plugin and IPC sections from one snapshot and then the summary.
    /// Detection is always shown, but actions depend on the license.
    /// </summary>
    private void RenderStreamDeckIntegration(StreamDeckIntegrationSnapshot snapshot)
    {
        var streamDeckAllowed = _licenseRuntime.CanUse(SentinelFeature.StreamDeckIntegration);
        // Application state has three levels: running takes precedence over installed, and
        // installed over absent. Text, color and detail all follow that order.
        StreamDeckAppStateText.Text = snapshot.ApplicationRunning
            ? LocalizationService.Current.Get("UI.MainWindow.EN.COURS")
            : (snapshot.ApplicationInstalled ? LocalizationService.Current.Get("UI.MainWindow.INSTALLE") : LocalizationService.Current.Get("UI.MainWindow.ABSENT"));
        StreamDeckAppStateText.Foreground = snapshot.ApplicationRunning
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : (snapshot.ApplicationInstalled
                ? CreateBrush(Color.FromRgb(135, 202, 255))
                : CreateBrush(Color.FromRgb(245, 196, 81)));
        StreamDeckAppDetailText.Text = snapshot.ApplicationRunning
            ? LocalizationService.Current.Get("UI.MainWindow.L.application.Stream.Deck.est.actuellement.ouverte")
            : (snapshot.ApplicationInstalled
                ? LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.est.installe.mais.n.est.pas.ouvert")
                : LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.n.a.pas.ete.detecte"));
        StreamDeckPathText.Text = string.IsNullOrWhiteSpace(snapshot.ApplicationPath)
            ? LocalizationService.Current.Get("UI.MainWindow.Chemin.non.resolu")
            : snapshot.ApplicationPath;
        // Opening Stream Deck needs both the license and a detected installation. Without the
        // license the button label names the Pro requirement instead.
        OpenStreamDeckButton.IsEnabled = streamDeckAllowed && snapshot.ApplicationInstalled;
        OpenStreamDeckButton.Content = streamDeckAllowed
            ? LocalizationService.Current.Get("UI.MainWindow.Ouvrir.Stream.Deck")
            : LocalizationService.Current.Get("UI.MainWindow.Sentinel.Pro.requis");

        StreamDeckPluginStateText.Text = snapshot.PluginInstalled
            ? LocalizationService.Current.Get("UI.MainWindow.INSTALLE")
            : LocalizationService.Current.Get("UI.MainWindow.NON.INSTALLE");
        StreamDeckPluginStateText.Foreground = snapshot.PluginInstalled
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(245, 196, 81));
        // A missing plugin version is shown as "?" rather than left blank.
        StreamDeckPluginDetailText.Text = snapshot.PluginInstalled
            ? LocalizationService.Current.Format("UI.MainWindow.com.eldevo.sentinel.v.0", snapshot.PluginVersion ?? "?")
            : LocalizationService.Current.Get("UI.MainWindow.com.eldevo.sentinel.pret.pour.la.creation");
        StreamDeckPluginPathText.Text = snapshot.PluginPath;

        StreamDeckIpcStateText.Text = snapshot.SentinelIpcAvailable
            ? LocalizationService.Current.Get("UI.MainWindow.CONNECTE")
            : LocalizationService.Current.Get("UI.MainWindow.INDISPONIBLE");
        StreamDeckIpcStateText.Foreground = snapshot.SentinelIpcAvailable
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(255, 90, 157));
        // When the IPC link is down, the snapshot's own error is preferred and the generic
        // "service unreachable" text is used only if it is blank.
        StreamDeckIpcDetailText.Text = snapshot.SentinelIpcAvailable
            ? LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.IPC.local.operationnel")
            : (string.IsNullOrWhiteSpace(snapshot.SentinelIpcError) ? LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.non.joignable") : snapshot.SentinelIpcError!);

        IntegrationsLastCheckText.Text = LocalizationService.Current.Format("UI.MainWindow.Verifie.0.HH.mm.ss", snapshot.Timestamp);

        if (!streamDeckAllowed)
        {
            IntegrationsSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.Sentinel.Pro");
            IntegrationsSummaryText.Text = LocalizationService.Current.Get("UI.MainWindow.La.detection.reste.visible.mais.l.integration.et.les.actio");
        }
        else
        {
            // Summary title: with the app and IPC both present, the plugin decides between
            // "detected" and "ready for plugin". Otherwise an installed app means the service is
            // unreachable, and a missing app means Stream Deck was not detected.
            IntegrationsSummaryTitleText.Text = snapshot.ApplicationInstalled && snapshot.SentinelIpcAvailable
                ? (snapshot.PluginInstalled ? LocalizationService.Current.Get("UI.MainWindow.Integration.Stream.Deck.detectee") : LocalizationService.Current.Get("UI.MainWindow.Pret.pour.le.plugin.EldeVo.Sentinel"))
                : (snapshot.ApplicationInstalled ? LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.non.joignable") : LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.non.detecte"));
            IntegrationsSummaryText.Text = snapshot.ApplicationInstalled && snapshot.SentinelIpcAvailable
                ? (snapshot.PluginInstalled
                    ? LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.et.le.service.Sentinel.sont.disponibles.Le.plu")
                    : LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.est.present.et.Sentinel.repond.correctement.On"))
                : (!snapshot.ApplicationInstalled
                    ? LocalizationService.Current.Get("UI.MainWindow.L.integration.restera.inactive.tant.que.Stream.Deck.n.est")
                    : LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.est.detecte.mais.le.plugin.ne.pourra.pas.lire"));
        }
    }

    /// <summary>
    /// Each navigation handler shows its page first and then awaits that page's refresh, so the
    /// page appears before its data arrives.
    /// </summary>
    private async void GameModeNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.GameMode);
        await RefreshGameModePageAsync(force: true);
    }

    private async void VentilateursNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Ventilateurs);
        await VentilateursPage.RefreshAsync();
    }

    private async void DriversNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Drivers);
        // Drivers opens without forcing a refresh, unlike the game-mode page, which always forces
        // one.
        await DriversPage.RefreshAsync(force: false);
    }

    private async void AutomationNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Automation);
        await AutomationPage.RefreshAsync(statesOnly: false);
    }

    private async void CrashJournalNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.CrashJournal);
        // The crash journal opens without a rescan, while automation refreshes more than states
        // alone.
        await CrashJournalPage.RefreshAsync(rescan: false);
    }

    private async void HealthNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Health);
        await HealthPage.RefreshAsync();
    }

    private async void RgbNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Rgb);
        await RgbPage.RefreshAsync();
    }
}
