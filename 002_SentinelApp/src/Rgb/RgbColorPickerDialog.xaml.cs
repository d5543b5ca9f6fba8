/*
 * A modal colour picker where presets, the hue, saturation and value sliders, and the hex box all
 * feed SelectedColor. Each route updates the other controls to match, and the _updating flag stops
 * the change handlers those updates fire from running again. Pick shows the dialog and hands back
 * the colour only when OK was pressed.
 */
using Sentinel.Core.Rgb;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Sentinel.App.Rgb;

public partial class RgbColorPickerDialog : Window
{
    /// <summary>
    /// The swatches show in this order in PresetsPanel, and each tooltip shows the colour's hex
    /// text.
    /// </summary>
    private static readonly RgbColor[] Presets =
    {
        new(255, 0, 0),
        new(255, 90, 0),
        new(255, 170, 0),
        new(255, 230, 0),
        new(150, 255, 0),
        new(0, 220, 80),
        new(0, 255, 170),
        new(0, 200, 255),
        new(0, 110, 255),
        new(60, 60, 255),
        new(140, 60, 255),
        new(220, 0, 255),
        new(255, 46, 136),
        new(255, 255, 255),
        new(255, 214, 170),
        new(180, 210, 255),
        new(40, 40, 40),
        new(0, 0, 0)
    };

    /// <summary>
    /// Stays true while code writes the sliders or hex box itself, so the ValueChanged and
    /// TextChanged events those writes raise return early instead of rebuilding the colour from
    /// half-updated controls.
    /// </summary>
    private bool _updating;

    /// <summary>
    /// Initialises the colour dialog stuff
    /// </summary>
    private RgbColorPickerDialog(RgbColor initial)
    {
        InitializeComponent();
        BuildPresets();
        SetColor(initial, false);
        MouseLeftButtonDown += (_, e) =>
        {
            // Clicks on the hex box are left alone so it can be used normally, and only presses in
            // the top 56 pixels of the window start a drag.
            if (e.OriginalSource is not FrameworkElement source || source.Name == "HexBox") return;
            if (e.GetPosition(this).Y < 56) DragMove();
        };
    }

    /// <summary>
    /// The colour currently selected in the dialog
    /// </summary>
    public RgbColor SelectedColor { get; private set; }

    /// <summary>
    /// Does the select colour stuff, opens the picker and gets user input on what
    /// should be selected, and gets it for later.
    /// </summary>
    public static RgbColor? Pick(Window owner, RgbColor initial)
    {
        var dialog = new RgbColorPickerDialog(initial) { Owner = owner };
        // Closing or cancelling makes ShowDialog return false or null, which gives null here
        // instead of a colour.
        return dialog.ShowDialog() == true ? dialog.SelectedColor : null;
    }

    /// <summary>
    /// sets up the presets
    /// </summary>
    private void BuildPresets()
    {
        foreach (RgbColor colour in Presets)
        {
            RgbColor captured = colour;
            var swatch = new Border
            {
                Width = 30,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 8),
                CornerRadius = new CornerRadius(8),
                BorderBrush = new SolidColorBrush(Color.FromRgb(69, 72, 86)),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.FromRgb(colour.R, colour.G, colour.B)),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = colour.ToHex()
            };

            // A swatch click fills the sliders and the hex box from the preset.
            swatch.MouseLeftButtonUp += (_, _) => SetColor(captured, false);
            PresetsPanel.Children.Add(swatch);
        }
    }

    /// <summary>
    /// Sets the colour to the colour it's selected
    /// </summary>
    private void SetColor(RgbColor color, bool fromHex)
    {
        _updating = true;
        try
        {
            SelectedColor = color;
            (double hue, double saturation, double value) = color.ToHsv();
            // ToHsv gives fractions, so these scale them to degrees and percent, e.g. a hue of 0.5
            // puts the slider at 180.
            HueSlider.Value = hue * 360;
            SaturationSlider.Value = saturation * 100;
            ValueSlider.Value = value * 100;
            // When the colour came from typing, the hex box is left as typed so the user's text
            // isn't overwritten mid-edit.
            if (!fromHex) HexBox.Text = color.ToHex();
            RefreshVisuals(hue, value);
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// Changes the colour details.
    /// </summary>
    private void RefreshVisuals(double hue, double value)
    {
        PreviewBorder.Background = new SolidColorBrush(Color.FromRgb(SelectedColor.R, SelectedColor.G, SelectedColor.B));
        HueSlider.Background = new LinearGradientBrush(
            new GradientStopCollection
            {
                new(Color.FromRgb(255, 0, 0), 0),
                new(Color.FromRgb(255, 255, 0), 1.0 / 6),
                new(Color.FromRgb(0, 255, 0), 2.0 / 6),
                new(Color.FromRgb(0, 255, 255), 3.0 / 6),
                new(Color.FromRgb(0, 0, 255), 4.0 / 6),
                new(Color.FromRgb(255, 0, 255), 5.0 / 6),
                new(Color.FromRgb(255, 0, 0), 1)
            },
            new Point(0, 0),
            new Point(1, 0));

        RgbColor fullHue = RgbColor.FromHsv(hue, 1, 1);
        // Value is floored at 0.01 before building the value slider's end colour.
        RgbColor fullValue = RgbColor.FromHsv(hue, 1, Math.Max(value, 0.01));
        // An angle of 0 makes both gradients run left to right: white to the pure hue, and black
        // to the hue at the current value.
        SaturationSlider.Background = new LinearGradientBrush(Color.FromRgb(255, 255, 255), Color.FromRgb(fullHue.R, fullHue.G, fullHue.B), 0);
        ValueSlider.Background = new LinearGradientBrush(Color.FromRgb(0, 0, 0), Color.FromRgb(fullValue.R, fullValue.G, fullValue.B), 0);
    }

    private void Channel_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null checks cover ValueChanged firing while InitializeComponent is still setting
        // slider values, before the other named elements exist.
        if (_updating || HexBox is null || PreviewBorder is null || SaturationSlider is null || ValueSlider is null) return;
        RgbColor color = RgbColor.FromHsv(HueSlider.Value / 360, SaturationSlider.Value / 100, ValueSlider.Value / 100);
        _updating = true;
        try
        {
            SelectedColor = color;
            HexBox.Text = color.ToHex();
            RefreshVisuals(HueSlider.Value / 360, ValueSlider.Value / 100);
        }
        finally
        {
            _updating = false;
        }
    }

    private void HexBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updating) return;
        // Text that doesn't parse, such as a half-typed code, leaves the colour as it was.
        if (RgbColor.TryParseHex(HexBox.Text, out RgbColor parsed)) SetColor(parsed, true);
    }

    /// <summary>
    /// Setting DialogResult closes the window and makes ShowDialog return true.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
