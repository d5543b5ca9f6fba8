/*
 * Builds a panel that applies one RGB effect to all devices, using an effect gallery, an editor,
 * and an Apply button with a status line. A gallery pick drives the editor. Each editor change
 * updates the held effect and the gallery highlight. Tick passes animation time to the gallery and
 * audio sensor data to the editor.
 */
using System;
using Sentinel.Core.Rgb;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Sentinel.App.Rgb;

internal sealed class RgbAllDevicesDetail : StackPanel
{
    private readonly RgbEffectGallery _gallery;
    private readonly RgbEffectEditor _editor;
    private readonly TextBlock _status;
    private RgbEffectSettings _effect;

    public RgbAllDevicesDetail(FrameworkElement resources, RgbEffectSettings initial, Func<RgbEffectSettings, string> apply)
    {
        _effect = initial;
        Children.Add(RgbUi.Label(RgbUi.T("UI.Rgb.All.Title"), 18, Brushes.White, FontWeights.SemiBold));
        var hint = RgbUi.Label(RgbUi.T("UI.Rgb.All.Hint"), 12, RgbUi.Muted);
        hint.Margin = new Thickness(0, 2, 0, 14);
        Children.Add(hint);
        // The gallery is built before _editor is assigned, so the callback reads the field when it
        // runs and uses ?. in case it fires first.
        _gallery = new RgbEffectGallery(resources, initial, false, id => _editor?.ChooseEffect(id));
        _editor = new RgbEffectEditor(resources, initial, 0, 0, false, effect =>
        {
            // This keeps _effect current, so Apply always sends the latest edited settings.
            _effect = effect;
            _gallery.SetSelected(effect);
        });
        Children.Add(_gallery);
        Children.Add(_editor);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        _status = RgbUi.Label(string.Empty, 12, RgbUi.Muted);
        _status.Margin = new Thickness(12, 0, 0, 8);
        // The callback reads _effect at click time and shows its returned string as status.
        var all = RgbUi.CreateButton(resources, RgbUi.T("UI.Rgb.All.Apply"), (_, _) => _status.Text = apply(_effect));
        actions.Children.Add(all);
        actions.Children.Add(_status);
        Children.Add(actions);
    }

    public void Tick(double time, RgbSensors sensors)
    {
        _gallery.Tick(time);
        _editor.Tick(sensors.Audio);
    }
}
