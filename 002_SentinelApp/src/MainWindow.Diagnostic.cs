/*
 * Turns monitoring history and the latest diagnostic result into the texts, counts and colours of
 * the window's diagnostic page. AnalyzeDiagnosticHistory reduces a sample list to averages, peaks,
 * high-load ratios, heat patterns and time coverage, and returns a DiagnosticHistoryAnalysis
 * record without touching the UI; RenderDiagnosticHistory then copies that record into named text
 * blocks. RenderDiagnosticPage fills the findings collection and summary from a DiagnosticResult
 * and starts RefreshDiagnosticHistoryAsync without awaiting it. The navigation and run buttons
 * both re-render from _lastDashboard, and RunDiagnostic_Click uses _diagnosticBusy so only one run
 * is active at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Sentinel.App.Localization;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Monitoring;

namespace Sentinel.App;

public partial class MainWindow
{
    /// <summary>
    /// Builds a display-ready history summary in one pass over the samples; every string is already
    /// localized or formatted, so the caller only assigns them.
    /// </summary>
    private static DiagnosticHistoryAnalysis AnalyzeDiagnosticHistory(IReadOnlyList<MonitoringSample> samples, MonitoringWindow window)
    {
        // An empty list returns placeholders at once, which also keeps the later Min/Max over
        // timestamps from throwing on an empty sequence.
        if (samples.Count == 0)
        {
            return new(
                "--",
                "--",
                "--",
                "--",
                Localization.LocalizationService.Current.Get("UI.MainWindow.Pas.encore.assez.de.recul"),
                Localization.LocalizationService.Current.Get("UI.MainWindow.Aucune.mesure.historique.n.est.disponible.sur.cette.period"),
                Localization.LocalizationService.Current.Get("UI.MainWindow.Laisse.Sentinel.fonctionner.l.analyse.gagnera.automatiquem"),
                Localization.LocalizationService.Current.Get("UI.MainWindow.0.point.couverture.0"));
        }

        // Nullable load series keep only present, finite values. CPU and GPU load are not
        // range-checked here, unlike memory below.
        var cpu = samples.Select(sample => sample.CpuLoadPercent).Where(value => value is not null && double.IsFinite(value.Value)).Select(value => value!.Value).ToArray();
        // Temperatures outside -20..150 °C are dropped, so a stray reading of 200 never becomes
        // the reported peak.
        var cpuTemperatures = samples.Select(sample => sample.CpuTemperatureC).Where(value => value is not null && double.IsFinite(value.Value) && value.Value is >= -20 and <= 150).Select(value => value!.Value).ToArray();
        var gpu = samples.Select(sample => sample.GpuLoadPercent).Where(value => value is not null && double.IsFinite(value.Value)).Select(value => value!.Value).ToArray();
        var gpuTemperatures = samples.Select(sample => sample.GpuTemperatureC).Where(value => value is not null && double.IsFinite(value.Value) && value.Value is >= -20 and <= 150).Select(value => value!.Value).ToArray();
        // Memory load is not nullable, so only non-finite and out-of-range (below 0 or above 100)
        // values are removed.
        var memory = samples.Select(sample => sample.MemoryLoadPercent).Where(value => double.IsFinite(value) && value is >= 0 and <= 100).ToArray();
        var download = samples.Select(sample => sample.DownloadBytesPerSecond).Where(value => double.IsFinite(value) && value >= 0).ToArray();
        var upload = samples.Select(sample => sample.UploadBytesPerSecond).Where(value => double.IsFinite(value) && value >= 0).ToArray();

        // An empty series gives 0 for loads and rates, but temperature peaks stay null so
        // FormatDiagnosticTemperature shows "-- °C" instead of a false 0 °C.
        double cpuAverage = cpu.Length == 0 ? 0 : cpu.Average();
        double cpuPeak = cpu.Length == 0 ? 0 : cpu.Max();
        double? cpuTemperaturePeak = cpuTemperatures.Length == 0 ? null : cpuTemperatures.Max();
        double gpuAverage = gpu.Length == 0 ? 0 : gpu.Average();
        double gpuPeak = gpu.Length == 0 ? 0 : gpu.Max();
        double? gpuTemperaturePeak = gpuTemperatures.Length == 0 ? null : gpuTemperatures.Max();
        double memoryAverage = memory.Length == 0 ? 0 : memory.Average();
        double memoryPeak = memory.Length == 0 ? 0 : memory.Max();
        double downloadPeak = download.Length == 0 ? 0 : download.Max();
        double uploadPeak = upload.Length == 0 ? 0 : upload.Max();

        // Ratios divide by all samples, including those with a null or unfiltered value, so
        // missing readings lower the ratio. Example: 100 samples, 30 with CPU load 80 or more and
        // 20 with no CPU value give 0.30.
        double cpuHighLoadRatio = Ratio(samples, sample => sample.CpuLoadPercent is >= 80);
        double gpuHighLoadRatio = Ratio(samples, sample => sample.GpuLoadPercent is >= 80);
        double memoryHighLoadRatio = Ratio(samples, sample => sample.MemoryLoadPercent >= 85);
        // Heat ratios read raw temperatures, not the range-filtered arrays. Loads between 40 and
        // 65 % count in neither the with-load nor the without-load ratio.
        double cpuHeatDuringHighLoadRatio = Ratio(samples, sample => sample.CpuLoadPercent is { } cpuLoad && sample.CpuTemperatureC is { } cpuTemperature && cpuLoad >= 65 && cpuTemperature >= 75);
        double cpuHeatWithoutLoadRatio = Ratio(samples, sample => sample.CpuLoadPercent is { } cpuLoad && sample.CpuTemperatureC is { } cpuTemperature && cpuLoad < 40 && cpuTemperature >= 75);
        // The GPU uses a 78 °C heat threshold where the CPU uses 75 °C.
        double gpuHeatDuringHighLoadRatio = Ratio(samples, sample => sample.GpuLoadPercent is { } gpuLoad && sample.GpuTemperatureC is { } gpuTemperature && gpuLoad >= 65 && gpuTemperature >= 78);
        double gpuHeatWithoutLoadRatio = Ratio(samples, sample => sample.GpuLoadPercent is { } gpuLoad && sample.GpuTemperatureC is { } gpuTemperature && gpuLoad < 40 && gpuTemperature >= 78);

        // Min and Max are taken over timestamps because the list order is not relied on.
        var firstTimestamp = samples.Min(sample => sample.Timestamp);
        var lastTimestamp = samples.Max(sample => sample.Timestamp);
        // One sample, or identical timestamps, gives zero observed duration and so zero coverage.
        var observedDuration = lastTimestamp > firstTimestamp ? lastTimestamp - firstTimestamp : TimeSpan.Zero;
        // The floor of one second keeps the coverage division from dividing by zero.
        double requestedDurationSeconds = Math.Max(1, window.ToTimeSpan().TotalSeconds);
        // Example: a one-hour window whose samples span 45 minutes gives 2700 / 3600 = 0.75.
        double coverageRatio = Math.Clamp(observedDuration.TotalSeconds / requestedDurationSeconds, 0, 1);
        // Reliability needs both coverage and sample count: 0.75 coverage with 50 samples fails
        // the 100-sample test and falls to the middle tier; below 0.25 coverage or 30 samples it
        // is the localized lowest tier.
        string reliability = coverageRatio >= 0.7 && samples.Count >= 100 ? "bonne" : coverageRatio >= 0.25 && samples.Count >= 30 ? "moyenne" : Localization.LocalizationService.Current.Get("UI.MainWindow.limitee");

        // A null temperature peak makes its lifted comparison false. A RAM peak of 97 % or more
        // also counts as severe here.
        bool hasSevereTemperature = cpuTemperaturePeak >= 90 || gpuTemperaturePeak >= 90 || memoryPeak >= 97;
        // The watch tier includes every severe case, so the title check below tests severe first.
        bool hasMaterialTemperature = hasSevereTemperature || (cpuTemperaturePeak ?? 0) >= 82 || (gpuTemperaturePeak ?? 0) >= 84 || cpuHighLoadRatio >= 0.25 || gpuHighLoadRatio >= 0.25 || memoryHighLoadRatio >= 0.2;

        var signals = new List<string>();
        var actions = new List<string>();

        // Signals are appended in a fixed order (CPU heat, CPU load, GPU heat, GPU load, RAM) and
        // joined in that order. When heat under load is at least as frequent as heat without load,
        // including both ratios being zero, the heat is attributed to load and no action is added.
        if ((cpuTemperaturePeak ?? 0) >= 82)
        {
            if (cpuHeatDuringHighLoadRatio >= cpuHeatWithoutLoadRatio)
            {
                signals.Add(Localization.LocalizationService.Current.Get("UI.MainWindow.Le.CPU.chauffe.surtout.pendant.les.phases.de.charge"));
            }
            else
            {
                signals.Add(Localization.LocalizationService.Current.Get("UI.MainWindow.Le.CPU.presente.des.temperatures.elevees.meme.hors.forte.c"));
                actions.Add(Localization.LocalizationService.Current.Get("UI.MainWindow.Surveille.le.refroidissement.CPU.ventilation.poussiere.mon"));
            }
        }

        if (cpuHighLoadRatio >= 0.25)
        {
            // The ratio is passed as a percentage, so 0.30 is shown as about 30.
            signals.Add(Localization.LocalizationService.Current.Format("UI.MainWindow.Charge.CPU.80.pendant.environ.0.0.des.mesures", cpuHighLoadRatio * 100));
            actions.Add(Localization.LocalizationService.Current.Get("UI.MainWindow.Si.cette.charge.n.est.pas.attendue.regarde.la.page.Process"));
        }

        if ((gpuTemperaturePeak ?? 0) >= 84)
        {
            if (gpuHeatDuringHighLoadRatio >= gpuHeatWithoutLoadRatio)
            {
                signals.Add(Localization.LocalizationService.Current.Get("UI.MainWindow.La.temperature.GPU.suit.principalement.la.charge.graphique"));
            }
            else
            {
                signals.Add(Localization.LocalizationService.Current.Get("UI.MainWindow.Le.GPU.reste.chaud.malgre.une.charge.graphique.moderee"));
                actions.Add(Localization.LocalizationService.Current.Get("UI.MainWindow.Verifie.le.flux.d.air.du.boitier.et.la.ventilation.de.la.c"));
            }
        }

        // GPU high load adds only a signal, with no matching action.
        if (gpuHighLoadRatio >= 0.25)
        {
            signals.Add(Localization.LocalizationService.Current.Format("UI.MainWindow.Charge.GPU.80.pendant.environ.0.0.des.mesures", gpuHighLoadRatio * 100));
        }

        if (memoryHighLoadRatio >= 0.2)
        {
            signals.Add(Localization.LocalizationService.Current.Format("UI.MainWindow.RAM.85.pendant.environ.0.0.des.mesures", memoryHighLoadRatio * 100));
            actions.Add(Localization.LocalizationService.Current.Get("UI.MainWindow.Consulte.les.processus.les.plus.gourmands.en.memoire.si.ce"));
        }

        // Fallback texts keep the conclusion and recommendation from ever being empty strings.
        if (signals.Count == 0)
        {
            signals.Add(Localization.LocalizationService.Current.Get("UI.MainWindow.Aucune.tendance.preoccupante.n.a.ete.detectee.sur.les.mesu"));
        }

        if (actions.Count == 0)
        {
            actions.Add(Localization.LocalizationService.Current.Get("UI.MainWindow.Aucune.action.particuliere.n.est.suggeree.Continue.simplem"));
        }

        // Three tiers: severe gives the critical title, otherwise the watch title, otherwise the
        // stable title; RenderDiagnosticHistory matches these exact strings to pick a colour.
        string title = hasSevereTemperature
            ? Localization.LocalizationService.Current.Get("UI.MainWindow.Historique.point.critique.detecte")
            : hasMaterialTemperature
                ? Localization.LocalizationService.Current.Get("UI.MainWindow.Historique.tendance.a.surveiller")
                : Localization.LocalizationService.Current.Get("UI.MainWindow.Historique.comportement.stable");

        string conclusion = string.Join(" ", signals);
        string recommendation = string.Join(" ", actions);
        string cpuText = Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.0.moy.pic.1.0.0.max.2", cpuAverage, cpuPeak, FormatDiagnosticTemperature(cpuTemperaturePeak));
        string gpuText = Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.0.moy.pic.1.0.0.max.2", gpuAverage, gpuPeak, FormatDiagnosticTemperature(gpuTemperaturePeak));
        string ramText = Localization.LocalizationService.Current.Format("UI.MainWindow.0.0.0.moy.pic.1.0.0", memoryAverage, memoryPeak);
        // The network line shows peak rates only, no averages.
        string networkText = $"↓ {FormatDiagnosticRate(downloadPeak)} · " + $"↑ {FormatDiagnosticRate(uploadPeak)}";
        // The status combines sample count, window label, coverage as a percentage, reliability
        // and the first and last timestamps.
        string status = Localization.LocalizationService.Current.Format("UI.MainWindow.0.N0.point.s.1.couverture.2.0.confiance.3.4.dd.MM.HH.mm.ss", samples.Count, FormatDiagnosticWindow(window), coverageRatio * 100, reliability, firstTimestamp, lastTimestamp);

        return new(cpuText, gpuText, ramText, networkText, title, conclusion, recommendation, status);
    }

    /// <summary>
    /// Writes one analysis to the history panel; serviceBacked only changes the source prefix of
    /// the status line.
    /// </summary>
    private void RenderDiagnosticHistory(DiagnosticHistoryAnalysis analysis, bool serviceBacked)
    {
        DiagnosticHistoryCpuText.Text = analysis.CpuText;
        DiagnosticHistoryGpuText.Text = analysis.GpuText;
        DiagnosticHistoryRamText.Text = analysis.RamText;
        DiagnosticHistoryNetworkText.Text = analysis.NetworkText;
        DiagnosticHistoryConclusionTitleText.Text = analysis.ConclusionTitle;
        DiagnosticHistoryConclusionText.Text = analysis.Conclusion;
        // The recommendation is wrapped in a localized format, while the conclusion is shown as
        // is.
        DiagnosticHistoryRecommendationText.Text = Localization.LocalizationService.Current.Format("UI.MainWindow.Recommandation.0", analysis.Recommendation);
        DiagnosticHistoryStatusText.Text = (serviceBacked ? "Service Sentinel · SQLite" : "Historique local") + " · " + analysis.Status;
        // The colour is chosen by comparing the title with the localized titles built in
        // AnalyzeDiagnosticHistory. The critical title gets red and the watch title gets amber. Any
        // other title is shown in green.
        DiagnosticHistoryConclusionTitleText.Foreground = string.Equals(analysis.ConclusionTitle, Localization.LocalizationService.Current.Get("UI.MainWindow.Historique.point.critique.detecte"), StringComparison.Ordinal)
            ? CreateBrush(Color.FromRgb(255, 107, 120))
            : string.Equals(analysis.ConclusionTitle, Localization.LocalizationService.Current.Get("UI.MainWindow.Historique.tendance.a.surveiller"), StringComparison.Ordinal)
                ? CreateBrush(Color.FromRgb(245, 196, 81))
                : CreateBrush(Color.FromRgb(109, 215, 168));
    }

    /// <summary>
    /// Returns the fraction of samples matching the predicate, 0 for an empty list, so callers need
    /// no empty check.
    /// </summary>
    private static double Ratio(IReadOnlyList<MonitoringSample> samples, Func<MonitoringSample, bool> predicate)
    {
        return samples.Count == 0 ? 0 : (double)samples.Count(predicate) / samples.Count;
    }

    private static string FormatDiagnosticTemperature(double? value)
    {
        // One decimal place, e.g. 81.46 becomes "81.5 °C".
        return value is null ? "-- °C" : $"{value.Value:0.0} °C";
    }

    /// <summary>
    /// Uses 1024-based units and checks the largest unit first; reordering the arms would let the
    /// KB arm catch every larger value. Example: 1,572,864 B/s reaches the MB arm and shows 1.5.
    /// </summary>
    private static string FormatDiagnosticRate(double bytesPerSecond)
    {
        if (!double.IsFinite(bytesPerSecond) || bytesPerSecond < 0)
        {
            return "--";
        }

        return bytesPerSecond switch
        {
            >= 1024d * 1024d * 1024d => Localization.LocalizationService.Current.Format("UI.HistoryPageControl.0.0.00.GB.s", bytesPerSecond / (1024d * 1024d * 1024d)),
            >= 1024d * 1024d => Localization.LocalizationService.Current.Format("UI.HistoryPageControl.0.0.0.MB.s", bytesPerSecond / (1024d * 1024d)),
            >= 1024d => Localization.LocalizationService.Current.Format("UI.HistoryPageControl.0.0.KB.s", bytesPerSecond / 1024d),
            _ => $"{bytesPerSecond:0} B/s"
        };
    }

    /// <summary>
    /// Named windows get fixed labels; any other value shows the enum's integer value followed by
    /// "s".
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
    /// Refreshes the whole diagnostic page from one result; a null result shows an unavailable
    /// state with zero counts.
    /// </summary>
    private void RenderDiagnosticPage(DiagnosticResult? diagnostic, bool serviceBacked)
    {
        // Findings are cleared first so rows from a previous result never remain, including when
        // the new result is null.
        DiagnosticFindings.Clear();
        DiagnosticSourceText.Text = serviceBacked
            ? Localization.LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.DiagnosticEngine")
            : Localization.LocalizationService.Current.Get("UI.MainWindow.Collecte.locale.diagnostic.limite");

        // The history refresh is started and not awaited, so it runs alongside the rest of this
        // render and its exceptions are not observed here.
        _ = RefreshDiagnosticHistoryAsync(false);

        if (diagnostic is null)
        {
            DiagnosticStatusText.Text = Localization.LocalizationService.Current.Get("UI.DeepCleanPageControl.Indisponible");
            DiagnosticStatusText.Foreground = CreateBrush(Color.FromRgb(245, 196, 81));
            DiagnosticFindingsCountText.Text = "0";
            DiagnosticCheckedCountText.Text = "0";
            DiagnosticUnavailableCountText.Text = "--";
            DiagnosticRecommendationsText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Le.service.n.a.pas.encore.fourni.de.diagnostic.complet");
            DiagnosticLastRunText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Aucun.diagnostic.disponible");
            DiagnosticTimestampText.Text = "--";
            DiagnosticSummaryTitleText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Diagnostic.momentanement.indisponible");
            DiagnosticSummaryText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Sentinel.continuera.a.surveiller.la.machine.et.reessaiera");
            DiagnosticFindingHintText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Aucune.donnee");
            return;
        }

        // Each finding becomes one row in the bound collection, in the result's order.
        foreach (var finding in diagnostic.Findings)
        {
            DiagnosticFindings.Add(new DiagnosticFindingRow(finding));
        }

        DiagnosticStatusText.Text = TranslateDiagnosticStatus(diagnostic.Status);
        DiagnosticStatusText.Foreground = DiagnosticStatusBrush(diagnostic.Status);
        DiagnosticFindingsCountText.Text = diagnostic.Findings.Count.ToString("N0", CultureInfo.CurrentCulture);
        DiagnosticCheckedCountText.Text = diagnostic.CheckedComponents.Count.ToString("N0", CultureInfo.CurrentCulture);
        DiagnosticUnavailableCountText.Text = diagnostic.UnavailableComponents.Count.ToString("N0", CultureInfo.CurrentCulture);
        DiagnosticLastRunText.Text = Localization.LocalizationService.Current.Format("UI.MainWindow.Dernier.diagnostic.0.HH.mm.ss", diagnostic.Timestamp);
        // The date pattern itself comes from the localization table, so each language can choose
        // its own layout.
        DiagnosticTimestampText.Text = diagnostic.Timestamp.ToString(Localization.LocalizationService.Current.Get("UI.MainWindow.dd.MM.yyyy.HH.mm.ss"), CultureInfo.CurrentCulture);

        // Plain recommendations come first, then formatted advice; each is bulleted and separated
        // by a blank line.
        var recommendations = diagnostic.Recommendations.Concat(FormatDiagnosticAdvice(diagnostic.Advice)).ToList();
        DiagnosticRecommendationsText.Text = recommendations.Count == 0
            ? Localization.LocalizationService.Current.Get("UI.MainWindow.Aucune.action.recommandee.actuellement")
            : string.Join(Environment.NewLine + Environment.NewLine, recommendations.Select(recommendation => "• " + recommendation));

        // Separate keys cover zero, one and many findings, so singular and plural read correctly.
        DiagnosticFindingHintText.Text = diagnostic.Findings.Count == 0
            ? Localization.LocalizationService.Current.Get("UI.MainWindow.Aucun.probleme.detecte")
            : diagnostic.Findings.Count == 1
                ? Localization.LocalizationService.Current.Get("UI.MainWindow.1.point.detecte")
                : Localization.LocalizationService.Current.Format("UI.MainWindow.0.points.detectes", diagnostic.Findings.Count);

        // Only the four known statuses set the summary; any other value leaves the summary texts
        // as they were.
        switch (diagnostic.Status)
        {
            case DiagnosticStatus.Excellent:
                DiagnosticSummaryTitleText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Machine.en.excellent.etat");
                DiagnosticSummaryText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Aucune.anomalie.n.est.actuellement.detectee.par.les.verifi");
                break;
            case DiagnosticStatus.Good:
                DiagnosticSummaryTitleText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Etat.general.bon");
                DiagnosticSummaryText.Text = diagnostic.UnavailableComponents.Count > 0
                    ? Localization.LocalizationService.Current.Get("UI.MainWindow.Aucune.anomalie.importante.detectee.mais.certaines.donnees")
                    : Localization.LocalizationService.Current.Get("UI.MainWindow.Les.verifications.disponibles.ne.signalent.aucun.probleme");
                break;
            case DiagnosticStatus.Warning:
                DiagnosticSummaryTitleText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Attention.requise");
                // Warning shows the first finding in list order, not the most severe one.
                DiagnosticSummaryText.Text = diagnostic.Findings.FirstOrDefault()?.Message
                    ?? Localization.LocalizationService.Current.Get("UI.MainWindow.Un.ou.plusieurs.elements.meritent.ton.attention");
                break;
            case DiagnosticStatus.ActionRecommended:
                DiagnosticSummaryTitleText.Text = Localization.LocalizationService.Current.Get("UI.MainWindow.Action.recommandee.819");
                // ActionRecommended picks the highest severity; since OrderByDescending is stable,
                // ties go to the earliest finding.
                DiagnosticSummaryText.Text = diagnostic.Findings.OrderByDescending(finding => finding.Severity).FirstOrDefault()?.Message
                    ?? Localization.LocalizationService.Current.Get("UI.MainWindow.Sentinel.a.detecte.une.condition.critique");
                break;
        }
    }

    /// <summary>
    /// Lazy iterator over the advice list; a null list is treated as empty, and only the
    /// memory-speed code with both values present produces text. Other codes are skipped.
    /// </summary>
    private static IEnumerable<string> FormatDiagnosticAdvice(IReadOnlyList<DiagnosticAdvice> advice)
    {
        foreach (var item in advice ?? Array.Empty<DiagnosticAdvice>())
        {
            if (item.Code == "MemoryBelowRatedSpeed" && item.Value is { } currentSpeed && item.Reference is { } ratedSpeed)
            {
                // Speeds are cast to int, which truncates, so 3199.7 is shown as 3199.
                yield return Localization.LocalizationService.Current.Format("UI.Diagnostic.Advice.MemorySpeed", (int)currentSpeed, (int)ratedSpeed);
            }
        }
    }

    /// <summary>
    /// Unknown statuses fall back to the enum name rather than throwing.
    /// </summary>
    private static string TranslateDiagnosticStatus(DiagnosticStatus status)
    {
        return status switch
        {
            DiagnosticStatus.Excellent => Localization.LocalizationService.Current.Get("UI.MainWindow.Excellent"),
            DiagnosticStatus.Good => Localization.LocalizationService.Current.Get("UI.MainWindow.Bon"),
            DiagnosticStatus.Warning => Localization.LocalizationService.Current.Get("UI.MainWindow.Attention"),
            DiagnosticStatus.ActionRecommended => Localization.LocalizationService.Current.Get("UI.MainWindow.Critique"),
            _ => status.ToString()
        };
    }

    /// <summary>
    /// Whole minutes (within 0.001) print as minutes, with a singular key for exactly one. Example:
    /// 120 s gives 2 min, while 90 s is 1.5 minutes, not whole, so it falls through and prints "90
    /// s".
    /// </summary>
    private static string FormatGameModeInterval(TimeSpan interval)
    {
        if (interval.TotalMinutes >= 1d &&
            Math.Abs(interval.TotalMinutes - Math.Round(interval.TotalMinutes)) < 0.001d)
        {
            var minutes = Math.Round(interval.TotalMinutes);
            return minutes == 1d ? LocalizationService.Current.Get("UI.MainWindow.1.min") : LocalizationService.Current.Format("UI.MainWindow.0.0.min.746", minutes);
        }
        if (interval.TotalSeconds >= 1d)
            return $"{interval.TotalSeconds:0.#} s";
        // Anything under one second is shown in milliseconds.
        return LocalizationService.Current.Format("UI.MainWindow.0.0.ms", interval.TotalMilliseconds);
    }

    /// <summary>
    /// Switching to the page re-renders from the cached dashboard if one exists, without fetching
    /// new data.
    /// </summary>
    private void DiagnosticNavigation_Click(object sender, RoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Diagnostic);
        if (_lastDashboard is not null) RenderDiagnosticPage(_lastDashboard.Diagnostic, _lastDashboard.IsServiceBacked);
    }

    /// <summary>
    /// async void event handler; the busy flag and disabled button stop a second click from
    /// starting a parallel run while RefreshAsync is pending.
    /// </summary>
    private async void RunDiagnostic_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_diagnosticBusy)
            return;
        _diagnosticBusy = true;
        RunDiagnosticButton.IsEnabled = false;
        RunDiagnosticButton.Content = LocalizationService.Current.Get("UI.MainWindow.Analyse.en.cours");
        DiagnosticSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Diagnostic.en.cours");
        DiagnosticSummaryText.Text = LocalizationService.Current.Get("UI.MainWindow.Sentinel.recupere.le.dernier.cycle.complet.du.service");
        try
        {
            // The page is rendered from _lastDashboard after the refresh completes. If it is still
            // null, the in-progress summary texts set above stay on screen.
            await RefreshAsync();
            if (_lastDashboard is not null) RenderDiagnosticPage(_lastDashboard.Diagnostic, _lastDashboard.IsServiceBacked);
        }
        catch (Exception exception)
        {
            DiagnosticSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Diagnostic.indisponible");
            // The innermost exception message is shown, so wrapped errors display their root
            // cause.
            DiagnosticSummaryText.Text = exception.GetBaseException().Message;
        }
        finally
        {
            // The finally block always releases the flag and restores the button, whether the
            // refresh succeeded or threw.
            _diagnosticBusy = false;
            RunDiagnosticButton.IsEnabled = true;
            RunDiagnosticButton.Content = LocalizationService.Current.Get("UI.MainWindow.Lancer.un.diagnostic");
        }
    }
}
