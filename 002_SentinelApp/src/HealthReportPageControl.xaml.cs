/*
 * Loads a health report for a period of 7, 30 or 90 days and shows it as cards of colored text
 * lines, with an optional CPU and GPU chart. RefreshAsync polls the client until the report is
 * ready, and the period buttons set _days and call it again. A generation counter lets a newer
 * refresh take over from an older one that is still waiting. ShowReport turns the report into a
 * HealthView through HealthReportPresentation and rebuilds the sections panel. Export writes the
 * cached _report as an HTML file. The records at the end carry text and tone from the builder into
 * the card and line builders.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;
using Sentinel.App.Localization;
using Sentinel.Core.Services;

namespace Sentinel.App;

public partial class HealthReportPageControl : UserControl
{
    /// <summary>
    /// Upper bound on polls. With the one-second delay, a report that never becomes ready ends in
    /// the failure status after about 150 seconds plus request time.
    /// </summary>
    private const int MaximumPolls = 150;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    private readonly SentinelHealthReportClient _client = new SentinelHealthReportClient();
    /// <summary>
    /// Incremented by each refresh. A refresh compares its captured value after every await and
    /// stops touching the UI once a newer refresh has started.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Requested period in days. It starts at 7 and is overwritten by the period buttons and by the
    /// Days of each report shown.
    /// </summary>
    private int _days = 7;
    /// <summary>
    /// Last report shown. SetBusy and Export_Click read it to decide whether export is possible.
    /// </summary>
    private Core.HealthReport.HealthReport? _report;

    public HealthReportPageControl()
    {
        InitializeComponent();
        UpdatePeriodButtons();
    }

    /// <summary>
    /// L and LF are also passed as delegates to the presentation, chart and HTML builders, so all
    /// of them use the active language.
    /// </summary>
    private static string L(string key) => LocalizationService.Current.Get(key);

    private static string LF(string key, params object[] arguments) =>
        LocalizationService.Current.Format(key, arguments);

    /// <summary>
    /// Falls back to the invariant culture when the active language is not a known culture name, so
    /// formatting never fails on that lookup.
    /// </summary>
    private static CultureInfo CurrentCulture()
    {
        try
        {
            return CultureInfo.GetCultureInfo(LocalizationService.Current.ActiveLanguage);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }

    public async Task RefreshAsync()
    {
        // Example: the first refresh takes generation 1. If the user picks 30 days mid-poll, that
        // call takes 2, and the first one returns at its next check without writing status or
        // clearing busy.
        int generation = ++_generation;
        SetBusy(true);
        ShowStatus(L("UI.Health.Loading"), false);
        try
        {
            for (int poll = 0; poll < MaximumPolls; poll++)
            {
                var response = await _client.GetAsync(_days).ConfigureAwait(true);
                if (generation != _generation)
                {
                    return;
                }

                if (response.Failed)
                {
                    ShowStatus(L("UI.Health.Failed"), true);
                    return;
                }

                // A response that is neither failed nor ready with a report means the report is
                // still being prepared, so the loop waits and asks again.
                if (response.Ready && response.Report is not null)
                {
                    HideStatus();
                    ShowReport(response.Report);
                    return;
                }

                await Task.Delay(PollInterval).ConfigureAwait(true);
                // Polling also stops when the page is no longer visible. The finally block still
                // clears busy, because the generation has not changed.
                if (generation != _generation || !IsVisible)
                {
                    return;
                }
            }

            // Reached only when every poll came back not ready.
            ShowStatus(L("UI.Health.Failed"), true);
        }
        catch (HealthReportServiceUnavailableException)
        {
            if (generation == _generation)
            {
                ShowStatus(L("UI.Health.Unavailable"), true);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException)
        {
            if (generation == _generation)
            {
                ShowStatus(LF("UI.Health.Error", ex.Message), true);
            }
        }
        finally
        {
            // Only the newest refresh re-enables the buttons. An older one finishing late must not
            // unlock them while a newer load is running.
            if (generation == _generation)
            {
                SetBusy(false);
            }
        }
    }

    internal void ShowReport(Core.HealthReport.HealthReport report)
    {
        _report = report;
        // Keeps _days in line with the report actually shown, so the highlighted button matches
        // its data.
        _days = report.Days;
        UpdatePeriodButtons();
        CultureInfo culture = CurrentCulture();

        HealthView view = HealthReportPresentation.Build(report, L, LF, culture);
        RangeText.Text = view.Range;
        RangeText.Visibility = Visibility.Visible;
        CoverageText.Text = view.Coverage;
        CoverageText.Visibility = Visibility.Visible;

        if (view.RestrictedNote is { } note)
        {
            RestrictedText.Text = note;
            RestrictedText.Visibility = Visibility.Visible;
        }
        else
        {
            RestrictedText.Visibility = Visibility.Collapsed;
        }

        // Reports without ProAllowed show the note and keep export disabled.
        ProNoteText.Visibility = report.ProAllowed ? Visibility.Collapsed : Visibility.Visible;
        ExportButton.IsEnabled = report.ProAllowed;

        // The panel is cleared on every call. Cards are added in order: findings, then the chart
        // if any, then one card per section.
        SectionsPanel.Children.Clear();
        SectionsPanel.Children.Add(BuildCard(view.FindingsTitle, view.Findings, bullets: true));

        // Build returns null when there is nothing to chart, and then no chart card is added.
        HealthChartModel? chart = HealthChartModel.Build(report.Current, L, LF, culture, null);
        if (chart is not null)
        {
            SectionsPanel.Children.Add(BuildChartCard(chart));
        }

        foreach (HealthSection section in view.Sections)
        {
            SectionsPanel.Children.Add(BuildCard(section.Title, section.Lines, bullets: false));
        }
    }

    private void SetBusy(bool busy)
    {
        Period7Button.IsEnabled = !busy;
        Period30Button.IsEnabled = !busy;
        Period90Button.IsEnabled = !busy;
        // Export stays disabled while busy, when no report is cached, and when the cached report
        // lacks ProAllowed.
        ExportButton.IsEnabled = !busy && (_report?.ProAllowed ?? false);
    }

    private async void Period7_Click(object sender, RoutedEventArgs e) => await ChoosePeriodAsync(7);

    private async void Period30_Click(object sender, RoutedEventArgs e) => await ChoosePeriodAsync(30);

    private async void Period90_Click(object sender, RoutedEventArgs e) => await ChoosePeriodAsync(90);

    private async Task ChoosePeriodAsync(int days)
    {
        // The highlight changes at once, before the fetch finishes.
        _days = days;
        UpdatePeriodButtons();
        await RefreshAsync();
    }

    private void UpdatePeriodButtons()
    {
        ApplyPeriodStyle(Period7Button, _days == 7);
        ApplyPeriodStyle(Period30Button, _days == 30);
        ApplyPeriodStyle(Period90Button, _days == 90);
    }

    private static void ApplyPeriodStyle(Button button, bool selected)
    {
        button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        button.Background = selected
            ? new SolidColorBrush(Color.FromRgb(39, 21, 34))
            : new SolidColorBrush(Color.FromRgb(28, 29, 38));
        button.BorderBrush = selected
            ? new SolidColorBrush(Color.FromRgb(255, 46, 136))
            : new SolidColorBrush(Color.FromRgb(42, 43, 51));
        button.Foreground = selected ? Brushes.White : new SolidColorBrush(Color.FromRgb(185, 189, 202));
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // Captured locally so that a refresh replacing _report during the dialog or the write does
        // not change what gets exported.
        Core.HealthReport.HealthReport? report = _report;
        if (report is null || !report.ProAllowed)
        {
            return;
        }

        // The default name follows sentinel-health-yyyy-MM-dd-30d.html for a 30-day report. The
        // invariant culture keeps the date digits independent of the user's culture.
        var dialog = new SaveFileDialog
        {
            Title = L("UI.Health.Export.Title"),
            Filter = L("UI.Health.Export.Filter"),
            DefaultExt = ".html",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = "sentinel-health-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + "-" + report.Days + "d.html",
        };
        // The owning window makes the dialog modal to it. A result of false or null (cancel or
        // close) aborts.
        bool? picked = dialog.ShowDialog(Window.GetWindow(this));
        if (picked != true)
        {
            return;
        }

        try
        {
            string html = HealthReportHtml.Build(
                report, LocalizationService.Current.ActiveLanguage, L, LF, CurrentCulture(), null);
            // UTF8Encoding(false) writes the file without a byte order mark.
            await File.WriteAllTextAsync(dialog.FileName, html, new UTF8Encoding(false)).ConfigureAwait(true);
            ShowStatus(LF("UI.Health.Export.Done", dialog.FileName), false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStatus(LF("UI.Health.Export.Failed", ex.Message), true);
        }
    }

    private void ShowStatus(string text, bool isError)
    {
        StatusText.Text = text;
        StatusText.Foreground = isError
            ? new SolidColorBrush(Color.FromRgb(255, 165, 75))
            : MutedBrush();
        StatusText.Visibility = Visibility.Visible;
    }

    private void HideStatus()
    {
        StatusText.Visibility = Visibility.Collapsed;
    }

    private Brush MutedBrush()
    {
        // Uses the theme's MutedBrush resource, or a fixed grey when it is not found.
        return TryFindResource("MutedBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(144, 148, 163));
    }

    private Border WrapInCard(UIElement content)
    {
        var card = new Border
        {
            Style = TryFindResource("CardBorder") as Style,
            Margin = new Thickness(0, 0, 14, 14),
        };
        card.Child = content;
        return card;
    }

    /// <summary>
    /// Title first, then one TextBlock per line. Bullets are used for the findings card only.
    /// </summary>
    private UIElement BuildCard(string title, IReadOnlyList<HealthLine> lines, bool bullets)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });

        foreach (HealthLine line in lines)
        {
            panel.Children.Add(BuildLine(line, bullets));
        }

        return WrapInCard(panel);
    }

    private UIElement BuildChartCard(HealthChartModel chart)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = L("UI.Health.Section.Chart"),
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });

        var legend = new WrapPanel { Margin = new Thickness(0, 8, 0, 6) };
        // Legend lines are solid for averages and dashed for maxima, with colors taken from
        // HealthChartControl.CpuColor and GpuColor.
        legend.Children.Add(LegendItem(HealthChartControl.CpuColor, false, L("UI.Health.Chart.CpuAverage")));
        legend.Children.Add(LegendItem(HealthChartControl.CpuColor, true, L("UI.Health.Chart.CpuMaximum")));
        legend.Children.Add(LegendItem(HealthChartControl.GpuColor, false, L("UI.Health.Chart.GpuAverage")));
        legend.Children.Add(LegendItem(HealthChartControl.GpuColor, true, L("UI.Health.Chart.GpuMaximum")));
        panel.Children.Add(legend);

        var chartControl = new HealthChartControl();
        chartControl.SetModel(chart);
        panel.Children.Add(chartControl);
        return WrapInCard(panel);
    }

    private UIElement LegendItem(Color color, bool dashed, string label)
    {
        // A 26 by 10 sample with a horizontal stroke across its middle at Y=5.
        var sample = new Line { X1 = 0, X2 = 26, Y1 = 5, Y2 = 5, Width = 26, Height = 10 };
        sample.Stroke = new SolidColorBrush(color);
        sample.StrokeThickness = 2;
        sample.VerticalAlignment = VerticalAlignment.Center;
        if (dashed)
        {
            // WPF dash lengths are multiples of the stroke thickness. At thickness 2, this gives
            // 6-pixel dashes with 5-pixel gaps.
            sample.StrokeDashArray = new DoubleCollection { 3, 2.5 };
        }

        var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 18, 4) };
        item.Children.Add(sample);
        item.Children.Add(new TextBlock
        {
            Text = label,
            Margin = new Thickness(6, 0, 0, 0),
            FontSize = 12,
            Foreground = MutedBrush(),
            VerticalAlignment = VerticalAlignment.Center,
        });
        return item;
    }

    private TextBlock BuildLine(HealthLine line, bool bullet)
    {
        // Maps each tone to a color. Neutral, and any value not listed, uses the light default.
        Brush foreground = line.Tone switch
        {
            HealthLineTone.Good => new SolidColorBrush(Color.FromRgb(111, 208, 140)),
            HealthLineTone.Warning => new SolidColorBrush(Color.FromRgb(255, 165, 75)),
            HealthLineTone.Muted => MutedBrush(),
            _ => new SolidColorBrush(Color.FromRgb(230, 232, 239)),
        };

        return new TextBlock
        {
            Text = bullet ? "•  " + line.Text : line.Text,
            Foreground = foreground,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };
    }
}

/// <summary>
/// Text produced by HealthReportPresentation.Build. A null RestrictedNote collapses RestrictedText
/// in ShowReport.
/// </summary>
internal sealed record HealthView(
    string Range,
    string Coverage,
    string? RestrictedNote,
    string FindingsTitle,
    IReadOnlyList<HealthLine> Findings,
    IReadOnlyList<HealthSection> Sections);

internal sealed record HealthSection(string Title, IReadOnlyList<HealthLine> Lines);

/// <summary>
/// Chooses the text color of a line in BuildLine.
/// </summary>
internal enum HealthLineTone { Good, Muted, Neutral, Warning }

internal sealed record HealthLine(string Text, HealthLineTone Tone);
