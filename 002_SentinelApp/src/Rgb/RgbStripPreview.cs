using System.Windows;
using System.Windows.Media;
using Sentinel.Core.Rgb;

namespace Sentinel.App.Rgb;

/// <summary>
/// A row of LED cells, one per colour, filling the width; an empty frame draws nothing.
/// </summary>
internal sealed class RgbStripPreview : FrameworkElement
{
    private RgbColor[] _colors = [];

    /// <summary>Space between two cells, in pixels.</summary>
    public double Gap { get; set; }

    /// <summary>Largest corner radius of a cell; smaller cells get proportionally less.</summary>
    public double MaxCorner { get; set; } = 2;

    public void SetColors(ReadOnlySpan<RgbColor> colors)
    {
        _colors = colors.ToArray();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var count = _colors.Length;
        if (count == 0 || ActualWidth <= 0 || ActualHeight <= 0) return;
        var cell = Math.Max(0.5, (ActualWidth - Gap * (count - 1)) / count);
        var corner = Math.Min(MaxCorner, Math.Min(cell, ActualHeight) / 2);
        for (var i = 0; i < count; i++)
        {
            var brush = new SolidColorBrush(Color.FromRgb(_colors[i].R, _colors[i].G, _colors[i].B));
            brush.Freeze();
            drawingContext.DrawRoundedRectangle(brush, null, new Rect(i * (cell + Gap), 0, cell, ActualHeight), corner, corner);
        }
    }
}
