/*
 * Shows recorded CPU, GPU, RAM and network history for a selectable time window in four charts,
 * with average and peak figures under each. RefreshHistoryAsync synchronizes and reads samples
 * through SystemMonitorService on a background thread, then hands them to Render, which feeds the
 * charts and fills every text block. The period buttons carry their window length in seconds in
 * Tag, and the same parse drives both click handling and highlighting in SetPeriodSelection. The
 * static series selectors turn readings outside their valid range into null before the charts
 * receive them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Services;
using Sentinel.App.Localization;

namespace Sentinel.App;

public partial class HistoryPageControl : UserControl
{
    /// <summary>
    /// Fixed 0 to 100 scale shared by the CPU, GPU and RAM charts.
    /// </summary>
    private static readonly MonitoringChartScale PercentScale = new(0, 100, MonitoringChartValueFormat.Percent);
    /// <summary>
    /// Series labels are looked up once, when the type is initialized, because these are static
    /// readonly fields.
    /// </summary>
    private static readonly IReadOnlyList<MonitoringChartSeries> CpuSeries = new[]
    {
        new MonitoringChartSeries(
            LocalizationService.Current.Get("UI.HistoryPageControl.Charge"),
            Color.FromRgb(255, 46, 136),
            sample => ValidPercent(sample.CpuLoadPercent),
            MonitoringChartAxis.Primary),
        new MonitoringChartSeries(
            LocalizationService.Current.Get("UI.HistoryPageControl.Temperature.C"),
            Color.FromRgb(255, 165, 75),
            sample => ValidTemperature(sample.CpuTemperatureC),
            MonitoringChartAxis.Primary)
    };
    private static readonly IReadOnlyList<MonitoringChartSeries> GpuSeries = new[]
    {
        new MonitoringChartSeries(
            LocalizationService.Current.Get("UI.HistoryPageControl.Charge"),
            Color.FromRgb(255, 46, 136),
            sample => ValidPercent(sample.GpuLoadPercent),
            MonitoringChartAxis.Primary),
        new MonitoringChartSeries(
            LocalizationService.Current.Get("UI.HistoryPageControl.Temperature.C"),
            Color.FromRgb(255, 165, 75),
            sample => ValidTemperature(sample.GpuTemperatureC),
            MonitoringChartAxis.Primary)
    };
    private static readonly IReadOnlyList<MonitoringChartSeries> RamSeries = new[]
    {
        new MonitoringChartSeries(
            LocalizationService.Current.Get("UI.HistoryPageControl.Utilisation.183"),
            Color.FromRgb(255, 46, 136),
            sample => ValidPercent(sample.MemoryLoadPercent),
            MonitoringChartAxis.Primary)
    };
    /// <summary>
    /// Byte rates are non-nullable, so only ValidNonNegative filters them, with no upper bound.
    /// </summary>
    private static readonly IReadOnlyList<MonitoringChartSeries> NetworkSeries = new[]
    {
        new MonitoringChartSeries(
            LocalizationService.Current.Get("UI.HistoryPageControl.Reception"),
            Color.FromRgb(255, 46, 136),
            sample => ValidNonNegative(sample.DownloadBytesPerSecond),
            MonitoringChartAxis.Primary),
        new MonitoringChartSeries(
            "Envoi",
            Color.FromRgb(109, 215, 168),
            sample => ValidNonNegative(sample.UploadBytesPerSecond),
            MonitoringChartAxis.Primary)
    };
    /// <summary>
    /// One service instance per control, used only inside the background task of
    /// RefreshHistoryAsync.
    /// </summary>
    private readonly SystemMonitorService _monitor = new();
    /// <summary>
    /// Changed only by PeriodButton_Click, and read at the start of each refresh.
    /// </summary>
    private MonitoringWindow _window = MonitoringWindow.OneHour;
    /// <summary>
    /// Set and cleared around each refresh so that overlapping calls are dropped.
    /// </summary>
    private bool _refreshing;

    public HistoryPageControl()
    {
        InitializeComponent();
        // Must come after InitializeComponent, which creates the named buttons, so the default
        // window is highlighted. The constructor does not load data.
        SetPeriodSelection();
    }

    public async Task RefreshHistoryAsync()
    {
        // A call made while another refresh is running returns at once instead of queueing.
        if (_refreshing)
            return;

        _refreshing = true;
        HistoryStatusText.Text = LocalizationService.Current.Get("UI.HistoryPageControl.Chargement.de.l.historique");

        try
        {
            // Captured into a local so that the background fetch and Render use the same window
            // even if _window changes during the await.
            MonitoringWindow selected = _window;
            (bool serviceSynchronized, IReadOnlyList<MonitoringSample> samples) =
                await Task.Run(() =>
                {
                    // Synchronizing before reading lets the fetch see newly synchronized samples.
                    // The returned flag decides the source label in Render.
                    bool synchronized = _monitor.SynchronizeMonitoringSamples(selected);
                    IReadOnlyList<MonitoringSample> monitoringSamples =
                        _monitor.GetMonitoringSamples(selected);
                    return (synchronized, monitoringSamples);
                });
            // Runs after the await, back on the calling UI context, so control properties can be
            // set.
            Render(samples, serviceSynchronized, selected);
        }
        catch (ObjectDisposedException)
        {
            // The page can be closed while a refresh is still running.
        }
        catch (Exception exception)
        {
            // GetBaseException unwraps to the innermost exception, so the status shows the root
            // message instead of a wrapper's.
            Exception baseException = exception.GetBaseException();
            HistoryStatusText.Text = LocalizationService.Current.Format("UI.HistoryPageControl.Historique.indisponible.0", baseException.Message);
            HistoryCoverageText.Text = string.Empty;
        }
        finally
        {
            // Cleared on every path, including failures, so a later refresh is never blocked.
            _refreshing = false;
        }
    }

    private async void PeriodButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        // A click is ignored unless Tag holds an integer (parsed culture-invariantly) that is also
        // a defined MonitoringWindow value. For example, an empty or "abc" Tag fails the parse.
        if (sender is not Button button ||
            !int.TryParse(
                button.Tag?.ToString(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int selectedSeconds) ||
            !Enum.IsDefined(typeof(MonitoringWindow), selectedSeconds))
        {
            return;
        }

        MonitoringWindow selected = (MonitoringWindow)selectedSeconds;
        // Clicking the already selected period does nothing, and the refresh button is the way to
        // reload it.
        if (selected == _window)
            return;

        _window = selected;
        SetPeriodSelection();
        await RefreshHistoryAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        await RefreshHistoryAsync();
    }

    private void SetPeriodSelection()
    {
        // A button whose Tag does not parse as an integer is never shown as selected.
        Button[] buttons =
        {
            OneHourButton,
            SixHoursButton,
            OneDayButton,
            SevenDaysButton,
            ThirtyDaysButton
        };

        foreach (Button button in buttons)
        {
            bool selected = int.TryParse(
                button.Tag?.ToString(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int selectedSeconds) &&
                selectedSeconds == (int)_window;

            if (selected)
            {
                button.Background = new SolidColorBrush(Color.FromRgb(39, 21, 34));
                button.Foreground = Brushes.White;
            }
            else
            {
                // ClearValue drops the local value, so the button falls back to its style or
                // inherited brushes.
                button.ClearValue(Control.BackgroundProperty);
                button.ClearValue(Control.ForegroundProperty);
            }

            // The border is reset for every button, whether selected or not.
            button.ClearValue(Control.BorderBrushProperty);
        }
    }

    private void Render(IReadOnlyList<MonitoringSample> samples, bool serviceBacked, MonitoringWindow window)
    {
        // The window ends at the current local time when Render runs, not at the last sample, and
        // starts one window length earlier.
        DateTime end = DateTime.Now;
        DateTime start = end - window.ToTimeSpan();

        CpuHistoryChart.SetData(
            samples,
            CpuSeries,
            start,
            end,
            PercentScale);
        GpuHistoryChart.SetData(
            samples,
            GpuSeries,
            start,
            end,
            PercentScale);
        RamHistoryChart.SetData(
            samples,
            RamSeries,
            start,
            end,
            PercentScale);
        // A null upper bound leaves the network scale open-ended, shown as a data rate.
        NetworkHistoryChart.SetData(
            samples,
            NetworkSeries,
            start,
            end,
            new MonitoringChartScale(0, null, MonitoringChartValueFormat.DataRate));

        // The statistics use the raw sample values. Average and Maximum drop only null and
        // non-finite values, so a load above 100 counts here even though the chart selector
        // rejects it.
        CpuAverageText.Text = LocalizationService.Current.Format("UI.HistoryPageControl.0.0.0.moy",
            Average(samples, sample => sample.CpuLoadPercent));
        // MaximumNullable keeps "no temperature" distinct from zero, so FormatTemperature can
        // print "-- °C".
        CpuPeakText.Text = LocalizationService.Current.Format("UI.HistoryPageControl.Pic.0.0.0.max.1",
            Maximum(samples, sample => sample.CpuLoadPercent),
            FormatTemperature(MaximumNullable(samples, sample => sample.CpuTemperatureC)));
        GpuAverageText.Text = LocalizationService.Current.Format("UI.HistoryPageControl.0.0.0.moy",
            Average(samples, sample => sample.GpuLoadPercent));
        GpuPeakText.Text = LocalizationService.Current.Format("UI.HistoryPageControl.Pic.0.0.0.max.1",
            Maximum(samples, sample => sample.GpuLoadPercent),
            FormatTemperature(MaximumNullable(samples, sample => sample.GpuTemperatureC)));
        RamAverageText.Text = LocalizationService.Current.Format("UI.HistoryPageControl.0.0.0.moy",
            Average(samples, sample => sample.MemoryLoadPercent));
        RamPeakText.Text = LocalizationService.Current.Format("UI.HistoryPageControl.Pic.0.0.0",
            Maximum(samples, sample => sample.MemoryLoadPercent));
        // With no samples, Maximum returns 0, which FormatRate shows as "0 B/s".
        NetworkDownloadText.Text = LocalizationService.Current.Format("UI.HistoryPageControl.pic.0",
            FormatRate(Maximum(samples, sample => sample.DownloadBytesPerSecond)));
        NetworkUploadText.Text = LocalizationService.Current.Format("UI.HistoryPageControl.pic.0.191",
            FormatRate(Maximum(samples, sample => sample.UploadBytesPerSecond)));

        string windowText = FormatWindow(window);
        // The statistics above have already been filled with zero fallbacks. This early return
        // also keeps samples[0] from being read on an empty list.
        if (samples.Count == 0)
        {
            HistoryStatusText.Text = LocalizationService.Current.Format("UI.HistoryPageControl.Aucune.mesure.enregistree.sur.0", windowText);
            HistoryCoverageText.Text = LocalizationService.Current.Get("UI.HistoryPageControl.L.historique.se.remplira.automatiquement.pendant.l.utilisa");
            return;
        }

        // Takes the first and last elements in list order as the ends of the covered span.
        DateTime first = samples[0].Timestamp;
        DateTime last = samples[^1].Timestamp;
        TimeSpan coverage = last - first;

        // The source label depends on whether the service reported a successful synchronization.
        HistoryStatusText.Text =
            LocalizationService.Current.Format("UI.HistoryPageControl.0.1.point.s.periode.2", serviceBacked ? "Service Sentinel · SQLite" : "Historique local",
                samples.Count,
                windowText);
        HistoryCoverageText.Text =
            LocalizationService.Current.Format("UI.HistoryPageControl.Donnees.disponibles.0.dd.MM.yyyy.HH.mm.ss.1.dd.MM.yyyy.HH",
                first,
                last,
                FormatCoverage(coverage));
    }

    private static double Average(
        IEnumerable<MonitoringSample> samples,
        Func<MonitoringSample, double?> selector)
    {
        // Nulls, NaN and infinities are removed. An empty result yields 0, which reads the same as
        // a real zero average.
        double[] values = samples
            .Select(selector)
            .Where(value => value.HasValue && double.IsFinite(value.Value))
            .Select(value => value!.Value)
            .ToArray();
        return values.Length == 0 ? 0 : values.Average();
    }

    private static double Maximum(
        IEnumerable<MonitoringSample> samples,
        Func<MonitoringSample, double?> selector)
    {
        // Falls back to 0 when no finite value exists.
        return MaximumNullable(samples, selector) ?? 0;
    }

    private static double? MaximumNullable(
        IEnumerable<MonitoringSample> samples,
        Func<MonitoringSample, double?> selector)
    {
        double[] values = samples
            .Select(selector)
            .Where(value => value.HasValue && double.IsFinite(value.Value))
            .Select(value => value!.Value)
            .ToArray();
        // Null when no sample has a finite value.
        return values.Length == 0 ? null : values.Max();
    }

    private static double? ValidPercent(double? value)
    {
        // The range is inclusive. For example, 100.0 is kept, while 100.5, -1 and NaN all become
        // null.
        return value is not null && double.IsFinite(value.Value) && value.Value >= 0 && value.Value <= 100
            ? value
            : null;
    }

    /// <summary>
    /// Negative rates, NaN and infinities become null, and any finite non-negative rate passes.
    /// </summary>
    private static double? ValidNonNegative(double value)
    {
        return double.IsFinite(value) && value >= 0 ? value : null;
    }

    private static double? ValidTemperature(double? value)
    {
        // Accepts only temperatures from -20 to 150 inclusive and rejects everything else,
        // including NaN.
        return value is not null
               && double.IsFinite(value.Value)
            && value.Value >= -20
            && value.Value <= 150
            ? value
            : null;
    }

    private static string FormatTemperature(double? value)
    {
        // One decimal place, so 72.46 prints as "72.5 °C".
        return value is null ? "-- °C" : $"{value.Value:0.0} °C";
    }

    private static string FormatRate(double bytesPerSecond)
    {
        // Negative or non-finite input prints "--".
        if (!double.IsFinite(bytesPerSecond) || bytesPerSecond < 0)
            return "--";

        // Binary multiples of 1024 are used, checked from largest to smallest. For example,
        // 1,572,864 B/s reaches mb and is shown as 1.5 MB/s.
        const double mb = 1024.0 * 1024.0;
        const double gb = mb * 1024.0;

        if (bytesPerSecond >= gb)
            return LocalizationService.Current.Format("UI.HistoryPageControl.0.0.00.GB.s", bytesPerSecond / gb);

        if (bytesPerSecond >= mb)
            return LocalizationService.Current.Format("UI.HistoryPageControl.0.0.0.MB.s", bytesPerSecond / mb);

        if (bytesPerSecond >= 1024)
            return LocalizationService.Current.Format("UI.HistoryPageControl.0.0.KB.s", bytesPerSecond / 1024.0);

        // Below 1024, the rate is printed as whole bytes per second.
        return $"{bytesPerSecond:0} B/s";
    }

    private static string FormatWindow(MonitoringWindow window)
    {
        // An enum value without its own text falls back to showing its integer value in seconds.
        return window switch
        {
            MonitoringWindow.OneHour => LocalizationService.Current.Get("UI.HistoryPageControl.1.heure"),
            MonitoringWindow.SixHours => LocalizationService.Current.Get("UI.HistoryPageControl.6.heures"),
            MonitoringWindow.TwentyFourHours => LocalizationService.Current.Get("UI.HistoryPageControl.24.heures"),
            MonitoringWindow.SevenDays => LocalizationService.Current.Get("UI.HistoryPageControl.7.jours"),
            MonitoringWindow.ThirtyDays => LocalizationService.Current.Get("UI.HistoryPageControl.30.jours"),
            _ => LocalizationService.Current.Format("UI.HistoryPageControl.0.secondes", (int)window)
        };
    }

    private static string FormatCoverage(TimeSpan coverage)
    {
        // The largest unit that reaches 1 is chosen. For example, a 90-minute span has TotalDays
        // below 1 and TotalHours of 1.5, so it is shown in hours.
        if (coverage.TotalDays >= 1)
            return LocalizationService.Current.Format("UI.HistoryPageControl.0.0.0.jour.s", coverage.TotalDays);
        if (coverage.TotalHours >= 1)
            return LocalizationService.Current.Format("UI.HistoryPageControl.0.0.0.heure.s", coverage.TotalHours);
        if (coverage.TotalMinutes >= 1)
            return LocalizationService.Current.Format("UI.HistoryPageControl.0.0.minute.s", coverage.TotalMinutes);

        // Math.Max clamps a negative span, which occurs when the last sample is older than the
        // first, to zero seconds.
        return LocalizationService.Current.Format("UI.HistoryPageControl.0.0.seconde.s", Math.Max(0, coverage.TotalSeconds));
    }
}
