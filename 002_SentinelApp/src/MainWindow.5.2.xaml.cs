/*
 * Builds the diagnostic page of the main window from two sources: a history of monitoring samples
 * and the latest diagnostic result. AnalyzeDiagnosticHistory reduces the samples over a monitoring
 * window to averages, peaks, threshold ratios and a coverage and confidence figure. It then picks
 * localized observations, actions and a conclusion title, packed into a DiagnosticHistoryAnalysis
 * that RenderDiagnosticHistory copies into text blocks. RenderDiagnosticPage fills the findings
 * collection and summary fields from a DiagnosticResult, shows placeholders when it is null, and
 * starts a history refresh without awaiting it. Small helpers compute ratios and format
 * temperatures, byte rates, window labels, advice lines and status names, with nearly all visible
 * text fetched through LocalizationService.Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Sentinel.App.Localization;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Monitoring;

namespace Sentinel.App;

public partial class MainWindow
{
    /// <summary>
    /// Produces eight text fields in a fixed positional order: CPU, GPU, RAM, network, conclusion
    /// title, conclusion, recommendation and status. The thresholds used here decide both the
    /// conclusion title and which observation and action strings are emitted, so changing one
    /// threshold can change the title without changing the text, or the reverse.
    /// </summary>
    private static DiagnosticHistoryAnalysis AnalyzeDiagnosticHistory(
        IReadOnlyList<MonitoringSample> samples,
        MonitoringWindow window)
    {
        // With no samples every figure is "--" and the texts are fixed localized placeholders;
        // returning here also keeps the Min and Max over timestamps below from throwing on an
        // empty sequence.
        if (samples.Count == 0)
        {
            return new DiagnosticHistoryAnalysis(
                "--",
                "--",
                "--",
                "--",
                LocalizationService.Current.Get("UI.MainWindow.Pas.encore.assez.de.recul"),
                LocalizationService.Current.Get("UI.MainWindow.Aucune.mesure.historique.n.est.disponible.sur.cette.period"),
                LocalizationService.Current.Get("UI.MainWindow.Laisse.Sentinel.fonctionner.l.analyse.gagnera.automatiquem"),
                LocalizationService.Current.Get("UI.MainWindow.0.point.couverture.0"));
        }

        // Each metric keeps only finite values; for the nullable CPU and GPU readings nulls are
        // dropped as well. CPU and GPU load percentages are not range-checked, unlike memory
        // below.
        var cpu = samples.Select(sample => sample.CpuLoadPercent).Where(value => value is not null and { } number && double.IsFinite(number)).Select(value => value!.Value).ToArray();
        // Temperatures outside -20 to 150 °C are discarded, so a single reading of 200 never
        // becomes the reported peak.
        var cpuTemp = samples.Select(sample => sample.CpuTemperatureC).Where(value => value is not null and { } number && double.IsFinite(number) && number is >= -20 and <= 150).Select(value => value!.Value).ToArray();
        var gpu = samples.Select(sample => sample.GpuLoadPercent).Where(value => value is not null and { } number && double.IsFinite(number)).Select(value => value!.Value).ToArray();
        var gpuTemp = samples.Select(sample => sample.GpuTemperatureC).Where(value => value is not null and { } number && double.IsFinite(number) && number is >= -20 and <= 150).Select(value => value!.Value).ToArray();
        // Memory load is not nullable, so only NaN, infinities and values outside 0 to 100 are
        // removed.
        var memory = samples.Select(sample => sample.MemoryLoadPercent).Where(value => double.IsFinite(value) && value is >= 0 and <= 100).ToArray();
        var download = samples.Select(sample => sample.DownloadBytesPerSecond).Where(value => double.IsFinite(value) && value >= 0).ToArray();
        var upload = samples.Select(sample => sample.UploadBytesPerSecond).Where(value => double.IsFinite(value) && value >= 0).ToArray();

        // An empty metric array gives 0 for load averages and peaks, whereas temperature peaks
        // stay null so they render as "-- °C" instead of a misleading 0.
        var cpuAverage = cpu.Length == 0 ? 0 : cpu.Average();
        var cpuMaximum = cpu.Length == 0 ? 0 : cpu.Max();
        var cpuTemperatureMaximum = cpuTemp.Length == 0 ? (double?)null : cpuTemp.Max();
        var gpuAverage = gpu.Length == 0 ? 0 : gpu.Average();
        var gpuMaximum = gpu.Length == 0 ? 0 : gpu.Max();
        var gpuTemperatureMaximum = gpuTemp.Length == 0 ? (double?)null : gpuTemp.Max();
        var memoryAverage = memory.Length == 0 ? 0 : memory.Average();
        var memoryMaximum = memory.Length == 0 ? 0 : memory.Max();
        var downloadMaximum = download.Length == 0 ? 0 : download.Max();
        var uploadMaximum = upload.Length == 0 ? 0 : upload.Max();

        // Ratios divide by the total sample count, not by the filtered arrays, so samples without
        // a reading count against the ratio; a null load compared with 80 is false. Example: 30 of
        // 100 samples with CPU load at or above 80 gives 0.30.
        var highCpuRatio = Ratio(samples, sample => sample.CpuLoadPercent >= 80);
        var highGpuRatio = Ratio(samples, sample => sample.GpuLoadPercent >= 80);
        var highRamRatio = Ratio(samples, sample => sample.MemoryLoadPercent >= 85);
        // Hot ratios count samples that are warm under load (load 65 or more), heat ratios those
        // warm while nearly idle (load under 40); loads from 40 up to 65 fall in neither. The GPU
        // pairs below use 78 °C instead of 75.
        var cpuHotRatio = Ratio(samples, sample =>
            sample.CpuLoadPercent is { } load &&
            sample.CpuTemperatureC is { } temperature &&
            load >= 65 &&
            temperature >= 75);
        var cpuHeatRatio = Ratio(samples, sample =>
            sample.CpuLoadPercent is { } load &&
            sample.CpuTemperatureC is { } temperature &&
            load < 40 &&
            temperature >= 75);
        var gpuHotRatio = Ratio(samples, sample =>
            sample.GpuLoadPercent is { } load &&
            sample.GpuTemperatureC is { } temperature &&
            load >= 65 &&
            temperature >= 78);
        var gpuHeatRatio = Ratio(samples, sample =>
            sample.GpuLoadPercent is { } load &&
            sample.GpuTemperatureC is { } temperature &&
            load < 40 &&
            temperature >= 78);

        // The span comes from the earliest and latest timestamps, so the order of the list does
        // not matter.
        var first = samples.Min(sample => sample.Timestamp);
        var last = samples.Max(sample => sample.Timestamp);
        // A single sample, or identical timestamps, gives a zero span and therefore zero coverage.
        var observed = last > first ? last - first : TimeSpan.Zero;
        // Math.Max keeps the divisor at least one second. Example: 30 minutes of samples in a
        // one-hour window gives 1800 / 3600 = 0.5 coverage; more than the window is clamped to 1.
        var expected = Math.Max(1, window.ToTimeSpan().TotalSeconds);
        var coverage = Math.Clamp(observed.TotalSeconds / expected, 0, 1);
        // Both coverage and sample count must pass: 0.8 coverage with 90 samples still lands on
        // the middle level because fewer than 100 samples were taken, and 0.5 coverage with 20
        // samples falls to the last level.
        var confidence = coverage >= 0.7 && samples.Count >= 100
            ? "bonne"
            : coverage >= 0.25 && samples.Count >= 30
                ? "moyenne"
                : LocalizationService.Current.Get("UI.MainWindow.limitee");

        // A null temperature peak makes these lifted comparisons false, so a missing sensor never
        // raises the critical flag; a RAM peak of 97 % counts as critical on its own.
        var hasCriticalTemperature = cpuTemperatureMaximum >= 90 ||
                                     gpuTemperatureMaximum >= 90 ||
                                     memoryMaximum >= 97;
        // Every critical case also sets this flag, which is why the title selection further down
        // tests the critical flag first.
        var needsAttention = hasCriticalTemperature ||
                             cpuTemperatureMaximum >= 82 ||
                             gpuTemperatureMaximum >= 84 ||
                             highCpuRatio >= 0.25 ||
                             highGpuRatio >= 0.25 ||
                             highRamRatio >= 0.20;

        // Both lists are later joined with single spaces into one paragraph each, in the order the
        // checks below add them.
        var observations = new List<string>();
        var actions = new List<string>();

        if (cpuTemperatureMaximum >= 82)
        {
            // When load-driven heat is at least as frequent as idle heat, ties and both-zero
            // included, the heat is attributed to load and no action is added; only a majority of
            // idle-heat samples suggests a cooling action.
            if (cpuHotRatio >= cpuHeatRatio)
            {
                observations.Add(LocalizationService.Current.Get("UI.MainWindow.Le.CPU.chauffe.surtout.pendant.les.phases.de.charge"));
            }
            else
            {
                observations.Add(LocalizationService.Current.Get("UI.MainWindow.Le.CPU.presente.des.temperatures.elevees.meme.hors.forte.c"));
                actions.Add(LocalizationService.Current.Get("UI.MainWindow.Surveille.le.refroidissement.CPU.ventilation.poussiere.mon"));
            }
        }

        if (highCpuRatio >= 0.25)
        {
            // The ratio is passed as a percentage, e.g. 0.31 becomes 31, for the localized format
            // string to round.
            observations.Add(LocalizationService.Current.Format("UI.MainWindow.Charge.CPU.80.pendant.environ.0.0.des.mesures", highCpuRatio * 100));
            actions.Add(LocalizationService.Current.Get("UI.MainWindow.Si.cette.charge.n.est.pas.attendue.regarde.la.page.Process"));
        }

        if (gpuTemperatureMaximum >= 84)
        {
            if (gpuHotRatio >= gpuHeatRatio)
            {
                observations.Add(LocalizationService.Current.Get("UI.MainWindow.La.temperature.GPU.suit.principalement.la.charge.graphique"));
            }
            else
            {
                observations.Add(LocalizationService.Current.Get("UI.MainWindow.Le.GPU.reste.chaud.malgre.une.charge.graphique.moderee"));
                actions.Add(LocalizationService.Current.Get("UI.MainWindow.Verifie.le.flux.d.air.du.boitier.et.la.ventilation.de.la.c"));
            }
        }

        // High GPU load only adds an observation; unlike CPU and RAM it contributes no action.
        if (highGpuRatio >= 0.25)
        {
            observations.Add(LocalizationService.Current.Format("UI.MainWindow.Charge.GPU.80.pendant.environ.0.0.des.mesures", highGpuRatio * 100));
        }

        if (highRamRatio >= 0.20)
        {
            observations.Add(LocalizationService.Current.Format("UI.MainWindow.RAM.85.pendant.environ.0.0.des.mesures", highRamRatio * 100));
            actions.Add(LocalizationService.Current.Get("UI.MainWindow.Consulte.les.processus.les.plus.gourmands.en.memoire.si.ce"));
        }

        // These fallbacks guarantee that the conclusion and recommendation fields are never empty
        // strings.
        if (observations.Count == 0)
        {
            observations.Add(LocalizationService.Current.Get("UI.MainWindow.Aucune.tendance.preoccupante.n.a.ete.detectee.sur.les.mesu"));
        }

        if (actions.Count == 0)
        {
            actions.Add(LocalizationService.Current.Get("UI.MainWindow.Aucune.action.particuliere.n.est.suggeree.Continue.simplem"));
        }

        // Priority is critical, then attention, then stable; RenderDiagnosticHistory relies on
        // these exact localized strings to choose the title colour.
        var conclusionTitle = hasCriticalTemperature
            ? LocalizationService.Current.Get("UI.MainWindow.Historique.point.critique.detecte")
            : needsAttention
                ? LocalizationService.Current.Get("UI.MainWindow.Historique.tendance.a.surveiller")
                : LocalizationService.Current.Get("UI.MainWindow.Historique.comportement.stable");

        // The network field is assembled directly with arrows and is not localized. The status
        // field receives the sample count, the window label, coverage in percent, the confidence
        // word and the first and last timestamps.
        return new DiagnosticHistoryAnalysis(
            LocalizationService.Current.Format("UI.MainWindow.0.0.0.moy.pic.1.0.0.max.2", cpuAverage, cpuMaximum, FormatDiagnosticTemperature(cpuTemperatureMaximum)),
            LocalizationService.Current.Format("UI.MainWindow.0.0.0.moy.pic.1.0.0.max.2", gpuAverage, gpuMaximum, FormatDiagnosticTemperature(gpuTemperatureMaximum)),
            LocalizationService.Current.Format("UI.MainWindow.0.0.0.moy.pic.1.0.0", memoryAverage, memoryMaximum),
            $"↓ {FormatDiagnosticRate(downloadMaximum)} · " +
            $"↑ {FormatDiagnosticRate(uploadMaximum)}",
            conclusionTitle,
            string.Join(" ", observations),
            string.Join(" ", actions),
            LocalizationService.Current.Format("UI.MainWindow.0.N0.point.s.1.couverture.2.0.confiance.3.4.dd.MM.HH.mm.ss", samples.Count, FormatDiagnosticWindow(window), coverage * 100, confidence, first, last));
    }

    /// <summary>
    /// Copies an analysis into the history text blocks; as it sets WPF control properties it has to
    /// run on the window's UI thread. serviceBacked only changes the source label placed before the
    /// status text.
    /// </summary>
    private void RenderDiagnosticHistory(DiagnosticHistoryAnalysis analysis, bool serviceBacked)
    {
        DiagnosticHistoryCpuText.Text = analysis.CpuText;
        DiagnosticHistoryGpuText.Text = analysis.GpuText;
        DiagnosticHistoryRamText.Text = analysis.RamText;
        DiagnosticHistoryNetworkText.Text = analysis.NetworkText;
        DiagnosticHistoryConclusionTitleText.Text = analysis.ConclusionTitle;
        DiagnosticHistoryConclusionText.Text = analysis.Conclusion;
        DiagnosticHistoryRecommendationText.Text = LocalizationService.Current.Format("UI.MainWindow.Recommandation.0", analysis.Recommendation);
        DiagnosticHistoryStatusText.Text = (serviceBacked ? "Service Sentinel · SQLite" : "Historique local") + " · " + analysis.Status;
        // The colour comes from comparing the conclusion title with the localized titles: the
        // critical title gets red and the watch title amber. Any other title
        // falls back to green.
        DiagnosticHistoryConclusionTitleText.Foreground = string.Equals(analysis.ConclusionTitle, LocalizationService.Current.Get("UI.MainWindow.Historique.point.critique.detecte"), StringComparison.Ordinal)
            ? CreateBrush(Color.FromRgb(255, 107, 120))
            : string.Equals(analysis.ConclusionTitle, LocalizationService.Current.Get("UI.MainWindow.Historique.tendance.a.surveiller"), StringComparison.Ordinal)
                ? CreateBrush(Color.FromRgb(245, 196, 81))
                : CreateBrush(Color.FromRgb(109, 215, 168));
    }

    /// <summary>
    /// Returns the fraction of all samples matching the predicate, or 0 for an empty list instead
    /// of dividing by zero.
    /// </summary>
    private static double Ratio(IReadOnlyList<MonitoringSample> samples, Func<MonitoringSample, bool> predicate)
    {
        if (samples.Count == 0)
        {
            return 0;
        }

        return (double)samples.Count(predicate) / samples.Count;
    }

    /// <summary>
    /// One decimal place, so 82.46 shows as "82.5 °C"; null shows dashes.
    /// </summary>
    private static string FormatDiagnosticTemperature(double? value)
    {
        return value is null ? "-- °C" : $"{value.Value:0.0} °C";
    }

    /// <summary>
    /// Uses binary multiples. Example: 1,572,864 B/s is at least 1,048,576, so it goes to the MB
    /// branch as 1.5. Anything under 1024 prints whole bytes; negative or non-finite input gives
    /// "--".
    /// </summary>
    private static string FormatDiagnosticRate(double bytesPerSecond)
    {
        if (!double.IsFinite(bytesPerSecond) || bytesPerSecond < 0)
        {
            return "--";
        }

        // The integer product 1,073,741,824 still fits in an int, and the division switches to
        // doubles so fractions are kept.
        if (bytesPerSecond >= 1024 * 1024 * 1024)
        {
            return LocalizationService.Current.Format("UI.HistoryPageControl.0.0.00.GB.s", bytesPerSecond / (1024d * 1024d * 1024d));
        }

        if (bytesPerSecond >= 1024 * 1024)
        {
            return LocalizationService.Current.Format("UI.HistoryPageControl.0.0.0.MB.s", bytesPerSecond / (1024d * 1024d));
        }

        if (bytesPerSecond >= 1024)
        {
            return LocalizationService.Current.Format("UI.HistoryPageControl.0.0.KB.s", bytesPerSecond / 1024d);
        }

        return $"{bytesPerSecond:0} B/s";
    }

    /// <summary>
    /// The three named windows get fixed labels; any other value prints its underlying integer
    /// followed by " s".
    /// </summary>
    private static string FormatDiagnosticWindow(MonitoringWindow window)
    {
        return window switch
        {
            MonitoringWindow.OneHour => "1 h",
            MonitoringWindow.SixHours => "6 h",
            MonitoringWindow.TwentyFourHours => "24 h",
            _ => $"{(int)window} s"
        };
    }

    /// <summary>
    /// Renders the latest diagnostic result. Findings are cleared first so rows from a previous
    /// result never remain, including when the new result is null.
    /// </summary>
    private void RenderDiagnosticPage(DiagnosticResult? diagnostic, bool serviceBacked)
    {
        DiagnosticFindings.Clear();
        DiagnosticSourceText.Text = serviceBacked
            ? LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.DiagnosticEngine")
            : LocalizationService.Current.Get("UI.MainWindow.Collecte.locale.diagnostic.limite");
        // The refresh task is discarded, so the history loads in parallel and its exceptions are
        // not observed here; it runs before the null check so the history section updates even
        // without a diagnostic.
        _ = RefreshDiagnosticHistoryAsync(false);

        // A null result shows placeholders; the unavailable count shows "--" rather than 0 because
        // that count is unknown.
        if (diagnostic is null)
        {
            DiagnosticStatusText.Text = LocalizationService.Current.Get("UI.DeepCleanPageControl.Indisponible");
            DiagnosticStatusText.Foreground = CreateBrush(Color.FromRgb(245, 196, 81));
            DiagnosticFindingsCountText.Text = "0";
            DiagnosticCheckedCountText.Text = "0";
            DiagnosticUnavailableCountText.Text = "--";
            DiagnosticRecommendationsText.Text = LocalizationService.Current.Get("UI.MainWindow.Le.service.n.a.pas.encore.fourni.de.diagnostic.complet");
            DiagnosticLastRunText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucun.diagnostic.disponible");
            DiagnosticTimestampText.Text = "--";
            DiagnosticSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Diagnostic.momentanement.indisponible");
            DiagnosticSummaryText.Text = LocalizationService.Current.Get("UI.MainWindow.Sentinel.continuera.a.surveiller.la.machine.et.reessaiera");
            DiagnosticFindingHintText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucune.donnee");
            return;
        }

        foreach (var finding in diagnostic.Findings)
        {
            DiagnosticFindings.Add(new DiagnosticFindingRow(finding));
        }

        DiagnosticStatusText.Text = TranslateDiagnosticStatus(diagnostic.Status);
        DiagnosticStatusText.Foreground = DiagnosticStatusBrush(diagnostic.Status);
        DiagnosticFindingsCountText.Text = diagnostic.Findings.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        DiagnosticCheckedCountText.Text = diagnostic.CheckedComponents.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        DiagnosticUnavailableCountText.Text = diagnostic.UnavailableComponents.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        DiagnosticLastRunText.Text = LocalizationService.Current.Format("UI.MainWindow.Dernier.diagnostic.0.HH.mm.ss", diagnostic.Timestamp);
        DiagnosticTimestampText.Text = diagnostic.Timestamp.ToString(LocalizationService.Current.Get("UI.MainWindow.dd.MM.yyyy.HH.mm.ss"), System.Globalization.CultureInfo.CurrentCulture);

        // The service's own recommendations come first, followed by lines built from structured
        // advice; each becomes a bullet separated by a blank line.
        var recommendations = diagnostic.Recommendations
            .Concat(FormatDiagnosticAdvice(diagnostic.Advice))
            .ToList();
        DiagnosticRecommendationsText.Text = recommendations.Count == 0
            ? LocalizationService.Current.Get("UI.MainWindow.Aucune.action.recommandee.actuellement")
            : string.Join(
                Environment.NewLine + Environment.NewLine,
                recommendations.Select(recommendation => "• " + recommendation));
        // Zero, one and many findings use three separate strings so singular and plural wording
        // stay correct in every language.
        DiagnosticFindingHintText.Text = diagnostic.Findings.Count == 0
            ? LocalizationService.Current.Get("UI.MainWindow.Aucun.probleme.detecte")
            : diagnostic.Findings.Count == 1
                ? LocalizationService.Current.Get("UI.MainWindow.1.point.detecte")
                : LocalizationService.Current.Format("UI.MainWindow.0.points.detectes", diagnostic.Findings.Count);

        // A status outside the four handled cases leaves the summary title and text from the
        // previous render in place.
        switch (diagnostic.Status)
        {
            case DiagnosticStatus.Excellent:
                DiagnosticSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Machine.en.excellent.etat");
                DiagnosticSummaryText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucune.anomalie.n.est.actuellement.detectee.par.les.verifi");
                break;
            case DiagnosticStatus.Good:
                DiagnosticSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Etat.general.bon");
                DiagnosticSummaryText.Text = diagnostic.UnavailableComponents.Count > 0
                    ? LocalizationService.Current.Get("UI.MainWindow.Aucune.anomalie.importante.detectee.mais.certaines.donnees")
                    : LocalizationService.Current.Get("UI.MainWindow.Les.verifications.disponibles.ne.signalent.aucun.probleme");
                break;
            case DiagnosticStatus.Warning:
                DiagnosticSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Attention.requise");
                // Warning shows the first finding in list order; Critical below picks the highest
                // severity instead, and on a tie the earlier finding wins because
                // OrderByDescending is a stable sort.
                DiagnosticSummaryText.Text =
                    diagnostic.Findings.FirstOrDefault()?.Message
                    ?? LocalizationService.Current.Get("UI.MainWindow.Un.ou.plusieurs.elements.meritent.ton.attention");
                break;
            case DiagnosticStatus.Critical:
                DiagnosticSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Action.recommandee.819");
                DiagnosticSummaryText.Text = diagnostic.Findings
                    .OrderByDescending(finding => finding.Severity)
                    .FirstOrDefault()?
                    .Message
                    ?? LocalizationService.Current.Get("UI.MainWindow.Sentinel.a.detecte.une.condition.critique");
                break;
        }
    }

    /// <summary>
    /// Only advice with code "MemoryBelowRatedSpeed" and both Value and Reference set yields a
    /// line; other codes are skipped, a null list yields nothing, and values are truncated, so
    /// 2933.7 becomes 2933.
    /// </summary>
    private static IEnumerable<string> FormatDiagnosticAdvice(IReadOnlyList<DiagnosticAdvice>? advice)
    {
        foreach (var item in advice ?? Array.Empty<DiagnosticAdvice>())
        {
            if (item.Code == "MemoryBelowRatedSpeed" &&
                item.Value is { } current &&
                item.Reference is { } rated)
            {
                yield return LocalizationService.Current.Format(
                    "UI.Diagnostic.Advice.MemorySpeed",
                    (int)current,
                    (int)rated);
            }
        }
    }

    /// <summary>
    /// An unrecognised status falls back to its enum name instead of a localized label.
    /// </summary>
    private static string TranslateDiagnosticStatus(DiagnosticStatus status)
    {
        return status switch
        {
            DiagnosticStatus.Excellent => LocalizationService.Current.Get("UI.MainWindow.Excellent"),
            DiagnosticStatus.Good => LocalizationService.Current.Get("UI.MainWindow.Bon"),
            DiagnosticStatus.Warning => LocalizationService.Current.Get("UI.MainWindow.Attention"),
            DiagnosticStatus.Critical => LocalizationService.Current.Get("UI.MainWindow.Critique"),
            _ => status.ToString()
        };
    }
}
