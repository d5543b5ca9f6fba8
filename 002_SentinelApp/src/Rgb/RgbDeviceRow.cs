/*
 * Builds one clickable row of the RGB device list: a glyph, a name with a detail line and, for a
 * real device, a status dot and a small LED strip preview. A null device stands for the
 * all-devices entry, which gets neither dot nor strip and ignores Tick. The constructor lays out a
 * three-column, two-row grid once. Afterwards the owner sets IsSelected and calls Tick on each
 * frame with the profile, time and sensors. Tick recolors the dot and fills the strip with a
 * rendered frame, a hardware-mode preview from RgbUiHardwarePreview, or nothing. Hover and
 * selection share Background, so hover only shows while the row is unselected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Sentinel.Core.Rgb;

namespace Sentinel.App.Rgb;

internal sealed class RgbDeviceRow : Border
{
    /// <summary>
    /// These brushes are static and frozen through RgbUi.Fill, so every row shares them; Idle is
    /// what deselection and mouse-leave restore.
    /// </summary>
    private static readonly Brush Idle = Brushes.Transparent;
    private static readonly Brush Hover = RgbUi.Fill(new(24, 26, 33));
    private static readonly Brush Selected = RgbUi.Fill(new(36, 19, 29));
    private static readonly Brush Accent = RgbUi.Fill(new(255, 46, 136));
    private static readonly Brush Off = RgbUi.Fill(new(69, 72, 86));

    private bool _selected;
    /// <summary>
    /// The strip spans all three columns of the second grid row and is added only for a real
    /// device.
    /// </summary>
    private readonly RgbStripPreview _strip = new() { Height = 6, Margin = new Thickness(0, 8, 0, 0), Gap = 1, MaxCorner = 2 };
    private readonly Ellipse _dot = new() { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };

    public RgbDeviceInfo? Device { get; }
    /// <summary>
    /// When this count is above 1, the detail line shows the UI.Rgb.Device.Twins text instead of
    /// the kind and LED count.
    /// </summary>
    public int Count { get; }

    public RgbDeviceRow(RgbDeviceInfo? device, int count, RgbProfile profile, bool selected, string displayName)
    {
        Device = device;
        Count = count;
        // Unsupported devices are dimmed; UpdateDot also keeps their dot Off and Tick keeps their
        // strip empty.
        if (device?.IsUnsupported == true) Opacity = 0.65;
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(10, 9, 10, 9);
        Margin = new Thickness(0, 0, 0, 4);
        BorderThickness = new Thickness(1);
        BorderBrush = Brushes.Transparent;
        Cursor = Cursors.Hand;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var glyph = RgbUi.Label(device is null ? "✦" : RgbUi.KindGlyph(device.Kind), 18, Brushes.White);
        glyph.FontFamily = new FontFamily("Segoe UI Symbol");
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        grid.Children.Add(glyph);

        var box = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The all-devices row uses localized text; otherwise displayName wins unless it is null or
        // empty, in which case the device's own name is used.
        var name = device is null ? RgbUi.T("UI.Rgb.AllDevices") : string.IsNullOrEmpty(displayName) ? device.Name : displayName;
        var nameText = RgbUi.Label(name, 13, Brushes.White, FontWeights.SemiBold);
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        nameText.TextWrapping = TextWrapping.NoWrap;
        nameText.ToolTip = name;
        box.Children.Add(nameText);

        // The first matching case wins: all devices, then unsupported (with a lock prefix), then
        // count above 1, then "kind · LED count".
        var details = device is null
            ? RgbUi.T("UI.Rgb.AllDevices.Hint")
            : device.IsUnsupported ? "🔒 " + RgbUi.T("UI.Rgb.Device.Unsupported")
            : count > 1 ? RgbUi.F("UI.Rgb.Device.Twins", count)
            : $"{RgbUi.KindName(device.Kind)} · {RgbUi.F("UI.Rgb.Device.Leds", device.LedCount)}";
        var detailText = RgbUi.Label(details, 11, RgbUi.Muted);
        detailText.TextTrimming = TextTrimming.CharacterEllipsis;
        detailText.TextWrapping = TextWrapping.NoWrap;
        detailText.ToolTip = details;

        Grid.SetColumn(box, 1);
        box.Margin = new Thickness(4, 0, 0, 0);
        grid.Children.Add(box);

        // Both branches put detailText under the name; only the dot and the strip depend on having
        // a device.
        if (device is not null)
        {
            Grid.SetColumn(_dot, 2);
            grid.Children.Add(_dot);
            Grid.SetRow(_strip, 1);
            Grid.SetColumnSpan(_strip, 3);
            grid.Children.Add(_strip);
            box.Children.Add(detailText);
        }
        else box.Children.Add(detailText);

        Child = grid;
        // Selection is applied after the grid is attached, and UpdateDot colors the dot before the
        // first Tick arrives.
        IsSelected = selected;
        UpdateDot(profile);

        // Both hover handlers check _selected, so a selected row keeps its Selected background
        // when the pointer enters or leaves.
        MouseEnter += (_, _) =>
        {
            if (!_selected) Background = Hover;
        };
        MouseLeave += (_, _) =>
        {
            if (!_selected) Background = Idle;
        };
    }

    public bool IsSelected
    {
        get => _selected;
        // Deselecting sets Idle even while the pointer is over the row; hover colour only returns
        // on the next MouseEnter.
        set
        {
            _selected = value;
            Background = value ? Selected : Idle;
            BorderBrush = value ? Accent : Brushes.Transparent;
        }
    }

    public void Tick(RgbProfile profile, double time, RgbSensors sensors)
    {
        if (Device is null) return;
        UpdateDot(profile);
        var setting = profile.FindDevice(Device.Key);
        // The unsupported check comes first, so such a device shows an empty strip even if its
        // setting is FullControl.
        if (Device.IsUnsupported)
            _strip.SetColors(ReadOnlySpan<RgbColor>.Empty);
        else if (setting is { Drive: RgbDriveMode.FullControl })
        {
            var source = RgbController.RenderDeviceFrame(Device, setting, profile.MasterBrightness, time, sensors);
            // Downsamples to at most 28 LEDs by evenly spaced picks with integer division: with 60
            // LEDs, i = 7 reads source[420 / 28] = source[15]. With 28 or fewer LEDs, each index
            // maps to itself.
            var targetCount = Math.Min(source.Length, 28);
            var colors = new RgbColor[targetCount];
            for (var i = 0; i < targetCount; i++)
                colors[i] = source[i * source.Length / Math.Max(1, targetCount)];
            _strip.SetColors(colors);
        }
        else if (setting is { Drive: RgbDriveMode.Hardware })
            _strip.SetColors(RgbUiHardwarePreview.Frame(Device, setting, time));
        else
            _strip.SetColors(Array.Empty<RgbColor>());
    }

    private void UpdateDot(RgbProfile profile)
    {
        // The all-devices row always shows the accent dot. An unsupported device, or one without a
        // setting in the profile, shows Off.
        var drive = Device is null ? RgbDriveMode.FullControl
            : Device.IsUnsupported ? RgbDriveMode.Off
            : profile.FindDevice(Device.Key)?.Drive ?? RgbDriveMode.Off;
        _dot.Fill = drive is RgbDriveMode.FullControl or RgbDriveMode.Hardware ? Accent : Off;
    }
}

/// <summary>
/// Produces a fixed 12-LED preview of a firmware-driven mode, since that mode's real output is not
/// rendered in the app.
/// </summary>
internal static class RgbUiHardwarePreview
{
    public static RgbColor[] Frame(RgbDeviceInfo device, RgbDeviceSetting setting, double time)
    {
        var colors = new RgbColor[12];
        // A ModeIndex outside the device's mode list yields null and falls through to the rainbow.
        var mode = device.Modes.ElementAtOrDefault(setting.Hardware.ModeIndex);
        if (mode?.UsesColors == true && setting.Hardware.Colors.Count > 0)
        {
            // Stretches the configured colors over the 12 LEDs at positions i / 11, so the first
            // LED samples 0 and the last samples 1.
            for (var i = 0; i < colors.Length; i++)
                colors[i] = RgbPalette.Sample(setting.Hardware.Colors, colors.Length <= 1
                    ? 0 : i / (double)(colors.Length - 1), false);
            return colors;
        }

        // The firmware computes this effect itself: show a moving rainbow instead.
        for (var i = 0; i < colors.Length; i++)
            colors[i] = RgbColor.FromHsv(i / (double)colors.Length - time * .15, 1, 1);
        return colors;
    }
}
