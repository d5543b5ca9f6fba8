/*
 * Draws a HealthChartModel whose ticks, points and tips are all fractions of the plot area, which
 * sits inside fixed margins. SetModel swaps the model, clears the hover and requests a repaint.
 * OnRender draws the grid with Y labels, then the X labels, then each series segment by segment,
 * then the hover overlay. Mouse moves pick the tip nearest the cursor's X and repaint only when
 * that choice changes; leaving the control clears it. DrawHover reads _model from OnRender's call,
 * after the null check there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Sentinel.App.Localization;

namespace Sentinel.App;

// Graphique custom de l'onglet Santé : plusieurs séries sur le même axe X,
// les maxima en pointillés. OnRender redessine sans cesse les mêmes couleurs,
// donc on n'instancie les pinceaux qu'une fois au niveau classe et on les gèle.
internal sealed class HealthChartControl : FrameworkElement
{
    /// <summary>
    /// The left margin leaves room for right-aligned Y labels, and the bottom margin leaves room
    /// for X labels.
    /// </summary>
    private const double MarginLeft = 56d;
    private const double MarginRight = 14d;
    private const double MarginTop = 10d;
    private const double MarginBottom = 28d;

    internal static readonly Color CpuColor = Color.FromRgb(0x39, 0x87, 0xE5);
    internal static readonly Color GpuColor = Color.FromRgb(0xD9, 0x59, 0x26);

    private static readonly Brush GridBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x2A, 0x2B, 0x33)));
    private static readonly Brush AxisBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x90, 0x94, 0xA3)));
    private static readonly Brush TipBackground = Frozen(new SolidColorBrush(Color.FromRgb(0x1C, 0x1D, 0x26)));
    private static readonly Brush TipText = Frozen(new SolidColorBrush(Color.FromRgb(0xF4, 0xF5, 0xF7)));
    private static readonly Brush SurfaceBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x12, 0x13, 0x19)));

    /// <summary>
    /// _hover indexes _model.Tips; -1 means no tooltip.
    /// </summary>
    private HealthChartModel? _model;
    private int _hover = -1;

    public HealthChartControl()
    {
        Height = 260;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        SnapsToDevicePixels = true;
        Focusable = false;
    }

    public void SetModel(HealthChartModel? model)
    {
        _model = model;
        _hover = -1;
        InvalidateVisual();
    }

    private static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Math.Max keeps width and height at least 1, so scaling and the division in OnMouseMove never
    /// see zero or a negative size. Example: ActualWidth 60 gives 60 - 56 - 14 = -10, so the width
    /// becomes 1.
    /// </summary>
    private Rect PlotArea() => new(
        MarginLeft, MarginTop,
        Math.Max(1d, ActualWidth - MarginLeft - MarginRight),
        Math.Max(1d, ActualHeight - MarginTop - MarginBottom));

    protected override void OnRender(DrawingContext drawing)
    {
        // Painting a transparent rectangle over the whole surface makes empty areas hit-testable,
        // so mouse events arrive even before a model is set.
        drawing.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        // Below 120 by 80 pixels nothing but that background is drawn.
        if (_model is null || ActualWidth < 120 || ActualHeight < 80)
        {
            return;
        }

        var plot = PlotArea();
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var gridPen = new Pen(GridBrush, 1d);

        // Les libellés passent par FormattedText avec les pixels par DIP locaux.
        foreach (var tick in _model.YTicks)
        {
            // Position 0 is the plot bottom and 1 the top. Example: at height 260 the plot spans
            // 10 to 232, so a tick at 0.5 lands at y = 232 - 111 = 121.
            var y = plot.Bottom - (tick.Position * plot.Height);
            drawing.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            var label = Text(tick.Label, 11, AxisBrush, dpi);
            // Places the label 8 pixels left of the plot, vertically centred on its grid line.
            drawing.DrawText(label, new Point(plot.Left - 8 - label.Width, y - (label.Height / 2)));
        }

        foreach (var tick in _model.XTicks)
        {
            var label = Text(tick.Label, 11, AxisBrush, dpi);
            // Centres the label under its tick, then clamps it so it never runs past either edge
            // of the control.
            var x = Math.Clamp(plot.Left + (tick.Position * plot.Width) - (label.Width / 2),
                0, Math.Max(0, ActualWidth - label.Width));
            drawing.DrawText(label, new Point(x, plot.Bottom + 8));
        }

        foreach (var line in _model.Lines)
        {
            // Maximum series are drawn dashed, and average series solid, in the same colour.
            var dashed = line.Series is HealthSeries.CpuMaximum or HealthSeries.GpuMaximum;
            var brush = new SolidColorBrush(ColorOf(line.Series));
            brush.Freeze();
            var pen = new Pen(brush, 2d)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            if (dashed)
            {
                pen.DashStyle = new DashStyle(new[] { 3d, 2.5d }, 0);
            }

            pen.Freeze();
            foreach (var segment in line.Segments)
            {
                // A single-point segment cannot form a line, so it is drawn as a dot of radius 3.
                if (segment.Count == 1)
                {
                    // Un segment d'un point seul n'a rien à tracer, c'est un marqueur.
                    drawing.DrawEllipse(brush, null, ToPoint(segment[0], plot), 3d, 3d);
                    continue;
                }

                // The figure is open and unfilled, so the segment renders as a polyline stroked
                // with the series pen.
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    context.BeginFigure(ToPoint(segment[0], plot), false, false);
                    for (var index = 1; index < segment.Count; index++)
                    {
                        context.LineTo(ToPoint(segment[index], plot), true, true);
                    }
                }
                geometry.Freeze();
                drawing.DrawGeometry(null, pen, geometry);
            }
        }

        // The bounds check ensures _hover still indexes a tip in the current model before the
        // overlay is drawn.
        if (_hover >= 0 && _hover < _model.Tips.Count)
        {
            DrawHover(drawing, plot, dpi, _model.Tips[_hover]);
        }
    }

    private void DrawHover(DrawingContext drawing, Rect plot, double dpi, HealthChartDayTip tip)
    {
        // Vertical guide line at the tip's X, spanning the full plot height.
        var x = plot.Left + (tip.X * plot.Width);
        drawing.DrawLine(new Pen(AxisBrush, 1d), new Point(x, plot.Top), new Point(x, plot.Bottom));

        foreach (var line in _model!.Lines)
        {
            foreach (var segment in line.Segments)
            {
                foreach (var point in segment)
                {
                    // Highlights only points whose X matches the tip within 1e-9, ringed in the
                    // surface colour so they stand out from the line.
                    if (Math.Abs(point.X - tip.X) > 1e-9)
                    {
                        continue;
                    }
                    var brush = new SolidColorBrush(ColorOf(line.Series));
                    brush.Freeze();
                    drawing.DrawEllipse(brush, new Pen(SurfaceBrush, 2d), ToPoint(point, plot), 4d, 4d);
                }
            }
        }

        var label = Text(tip.Text, 12, TipText, dpi);
        // Limits wrapping to between 120 and 360 pixels, or the plot width minus 20 when that
        // falls in between; the Width read next reflects this limit.
        label.MaxTextWidth = Math.Min(360, Math.Max(120, plot.Width - 20));
        var width = label.Width + 16;
        var height = label.Height + 12;
        // Opens the box to the right of the guide when it fits; otherwise it flips to the left and
        // is clamped to the plot's left edge.
        var left = x + 12 + width <= plot.Right ? x + 12 : x - 12 - width;
        left = Math.Max(plot.Left, left);
        var box = new Rect(left, plot.Top + 6, width, height);
        drawing.DrawRoundedRectangle(TipBackground, new Pen(GridBrush, 1d), box, 6d, 6d);
        drawing.DrawText(label, new Point(box.Left + 8, box.Top + 6));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_model is null || _model.Tips.Count == 0)
        {
            return;
        }

        var plot = PlotArea();
        // The fraction can fall outside 0 to 1 while the cursor is over a margin; the nearest tip
        // is still chosen. On a tie, the strict comparison keeps the lower index.
        var fraction = (e.GetPosition(this).X - plot.Left) / plot.Width;
        var nearest = 0;
        var best = double.MaxValue;
        for (var index = 0; index < _model.Tips.Count; index++)
        {
            var distance = Math.Abs(_model.Tips[index].X - fraction);
            if (distance < best)
            {
                best = distance;
                nearest = index;
            }
        }

        // Repaints only when the nearest tip changes, not on every mouse move.
        if (nearest != _hover)
        {
            _hover = nearest;
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover != -1)
        {
            _hover = -1;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// X grows rightward from plot.Left, and Y is flipped so 0 is the bottom edge.
    /// </summary>
    private static Point ToPoint(HealthChartPoint point, Rect plot) => new(
        plot.Left + (point.X * plot.Width),
        plot.Bottom - (point.Y * plot.Height));

    /// <summary>
    /// Both CPU series share CpuColor, and every other series gets GpuColor.
    /// </summary>
    private static Color ColorOf(HealthSeries series) =>
        series is HealthSeries.CpuAverage or HealthSeries.CpuMaximum ? CpuColor : GpuColor;

    private static FormattedText Text(string text, double size, Brush brush, double pixelsPerDip)
        => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, brush, pixelsPerDip);
}

/// <summary>
/// The two Maximum values select dashed rendering; the CPU values select the CPU colour.
/// </summary>
internal enum HealthSeries { CpuAverage, CpuMaximum, GpuAverage, GpuMaximum }

/// <summary>
/// X and Y are fractions of the plot width and height, not pixels.
/// </summary>
internal readonly record struct HealthChartPoint(double X, double Y);

/// <summary>
/// Each inner list is drawn as its own polyline, so breaks between segments show as gaps in the
/// series.
/// </summary>
internal sealed record HealthChartLine(
    HealthSeries Series,
    IReadOnlyList<IReadOnlyList<HealthChartPoint>> Segments);

internal sealed record HealthChartTick(double Position, string Label);

internal sealed record HealthChartDayTip(double X, string Text);
