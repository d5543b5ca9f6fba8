/*
 * Runs the Game Mode page of the main window. The page reads and changes Game Mode state through
 * `_gameModeController` and reads fan status through `_fanController`, always asynchronously. It
 * caches the last policy, automation, session and fan status in fields and renders them into text
 * blocks, brushes and buttons. The refresh, the automation toggle and the profile handlers share
 * `_gameModeBusy`: each returns early while it is set, and each that sets it clears it in
 * `finally`. `RenderGameModeSession` ends by calling `RenderGameBoostSessionState`, which reads
 * the cached fan status, so that field must be stored before a session is rendered.
 * Auto-calibration is serialized by its own `_autoCalibrationRunning` flag and only starts after a
 * confirmation dialog.
 */
#nullable enable
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Sentinel.App.Localization;
using Sentinel.Core.GameMode;
using Sentinel.Core.Ipc;
using Sentinel.Core.Licensing;

namespace Sentinel.App;

public partial class MainWindow
{
    #region GameModeRefresh

    /// <summary>
    /// Async void click handler, so every failure of the controller calls is caught inside and
    /// shown on the page instead of escaping.
    /// </summary>
    private async void GameModeToggle_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_gameModeBusy)
        {
            return;
        }

        // Inverts the cached automation state. When nothing is cached yet, the missing state
        // counts as enabled, so the first click disables. For example, a cached `Enabled=false`
        // gives `enable=true`.
        var enable = !(_lastGameModeAutomation?.Enabled ?? true);
        // The flag and the disabled button are both set before the first await, so a second click
        // during the call returns immediately.
        _gameModeBusy = true;
        GameModeToggleButton.IsEnabled = false;
        // While the call runs, the button shows the action in progress (activating or
        // deactivating) rather than a state.
        GameModeToggleButton.Content = enable
            ? LocalizationService.Current.Get("UI.MainWindow.Activation")
            : LocalizationService.Current.Get("UI.MainWindow.Desactivation");
        try
        {
            // The new automation is cached and rendered before the policy is read. If
            // `GetPolicyAsync` then fails, the toggle result is still kept.
            var automation = await _gameModeController.SetAutomationAsync(enable);
            _lastGameModeAutomation = automation;
            RenderGameModeAutomation(automation);

            // The policy is re-read after the automation change so the policy card shows what the
            // backend reports once the toggle has taken effect.
            var policy = await _gameModeController.GetPolicyAsync();
            _lastGameModePolicy = policy;
            RenderGameModePolicy(policy);
        }
        catch (Exception exception)
        {
            // This is reached whether `SetAutomationAsync` or `GetPolicyAsync` threw. In the first
            // case `_lastGameModeAutomation` still holds the state from before the click.
            GameModeServiceText.Text = LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.indisponible");
            // `GetBaseException` walks down to the innermost exception, so wrapped IPC errors show
            // their root message.
            GameModeLastSyncText.Text = exception.GetBaseException().Message;
        }
        finally
        {
            _gameModeBusy = false;
            GameModeToggleButton.IsEnabled = true;
            // Re-renders from the cache, which after a failed `SetAutomationAsync` is the
            // pre-click state, so the button label returns from its in-progress text.
            if (_lastGameModeAutomation is not null)
            {
                // The displayed state follows the backend even when the IPC call fails.
                RenderGameModeAutomation(_lastGameModeAutomation);
            }
        }
    }

    /// <summary>
    /// Reloads policy, automation, session and fan status, then renders all of them. While another
    /// operation holds `_gameModeBusy` it returns without doing anything, whether or not `force` is
    /// set.
    /// </summary>
    private async Task RefreshGameModePageAsync(bool force = false)
    {
        if (_gameModeBusy && !force)
        {
            return;
        }

        // A manual action owns the page temporarily. Periodic refreshes simply wait for now.
        if (_gameModeBusy && force)
        {
            return;
        }

        // Holding the flag during the refresh makes the toggle and profile handlers ignore clicks
        // until the reload finishes.
        _gameModeBusy = true;
        try
        {
            // The three controller calls run one after another. If any of them throws, no cache
            // field is updated, so the page keeps rendering from the previous snapshot.
            var policy = await _gameModeController.GetPolicyAsync();
            var automation = await _gameModeController.GetAutomationAsync();
            var session = await _gameModeController.GetSessionAsync();
            FanGameBoostModeStatus? fanStatus = null;
            // A fan controller failure is swallowed on purpose. `fanStatus` stays null, which
            // `RenderGameBoostSessionState` shows as automatic fan management being unavailable,
            // while the rest of the page still refreshes.
            try
            {
                fanStatus = await _fanController.GetModeAsync();
            }
            catch
            {
            }

            // Stored before `RenderGameModeSession` because that method ends in
            // `RenderGameBoostSessionState`, which reads `_lastFanModeStatus`.
            _lastFanModeStatus = fanStatus;
            _lastGameModePolicy = policy;
            _lastGameModeAutomation = automation;
            _lastGameModeSession = session;
            RenderGameModePolicy(policy);
            RenderGameModeAutomation(automation);
            RenderGameModeSession(session);
        }
        catch (Exception exception)
        {
            GameModeServiceText.Text = LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.indisponible");
            GameModeLastSyncText.Text = exception.GetBaseException().Message;
            // Neutral placeholder so the state text does not keep showing a value that may be
            // stale.
            GameModeStateText.Text = "--";
        }
        finally
        {
        // Only the flag is released here, because the refresh never disabled any control.
        _gameModeBusy = false;
        }
    }

    /// <summary>
    /// Also writes `_lastGameModeSession`, so the profile handlers always toggle from the session
    /// that is currently shown. An inactive session collapses the detail rows, disables the profile
    /// buttons and resets their labels to the AUTO/enabled defaults.
    /// </summary>
    private void RenderGameModeSession(GameModeSessionStatus session)
    {
        _lastGameModeSession = session;
        if (session.Active)
        {
            // The label is chosen in this order: suspended automation first, then auto-activation,
            // then plain active. For example, `Active=true`, `AutomationSuspended=false` and
            // `AutoActivatedGameMode=true` give "AUTO".
            GameModeSessionStateText.Text = session.AutomationSuspended
                ? LocalizationService.Current.Get("UI.MainWindow.DETECTE")
                : session.AutoActivatedGameMode ? "AUTO" : LocalizationService.Current.Get("UI.SentinelLicenseRuntime.ACTIF");
            GameModeSessionStateText.Foreground = session.AutomationSuspended
                ? CreateBrush(Color.FromRgb(185, 189, 202))
                : CreateBrush(Color.FromRgb(109, 215, 168));
            // The game name falls back from a non-blank `DisplayName` to `ExecutableName`, then to
            // a generic detected-game text.
            var gameDisplayName = !string.IsNullOrWhiteSpace(session.DisplayName)
                ? session.DisplayName
                : session.ExecutableName ?? LocalizationService.Current.Get("UI.MainWindow.Jeu.detecte");
            GameModeDetectedGameText.Text = gameDisplayName;

            // `"--"` marks a missing priority and is compared against in the nested choice below.
            var gamePriority = string.IsNullOrWhiteSpace(session.GamePriority.ActivePriority)
                ? "--"
                : session.GamePriority.ActivePriority;
            GameModeGamePriorityText.Visibility = Visibility.Visible;
            GameModeSessionMetricsText.Visibility = Visibility.Visible;
            GameModeProfileActionsPanel.Visibility = Visibility.Visible;
            // The priority text follows this precedence: suspended, then already optimized, then
            // waiting (no active priority yet), then the formatted priority. For example, a
            // non-suspended, unoptimized session with `ActivePriority="High"` shows the formatted
            // text with "High".
            GameModeGamePriorityText.Text = session.AutomationSuspended
                ? LocalizationService.Current.Get("UI.MainWindow.Optimisation.du.jeu.suspendue")
                : session.GamePriority.Optimized
                    ? LocalizationService.Current.Get("UI.MainWindow.Priorite.du.jeu.optimisee")
                    : gamePriority == "--"
                        ? LocalizationService.Current.Get("UI.MainWindow.Priorite.du.jeu.en.attente")
                        : LocalizationService.Current.Format("UI.MainWindow.Priorite.du.jeu.0", gamePriority);
            GameModeGamePriorityText.Foreground = session.GamePriority.Optimized && !session.AutomationSuspended
                ? CreateBrush(Color.FromRgb(109, 215, 168))
                : CreateBrush(Color.FromRgb(185, 189, 202));
            GameModeSessionMetricsText.Text = FormatGameModeMetrics(session.Current);
            // All four profile buttons are enabled only when a profile exists. With a null profile
            // they keep whatever labels they had before.
            GameModePriorityProfileButton.IsEnabled = session.Profile is not null;
            GameModeBackgroundProfileButton.IsEnabled = session.Profile is not null;
            GameModeFanProfileButton.IsEnabled = session.Profile is not null;
            GameModeTuningProfileButton.IsEnabled = session.Profile is not null;
            if (session.Profile is not null)
            {
                GameModeFanProfileButton.Content = LocalizationService.Current.Get(session.Profile.ApplyFanBoost
                    ? "UI.GameMode.Profile.FanAuto"
                    : "UI.GameMode.Profile.FanOff");
                GameModeTuningProfileButton.Content = LocalizationService.Current.Get(session.Profile.ApplyHardwareTuning
                    ? "UI.GameMode.Profile.TuningAuto"
                    : "UI.GameMode.Profile.TuningOff");
                GameModePriorityProfileButton.Content = session.Profile.OptimizeGamePriority
                    ? LocalizationService.Current.Get("UI.MainWindow.Priorite.jeu.AUTO")
                    : LocalizationService.Current.Get("UI.MainWindow.Priorite.jeu.OFF");
                GameModeBackgroundProfileButton.Content = session.Profile.TrackHeavyBackgroundProcesses
                    ? LocalizationService.Current.Get("UI.MainWindow.Analyse.arriere.plan.ACTIVEE")
                    : LocalizationService.Current.Get("UI.MainWindow.Analyse.arriere.plan.OFF");
            }
            // Called even when `Profile` is null, so the formatter receives a possibly null
            // profile.
            GameModeHeavyProcessesText.Text = FormatGameModeHeavyProcesses(session.Current, session.Profile);
        }
        else
        {
            GameModeSessionStateText.Text = LocalizationService.Current.Get("UI.MainWindow.EN.ATTENTE");
            GameModeSessionStateText.Foreground = CreateBrush(Color.FromRgb(185, 189, 202));
            GameModeDetectedGameText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucun.jeu.detecte");
            GameModeGamePriorityText.Visibility = Visibility.Collapsed;
            GameModeSessionMetricsText.Visibility = Visibility.Collapsed;
            GameModeProfileActionsPanel.Visibility = Visibility.Collapsed;
            GameModePriorityProfileButton.IsEnabled = false;
            GameModeBackgroundProfileButton.IsEnabled = false;
            GameModeFanProfileButton.IsEnabled = false;
            GameModeTuningProfileButton.IsEnabled = false;
            GameModeFanProfileButton.Content = LocalizationService.Current.Get("UI.GameMode.Profile.FanAuto");
            GameModeTuningProfileButton.Content = LocalizationService.Current.Get("UI.GameMode.Profile.TuningAuto");
            GameModePriorityProfileButton.Content = LocalizationService.Current.Get("UI.MainWindow.Priorite.jeu.AUTO");
            GameModeBackgroundProfileButton.Content = LocalizationService.Current.Get("UI.MainWindow.Analyse.arriere.plan.ACTIVEE");
            GameModeHeavyProcessesText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucune.analyse.active");
        }

        // Runs for both active and inactive sessions, so GameBoost state and the last-session
        // recap stay current after a game exits.
        RenderGameBoostSessionState(session);
        GameModeLastSessionText.Text = FormatGameModeLastSession(session.LastReport);
        GameModeRecapCard.SetReport(session.LastReport);
    }

    /// <summary>
    /// Renders the GameBoost hardware state and the fan line. Each depends on its own license check
    /// and is evaluated independently.
    /// </summary>
    private void RenderGameBoostSessionState(GameModeSessionStatus session)
    {
        // Hardware GameBoost needs either of the two GPU features, while the fan control check
        // below requires both of its features.
        var hardwareEntitled = _licenseRuntime.CanUse(SentinelFeature.VolatileGpuLimit)
            || _licenseRuntime.CanUse(SentinelFeature.GpuMaximumBoost);

        // An active session uses its live tuning. An inactive one prefers the last report's tuning
        // and falls back to `session.Tuning` when there is no report.
        var tuning = session.Active ? session.Tuning : session.LastReport?.Tuning ?? session.Tuning;
        // `applied` and `unavailable` both need an active, non-suspended session and differ only
        // on `tuning.Applied`. `restoreDue` needs an inactive session whose restore was attempted
        // but not confirmed, so at most one of the three is true.
        var applied = session.Active && !session.AutomationSuspended && tuning.Requested && tuning.Applied;
        var restoreDue = !session.Active && tuning.Requested && tuning.RestoreAttempted && !tuning.Restored;
        var unavailable = session.Active && !session.AutomationSuspended && tuning.Requested && !tuning.Applied;
        if (!hardwareEntitled)
        {
            GameModeGameBoostStateText.Text = "PRO";
            GameModeGameBoostStateText.Foreground = CreateBrush(Color.FromRgb(135, 202, 255));
            GameModeTuningProviderText.Text = LocalizationService.Current.Get("UI.MainWindow.GameBoost.materiel.reserve.a.Sentinel.Pro");
            GameModeTuningReasonText.Text = LocalizationService.Current.Get("UI.MainWindow.Le.Mode.Jeu.logiciel.reste.disponible.dans.Sentinel.Free");
        }
        else
        {
            var hasValidatedValues = GameBoostTuningPresentation.HasAnyValidatedValue(session.GpuTuningSnapshot);
            // Ready means there is no other condition to report and the GPU snapshot holds at
            // least one validated value to display.
            var ready = !applied && !restoreDue && !unavailable && !session.AutomationSuspended && hasValidatedValues;
            // The precedence is applied, then restore due, then unavailable, then ready, and
            // otherwise disabled. The first true condition sets the label and colour.
            if (applied)
            {
                GameModeGameBoostStateText.Text = LocalizationService.Current.Get("UI.MainWindow.ACTIVE");
                GameModeGameBoostStateText.Foreground = CreateBrush(Color.FromRgb(109, 215, 168));
            }
            else if (restoreDue)
            {
                GameModeGameBoostStateText.Text = LocalizationService.Current.Get("UI.MainWindow.A.VERIFIER");
                GameModeGameBoostStateText.Foreground = CreateBrush(Color.FromRgb(255, 179, 87));
            }
            else if (unavailable)
            {
                GameModeGameBoostStateText.Text = LocalizationService.Current.Get("UI.MainWindow.INDISPONIBLE");
                GameModeGameBoostStateText.Foreground = CreateBrush(Color.FromRgb(255, 179, 87));
            }
            else if (ready)
            {
                GameModeGameBoostStateText.Text = LocalizationService.Current.Get("UI.MainWindow.PRET");
                GameModeGameBoostStateText.Foreground = CreateBrush(Color.FromRgb(135, 202, 255));
            }
            else
            {
                GameModeGameBoostStateText.Text = LocalizationService.Current.Get("UI.MainWindow.DESACTIVE");
                GameModeGameBoostStateText.Foreground = CreateBrush(Color.FromRgb(185, 189, 202));
            }

            // The provider line uses its own precedence, which checks suspension before readiness.
            // A suspended session that is neither applied nor restore-due gets the suspended
            // message.
            GameModeTuningProviderText.Text = applied
                ? hasValidatedValues
                    ? LocalizationService.Current.Get("UI.MainWindow.Optimisation.appliquee")
                    : LocalizationService.Current.Get("UI.MainWindow.Profil.GameBoost.actif")
                : restoreDue
                    ? LocalizationService.Current.Get("UI.MainWindow.Verification.requise.avant.la.prochaine.activation")
                    : session.AutomationSuspended
                        ? LocalizationService.Current.Get("UI.MainWindow.GameBoost.suspendu.par.le.Mode.Jeu.automatique")
                        : ready
                            ? LocalizationService.Current.Get("UI.MainWindow.Profil.materiel")
                            : LocalizationService.Current.Get("UI.MainWindow.GameBoost.pret.pour.le.prochain.jeu");
            // The validated GPU values are listed both while applied and while ready. Without
            // validated values, the applied case shows a generic monitored message.
            GameModeTuningReasonText.Text = applied
                ? hasValidatedValues
                    ? GameBoostTuningPresentation.FormatLines(session.GpuTuningSnapshot)
                    : LocalizationService.Current.Get("UI.MainWindow.Optimisation.materielle.appliquee.et.surveillee")
                : restoreDue
                    ? LocalizationService.Current.Get("UI.MainWindow.La.derniere.restauration.materielle.doit.etre.verifiee")
                    : unavailable
                        ? LocalizationService.Current.Get("UI.MainWindow.GameBoost.n.a.pas.pu.etre.active.pour.cette.session")
                        : ready
                            ? GameBoostTuningPresentation.FormatLines(session.GpuTuningSnapshot)
                            : LocalizationService.Current.Get("UI.MainWindow.Aucune.optimisation.materielle.active");
        }

        var fanEntitled = _licenseRuntime.CanUse(SentinelFeature.FanCurveControl)
            && _licenseRuntime.CanUse(SentinelFeature.FanCurveEditing);
        if (!fanEntitled)
        {
            GameModeFanModeText.Text = LocalizationService.Current.Get("UI.MainWindow.Ventilateurs.controle.avance.reserve.a.Sentinel.Pro");
            GameModeFanModeText.Foreground = CreateBrush(Color.FromRgb(135, 202, 255));
        }
        else if (_lastFanModeStatus is { } fanStatus)
        {
            GameModeFanModeText.Text = fanStatus.GameSessionActive
                ? LocalizationService.Current.Get("UI.MainWindow.Ventilateurs.optimisation.automatique.active")
                : LocalizationService.Current.Get("UI.MainWindow.Ventilateurs.gestion.automatique.prete");
            GameModeFanModeText.Foreground = fanStatus.GameSessionActive
                ? CreateBrush(Color.FromRgb(109, 215, 168))
                : CreateBrush(Color.FromRgb(201, 204, 213));
        }
        else
        {
            GameModeFanModeText.Text = LocalizationService.Current.Get("UI.MainWindow.Ventilateurs.gestion.automatique.indisponible");
            GameModeFanModeText.Foreground = CreateBrush(Color.FromRgb(185, 189, 202));
        }
    }

    /// <summary>
    /// Each of the four profile handlers flips exactly one setting of the shown profile and sends
    /// the current values for the two base settings. The priority and background handlers leave the
    /// fan and tuning arguments null.
    /// </summary>
    private async void GameModePriorityProfile_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_gameModeBusy || _lastGameModeSession?.Profile is null)
        {
            return;
        }

        await UpdateActiveGameModeProfileAsync(
            optimizeGamePriority: !_lastGameModeSession.Profile.OptimizeGamePriority,
            trackHeavyBackgroundProcesses: _lastGameModeSession.Profile.TrackHeavyBackgroundProcesses);
    }

    private async void GameModeBackgroundProfile_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_gameModeBusy || _lastGameModeSession?.Profile is null)
        {
            return;
        }

        await UpdateActiveGameModeProfileAsync(
            optimizeGamePriority: _lastGameModeSession.Profile.OptimizeGamePriority,
            trackHeavyBackgroundProcesses: !_lastGameModeSession.Profile.TrackHeavyBackgroundProcesses);
    }

    private async void GameModeFanProfile_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_gameModeBusy || _lastGameModeSession?.Profile is null)
        {
            return;
        }

        await UpdateActiveGameModeProfileAsync(
            optimizeGamePriority: _lastGameModeSession.Profile.OptimizeGamePriority,
            trackHeavyBackgroundProcesses: _lastGameModeSession.Profile.TrackHeavyBackgroundProcesses,
            applyFanBoost: !_lastGameModeSession.Profile.ApplyFanBoost);
    }

    private async void GameModeTuningProfile_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_gameModeBusy || _lastGameModeSession?.Profile is null)
        {
            return;
        }

        await UpdateActiveGameModeProfileAsync(
            optimizeGamePriority: _lastGameModeSession.Profile.OptimizeGamePriority,
            trackHeavyBackgroundProcesses: _lastGameModeSession.Profile.TrackHeavyBackgroundProcesses,
            applyHardwareTuning: !_lastGameModeSession.Profile.ApplyHardwareTuning);
    }

    /// <summary>
    /// Disables the four profile buttons for the duration of the call, sends the profile change,
    /// and renders the session the controller returns.
    /// </summary>
    private async Task UpdateActiveGameModeProfileAsync(
        bool optimizeGamePriority,
        bool trackHeavyBackgroundProcesses,
        bool? applyFanBoost = null,
        bool? applyHardwareTuning = null)
    {
        _gameModeBusy = true;
        GameModePriorityProfileButton.IsEnabled = false;
        GameModeBackgroundProfileButton.IsEnabled = false;
        GameModeFanProfileButton.IsEnabled = false;
        GameModeTuningProfileButton.IsEnabled = false;
        try
        {
            var session = await _gameModeController.SetActiveProfileAsync(
                optimizeGamePriority,
                trackHeavyBackgroundProcesses,
                default,
                applyFanBoost,
                applyHardwareTuning);
            // Caching the returned session makes the next toggle start from the backend's answer
            // rather than from the pre-click profile.
            _lastGameModeSession = session;
            RenderGameModeSession(session);
        }
        catch (Exception exception)
        {
            // Made visible because inactive rendering collapses this line, and it is reused here
            // as the error line.
            GameModeGamePriorityText.Visibility = Visibility.Visible;
            GameModeGamePriorityText.Text = LocalizationService.Current.Format("UI.MainWindow.Modification.indisponible.0", exception.GetBaseException().Message);
            GameModeGamePriorityText.Foreground = CreateBrush(Color.FromRgb(255, 179, 87));
        }
        finally
        {
            _gameModeBusy = false;
            // Reads the cached session, which after a failure is still the pre-click one. The
            // buttons are enabled only for an active session with a profile, which overrides the
            // profile-only rule in `RenderGameModeSession`.
            var hasActiveProfile = _lastGameModeSession?.Active == true && _lastGameModeSession.Profile is not null;
            GameModePriorityProfileButton.IsEnabled = hasActiveProfile;
            GameModeBackgroundProfileButton.IsEnabled = hasActiveProfile;
            GameModeFanProfileButton.IsEnabled = hasActiveProfile;
            GameModeTuningProfileButton.IsEnabled = hasActiveProfile;
        }
    }

    /// <summary>
    /// Not guarded by `_gameModeBusy`. It only checks that no calibration is already running, and
    /// nothing changes unless the user confirms the destructive-style dialog.
    /// </summary>
    private async void GameModeAutoCalibrationStart_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_autoCalibrationRunning)
        {
            return;
        }

        // The language is resolved once so the title, body and both button texts of the dialog
        // match.
        var uiLanguage = AutoCalibrationPresentation.ResolveActiveLanguage();
        var confirmed = await ShowMaintenanceDialogAsync(
            AutoCalibrationPresentation.AutoCalibrationWarningTitle(uiLanguage),
            AutoCalibrationPresentation.AutoCalibrationWarningBody(uiLanguage),
            AutoCalibrationPresentation.AutoCalibrationContinueButtonText(uiLanguage),
            destructive: true,
            icon: "⚠",
            showCancel: true,
            cancelText: AutoCalibrationPresentation.AutoCalibrationCancelButtonText(uiLanguage));
        if (!confirmed)
        {
            return;
        }

        // Clears the cancel request and both ids before the run, so `RunAutoCalibrationAsync` and
        // the cancel button never see values from a previous calibration.
        _autoCalibrationRunning = true;
        _autoCalibrationCancelRequested = false;
        _autoCalibrationId = null;
        _autoCalibrationBaselineSessionId = null;
        GameModeAutoCalibrationStartButton.IsEnabled = false;
        GameModeAutoCalibrationCancelButton.IsEnabled = true;
        GameModeResetGameBoostProfileButton.IsEnabled = false;
        GameModeAutoCalibrationResultText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucune.calibration.lancee.pour.l.instant");
        // The progress is reset, then advanced straight to the preparation percentage, and the
        // elapsed timer starts before the run begins.
        ResetAutoCalibrationProgress();
        SetAutoCalibrationProgress(AutoCalibrationPresentation.PreparationActivePercent);
        StartAutoCalibrationElapsedTimer();

        try
        {
            // The `finally` block resets the flag and ids and restores the buttons whether the run
            // completes or throws.
            await RunAutoCalibrationAsync();
        }
        finally
        {
            _autoCalibrationRunning = false;
            _autoCalibrationId = null;
            _autoCalibrationBaselineSessionId = null;
            GameModeAutoCalibrationStartButton.IsEnabled = true;
            GameModeAutoCalibrationCancelButton.IsEnabled = false;
            GameModeResetGameBoostProfileButton.IsEnabled = true;
        }
    }
    #endregion
}
