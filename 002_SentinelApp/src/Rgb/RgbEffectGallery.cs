using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Sentinel.Core.Rgb;

namespace Sentinel.App.Rgb;

/// <summary>The effects to pick from, by category, each chip with a small live preview of the effect.</summary>
internal sealed class RgbEffectGallery : StackPanel
{
    private readonly List<(ToggleButton Chip, RgbStripPreview Preview, RgbEffectSettings Effect)> _entries = [];

    /// <param name="allowCustom">Whether the per-LED painting effect is offered.</param>
    /// <param name="pick">Receives the id of the effect clicked.</param>
    public RgbEffectGallery(FrameworkElement resources, RgbEffectSettings initial, bool allowCustom, Action<string> pick)
    {
        Margin = new Thickness(0, 0, 0, 10);
        foreach (var category in RgbEffects.All.Where(effect => allowCustom || !effect.PerLedColors).GroupBy(effect => effect.Category))
        {
            var header = RgbUi.Label(RgbUi.CategoryName(category.Key), 12, RgbUi.Muted, FontWeights.SemiBold);
            header.Margin = new Thickness(0, 6, 0, 4);
            Children.Add(header);
            var row = new WrapPanel();
            foreach (var descriptor in category)
            {
                var id = descriptor.Id;
                var preview = new RgbStripPreview { Height = 4, Gap = 1, MaxCorner = 1, Margin = new Thickness(0, 4, 0, 0) };
                var content = new StackPanel { MinWidth = 96 };
                content.Children.Add(new TextBlock { Text = RgbUi.EffectName(id) });
                content.Children.Add(preview);
                // A click on the chosen chip keeps it chosen instead of toggling it off.
                var chip = RgbUi.CreateChip(resources, string.Empty, false, (sender, _) =>
                {
                    ((ToggleButton)sender).IsChecked = true;
                    pick(id);
                });
                chip.Content = content;
                row.Children.Add(chip);
                _entries.Add((chip, preview, RgbEffects.CreateDefault(id)));
            }

            Children.Add(row);
        }

        SetSelected(initial);
    }

    public void SetSelected(RgbEffectSettings effect)
    {
        foreach (var (chip, _, candidate) in _entries)
        {
            chip.IsChecked = candidate.EffectId == effect.EffectId;
        }
    }

    /// <summary>Moves the previews: each effect's defaults at this time, with made-up sensor readings and sound.</summary>
    public void Tick(double time)
    {
        var sensors = new RgbSensors(60 + 25 * Math.Sin(time / 2), 55, 40, 50, 45, RgbAudioFrame.Synthetic(time));
        foreach (var (_, preview, effect) in _entries)
        {
            preview.SetColors(RgbEffects.Render(effect, 12, time, sensors));
        }
    }
}
