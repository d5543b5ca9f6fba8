/*
 * Turns auto-calibration state into display text and progress percentages for the UI, keeping no
 * state of its own. The percent constants split the 0–100 range into bands: preparation, baseline,
 * core search, memory search and final validation. BaselineProgressPercent and
 * SearchProgressPercent map counts or target offsets linearly into their band, and
 * MonotonicProgressPercent stops the shown value from moving backward. Most text comes from
 * LocalizationService.Current at call time, so it follows whatever language is active then. Some
 * methods also take a SentinelUiLanguage that picks English-specific keys or forces an "en"
 * lookup.
 */
using Sentinel.App.Localization;
using Sentinel.Core.PerformanceLab;

namespace Sentinel.App;

public static class AutoCalibrationPresentation
{
    /// <summary>
    /// Band edges meet where one phase hands over to the next (baseline high equals core low, core
    /// high equals memory low, memory high equals final-validation low), so moving between those
    /// phases does not make the bar jump. Final validation stops at 99, and 100 is kept apart in
    /// CompletedPercent.
    /// </summary>
    public const double PreparationLowPercent = 0d;
    public const double PreparationActivePercent = 2d;
    public const double BaselineLowPercent = 5d;
    public const double BaselineHighPercent = 20d;
    public const double CoreLowPercent = 20d;
    public const double CoreHighPercent = 55d;
    public const double MemoryLowPercent = 55d;
    public const double MemoryHighPercent = 85d;
    public const double FinalValidationLowPercent = 85d;
    public const double FinalValidationCapPercent = 99d;
    public const double CompletedPercent = 100d;

    public enum SentinelUiLanguage
    {
        French,
        English
    }

    /// <summary>
    /// Only the exact ordinal string "en" selects English. "EN", "en-US", null or any other value
    /// falls back to French.
    /// </summary>
    public static SentinelUiLanguage ResolveActiveLanguage()
    {
        string activeLanguage = LocalizationService.Current.ActiveLanguage;
        return activeLanguage == "en" ? SentinelUiLanguage.English : SentinelUiLanguage.French;
    }

    /// <summary>
    /// The language argument is not read, so the title always comes from the active language.
    /// </summary>
    public static string AutoCalibrationWarningTitle(SentinelUiLanguage language) => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Auto.calibration");

    /// <summary>
    /// French uses the active-language lookup of its own key. English forces the "en" lookup of a
    /// shared key, so English text appears even if the active language differs.
    /// </summary>
    public static string AutoCalibrationContinueButtonText(SentinelUiLanguage language)
    {
        if (language != SentinelUiLanguage.English)
        {
            return LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Continuer");
        }

        return LocalizationService.Current.GetForLanguage("Language.Continue", "en");
    }

    public static string AutoCalibrationCancelButtonText(SentinelUiLanguage language)
    {
        if (language != SentinelUiLanguage.English)
        {
            return LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Annuler");
        }

        return LocalizationService.Current.GetForLanguage("Language.Cancel", "en");
    }

    /// <summary>
    /// Both branches use the active-language Get, so language only chooses which key is read, not
    /// which language table is searched.
    /// </summary>
    public static string AutoCalibrationWarningBody(SentinelUiLanguage language)
    {
        string result;
        if (language == SentinelUiLanguage.English)
        {
            result = AutoCalibrationWarningBodyEnglish;
        }
        else
        {
            result = AutoCalibrationWarningBodyFrench;
        }

        return result;
    }

    private static string AutoCalibrationWarningBodyFrench => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.L.Auto.calibration.va.tester.progressivement.differents.re");

    private static string AutoCalibrationWarningBodyEnglish => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Auto.Calibration.will.progressively.test.different.setting");

    /// <summary>
    /// Clamps the raw value to 0–100, then keeps the larger of it and the previous mark. For
    /// example, previous 40 and raw 30 give 40, and raw 120 gives 100. Callers must pass the
    /// returned value back as the next previous mark for the bar to stay monotonic.
    /// </summary>
    public static double MonotonicProgressPercent(double previousHighWaterMarkPercent, double rawPercent)
    {
        return Math.Max(previousHighWaterMarkPercent, Math.Clamp(rawPercent, 0d, CompletedPercent));
    }

