/*
 * Draws one frame-time series as a line chart. `SetSeries` replaces the data, clears the hover and
 * forces a redraw. Mouse movement maps the pointer's X to the nearest frame index, stores it,
 * redraws the cursor line and raises `HoverTextChanged` with that frame's text, or null when the
 * pointer leaves. `OnRender` scales every frame against a shared top value, then draws the line,
 * the dashed 99th-percentile line and the hover cursor.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Sentinel.Core.PerformanceTest;

namespace Sentinel.App.PerformanceTest;

/// <summary>
/// Frame-time line of one recorded session: one point per frame (ms), a dashed line at the 99th
/// percentile, and the hovered frame reported through <see cref="HoverTextChanged"/>.
/// </summary>
public sealed class FrameTimeGraph : FrameworkElement
{
    /// <summary>
    /// Brushes and pens are static and frozen, so every instance shares them and WPF need not track
    /// changes to them.
    /// </summary>
    private static readonly Brush Background = Frozen(new SolidColorBrush(Color.FromRgb(21, 22, 28)));
    private static readonly Pen LinePen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(255, 46, 136)), 1));
    private static readonly Pen P99Pen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(245, 196, 81)), 1) { DashStyle = DashStyles.Dash });
    private static readonly Pen CursorPen = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), 1));
    private FrameSeries? _series;
    private int? _hoverIndex;

    public event EventHandler<string?>? HoverTextChanged;

    public FrameTimeGraph()
    {
        SnapsToDevicePixels = true;
        MouseMove += (_, args) => SetHover(args.GetPosition(this).X);
        MouseLeave += (_, _) => SetHover(null);
    }

    public void SetSeries(FrameSeries? series)
    {
        _series = series;
        SetHover(null);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        drawingContext.DrawRectangle(Background, null, new Rect(0, 0, width, height));
        var frames = _series?.FrameTimesMs;
        // Fewer than two frames draws only the background, because `X` divides by `count - 1`.
        if (_series is null || frames is null || frames.Count < 2 || width <= 0 || height <= 0)
        {
            return;
        }

        // The top of the scale leaves room above the 99th percentile; rarer spikes are clipped.
        var top = Math.Max(1d, Math.Max(_series.P99Ms * 1.5, Math.Min(frames.Max(), _series.P99Ms * 3)));
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            for (var i = 0; i < frames.Count; i++)
            {
                var point = new Point(X(i, frames.Count, width), Y(frames[i], top, height));
                // The figure starts at the first point and is neither filled nor closed.
                if (i == 0) context.BeginFigure(point, false, false);
                else context.LineTo(point, true, false);
            }
        }
        geometry.Freeze();
        drawingContext.DrawGeometry(null, LinePen, geometry);
        var p99 = Y(_series.P99Ms, top, height);
        drawingContext.DrawLine(P99Pen, new Point(0, p99), new Point(width, p99));
        // Draws the cursor only when the stored index is still inside the current series.
        if (_hoverIndex is int index && index < frames.Count)
        {
            var x = X(index, frames.Count, width);
            drawingContext.DrawLine(CursorPen, new Point(x, 0), new Point(x, height));
        }
    }

    private void SetHover(double? x)
    {
        var frames = _series?.FrameTimesMs;
        int? index = null;
        if (x is double position && frames is { Count: > 1 } && ActualWidth > 0)
        {
            // The ratio is clamped to 0–1 across the width. For example, x = 200 on a 400-wide
            // graph with 100 frames gives 0.5 × 99 = 49.5, which rounds to 50.
            index = (int)Math.Round(Math.Clamp(position / ActualWidth, 0, 1) * (frames.Count - 1));
        }

        // When the index is unchanged, there is no redraw and no event.
        if (index == _hoverIndex) return;
        _hoverIndex = index;
        InvalidateVisual();
        // The text uses a 1-based frame number; null clears it.
        HoverTextChanged?.Invoke(this, index is int i
            ? string.Format(CultureInfo.CurrentCulture, "#{0:N0} · {1:0.0} ms", i + 1, frames![i])
            : null);
    }

    /// <summary>
    /// The first frame sits at x = 0 and the last at the full width.
    /// </summary>
    private static double X(int index, int count, double width) => index * width / (count - 1);

    /// <summary>
    /// A 1-pixel margin keeps the line inside the edges: 0 ms maps to height − 1 and the top value
    /// maps to 1.
    /// </summary>
    private static double Y(double milliseconds, double top, double height) =>
        height - Math.Clamp(milliseconds / top, 0, 1) * (height - 2) - 1;

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
