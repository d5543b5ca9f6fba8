/*
 * Draws a time-series line chart on a WPF element. SetData stores the samples, series, time window
 * and axis scales, then asks for a redraw. OnRender lays out a plot rectangle inside fixed margins
 * and resolves each axis scale, computing a rounded-up maximum from the data when none was
 * requested. It then draws five grid lines with value labels, the legend, the start and end times
 * and one polyline per series, with each series on the primary or secondary scale. When no series
 * plots a point, a localized placeholder message is centered in the plot area.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Sentinel.App.Localization;
using Sentinel.Core.Monitoring;

namespace Sentinel.App;

/// <summary>
/// Describes one plotted line. The selector returns null or a non-finite value for samples without
/// a reading, and that breaks the line at that sample.
/// </summary>
public sealed record MonitoringChartSeries(
    string Name,
    Color Color,
    Func<MonitoringSample, double?> ValueSelector,
    MonitoringChartAxis Axis = MonitoringChartAxis.Primary);

public sealed class MonitoringChart : FrameworkElement
{
    /// <summary>
    /// Font for all chart text, built once from a family name looked up through the localization
    /// service.
    /// </summary>
    private static readonly Typeface ChartTypeface = new(new FontFamily(LocalizationService.Current.Get("UI.MonitoringChart.Segoe.UI")), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private IReadOnlyList<MonitoringSample> _samples = Array.Empty<MonitoringSample>();
    private IReadOnlyList<MonitoringChartSeries> _series = Array.Empty<MonitoringChartSeries>();
    private MonitoringChartScale _primaryScale = new(0, 100, MonitoringChartValueFormat.Percent);
    /// <summary>
    /// Null means there is no right-hand axis. Even when it is set, it is only used if some
    /// secondary series has a finite value.
    /// </summary>
    private MonitoringChartScale? _secondaryScale;
    private DateTime _startTime;
    private DateTime _endTime;

    public MonitoringChart()
    {
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
    }

    public void SetData(IReadOnlyList<MonitoringSample> samples, IReadOnlyList<MonitoringChartSeries> series, DateTime startTime, DateTime endTime, MonitoringChartScale primaryScale, MonitoringChartScale? secondaryScale = null)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(primaryScale);
        _samples = samples;
        _series = series;
        _startTime = startTime;
        // Forcing the end to be at least one second after the start keeps the time span positive,
        // because DrawSeries divides each sample's offset by that span. For example, equal times
        // become start to start plus 1 s.
        _endTime = endTime > startTime ? endTime : startTime.AddSeconds(1);
        _primaryScale = primaryScale;
        _secondaryScale = secondaryScale;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Below 160 by 100 the fixed margins leave almost no plot area, so nothing is drawn.
        if (ActualWidth < 160 || ActualHeight < 100)
        {
            return;
        }

        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var hasSecondaryValue = _secondaryScale is not null
            && _series.Any(series => series.Axis == MonitoringChartAxis.Secondary && HasValidValue(series));
        // The wider right margin makes room for the secondary-axis labels drawn at chart.Right +
        // 7.
        var rightMargin = hasSecondaryValue ? 57 : 12;
        // The margins are 47 on the left for primary labels, 32 at the top for the legend and 25
        // at the bottom for time labels. Math.Max keeps the width and height at least 1.
        var chart = new Rect(47, 32, Math.Max(1, ActualWidth - 47 - rightMargin), Math.Max(1, ActualHeight - 32 - 25));
        var grid = CreatePen(Color.FromRgb(42, 44, 54), 1);
        var labelBrush = CreateBrush(Color.FromRgb(126, 130, 144));
        // A resolved scale always has a Maximum, which is why the grid loop and DrawSeries
        // dereference it with !.
        var primaryScale = ResolveScale(_primaryScale, MonitoringChartAxis.Primary);
        var secondaryScale = hasSecondaryValue ? ResolveScale(_secondaryScale!, MonitoringChartAxis.Secondary) : null;

        // Five lines sit at ratios 0, .25, .5, .75 and 1 from the top, and their labels run from
        // Maximum down to Minimum. For example, a 0..100 scale gives 100, 75, 50, 25 and 0.
        for (var index = 0; index <= 4; index++)
        {
            var ratio = index / 4.0;
            var y = chart.Top + chart.Height * ratio;
            drawingContext.DrawLine(grid, new Point(chart.Left, y), new Point(chart.Right, y));
            var primaryValue = primaryScale.Maximum!.Value - ratio * (primaryScale.Maximum.Value - primaryScale.Minimum);
            // Offsetting by 7 roughly centers the size-10 label on its grid line.
            DrawText(drawingContext, FormatValue(primaryValue, primaryScale.Format), labelBrush, 10, new Point(0, y - 7), pixelsPerDip);
            if (secondaryScale is not null)
            {
                var secondaryValue = secondaryScale.Maximum!.Value - ratio * (secondaryScale.Maximum.Value - secondaryScale.Minimum);
                DrawText(drawingContext, FormatValue(secondaryValue, secondaryScale.Format), labelBrush, 10, new Point(chart.Right + 7, y - 7), pixelsPerDip);
            }
        }

        DrawLegend(drawingContext, pixelsPerDip);
        DrawTimeLabels(drawingContext, chart, labelBrush, pixelsPerDip);
        var drewData = false;
        foreach (var series in _series)
        {
            // A secondary series falls back to the primary scale when no secondary scale was
            // resolved.
            var scale = series.Axis == MonitoringChartAxis.Secondary && secondaryScale is not null ? secondaryScale : primaryScale;
            drewData |= DrawSeries(drawingContext, chart, series, scale);
        }
        if (!drewData)
        {
            DrawCenteredText(drawingContext, LocalizationService.Current.Get("UI.MonitoringChart.Collecte.des.premieres.mesures"), labelBrush, 12, chart, pixelsPerDip);
        }
    }

    /// <summary>
    /// Builds one open, unfilled polyline for the series and returns whether at least one point was
    /// plotted, which OnRender uses to decide on the placeholder.
    /// </summary>
    private bool DrawSeries(DrawingContext drawingContext, Rect chart, MonitoringChartSeries series, MonitoringChartScale scale)
    {
        var range = scale.Maximum!.Value - scale.Minimum;
        // A zero or negative range would divide by zero or invert the mapping, so the series is
        // skipped.
        if (range <= 0)
        {
            return false;
        }

        var geometry = new StreamGeometry();
        var hasPoint = false;
        var pathStarted = false;
        using (var context = geometry.Open())
        {
        foreach (var sample in _samples)
        {
            var value = series.ValueSelector(sample);
            // A missing or non-finite value ends the current figure, so the next valid sample
            // starts a new one and the gap stays visible.
            if (value is null || !double.IsFinite(value.Value))
            {
                pathStarted = false;
                continue;
            }

            // x is the sample's fraction of the time window. For example, a sample 30 s into a 60
            // s window gives 0.5, which places it halfway across the plot.
            var x = (sample.Timestamp - _startTime).TotalMilliseconds / (_endTime - _startTime).TotalMilliseconds;
            // Samples outside the window are skipped without ending the figure, so the line joins
            // the valid points on either side of them.
            if (x is < 0 or > 1)
            {
                continue;
            }

            // Values are clamped into the scale, so out-of-range readings sit on an edge. For
            // example, 150 on a 0..100 scale gives normalized 1, which is chart.Top.
            var normalized = (Math.Clamp(value.Value, scale.Minimum, scale.Maximum.Value) - scale.Minimum) / range;
            var y = chart.Bottom - chart.Height * normalized;
            var point = new Point(chart.Left + chart.Width * x, y);
            if (!pathStarted)
            {
                context.BeginFigure(point, false, false);
                pathStarted = true;
            }
            else
            {
                context.LineTo(point, true, false);
            }
            hasPoint = true;
        }
        }

        if (!hasPoint)
        {
            return false;
        }

        geometry.Freeze();
        // The clip stops the 1.8-wide stroke of edge-clamped points from spilling past the plot.
        // Pop removes the clip so later drawing is not cut.
        drawingContext.PushClip(new RectangleGeometry(chart));
        drawingContext.DrawGeometry(null, CreatePen(series.Color, 1.8), geometry);
        drawingContext.Pop();
        return true;
    }

    /// <summary>
    /// A requested Maximum is kept. Otherwise the largest finite value of this axis's series over
    /// all samples is used, or Minimum + 1 when there is none, and that value is then rounded up.
    /// For example, data peaking at 73 with Minimum 0 becomes 100.
    /// </summary>
    private MonitoringChartScale ResolveScale(MonitoringChartScale requested, MonitoringChartAxis axis)
    {
        var maximum = requested.Maximum ?? _series.Where(series => series.Axis == axis)
            .SelectMany(series => _samples.Select(series.ValueSelector))
            .Where(value => value is not null && double.IsFinite(value.Value))
            .Select(value => value!.Value)
            .DefaultIfEmpty(requested.Minimum + 1)
            .Max();
        // Keeps the range positive, which also corrects a requested Maximum that is not above
        // Minimum.
        if (maximum <= requested.Minimum)
        {
            maximum = requested.Minimum + 1;
        }
        if (requested.Maximum is null)
        {
            maximum = NiceMaximum(maximum);
        }
        return requested with { Maximum = maximum };
    }

    private bool HasValidValue(MonitoringChartSeries series) => _samples.Any(sample => series.ValueSelector(sample) is { } value && double.IsFinite(value));

    /// <summary>
    /// Legend entries run left to right along the top, each advancing by its text width plus 27.
    /// </summary>
    private void DrawLegend(DrawingContext drawingContext, double pixelsPerDip)
    {
        var x = 2.0;
        foreach (var series in _series)
        {
            var text = CreateText(series.Name, CreateBrush(series.Color), 10.5, pixelsPerDip);
            drawingContext.DrawEllipse(CreateBrush(series.Color), null, new Point(x + 4, 10), 3, 3);
            drawingContext.DrawText(text, new Point(x + 11, 2));
            x += text.Width + 27;
            // Stops once the next entry would start within 100 of the right edge, so any later
            // series are left out rather than wrapped.
            if (x > ActualWidth - 100)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Only the window's start and end are labeled, under the plot's left and right edges, using a
    /// time format string taken from localization.
    /// </summary>
    private void DrawTimeLabels(DrawingContext drawingContext, Rect chart, Brush brush, double pixelsPerDip)
    {
        var format = LocalizationService.Current.Get("UI.MainWindow.HH.mm.ss");
        var start = CreateText(_startTime.ToString(format, CultureInfo.CurrentCulture), brush, 10, pixelsPerDip);
        var end = CreateText(_endTime.ToString(format, CultureInfo.CurrentCulture), brush, 10, pixelsPerDip);
        drawingContext.DrawText(start, new Point(chart.Left, chart.Bottom + 7));
        drawingContext.DrawText(end, new Point(chart.Right - end.Width, chart.Bottom + 7));
    }

    /// <summary>
    /// Pads the value by 10% and rounds up to 1, 2, 5 or 10 times a power of ten. For example, 73
    /// becomes 80.3, then magnitude 10 and normalized 8.03, which gives 10 × 10 = 100.
    /// </summary>
    private static double NiceMaximum(double value)
    {
        var padded = value * 1.10;
        if (padded <= 0)
        {
            return 1;
        }
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(padded)));
        var normalized = padded / magnitude;
        var nice = normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10;
        return nice * magnitude;
    }

    /// <summary>
    /// Megahertz switches to one-decimal gigahertz at 1000, so 2400 gives "2.4G" and 800 gives
    /// "800M". The 0.# pattern drops a zero decimal.
    /// </summary>
    private static string FormatValue(double value, MonitoringChartValueFormat format) => format switch
    {
        MonitoringChartValueFormat.Percent => $"{value:0}%",
        MonitoringChartValueFormat.Megahertz => value >= 1000 ? $"{value / 1000:0.0}G" : $"{value:0}M",
        MonitoringChartValueFormat.Gigabytes => $"{value:0.#}G",
        MonitoringChartValueFormat.DataRate => FormatRate(value),
        _ => $"{value:0.#}"
    };

    /// <summary>
    /// Steps by powers of 1024. For example, 1536 gives "1.5K" and 3 × 1024 × 1024 gives "3M".
    /// </summary>
    private static string FormatRate(double bytesPerSecond)
    {
        if (bytesPerSecond >= 1024.0 * 1024.0 * 1024.0) return $"{bytesPerSecond / (1024.0 * 1024.0 * 1024.0):0.#}G";
        if (bytesPerSecond >= 1024.0 * 1024.0) return $"{bytesPerSecond / (1024.0 * 1024.0):0.#}M";
        if (bytesPerSecond >= 1024) return $"{bytesPerSecond / 1024:0.#}K";
        return $"{bytesPerSecond:0}";
    }

    private static Pen CreatePen(Color color, double thickness)
    {
        var pen = new Pen(CreateBrush(color), thickness);
        pen.Freeze();
        return pen;
    }

    private static SolidColorBrush CreateBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static void DrawText(DrawingContext context, string text, Brush brush, double size, Point origin, double pixelsPerDip)
    {
        context.DrawText(CreateText(text, brush, size, pixelsPerDip), origin);
    }

    /// <summary>
    /// Centers the text in the bounds using its measured width and height.
    /// </summary>
    private static void DrawCenteredText(DrawingContext context, string text, Brush brush, double size, Rect bounds, double pixelsPerDip)
    {
        var formatted = CreateText(text, brush, size, pixelsPerDip);
        context.DrawText(formatted, new Point(bounds.Left + (bounds.Width - formatted.Width) / 2, bounds.Top + (bounds.Height - formatted.Height) / 2));
    }

    private static FormattedText CreateText(string text, Brush brush, double size, double pixelsPerDip) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, ChartTypeface, size, brush, pixelsPerDip);
}