    /// <summary>
    /// A zero or negative required count returns the band start and avoids dividing by zero. For
    /// example, 3 of 12 samples gives a ratio of 0.25, so 5 + 0.25 × 15 = 8.75. Counts above the
    /// requirement stop at 20.
    /// </summary>
    public static double BaselineProgressPercent(int observedSampleCount, int requiredSampleCount)
    {
        if (requiredSampleCount <= 0)
        {
            return BaselineLowPercent;
        }

        double baselineRatio = Math.Clamp((double)observedSampleCount / requiredSampleCount, 0d, 1d);
        return BaselineLowPercent + baselineRatio * (BaselineHighPercent - BaselineLowPercent);
    }

    public static double SearchProgressPercent(
        bool inFinalValidation,
        PerformanceLabCandidateControl? currentControl,
        double? currentTargetValue,
        int finalValidationAttemptCount)
    {
        if (inFinalValidation)
        {
            // Four attempts fill the band. For example, 2 attempts give 0.5, so 85 + 0.5 × 14 =
            // 92, and 4 or more give 99.
            double finalRatio = Math.Clamp(finalValidationAttemptCount / 4.0, 0d, 1d);
            return FinalValidationLowPercent + finalRatio * (FinalValidationCapPercent - FinalValidationLowPercent);
        }

        // Core offsets are scaled over 0–200 into 20–55. Memory, a null control and every other
        // control use the memory band scaled over 0–1000. For example, a core target of 50 gives
        // 0.25, so 20 + 0.25 × 35 = 28.75. Negative targets clamp to the band start.
        var (low, high, maxX) = currentControl switch
        {
            PerformanceLabCandidateControl.CoreOffsetMhz => (CoreLowPercent, CoreHighPercent, 200d),
            PerformanceLabCandidateControl.MemoryOffsetMhz => (MemoryLowPercent, MemoryHighPercent, 1000d),
            _ => (MemoryLowPercent, MemoryHighPercent, 1000d),
        };

        if (currentTargetValue.HasValue && maxX > 0)
        {
            var ratio = Math.Clamp(currentTargetValue.Value / maxX, 0d, 1d);
            return low + ratio * (high - low);
        }
        // With no target yet, the bar sits at the start of the chosen band.
        return low;
    }

    /// <summary>
    /// A missing target returns a fixed text. Otherwise the label reads "tested" only while Running
    /// and "last tested step" for any other status, and it is formatted together with the value.
    /// </summary>
    public static string Offset(PerformanceLabAutoCalibrationStatus status, double? target)
    {
        if (!target.HasValue)
        {
            return LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Offset.teste");
        }

        var label = status == PerformanceLabAutoCalibrationStatus.Running
            ? LocalizationService.Current.Get("GameBoost.TestedOffset")
            : LocalizationService.Current.Get("GameBoost.LastTestedStep");
        return LocalizationService.Current.Format("UI.AutoCalibrationPresentation.0.1.0.0.0.MHz", label, target.Value);
    }

    /// <summary>
    /// Only Canceled, Failed and RecoveryRequired produce text. Every other status gives
    /// string.Empty.
    /// </summary>
    public static string Restoration(PerformanceLabAutoCalibrationStatus status) => status switch
    {
        PerformanceLabAutoCalibrationStatus.Canceled => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Charge.de.test.arretee.Profil.actif.restaure.Aucune.promot"),
        PerformanceLabAutoCalibrationStatus.Failed => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Charge.de.test.arretee.Profil.actif.restaure.Aucune.promot.24"),
        PerformanceLabAutoCalibrationStatus.RecoveryRequired => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Charge.de.test.arretee.Restauration.non.confirmee.recovery"),
        _ => string.Empty,
    };

    /// <summary>
    /// Checks run in priority order: any non-Running status reports finished first, then final
    /// validation, then a load that has not passed. A null load skips that check.
    /// </summary>
    public static string Phase(
        PerformanceLabAutoCalibrationStatus status,
        bool inFinalValidation,
        PerformanceLabCandidateControl? currentControl,
        PerformanceLabGpuLoadEvidence? gpuLoad)
    {
        if (status != PerformanceLabAutoCalibrationStatus.Running)
        {
            return LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Termine");
        }

        if (inFinalValidation)
        {
            return LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Validation.finale");
        }

        if (gpuLoad is not null && !gpuLoad.Passed)
        {
            return LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Montee.en.charge");
        }

        // The three CPU-side controls return the literal "CPU" without a lookup. A null or
        // unlisted control reports preparation.
        return currentControl switch
        {
            PerformanceLabCandidateControl.CoreOffsetMhz => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.GPU.Core"),
            PerformanceLabCandidateControl.MemoryOffsetMhz => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.GPU.Memory"),
            PerformanceLabCandidateControl.PowerLimitPercent => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Power.Limit"),
            PerformanceLabCandidateControl.ProfileBoostPercent
                or PerformanceLabCandidateControl.DynamicAverageTarget
                or PerformanceLabCandidateControl.BalancedFineTargetMhz => "CPU",
            _ => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Preparation"),
        };
    }

