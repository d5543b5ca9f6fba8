/*
 * Runs the GameBoost auto-calibration workflow from the main window and turns Game Mode data into
 * localized text and colored brushes. RunAutoCalibrationAsync takes a controller through baseline
 * start, polling every 2 s, preview, user confirmation, calibration start and polling every 3 s,
 * then hands the final result to FinishAutoCalibrationRunAsync. Cancellation is cooperative: the
 * cancel handler only raises _autoCalibrationCancelRequested, and the run checks it between steps.
 * Progress passes through the _autoCalibrationProgressHighWaterMark field and is reset to zero on
 * each exit path of the run. The static helpers format session metrics, heavy processes and the
 * last session report, and the render methods apply policy and automation state.
 */
using Sentinel.App.Localization;
using Sentinel.Core;
using Sentinel.Core.GameMode;
using Sentinel.Core.PerformanceLab;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Sentinel.App;

public partial class MainWindow
{
    /// <summary>
    /// Does nothing while a calibration is running. Otherwise it asks for a destructive
    /// confirmation, calls the controller and reports the outcome in a second dialog. A failure
    /// shows the controller's Error when present and its Reason otherwise.
    /// </summary>
    private async void GameModeResetGameBoostProfile_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_autoCalibrationRunning)
        {
            return;
        }

        var localization = LocalizationService.Current;
        var title = localization.Get("UI.MainWindow.Reinitialiser.GameBoost.Titre");
        var confirmed = await ShowMaintenanceDialogAsync(
            title: title,
            body: localization.Get("UI.MainWindow.Reinitialiser.GameBoost.Confirmation"),
            primaryText: localization.Get("UI.MainWindow.Reinitialiser.GameBoost.Confirmer"),
            destructive: true,
            icon: "⚠",
            showCancel: true,
            cancelText: localization.Get("UI.MainWindow.Annuler"));
        if (!confirmed)
        {
            return;
        }

        // The button stays disabled across the awaited controller call, so a second click cannot
        // start a parallel reset.
        GameModeResetGameBoostProfileButton.IsEnabled = false;
        try
        {
            var result = await _autoCalibrationController.ResetGameBoostProfileAsync();
            if (result.Success)
            {
                await ShowMaintenanceDialogAsync(
                    title: title,
                    body: localization.Get("UI.MainWindow.Reinitialiser.GameBoost.Reussi"),
                    primaryText: localization.Get("UI.MainWindow.Fermer"),
                    destructive: false,
                    showCancel: false,
                    icon: "✅");
            }
            else
            {
                await ShowMaintenanceDialogAsync(
                    title: title, body: localization.Format("UI.MainWindow.Reinitialiser.GameBoost.Echec", result.Error ?? result.Reason),
                    primaryText: localization.Get("UI.MainWindow.Fermer"),
                    destructive: false,
                    showCancel: false,
                    icon: "!");
            }
        }
        catch (Exception exception)
        {
            // GetBaseException unwraps wrapped exceptions, so the dialog shows the innermost
            // message rather than a generic wrapper text.
            await ShowMaintenanceDialogAsync(
                title: title, body: localization.Format("UI.MainWindow.Reinitialiser.GameBoost.Echec", exception.GetBaseException().Message),
                primaryText: localization.Get("UI.MainWindow.Fermer"),
                destructive: false,
                showCancel: false,
                icon: "!");
        }
        finally
        {
            // The button is re-enabled only if no calibration is running. A run that started while
            // the reset was awaited therefore keeps it disabled.
            GameModeResetGameBoostProfileButton.IsEnabled = !_autoCalibrationRunning;
        }
    }

    /// <summary>
    /// Only records the request. RunAutoCalibrationAsync acts on it at its next check, which can
    /// come up to one poll delay (2 s or 3 s) later. Disabling the button makes repeat clicks
    /// harmless, and the status keeps the running color because the run has not stopped yet.
    /// </summary>
    private void GameModeAutoCalibrationCancel_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (!_autoCalibrationRunning)
        {
            return;
        }

        _autoCalibrationCancelRequested = true;
        GameModeAutoCalibrationCancelButton.IsEnabled = false;
        SetAutoCalibrationStatus(LocalizationService.Current.Get("UI.MainWindow.ANNULATION.EN.COURS"), running: true);
    }

    /// <summary>
    /// Each refusal or cancellation writes a non-running status and resets the progress before it
    /// returns. Any exception also stops the elapsed timer. The baseline session id, the preview
    /// challenge and the calibration id are each taken from one step and passed to the next, so the
    /// steps cannot be reordered.
    /// </summary>
    private async Task RunAutoCalibrationAsync()
    {
        try
        {
            SetAutoCalibrationStatus(AutoCalibrationPresentation.UserPhasePreparation, running: true);
            var baseline = await _autoCalibrationController.StartBaselineAsync(AutoCalibrationBaselineSeconds);
            // A blank SessionId counts as a refusal, because every later baseline call (poll,
            // cancel, preview) is keyed on it.
            if (!baseline.Success || string.IsNullOrWhiteSpace(baseline.SessionId))
            {
                SetAutoCalibrationStatus(LocalizationService.Current.Format("UI.MainWindow.BASELINE.REFUSEE.0", baseline.Reason), running: false);
                ResetAutoCalibrationProgress();
                return;
            }

            // Kept in a field so that the cancel, poll and preview calls below all use the same
            // session.
            _autoCalibrationBaselineSessionId = baseline.SessionId;
            GameModeAutoCalibrationLoadText.Text = LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Charge.GPU.mesure.en.cours");
            GameModeAutoCalibrationSubtitleText.Text = baseline.IsRecalibration
                ? LocalizationService.Current.Get("UI.MainWindow.Recalibration.du.profil.GameBoost.existant")
                : LocalizationService.Current.Get("UI.MainWindow.Premiere.calibration.GameBoost");
            // The loop starts from the start response itself. If the baseline is already not
            // Running, polling is skipped and the completion check below decides directly.
            var orchestration = baseline;
            while (orchestration.Status == PerformanceLabOrchestrationStatus.Running)
            {
                // The flag is checked before each delay, so a cancellation tells the controller to
                // drop the baseline session before this method returns.
                if (_autoCalibrationCancelRequested)
                {
                    await _autoCalibrationController.CancelBaselineAsync(_autoCalibrationBaselineSessionId);
                    SetAutoCalibrationStatus(LocalizationService.Current.Get("UI.MainWindow.ANNULEE.baseline.aucune.ecriture.materielle"), running: false);
                    ResetAutoCalibrationProgress();
                    return;
                }

                // A fixed 2 s gap between baseline polls. This is also the longest wait before a
                // cancel request is noticed in this phase.
                await Task.Delay(TimeSpan.FromSeconds(2d));
                orchestration = await _autoCalibrationController.PollBaselineAsync(_autoCalibrationBaselineSessionId);
                SetAutoCalibrationStatus(AutoCalibrationPresentation.UserPhaseBaseline, running: true);
                // Progress comes from observed versus required samples. It goes through the
                // high-water mark, so a poll that reports fewer samples cannot lower the bar.
                SetAutoCalibrationProgress(AutoCalibrationPresentation.BaselineProgressPercent(
                    orchestration.ObservedSampleCount,
                    orchestration.RequiredSampleCount));
            }

            // Any status other than Running that is not Completed ends the run here, with the
            // orchestration's own reason.
            if (orchestration.Status != PerformanceLabOrchestrationStatus.Completed)
            {
                SetAutoCalibrationStatus(LocalizationService.Current.Format("UI.MainWindow.BASELINE.NON.VERIFIEE.0", orchestration.Reason), running: false);
                ResetAutoCalibrationProgress();
                return;
            }

            // Once the baseline is verified, the bar jumps to the baseline ceiling before the
            // preview starts.
            SetAutoCalibrationProgress(AutoCalibrationPresentation.BaselineHighPercent);
            // A cancel that arrives after the baseline completed needs no controller call. The run
            // just stops before asking for a preview.
            if (_autoCalibrationCancelRequested)
            {
                SetAutoCalibrationStatus(LocalizationService.Current.Get("UI.MainWindow.ANNULEE.baseline.verifiee.aucune.ecriture.materielle"), running: false);
                ResetAutoCalibrationProgress();
                return;
            }

            SetAutoCalibrationStatus(AutoCalibrationPresentation.UserPhasePreparation, running: true);
            // The preview is built from the verified baseline session and the search-step and
            // final-validation durations.
            var preview = await _autoCalibrationController.PreviewAsync(
                _autoCalibrationBaselineSessionId,
                AutoCalibrationSearchStepSeconds,
                AutoCalibrationFinalValidationSeconds);
            // Both ChallengeId and ConfirmationText must be present, because StartAsync below
            // needs the pair.
            if (!preview.Success || preview.ChallengeId is null || preview.ConfirmationText is null)
            {
                SetAutoCalibrationStatus(LocalizationService.Current.Format("UI.MainWindow.PREVIEW.REFUSEE.0", preview.Reason), running: false);
                ResetAutoCalibrationProgress();
                return;
            }

            if (_autoCalibrationCancelRequested)
            {
                SetAutoCalibrationStatus(LocalizationService.Current.Get("UI.MainWindow.ANNULEE.avant.confirmation.Aucune.ecriture.materielle"), running: false);
                ResetAutoCalibrationProgress();
                return;
            }

            GameModeAutoCalibrationSubtitleText.Text = baseline.IsRecalibration
                ? LocalizationService.Current.Get("UI.MainWindow.Recalibration.du.profil.GameBoost.existant")
                : LocalizationService.Current.Get("UI.MainWindow.Premiere.calibration.GameBoost");
            // The dialog title and body depend on IsRecalibration from the initial baseline
            // response, not on later poll results.
            var confirmation = baseline.IsRecalibration
                ? LocalizationService.Current.Get("UI.MainWindow.Le.tuning.GameBoost.actuellement.valide.reste.actif.pendan")
                : LocalizationService.Current.Get("UI.MainWindow.Premiere.calibration.GameBoost.sur.ce.materiel");
            // Declining the dialog ends the run before StartAsync, so nothing is started on the
            // controller side.
            var confirmed = await ShowMaintenanceDialogAsync(
                title: baseline.IsRecalibration ? LocalizationService.Current.Get("UI.MainWindow.Recalibration.GameBoost") : LocalizationService.Current.Get("UI.MainWindow.Auto.calibration.GameBoost"),
                body: confirmation,
                primaryText: LocalizationService.Current.Get("UI.MainWindow.Confirmer"),
                destructive: true,
                showCancel: true,
                icon: "⚙");
            if (!confirmed)
            {
                SetAutoCalibrationStatus(LocalizationService.Current.Get("UI.MainWindow.ANNULEE.confirmation.refusee"), running: false);
                ResetAutoCalibrationProgress();
                return;
            }

            // The preview's challenge id and confirmation text are sent back unchanged, tying the
            // start to the preview the user just confirmed.
            var result = await _autoCalibrationController.StartAsync(preview.ChallengeId, preview.ConfirmationText);
            if (!result.Success || string.IsNullOrWhiteSpace(result.CalibrationId))
            {
                SetAutoCalibrationStatus(LocalizationService.Current.Format("UI.MainWindow.CALIBRATION.NON.DEMARREE.0", result.Reason), running: false);
                ResetAutoCalibrationProgress();
                return;
            }

            // Stored for the poll, cancel and promote calls, including PromoteAsync inside
            // FinishAutoCalibrationRunAsync.
            _autoCalibrationId = result.CalibrationId;
            // The start response is rendered at once. If it is already terminal, the loop below is
            // skipped and the run finishes directly.
            RenderAutoCalibrationResult(result);
            while (result.Status == PerformanceLabAutoCalibrationStatus.Running)
            {
                if (_autoCalibrationCancelRequested)
                {
                    // The cancel response goes through the normal finish path. Its status decides
                    // whether promotion happens, and only Completed promotes.
                    result = await _autoCalibrationController.CancelAsync(_autoCalibrationId);
                    await FinishAutoCalibrationRunAsync(result);
                    return;
                }

                // Calibration polls are 3 s apart, which is also the longest wait before a cancel
                // request is noticed in this phase.
                await Task.Delay(TimeSpan.FromSeconds(3d));
                result = await _autoCalibrationController.PollAsync(_autoCalibrationId);
                RenderAutoCalibrationResult(result);
            }

            await FinishAutoCalibrationRunAsync(result);
        }
        catch (Exception exception)
        {
            // Only the base exception message is shown. The timer is stopped here as well, because
            // the finish path that normally stops it may not have been reached.
            SetAutoCalibrationStatus(LocalizationService.Current.Format("UI.MainWindow.ERREUR.0", exception.GetBaseException().Message), running: false);
            ResetAutoCalibrationProgress();
            StopAndResetAutoCalibrationElapsedTimer();
        }
    }

    /// <summary>
    /// Terminal UI for completed/stopped/failed runs and promote attempts when validated.
    /// </summary>
    private async Task FinishAutoCalibrationRunAsync(PerformanceLabAutoCalibrationResult result)
    {
        // The terminal status and restoration text are shown first, so they are visible while the
        // result dialog is open.
        RenderAutoCalibrationTerminalResult(result);
        // Promotion requires a Completed status and a non-blank calibration id. The summary dialog
        // follows the PromoteAsync call without checking what it returns.
        if (result.Status == PerformanceLabAutoCalibrationStatus.Completed
            && !string.IsNullOrWhiteSpace(_autoCalibrationId))
        {
            await _autoCalibrationController.PromoteAsync(_autoCalibrationId);
            // The first result for each control supplies the reference value. If no result exists
            // for that control, null is passed to the dialog body.
            var gpuReference = result.Results
                .FirstOrDefault(controlResult => controlResult.Control == PerformanceLabCandidateControl.Gpu)?
                .RetainedValue;
            var vramReference = result.Results
                .FirstOrDefault(controlResult => controlResult.Control == PerformanceLabCandidateControl.Vram)?
                .RetainedValue;
            // The language is resolved once, so the title, body and button text of the dialog
            // share it.
            var activeLanguage = AutoCalibrationPresentation.ResolveActiveLanguage();
            await ShowMaintenanceDialogAsync(
                title: AutoCalibrationPresentation.AutoCalibrationResultTitle(activeLanguage),
                body: AutoCalibrationPresentation.AutoCalibrationResultBody(
                    activeLanguage,
                    gpuReference,
                    vramReference),
                primaryText: AutoCalibrationPresentation.AutoCalibrationResultFinishButtonText(activeLanguage),
                destructive: false,
                showCancel: false,
                icon: "✅");
        }

        // Whatever the status, the panel then returns to idle: progress zero, timer stopped and
        // idle labels and texts restored.
        ResetAutoCalibrationProgress();
        StopAndResetAutoCalibrationElapsedTimer();
        SetAutoCalibrationStatus(AutoCalibrationPresentation.UserStatusIdle, running: false);
        GameModeAutoCalibrationSubtitleText.Text = AutoCalibrationPresentation.IdleReadySubtitle;
        GameModeAutoCalibrationLoadText.Text = AutoCalibrationPresentation.IdleLoadText;
        GameModeAutoCalibrationResultText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucune.calibration.lancee.pour.l.instant");
    }

    /// <summary>
    /// The running state uses amber (255, 179, 87) and the idle or terminal state uses grey (185,
    /// 189, 202). The same status field therefore signals both the text and whether work is in
    /// progress.
    /// </summary>
    private void SetAutoCalibrationStatus(string statusText, bool running)
    {
        GameModeAutoCalibrationStatusText.Text = statusText;
        GameModeAutoCalibrationStatusText.Foreground = running
            ? CreateBrush(Color.FromRgb(255, 179, 87))
            : CreateBrush(Color.FromRgb(185, 189, 202));
    }

    /// <summary>
    /// Reset le pourcentage et la barre à 0 %.
    /// </summary>
    private void ResetAutoCalibrationProgress()
    {
        // The high-water mark must be cleared first. Otherwise the next SetAutoCalibrationProgress
        // call would resume from the previous run's maximum.
        _autoCalibrationProgressHighWaterMark = 0d;
        ApplyAutoCalibrationProgressToUi(0d);
    }

    /// <summary>
    /// Démarre chrono UI à 0:00 pendant Calibration auto (1 Hz).
    /// </summary>
    private void StartAutoCalibrationElapsedTimer()
    {
        // The start time is set before the timer runs, because each tick measures elapsed time
        // from this field.
        _autoCalibrationStartedAtUtc = DateTime.UtcNow;
        ApplyAutoCalibrationElapsedTimeToUi(TimeSpan.Zero);
        // The timer and its Tick handler are created once and reused. Later starts only restart
        // it, so no duplicate handlers pile up.
        if (_autoCalibrationElapsedTimer is null)
        {
            _autoCalibrationElapsedTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // Each tick recomputes elapsed time from the start instant instead of counting ticks,
            // so a late or skipped tick does not make the clock drift.
            _autoCalibrationElapsedTimer.Tick += (_, _) =>
            {
                ApplyAutoCalibrationElapsedTimeToUi(DateTime.UtcNow - _autoCalibrationStartedAtUtc);
            };
        }

        _autoCalibrationElapsedTimer.Start();
    }

    /// <summary>
    /// Fin UI : plus de chrono, affichage remis à zéro.
    /// </summary>
    private void StopAndResetAutoCalibrationElapsedTimer()
    {
        // The null-conditional call covers the case where the timer was never created because no
        // run started it.
        _autoCalibrationElapsedTimer?.Stop();
        ApplyAutoCalibrationElapsedTimeToUi(TimeSpan.Zero);
    }

    private void ApplyAutoCalibrationElapsedTimeToUi(TimeSpan elapsed)
    {
        GameModeAutoCalibrationElapsedTimeText.Text = AutoCalibrationPresentation.ElapsedTimeLabel(elapsed);
    }

    /// <summary>
    /// Sonde côté Core → barre et pourcentage monotones.
    /// </summary>
    private void SetAutoCalibrationProgress(double rawPercent)
    {
        // The stored value is whatever MonotonicProgressPercent returns from the previous mark and
        // the new raw percent. Only that combined value reaches the UI.
        _autoCalibrationProgressHighWaterMark = AutoCalibrationPresentation.MonotonicProgressPercent(
            _autoCalibrationProgressHighWaterMark,
            rawPercent);
        ApplyAutoCalibrationProgressToUi(_autoCalibrationProgressHighWaterMark);
    }

    /// <summary>
    /// Met à jour la barre visuelle (2 colonnes proportionnelles) et le libellé « xx % ».
    /// </summary>
    private void ApplyAutoCalibrationProgressToUi(double percent)
    {
        // The two star columns always sum to 100, so the fill takes exactly the clamped share. For
        // example, 37.6 gives widths 37.6* and 62.4* and the label "38 %", because the "0" format
        // rounds.
        var clamped = Math.Clamp(percent, 0d, 100d);
        GameModeAutoCalibrationProgressFillColumn.Width = new GridLength(clamped, GridUnitType.Star);
        GameModeAutoCalibrationProgressRemainderColumn.Width = new GridLength(
            100d - clamped,
            GridUnitType.Star);
        GameModeAutoCalibrationProgressText.Text = $"{clamped:0} %";
    }
    /// <summary>
    /// Results that are no longer Running go to the terminal renderer, so a single call site
    /// handles both the first response and each poll.
    /// </summary>
    private void RenderAutoCalibrationResult(PerformanceLabAutoCalibrationResult result)
    {
        if (result.Status != PerformanceLabAutoCalibrationStatus.Running)
        {
            RenderAutoCalibrationTerminalResult(result);
            return;
        }

        SetAutoCalibrationStatus(
            AutoCalibrationPresentation.UserFacingSearchPhaseLabel(result.InFinalValidation),
            running: true);
        GameModeAutoCalibrationSubtitleText.Text = AutoCalibrationPresentation.UserFacingSearchHint(result.InFinalValidation);
        GameModeAutoCalibrationFinalValidationNoticeText.Text = AutoCalibrationPresentation.FinalValidationPatienceNotice;
        // The patience notice is visible only while the run reports final validation, and
        // collapsed during the search phase.
        GameModeAutoCalibrationFinalValidationNoticeText.Visibility = result.InFinalValidation
            ? Visibility.Visible
            : Visibility.Collapsed;
        // GPU load is null when the result carries no validation progress, and UserFacingLoadText
        // receives that null.
        var gpuLoad = result.ValidationProgress?.GpuLoad;
        GameModeAutoCalibrationLoadText.Text = AutoCalibrationPresentation.UserFacingLoadText(gpuLoad);
        // The search progress is derived from the phase, the current control and target and the
        // number of final-validation attempts, then held monotonic through the high-water mark.
        SetAutoCalibrationProgress(AutoCalibrationPresentation.SearchProgressPercent(
            result.InFinalValidation,
            result.CurrentControl,
            result.CurrentTargetValue,
            result.FinalValidationAttempts.Count));
        // The result text is cleared while the run is in progress. It is filled only by the
        // terminal renderer.
        GameModeAutoCalibrationResultText.Text = string.Empty;
    }

    /// <summary>
    /// Only a Completed status moves the bar to the completed percent. Stopped or failed runs keep
    /// the last high-water value until something resets it.
    /// </summary>
    private void RenderAutoCalibrationTerminalResult(PerformanceLabAutoCalibrationResult result)
    {
        SetAutoCalibrationStatus(AutoCalibrationPresentation.UserFacingTerminalStatusLabel(result.Status), running: false);
        GameModeAutoCalibrationFinalValidationNoticeText.Visibility = Visibility.Collapsed;
        if (result.Status == PerformanceLabAutoCalibrationStatus.Completed)
        {
            SetAutoCalibrationProgress(AutoCalibrationPresentation.CompletedPercent);
        }

        GameModeAutoCalibrationResultText.Text = AutoCalibrationPresentation.Restoration(result.Status);
    }
    /// <summary>
    /// Null metrics give a single waiting message. Otherwise three system loads and the game's CPU
    /// and RAM are formatted, and each missing or non-finite value becomes "--".
    /// </summary>
    private static string FormatGameModeMetrics(GameModeSessionMetrics? metrics)
    {
        if (metrics is null)
        {
            return LocalizationService.Current.Get("UI.MainWindow.CPU.GPU.RAM.donnees.en.attente");
        }

        var gameCpu = FormatGameModePercent(metrics.GameCpuPercent);
        var gameRam = FormatGameModeBytes(metrics.GameWorkingSetBytes);
        return LocalizationService.Current.Format(
            "UI.MainWindow.Systeme.CPU.0.GPU.1.RAM.2.Jeu.CPU.3.RAM.4",
            FormatGameModePercent(metrics.CpuLoadPercent),
            FormatGameModePercent(metrics.GpuLoadPercent),
            FormatGameModePercent(metrics.MemoryLoadPercent),
            gameCpu,
            gameRam);
    }

    /// <summary>
    /// The checks run in order. An explicit false on the profile wins even when metrics are
    /// missing, while a null profile does not count as disabled. At most the first five processes
    /// are listed, in the order given, one per line.
    /// </summary>
    private static string FormatGameModeHeavyProcesses(GameModeSessionMetrics? metrics, GameModeGameProfile? profile)
    {
        if (profile?.TrackHeavyBackgroundProcesses == false)
        {
            return LocalizationService.Current.Get("UI.MainWindow.Analyse.desactivee.pour.ce.profil");
        }

        if (metrics is null)
        {
            return LocalizationService.Current.Get("UI.MainWindow.Mesures.en.attente");
        }

        if (metrics.HeavyBackgroundProcesses.Count == 0)
        {
            return LocalizationService.Current.Get("UI.MainWindow.Aucun.processus.lourd.detecte");
        }

        return string.Join("\n", metrics.HeavyBackgroundProcesses
            .Take(5)
            .Select(process => LocalizationService.Current.Format(
                "UI.MainWindow.0.CPU.1.RAM.2.I.O.3",
                process.Name,
                FormatGameModePercent(process.CpuPercent),
                FormatGameModeBytes(process.WorkingSetBytes),
                FormatGameModeRate(process.DiskBytesPerSecond))));
    }

    private static string FormatGameModeLastSession(GameModeSessionReport? report)
    {
        if (report is null)
        {
            return LocalizationService.Current.Get("UI.MainWindow.Aucun.rapport.disponible");
        }

        // Durations of one minute or more use the minutes format. Shorter ones are shown in whole
        // seconds with negatives floored at 0, so 45.4 s shows "45 s" and 90 s passes 1.5 minutes
        // to the minutes format.
        var duration = report.Duration.TotalMinutes >= 1
            ? LocalizationService.Current.Format("UI.MainWindow.0.0.min", report.Duration.TotalMinutes)
            : $"{Math.Max(0, report.Duration.TotalSeconds):0} s";
        var priority = report.GamePriorityAfterRestore.Restored
            ? LocalizationService.Current.Get("UI.MainWindow.restauration.OK")
            : LocalizationService.Current.Get("UI.MainWindow.restauration.a.verifier");
        // The tuning line is chosen in this order: not requested; restore attempted and succeeded;
        // restore attempted but not confirmed; applied without a restore attempt; not applied.
        var tuning = !report.Tuning.Requested
            ? LocalizationService.Current.Get("UI.MainWindow.GameBoost.materiel.non.demande")
            : report.Tuning.RestoreAttempted && report.Tuning.Restored
                ? LocalizationService.Current.Get("UI.MainWindow.GameBoost.materiel.restauration.OK")
                : report.Tuning.RestoreAttempted
                    ? LocalizationService.Current.Get("UI.MainWindow.GameBoost.materiel.restauration.a.verifier")
                    : report.Tuning.Applied
                        ? LocalizationService.Current.Get("UI.MainWindow.GameBoost.materiel.applique")
                        : LocalizationService.Current.Get("UI.MainWindow.GameBoost.materiel.non.applique");

        return $"{report.DisplayName} · {duration} · {priority}\n{tuning}\n{report.Message}";
    }

    /// <summary>
    /// Values keep at most one decimal, so 12.34 gives "12.3 %" and 50 gives "50 %". Null, NaN and
    /// infinity give "--".
    /// </summary>
    private static string FormatGameModePercent(double? value)
    {
        return value is not null && double.IsFinite(value.Value)
            ? $"{value.Value:0.#} %"
            : "--";
    }

    /// <summary>
    /// Negative or null sizes give "--". From 1024 MiB upward the gigabyte format is used, so
    /// 1610612736 bytes is 1536 MiB and passes 1.5 to the gigabyte format.
    /// </summary>
    private static string FormatGameModeBytes(long? value)
    {
        if (value is null || value.Value < 0)
        {
            return "--";
        }

        var megabytes = value.Value / 1024d / 1024d;
        return megabytes >= 1024
            ? LocalizationService.Current.Format("UI.MainWindow.0.0.Go", megabytes / 1024d)
            : LocalizationService.Current.Format("UI.MainWindow.0.0.Mo", megabytes);
    }

    private static string FormatGameModeRate(double? bytesPerSecond)
    {
        // Null, non-finite or negative rates give "--". Valid rates are divided by 1024 twice and
        // shown per second in megabytes.
        if (bytesPerSecond is null || !double.IsFinite(bytesPerSecond.Value) || bytesPerSecond.Value < 0)
        {
            return "--";
        }

        var megabytesPerSecond = bytesPerSecond.Value / 1024d / 1024d;
        return LocalizationService.Current.Format("UI.MainWindow.0.0.Mo.s", megabytesPerSecond);
    }

    /// <summary>
    /// The policy is kept in _lastGameModePolicy for later use. Green (109, 215, 168) marks active
    /// or favorable settings, pink (255, 90, 157) marks disabled monitoring or alerts, and grey
    /// marks neutral states.
    /// </summary>
    private void RenderGameModePolicy(GameModePolicy policy)
    {
        _lastGameModePolicy = policy;
        GameModeServiceText.Text = LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel");
        GameModeLastSyncText.Text = LocalizationService.Current.Format("UI.MainWindow.Synchronise.0.HH.mm.ss", DateTime.Now);
        GameModeStateText.Text = policy.IsEnabled
            ? LocalizationService.Current.Get("UI.SentinelLicenseRuntime.ACTIF")
            : LocalizationService.Current.Get("UI.MainWindow.INACTIF");
        GameModeStateText.Foreground = policy.IsEnabled
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(185, 189, 202));
        GameModeThermalText.Text = policy.CriticalTemperatureMonitoringEnabled ? "Active" : "Inactive";
        GameModeThermalText.Foreground = policy.CriticalTemperatureMonitoringEnabled
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(255, 90, 157));
        // This line holds two statements: the collection interval for thermal monitoring, then the
        // text for the critical alerts state.
        GameModeThermalIntervalText.Text = LocalizationService.Current.Format("UI.MainWindow.Toutes.les.0", FormatGameModeInterval(policy.CriticalTemperatureCollectionInterval)); GameModeCriticalAlertsText.Text = policy.CriticalAlertsEnabled ? "Actives" : "Inactives";
        GameModeCriticalAlertsText.Foreground = policy.CriticalAlertsEnabled
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(255, 90, 157));
        GameModeNotificationText.Text = LocalizationService.Current.Format("UI.MainWindow.Notifications.0.et", Translate(policy.MinimumNotificationSeverity));
        // There are three states: enabled with optimization applied, enabled without it (shown in
        // amber below), and disabled.
        GameModeSystemStateText.Text = policy.IsEnabled
            ? policy.SystemOptimizationApplied
                ? LocalizationService.Current.Get("UI.MainWindow.OPTIMISE")
                : LocalizationService.Current.Get("UI.MainWindow.PARTIEL")
            : LocalizationService.Current.Get("UI.MainWindow.NORMAL");
        GameModeSystemStateText.Foreground = policy.IsEnabled && policy.SystemOptimizationApplied
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : policy.IsEnabled
                ? CreateBrush(Color.FromRgb(255, 179, 87))
                : CreateBrush(Color.FromRgb(185, 189, 202));
        // "Active since" appears only when the mode is enabled and has a start time. The UTC time
        // is converted to local time and formatted with a localized pattern under the current
        // culture.
        var activeSince = policy.IsEnabled && policy.EnabledAtUtc is not null
            ? policy.EnabledAtUtc.Value.ToLocalTime().ToString(LocalizationService.Current.Get("UI.MainWindow.HH.mm.ss"), System.Globalization.CultureInfo.CurrentCulture)
            : string.Empty;
        GameModeSystemMessageText.Text = policy.IsEnabled && !string.IsNullOrWhiteSpace(activeSince)
            ? LocalizationService.Current.Format("UI.MainWindow.Actif.depuis.0", activeSince)
            : LocalizationService.Current.Get("UI.MainWindow.Aucun.reglage.temporaire.actif");
        GameModeNonCriticalIntervalText.Text = FormatGameModeInterval(policy.NonCriticalCollectionInterval);
        GameModeHistoryIntervalText.Text = FormatGameModeInterval(policy.HistoryFlushInterval);
        GameModeAnimationsText.Text = policy.AnimationsEnabled ? "Actives" : LocalizationService.Current.Get("UI.MainWindow.Reduites");
        // The colors are reversed here on purpose: reduced animations and reduced disk writes are
        // the favorable case, so they get green and the normal state gets grey.
        GameModeAnimationsText.Foreground = policy.AnimationsEnabled
            ? CreateBrush(Color.FromRgb(185, 189, 202))
            : CreateBrush(Color.FromRgb(109, 215, 168));
        GameModeDiskWritesText.Text = policy.ReduceDiskWrites ? LocalizationService.Current.Get("UI.MainWindow.Reduites") : "Normales";
        GameModeDiskWritesText.Foreground = policy.ReduceDiskWrites
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(185, 189, 202));
        GameModeActivityPanel.Visibility = policy.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The automation state is stored in _lastGameModeAutomation. The toggle then shows a green
    /// palette when enabled and a red palette when disabled, with the label matching that state.
    /// </summary>
    private void RenderGameModeAutomation(GameModeAutomationStatus automation)
    {
        _lastGameModeAutomation = automation;
        GameModeToggleButton.Content = automation.Enabled
            ? LocalizationService.Current.Get("UI.MainWindow.Mode.Jeu.automatique.ACTIVE")
            : LocalizationService.Current.Get("UI.MainWindow.Mode.Jeu.automatique.DESACTIVE");
        if (automation.Enabled)
        {
            GameModeToggleButton.Background = CreateBrush(Color.FromRgb(27, 53, 43));
            GameModeToggleButton.BorderBrush = CreateBrush(Color.FromRgb(47, 104, 83));
            GameModeToggleButton.Foreground = CreateBrush(Color.FromRgb(140, 240, 198));
        }
        else
        {
            GameModeToggleButton.Background = CreateBrush(Color.FromRgb(58, 24, 35));
            GameModeToggleButton.BorderBrush = CreateBrush(Color.FromRgb(122, 45, 77));
            GameModeToggleButton.Foreground = CreateBrush(Color.FromRgb(255, 177, 205));
        }
    }
}
