/*
 * Drives the GameBoost auto-calibration flow and fills the Game Mode and diagnostic panels of the
 * main window. RunAutoCalibrationAsync runs a fixed sequence against _autoCalibrationController:
 * start a baseline, poll it every 2 s, request a preview, ask the user to confirm, start the
 * calibration, poll it every 3 s, then hand the final result to FinishAutoCalibrationRunAsync.
 * Cancellation is cooperative: _autoCalibrationCancelRequested is read between steps and inside
 * both polling loops. All progress goes through SetAutoCalibrationProgress, which keeps a
 * high-water mark so the bar never moves back until ResetAutoCalibrationProgress zeroes it. The
 * static formatters turn session metrics and reports into localized text, showing "--" for missing
 * or invalid values.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Sentinel.Core;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.GameMode;
using Sentinel.Core.History;
using Sentinel.App.Localization;
using Sentinel.Core.Licensing;
using Sentinel.Core.Maintenance;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Optimization;
using Sentinel.Core.PerformanceLab;
using Sentinel.Core.Reporting;
using Sentinel.Core.Temperature;
using Sentinel.App.Resources;
using Sentinel.App.Tray;
using Clipboard = System.Windows.Clipboard;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColorDialog = EldeVo.Sentinel.Tray.SentinelColorDialog;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using FontFamily = System.Windows.Media.FontFamily;
using FolderBrowserDialog = EldeVo.Sentinel.Tray.SentinelFolderBrowserDialog;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using InputFolderDialog = EldeVo.Sentinel.Tray.SentinelInputFolderDialog;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Sentinel.App.Native;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace Sentinel.App;

public partial class MainWindow
{
    /// <summary>
    /// Every early exit sets a non-running status and resets the progress bar before returning. An
    /// unexpected exception is shown as an error status, and the catch block also stops the
    /// elapsed-time clock. The session and calibration ids are kept in fields because the cancel,
    /// poll and promote calls in other methods address them by id.
    /// </summary>
    private async Task RunAutoCalibrationAsync()
    {
        try
        {
            // The status is shown as running (amber) before the baseline request, so the user sees
            // activity while the controller is still answering.
            SetAutoCalibrationStatus(
                AutoCalibrationPresentation.UserPhasePreparation,
                running: true);
            PerformanceLabOrchestrationResult baseline = await _autoCalibrationController.StartBaselineAsync(AutoCalibrationBaselineSeconds);
            // A success flag alone is not enough. Every later poll, cancel and preview call needs
            // a non-blank session id, so a result without one aborts here.
            if (!baseline.Success || string.IsNullOrWhiteSpace(baseline.SessionId))
            {
                SetAutoCalibrationStatus(Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.BASELINE.REFUSEE.0", baseline.Reason), running: false);
                ResetAutoCalibrationProgress();
                return;
            }

            // Stored in a field rather than a local because CancelBaselineAsync, PollBaselineAsync
            // and PreviewAsync all read it.
            _autoCalibrationBaselineSessionId = baseline.SessionId;
            GameModeAutoCalibrationLoadText.Text = Sentinel.App.Localization.LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Charge.GPU.mesure.en.cours");
            GameModeAutoCalibrationSubtitleText.Text = baseline.IsRecalibration
                ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Recalibration.du.profil.GameBoost.existant")
                : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Premiere.calibration.GameBoost");
            // The loop starts from the start result itself. If the baseline is already
            // non-Running, polling is skipped and control goes straight to the Succeeded check
            // below.
            PerformanceLabOrchestrationResult status = baseline;
            while (status.Status == PerformanceLabOrchestrationStatus.Running)
            {
                // Cancellation is checked before each wait. A request made during the delay is
                // only acted on at the next iteration, so it can take one delay plus one poll to
                // take effect.
                if (_autoCalibrationCancelRequested)
                {
                    await _autoCalibrationController.CancelBaselineAsync(_autoCalibrationBaselineSessionId);
                    SetAutoCalibrationStatus(Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.ANNULEE.baseline.aucune.ecriture.materielle"), running: false);
                    ResetAutoCalibrationProgress();
                    return;
                }

                // A 2-second pacing between baseline polls, so the controller is not queried in a
                // tight loop.
                await Task.Delay(TimeSpan.FromSeconds(2));
                status = await _autoCalibrationController.PollBaselineAsync(_autoCalibrationBaselineSessionId);
                SetAutoCalibrationStatus(
                    AutoCalibrationPresentation.UserPhaseBaseline,
                    running: true);
                // The percentage comes from observed versus required sample counts. It goes
                // through the monotonic setter, so a lower value from a later poll does not move
                // the bar back.
                SetAutoCalibrationProgress(AutoCalibrationPresentation.BaselineProgressPercent(status.ObservedSampleCount, status.RequiredSampleCount));
            }

            // Any terminal status other than Succeeded, such as a failure or refusal, ends the run
            // with the controller's reason.
            if (status.Status != PerformanceLabOrchestrationStatus.Succeeded)
            {
                SetAutoCalibrationStatus(Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.BASELINE.NON.VERIFIEE.0", status.Reason), running: false);
                ResetAutoCalibrationProgress();
                return;
            }
            // A verified baseline is worth at least 20 %. Because the setter is monotonic, a bar
            // already past 20 keeps its value.
            SetAutoCalibrationProgress(20);
            // This cancellation check sits after the baseline has completed and before any preview
            // is requested.
            if (_autoCalibrationCancelRequested)
            {
                SetAutoCalibrationStatus(Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.ANNULEE.baseline.verifiee.aucune.ecriture.materielle"), running: false);
                ResetAutoCalibrationProgress();
                return;
            }

            SetAutoCalibrationStatus(
                AutoCalibrationPresentation.UserPhasePreparation,
                running: true);
            // The preview receives the baseline session plus the search-step and final-validation
            // durations. It returns a challenge id and confirmation text that StartAsync must send
            // back unchanged.
            PerformanceLabAutoCalibrationPreview preview = await _autoCalibrationController.PreviewAsync(
                _autoCalibrationBaselineSessionId,
                AutoCalibrationSearchStepSeconds,
                AutoCalibrationFinalValidationSeconds);
            // All three are required, because the challenge id and confirmation text are passed as
            // arguments to StartAsync below.
            if (!preview.Success || preview.ChallengeId is null || preview.ConfirmationText is null)
            {
                SetAutoCalibrationStatus(Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.PREVIEW.REFUSEE.0", preview.Reason), running: false);
                ResetAutoCalibrationProgress();
                return;
            }

            // This is the last cancellation point before the confirmation dialog opens.
            if (_autoCalibrationCancelRequested)
            {
                SetAutoCalibrationStatus(Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.ANNULEE.avant.confirmation.Aucune.ecriture.materielle"), running: false);
                ResetAutoCalibrationProgress();
                return;
            }

            GameModeAutoCalibrationSubtitleText.Text = baseline.IsRecalibration
                ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Recalibration.du.profil.GameBoost.existant")
                : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Premiere.calibration.GameBoost");
            // The dialog body differs between a first calibration and a recalibration of an
            // existing profile, using the same IsRecalibration flag as the title.
            string confirmationBody = baseline.IsRecalibration
                ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Le.tuning.GameBoost.actuellement.valide.reste.actif.pendan")
                : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Premiere.calibration.GameBoost.sur.ce.materiel");
            // The arguments are title, body, confirm label, the destructive flag, an icon, and two
            // further options. A false result means the user declined, and the run ends before
            // StartAsync is ever called.
            if (!await ShowMaintenanceDialogAsync(
                baseline.IsRecalibration
                    ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Recalibration.GameBoost")
                    : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Auto.calibration.GameBoost"),
                confirmationBody,
                Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Confirmer"),
                true,
                "⚙",
                false,
                null))
            {
                SetAutoCalibrationStatus(Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.ANNULEE.confirmation.refusee"), running: false);
                ResetAutoCalibrationProgress();
                return;
            }

            // The preview's challenge id and confirmation text are echoed back, so the calibration
            // only starts for the preview the user just confirmed.
            PerformanceLabAutoCalibrationResult calibration = await _autoCalibrationController.StartAsync(
                preview.ChallengeId,
                preview.ConfirmationText);
            // A non-blank CalibrationId is required because PollAsync, CancelAsync and
            // PromoteAsync are all keyed by it.
            if (!calibration.Success || string.IsNullOrWhiteSpace(calibration.CalibrationId))
            {
                SetAutoCalibrationStatus(Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.CALIBRATION.NON.DEMARREE.0", calibration.Reason), running: false);
                ResetAutoCalibrationProgress();
                return;
            }

            // The field is what FinishAutoCalibrationRunAsync checks before promoting, so it must
            // be set before any path reaches that method.
            _autoCalibrationId = calibration.CalibrationId;
            PerformanceLabAutoCalibrationResult result = calibration;
            // The first state is rendered immediately. If StartAsync already returned a terminal
            // status, RenderAutoCalibrationResult draws the terminal view, the loop is skipped,
            // and the run goes directly to finishing.
            RenderAutoCalibrationResult(result);
            while (result.Status == PerformanceLabAutoCalibrationStatus.Running)
            {
                // Cancelling during calibration still goes through FinishAutoCalibrationRunAsync.
                // That way the terminal view is drawn and the UI returns to idle; promotion
                // happens only if the cancel result reports Succeeded.
                if (_autoCalibrationCancelRequested)
                {
                    result = await _autoCalibrationController.CancelAsync(_autoCalibrationId);
                    await FinishAutoCalibrationRunAsync(result);
                    return;
                }

                // Calibration polling is paced at 3 seconds. Each poll result is rendered so the
                // phase label, load text and progress follow the controller.
                await Task.Delay(TimeSpan.FromSeconds(3));
                result = await _autoCalibrationController.PollAsync(_autoCalibrationId);
                RenderAutoCalibrationResult(result);
            }

            // Reached when the polled status is no longer Running, whatever the outcome.
            await FinishAutoCalibrationRunAsync(result);
        }
        catch (Exception exception)
        {
            // GetBaseException surfaces the innermost message, so a wrapped failure shows its
            // actual cause rather than a wrapper's text.
            SetAutoCalibrationStatus(Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.ERREUR.0", exception.GetBaseException().Message), running: false);
            ResetAutoCalibrationProgress();
            StopAndResetAutoCalibrationElapsedTimer();
        }
    }

    /// <summary>
    /// Draws the terminal view first. On Succeeded with a known calibration id, it promotes the
    /// calibration and shows a summary dialog built from two retained values, each null when its
    /// control is missing from Results. For example, if only ProcessorMinimumPercent is present,
    /// boostValue is null. The UI is returned to idle in every case.
    /// </summary>
    private async Task FinishAutoCalibrationRunAsync(PerformanceLabAutoCalibrationResult result)
    {
        RenderAutoCalibrationTerminalResult(result);
        if (result.Status == PerformanceLabAutoCalibrationStatus.Succeeded &&
            !string.IsNullOrWhiteSpace(_autoCalibrationId))
        {
            await _autoCalibrationController.PromoteAsync(_autoCalibrationId);
            double? cpuValue = result.Results.FirstOrDefault(
                controlResult => controlResult.Control == PerformanceLabCandidateControl.ProcessorMinimumPercent)?.RetainedValue;
            double? boostValue = result.Results.FirstOrDefault(
                controlResult => controlResult.Control == PerformanceLabCandidateControl.ProcessorBoostMode)?.RetainedValue;
            AutoCalibrationPresentation.SentinelUiLanguage uiLanguage = AutoCalibrationPresentation.ResolveActiveLanguage();
            await ShowMaintenanceDialogAsync(
                AutoCalibrationPresentation.AutoCalibrationResultTitle(uiLanguage),
                AutoCalibrationPresentation.AutoCalibrationResultBody(uiLanguage, cpuValue, boostValue),
                AutoCalibrationPresentation.AutoCalibrationResultFinishButtonText(uiLanguage),
                isDestructive: false,
                "✅",
                false,
                null);
        }

        // The reset runs only after the summary dialog is closed, so the 100 % bar set by the
        // terminal render stays visible while the dialog is open.
        ResetAutoCalibrationProgress();
        StopAndResetAutoCalibrationElapsedTimer();
        SetAutoCalibrationStatus(
            AutoCalibrationPresentation.UserStatusIdle,
            running: false);
        GameModeAutoCalibrationSubtitleText.Text = AutoCalibrationPresentation.IdleReadySubtitle;
        GameModeAutoCalibrationLoadText.Text = AutoCalibrationPresentation.IdleLoadText;
        GameModeAutoCalibrationResultText.Text = Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Aucune.calibration.lancee.pour.l.instant");
    }

    /// <summary>
    /// Colour encodes the state: amber while a step is running, neutral grey for idle or terminal
    /// text.
    /// </summary>
    private void SetAutoCalibrationStatus(string statusText, bool running)
    {
        GameModeAutoCalibrationStatusText.Text = statusText;
        GameModeAutoCalibrationStatusText.Foreground = running
            ? CreateBrush(Color.FromRgb(255, 179, 87))
            : CreateBrush(Color.FromRgb(185, 189, 202));
    }

    /// <summary>
    /// Pourcentage de l'auto-calibration : monotone croissant (ne descend jamais dans l'interface).
    /// </summary>
    private void ResetAutoCalibrationProgress()
    {
        // The mark must be zeroed here because SetAutoCalibrationProgress only lets it rise.
        // Without this, the next run's bar would stay at the previous run's maximum.
        _autoCalibrationProgressHighWaterMark = 0;
        ApplyAutoCalibrationProgressToUi(0);
    }

    /// <summary>
    /// Horloge de la barre de progression : demarre a la preparation, se remet a zero a
    /// la fin de chaque calibration.
    /// </summary>
    private void StartAutoCalibrationElapsedTimer()
    {
        // The start time is taken in UTC, so the elapsed time is a plain subtraction unaffected by
        // local time-zone offset changes.
        _autoCalibrationStartedAtUtc = DateTime.UtcNow;
        ApplyAutoCalibrationElapsedTimeToUi(TimeSpan.Zero);
        // The timer is created once and reused. The Tick handler is attached only at creation, so
        // repeated starts do not stack duplicate handlers.
        if (_autoCalibrationElapsedTimer is null)
        {
            _autoCalibrationElapsedTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            // The handler reads the field on every tick, so a restart that resets
            // _autoCalibrationStartedAtUtc is picked up by the same handler.
            _autoCalibrationElapsedTimer.Tick += (_, _) =>
                ApplyAutoCalibrationElapsedTimeToUi(DateTime.UtcNow - _autoCalibrationStartedAtUtc);
        }

        _autoCalibrationElapsedTimer.Start();
    }

    private void StopAndResetAutoCalibrationElapsedTimer()
    {
        // The null-conditional call covers failures that happen before the timer was ever created.
        // The label is reset to zero in either case.
        _autoCalibrationElapsedTimer?.Stop();
        ApplyAutoCalibrationElapsedTimeToUi(TimeSpan.Zero);
    }

    private void ApplyAutoCalibrationElapsedTimeToUi(TimeSpan elapsed)
    {
        GameModeAutoCalibrationElapsedTimeText.Text = AutoCalibrationPresentation.ElapsedTimeLabel(elapsed);
    }

    private void SetAutoCalibrationProgress(double rawPercent)
    {
        // The previous mark and the new raw value are combined by MonotonicProgressPercent. Its
        // result becomes both the new mark and the displayed value.
        _autoCalibrationProgressHighWaterMark = AutoCalibrationPresentation.MonotonicProgressPercent(
            _autoCalibrationProgressHighWaterMark,
            rawPercent);
        ApplyAutoCalibrationProgressToUi(_autoCalibrationProgressHighWaterMark);
    }

    private void ApplyAutoCalibrationProgressToUi(double percent)
    {
        // Out-of-range input is clamped, so for example 130 becomes 100, which gives a full fill
        // column and an empty remainder.
        double clampedPercent = Math.Clamp(percent, 0, 100);
        // The two star-sized columns split the bar's width by ratio. For 35 %, the columns are 35*
        // and 65*, so the fill takes 35 % of the width.
        GameModeAutoCalibrationProgressFillColumn.Width = new GridLength(clampedPercent, GridUnitType.Star);
        GameModeAutoCalibrationProgressRemainderColumn.Width = new GridLength(100 - clampedPercent, GridUnitType.Star);
        // The "0" format rounds to a whole number, so 42.6 shows as "43 %".
        GameModeAutoCalibrationProgressText.Text = $"{clampedPercent:0} %";
    }

    private void RenderAutoCalibrationResult(PerformanceLabAutoCalibrationResult result)
    {
        // Any non-Running status is handed to the terminal renderer. This is why the first render
        // after StartAsync also handles a calibration that finished immediately.
        if (result.Status != PerformanceLabAutoCalibrationStatus.Running)
        {
            RenderAutoCalibrationTerminalResult(result);
            return;
        }

        SetAutoCalibrationStatus(
            AutoCalibrationPresentation.UserFacingSearchPhaseLabel(result.InFinalValidation),
            running: true);
        GameModeAutoCalibrationSubtitleText.Text = AutoCalibrationPresentation.UserFacingSearchHint(result.InFinalValidation);
        // The notice text is always set, but it is only visible during the final validation phase.
        GameModeAutoCalibrationFinalValidationNoticeText.Text = AutoCalibrationPresentation.FinalValidationPatienceNotice;
        GameModeAutoCalibrationFinalValidationNoticeText.Visibility = result.InFinalValidation
            ? Visibility.Visible
            : Visibility.Collapsed;
        // ValidationProgress may be absent. In that case a null GPU load is passed on, and
        // UserFacingLoadText decides what to show.
        PerformanceLabGpuLoadEvidence? gpuLoad = result.ValidationProgress?.GpuLoad;
        GameModeAutoCalibrationLoadText.Text = AutoCalibrationPresentation.UserFacingLoadText(gpuLoad);
        // The search percentage depends on the phase, the control being tuned, its current target
        // value and the number of final validation attempts so far. It is then applied through the
        // monotonic setter.
        SetAutoCalibrationProgress(AutoCalibrationPresentation.SearchProgressPercent(
            result.InFinalValidation,
            result.CurrentControl,
            result.CurrentTargetValue,
            result.FinalValidationAttempts.Count));
        // Result text is cleared while running, so it only carries text in terminal states.
        GameModeAutoCalibrationResultText.Text = string.Empty;
    }

    private void RenderAutoCalibrationTerminalResult(PerformanceLabAutoCalibrationResult result)
    {
        SetAutoCalibrationStatus(AutoCalibrationPresentation.UserFacingTerminalStatusLabel(result.Status), running: false);
        GameModeAutoCalibrationFinalValidationNoticeText.Visibility = Visibility.Collapsed;
        // Only Succeeded forces the bar to 100. Failed or cancelled runs keep whatever high-water
        // mark they reached.
        if (result.Status == PerformanceLabAutoCalibrationStatus.Succeeded)
        {
            SetAutoCalibrationProgress(100);
        }
        // The restoration text is chosen from the terminal status alone.
        GameModeAutoCalibrationResultText.Text = AutoCalibrationPresentation.Restoration(result.Status);
    }
    /// <summary>
    /// The five placeholders are, in order: system CPU, GPU and memory load, then the game's CPU
    /// percent and working set.
    /// </summary>
    private static string FormatGameModeMetrics(GameModeSessionMetrics? metrics)
    {
        if (metrics is null)
        {
            return Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.CPU.GPU.RAM.donnees.en.attente");
        }

        string game = FormatGameModePercent(metrics.GameCpuPercent);
        string ram = FormatGameModeBytes(metrics.GameWorkingSetBytes);
        return Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.Systeme.CPU.0.GPU.1.RAM.2.Jeu.CPU.3.RAM.4", FormatGameModePercent(metrics.CpuLoadPercent), FormatGameModePercent(metrics.GpuLoadPercent), FormatGameModePercent(metrics.MemoryLoadPercent), game, ram);
    }

    private static string FormatGameModeHeavyProcesses(GameModeSessionMetrics? metrics, GameModeGameProfile? profile)
    {
        // The comparison with false on a nullable means a null profile does not reach this branch.
        // Without a profile, analysis is still shown.
        if (profile?.TrackHeavyBackgroundProcesses == false)
        {
            return Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Analyse.desactivee.pour.ce.profil");
        }

        if (metrics is null)
        {
            return Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Mesures.en.attente");
        }

        if (metrics.HeavyBackgroundProcesses.Count == 0)
        {
            return Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Aucun.processus.lourd.detecte");
        }

        // At most the first five processes are listed, one per line, each with name, CPU, working
        // set and disk rate.
        return string.Join(
            "\n",
            metrics.HeavyBackgroundProcesses
                .Take(5)
                .Select(process => Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.0.CPU.1.RAM.2.I.O.3", process.Name, FormatGameModePercent(process.CpuPercent), FormatGameModeBytes(process.WorkingSetBytes), FormatGameModeRate(process.DiskBytesPerSecond))));
    }

    private static string FormatGameModeLastSession(GameModeSessionReport? report)
    {
        if (report is null)
        {
            return Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Aucun.rapport.disponible");
        }

        // Durations under a minute show whole seconds, with Math.Max keeping negative durations at
        // "0 s". For example, 45.4 s shows "45 s", while 90 s goes to the minutes template with
        // 1.5.
        string duration = report.Duration.TotalMinutes < 1
            ? $"{Math.Max(0, report.Duration.TotalSeconds):0} s"
            : Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.min", report.Duration.TotalMinutes);
        string restoration = report.GamePriorityAfterRestore.Restored
            ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.restauration.OK")
            : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.restauration.a.verifier");
        // Outcomes are checked in this order: not requested; restore attempted and succeeded;
        // restore attempted but unconfirmed; applied with no restore attempt; otherwise not
        // applied. For example, Requested and Applied with RestoreAttempted false gives the
        // applied text.
        string tuning = !report.Tuning.Requested
            ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.GameBoost.materiel.non.demande")
            : report.Tuning.RestoreAttempted && report.Tuning.Restored
                ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.GameBoost.materiel.restauration.OK")
                : report.Tuning.RestoreAttempted
                    ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.GameBoost.materiel.restauration.a.verifier")
                    : report.Tuning.Applied
                        ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.GameBoost.materiel.applique")
                        : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.GameBoost.materiel.non.applique");
        // The text has three lines: name, duration and restoration; then the tuning outcome; then
        // the report's own message.
        return $"{report.DisplayName} · {duration} · {restoration}\n{tuning}\n{report.Message}";
    }

    private static string FormatGameModePercent(double? value)
    {
        // Null, NaN and infinity all show "--". Otherwise one optional decimal is kept, so 12.34
        // gives "12.3 %" and 50 gives "50 %".
        if (value is null || !double.IsFinite(value.Value))
        {
            return "--";
        }

        return $"{value.Value:0.#} %";
    }

    private static string FormatGameModeBytes(long? value)
    {
        // Negative sizes are treated like missing ones and shown as "--".
        if (value is null || value.Value < 0)
        {
            return "--";
        }

        // Binary units are used. For example, 1,610,612,736 bytes is 1536 MB, which is at least
        // 1024, so it is shown through the GB template as 1.5.
        double megabytes = value.Value / 1024d / 1024d;
        return megabytes >= 1024
            ? Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.Go", megabytes / 1024d)
            : Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.Mo", megabytes);
    }

    private static string FormatGameModeRate(double? bytesPerSecond)
    {
        // Null, non-finite or negative rates show "--". Otherwise bytes per second are divided by
        // 1024 twice into the MB/s template.
        if (bytesPerSecond is null || !double.IsFinite(bytesPerSecond.Value) || bytesPerSecond.Value < 0)
        {
            return "--";
        }

        double megabytesPerSecond = bytesPerSecond.Value / 1024d / 1024d;
        return Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.Mo.s", megabytesPerSecond);
    }

    private void RenderGameModePolicy(GameModePolicy policy)
    {
        // The policy is cached in a field so other code can re-render it without a new fetch.
        _lastGameModePolicy = policy;
        GameModeServiceText.Text = Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel");
        // The sync time uses local DateTime.Now, formatted by the localized template.
        GameModeLastSyncText.Text = Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.Synchronise.0.HH.mm.ss", DateTime.Now);
        GameModeStateText.Text = policy.IsEnabled ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.SentinelLicenseRuntime.ACTIF") : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.INACTIF");
        GameModeStateText.Foreground = policy.IsEnabled
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(185, 189, 202));
        GameModeThermalText.Text = policy.CriticalTemperatureMonitoringEnabled ? "Active" : "Inactive";
        GameModeThermalText.Foreground = policy.CriticalTemperatureMonitoringEnabled
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(255, 90, 157));
        GameModeThermalIntervalText.Text = Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.Toutes.les.0", FormatGameModeInterval(policy.CriticalTemperatureCollectionInterval));
        GameModeCriticalAlertsText.Text = policy.CriticalAlertsEnabled ? "Actives" : "Inactives";
        GameModeCriticalAlertsText.Foreground = policy.CriticalAlertsEnabled
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(255, 90, 157));
        GameModeNotificationText.Text = Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.Notifications.0.et", Translate(policy.MinimumNotificationSeverity));
        // There are three states: disabled shows the normal text in grey; enabled with the
        // optimization applied shows the optimized text in green; enabled without it shows the
        // partial text in amber.
        GameModeSystemStateText.Text = policy.IsEnabled
            ? policy.SystemOptimizationApplied
                ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.OPTIMISE")
                : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.PARTIEL")
            : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.NORMAL");
        GameModeSystemStateText.Foreground = policy.IsEnabled && policy.SystemOptimizationApplied
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : policy.IsEnabled
                ? CreateBrush(Color.FromRgb(255, 179, 87))
                : CreateBrush(Color.FromRgb(185, 189, 202));
        // A time is only produced when the policy is enabled and has a timestamp. It is converted
        // from UTC to local time using a format pattern taken from localization.
        string? enabledAt = policy.IsEnabled && policy.EnabledAtUtc is not null
            ? policy.EnabledAtUtc.Value.ToLocalTime().ToString(Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.HH.mm.ss"), CultureInfo.CurrentCulture)
            : null;
        // If no time could be formatted, the "no temporary setting active" text is shown even when
        // the policy is enabled.
        GameModeSystemMessageText.Text = policy.IsEnabled && !string.IsNullOrWhiteSpace(enabledAt)
            ? Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.Actif.depuis.0", enabledAt)
            : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Aucun.reglage.temporaire.actif");
        GameModeNonCriticalIntervalText.Text = FormatGameModeInterval(policy.NonCriticalCollectionInterval);
        GameModeHistoryIntervalText.Text = FormatGameModeInterval(policy.HistoryFlushInterval);
        GameModeAnimationsText.Text = policy.AnimationsEnabled ? "Actives" : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Reduites");
        // Colours are inverted here: reduced animations are shown green as the Game Mode setting,
        // and normal animations are shown grey.
        GameModeAnimationsText.Foreground = policy.AnimationsEnabled
            ? CreateBrush(Color.FromRgb(185, 189, 202))
            : CreateBrush(Color.FromRgb(109, 215, 168));
        GameModeDiskWritesText.Text = policy.ReduceDiskWrites ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Reduites") : "Normales";
        GameModeDiskWritesText.Foreground = policy.ReduceDiskWrites
            ? CreateBrush(Color.FromRgb(109, 215, 168))
            : CreateBrush(Color.FromRgb(185, 189, 202));
        // The activity panel is only shown while the policy is enabled.
        GameModeActivityPanel.Visibility = policy.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderGameModeAutomation(GameModeAutomationStatus automation)
    {
        // The automation status is cached in a field. The toggle button's text and its three
        // colours all follow automation.Enabled.
        _lastGameModeAutomation = automation;
        GameModeToggleButton.Content = automation.Enabled ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Mode.Jeu.automatique.ACTIVE") : Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Mode.Jeu.automatique.DESACTIVE");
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

    /// <summary>
    /// Whole minutes, within 0.001, are shown in minutes. For example, 300 s gives 5 through the
    /// template, exactly 1 minute uses its own key, 90 s gives "90 s", and 0.5 s falls through to
    /// milliseconds as 500.
    /// </summary>
    private static string FormatGameModeInterval(TimeSpan interval)
    {
        if (interval.TotalMinutes >= 1 &&
            Math.Abs(interval.TotalMinutes - Math.Round(interval.TotalMinutes)) < 0.001)
        {
            double minutes = Math.Round(interval.TotalMinutes);
            return minutes == 1
                ? Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.1.min")
                : Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.min.746", minutes);
        }

        if (interval.TotalSeconds >= 1)
        {
            return $"{interval.TotalSeconds:0.#} s";
        }

        return Sentinel.App.Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.ms", interval.TotalMilliseconds);
    }

    /// <summary>
    /// The page is switched first, then filled from the cached dashboard if there is one. Without a
    /// cached dashboard, the page keeps whatever was rendered last.
    /// </summary>
    private void DiagnosticNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Diagnostic);
        if (_lastDashboard is not null)
        {
            RenderDiagnosticPage(_lastDashboard.Diagnostic, _lastDashboard.IsServiceBacked);
        }
    }

    /// <summary>
    /// _diagnosticBusy ignores clicks while a run is in progress. The finally block always restores
    /// the flag and the button, even after an error. Because the handler is async void, the catch
    /// shows failures on the page instead of letting them escape to the dispatcher.
    /// </summary>
    private async void RunDiagnostic_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_diagnosticBusy) return;
        _diagnosticBusy = true;
        RunDiagnosticButton.IsEnabled = false;
        RunDiagnosticButton.Content = Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Analyse.en.cours");
        DiagnosticSummaryTitleText.Text = Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Diagnostic.en.cours");
        DiagnosticSummaryText.Text = Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Sentinel.recupere.le.dernier.cycle.complet.du.service");
        try
        {
            // After the refresh, the diagnostic page is redrawn from the cached dashboard if one
            // exists, with the same call the navigation handler uses.
            await RefreshAsync();
            if (_lastDashboard is not null)
            {
                RenderDiagnosticPage(_lastDashboard.Diagnostic, _lastDashboard.IsServiceBacked);
            }
        }
        catch (Exception exception)
        {
            DiagnosticSummaryTitleText.Text = Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Diagnostic.indisponible");
            DiagnosticSummaryText.Text = exception.GetBaseException().Message;
        }
        finally
        {
            _diagnosticBusy = false;
            RunDiagnosticButton.IsEnabled = true;
            RunDiagnosticButton.Content = Sentinel.App.Localization.LocalizationService.Current.Get("UI.MainWindow.Lancer.un.diagnostic");
        }
    }
}