    /// <summary>
    /// A null load, or a null reason code, gives the waiting-for-proof text. Any reason code not
    /// listed falls to the insufficient-GPU-load text.
    /// </summary>
    public static string GpuLoadStatus(PerformanceLabGpuLoadEvidence? load) => load?.ReasonCode switch
    {
        PerformanceLabGpuLoadEvidenceReasonCode.Passed => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Charge.suffisante"),
        PerformanceLabGpuLoadEvidenceReasonCode.NoSample => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.En.attente.d.un.echantillon.frais"),
        PerformanceLabGpuLoadEvidenceReasonCode.SpanInsufficient => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Couverture.temporelle.insuffisante"),
        null => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.preuve.de.charge.en.attente"),
        _ => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Charge.GPU.insuffisante"),
    };

    /// <summary>
    /// The load must not be null, because its members are read directly.
    /// </summary>
    public static string GpuLoadValidationDetail(PerformanceLabGpuLoadEvidence load)
    {
        var detail = LocalizationService.Current.Format(
            "UI.AutoCalibrationPresentation.Validation.0.0.1.0.s.utiles.2.3.echantillons.utiles",
            load.CoveredSeconds,
            load.RequiredSeconds,
            load.UsefulSamples,
            load.RequiredSamples);
        // The real-window suffix is appended only when the reason is SpanInsufficient and the span
        // is actually short, so the two values shown always differ.
        if (load.ReasonCode == PerformanceLabGpuLoadEvidenceReasonCode.SpanInsufficient && load.SpanSeconds < load.RequiredSpanSeconds)
        {
            detail += LocalizationService.Current.Format("UI.AutoCalibrationPresentation.fenetre.reelle.0.0.1.0.s", load.SpanSeconds, load.RequiredSpanSeconds);
        }

        return detail;
    }

    /// <summary>
    /// While the generator is active, only a null reason falls back to the default text; an empty
    /// string is returned as is.
    /// </summary>
    public static string GeneratorStatus(bool generatorActive, string? generatorStatusReason)
    {
        if (generatorActive)
        {
            return generatorStatusReason ?? LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Charge.de.test.Sentinel.active");
        }

        // When inactive, a missing reason or one starting with '[' is replaced by a generic
        // unavailable text. Any other reason is shown unchanged.
        if (string.IsNullOrEmpty(generatorStatusReason) || generatorStatusReason.StartsWith('['))
        {
            return LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Charge.de.test.indisponible");
        }

        return generatorStatusReason;
    }

    /// <summary>
    /// These properties look up their text on every access, so they pick up a language change
    /// without being rebuilt.
    /// </summary>
    public static string UserPhasePreparation => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Preparation");

    public static string UserPhaseBaseline => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Analyse.de.reference");

    public static string UserPhaseSearch => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Optimisation.GPU");

    public static string UserPhaseFinalValidation => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Validation.finale");

    public static string UserStatusIdle => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.INACTIVE");

    public static string IdleReadySubtitle => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Pret.pour.une.nouvelle.calibration");

    public static string IdleLoadText => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Charge.GPU");

    public static string UserHintSearching => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Test.des.performances.en.cours");

    public static string UserHintFinalValidation => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Validation.de.la.stabilite");

    public static string UserFacingSearchPhaseLabel(bool inFinalValidation) => inFinalValidation ? UserPhaseFinalValidation : UserPhaseSearch;

    public static string UserFacingSearchHint(bool inFinalValidation) => inFinalValidation ? UserHintFinalValidation : UserHintSearching;

    /// <summary>
    /// Formats the current load percent when present. A null load or a null percent shows the
    /// measuring-in-progress text.
    /// </summary>
    public static string UserFacingLoadText(PerformanceLabGpuLoadEvidence? load) => load?.CurrentPercent is { } p
        ? LocalizationService.Current.Format("UI.AutoCalibrationPresentation.Charge.GPU.0.0", p)
        : LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Charge.GPU.mesure.en.cours");

    /// <summary>
    /// Completed, Ready and Restored share one "finished" label. Running and any unlisted status
    /// fall through to the idle label.
    /// </summary>
    public static string UserFacingTerminalStatusLabel(PerformanceLabAutoCalibrationStatus status) => status switch
    {
        PerformanceLabAutoCalibrationStatus.Completed
            or PerformanceLabAutoCalibrationStatus.Ready
            or PerformanceLabAutoCalibrationStatus.Restored => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Terminee"),
        PerformanceLabAutoCalibrationStatus.Canceled => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Annulee"),
        PerformanceLabAutoCalibrationStatus.Failed => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Echec"),
        PerformanceLabAutoCalibrationStatus.RecoveryRequired => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Restauration.requise"),
        _ => UserStatusIdle,
    };

    /// <summary>
    /// Both branches use the active-language lookup; language only selects the key.
    /// </summary>
    public static string AutoCalibrationResultTitle(SentinelUiLanguage language)
    {
        if (language != SentinelUiLanguage.English)
        {
            return LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Auto.calibration.terminee");
        }

        return LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Auto.Calibration.Complete");
    }

    /// <summary>
    /// English reads the same key as the French branch but forces the "en" table.
    /// </summary>
    public static string AutoCalibrationResultFinishButtonText(SentinelUiLanguage language)
    {
        if (language != SentinelUiLanguage.English)
        {
            return LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Terminer");
        }

        return LocalizationService.Current.GetForLanguage("UI.AutoCalibrationPresentation.Terminer", "en");
    }

    /// <summary>
    /// Builds the result body from five parts: intro, profile line, a core and memory pair on
    /// adjacent lines, and the apply line, with blank lines between groups.
    /// </summary>
    public static string AutoCalibrationResultBody(
        SentinelUiLanguage language,
        double? retainedCoreOffsetMhz,
        double? retainedMemoryOffsetMhz)
    {
        var isEnglish = language == SentinelUiLanguage.English;
        var intro = isEnglish ? LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Sentinel.has.finished.optimizing.your.GPU") : LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Sentinel.a.termine.l.optimisation.de.votre.GPU");
        var profileLine = isEnglish ? LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Validated.GameBoost.profile") : LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Profil.GameBoost.valide");
        // Null and zero both count as "nothing retained" and use the no-additional-setting text. A
        // non-zero core value uses one format key for either language.
        var coreLine = retainedCoreOffsetMhz is null or 0
            ? (isEnglish ? LocalizationService.Current.Get("UI.AutoCalibrationPresentation.GPU.Core.no.additional.setting.validated") : LocalizationService.Current.Get("UI.AutoCalibrationPresentation.GPU.Core.aucun.reglage.supplementaire.valide"))
            : LocalizationService.Current.Format("UI.AutoCalibrationPresentation.GPU.Core.0.0.0.0.MHz", retainedCoreOffsetMhz.Value);
        // Memory has separate keys per language for both the empty and the formatted case.
        var memoryLine = retainedMemoryOffsetMhz is null or 0
            ? (isEnglish ? LocalizationService.Current.Get("UI.AutoCalibrationPresentation.GPU.Memory.no.additional.setting.validated") : LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Memoire.GPU.aucun.reglage.supplementaire.valide"))
            : (isEnglish ? LocalizationService.Current.Format("UI.AutoCalibrationPresentation.GPU.Memory.0.0.0.0.MHz", retainedMemoryOffsetMhz.Value) : LocalizationService.Current.Format("UI.AutoCalibrationPresentation.Memoire.GPU.0.0.0.0.MHz", retainedMemoryOffsetMhz.Value));
        var applyLine = isEnglish ? LocalizationService.Current.Get("UI.AutoCalibrationPresentation.This.profile.will.be.applied.automatically.whenever.GameBo") : LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Ce.profil.sera.applique.automatiquement.lorsque.GameBoost");
        return $"{intro}\n\n{profileLine}\n\n{coreLine}\n{memoryLine}\n\n{applyLine}";
    }

    /// <summary>
    /// Negative durations are clamped to zero before formatting.
    /// </summary>
    public static string ElapsedTimeLabel(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // From one hour up, the format is hours:minutes:seconds, and hours are not wrapped at 24.
        // For example, 3725 s gives "01:02:05" and 125 s gives "02:05".
        var text = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
            : $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
        return LocalizationService.Current.Format("UI.AutoCalibrationPresentation.Temps.ecoule.0", text);
    }

    public static string FinalValidationPatienceNotice => LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Validation.finale.de.la.stabilite.en.cours.Cette.etape.peu");
}
