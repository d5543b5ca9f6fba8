/*
 * Provides the shared building blocks of the RGB pages: frozen brushes, localization shortcuts,
 * factories for styled WPF controls, palette resampling, and helpers that turn enum values and
 * device-reported names into localization keys. The styled factories look up named styles with
 * FindResource on the element passed in. That element must therefore reach those resources, or the
 * lookup throws. RgbDebouncer sits alongside and collapses bursts of edits into one delayed action
 * on the dispatcher.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Sentinel.App.Localization;
using Sentinel.Core.Rgb;

namespace Sentinel.App.Rgb;

/// <summary>Helpers and catalogs shared by the RGB pages.</summary>
internal static class RgbUi
{
    /// <summary>
    /// These brushes are frozen so that many controls can share one instance; Text is Label's
    /// default foreground.
    /// </summary>
    public static readonly Brush Muted = Frozen(Color.FromRgb(139, 144, 160));
    public static readonly Brush Text = Frozen(Color.FromRgb(200, 203, 213));
    public static readonly Brush Warning = Frozen(Color.FromRgb(240, 138, 36));
    public static readonly Brush Outline = Frozen(Color.FromRgb(69, 72, 86));

    /// <summary>Localized text of a key, in the active application language.</summary>
    public static string T(string key) => LocalizationService.Current.Get(key);

    /// <summary>Name of Sentinel's own RGB profile in the active language
    /// (the other profiles are the user's work and keep their name).</summary>
    public static string ProfileName(string storedName) =>
        storedName == "Par défaut" ? T("UI.Rgb.Profile.Builtin") : storedName;

    /// <summary>Localized text with <c>{0}</c> placeholders.</summary>
    public static string F(string key, params object[] arguments) =>
        LocalizationService.Current.Format(key, arguments);

    /// <summary>
    /// Each call creates a new frozen, fully opaque brush.
    /// </summary>
    public static Brush Fill(RgbColor color) => Frozen(Color.FromRgb(color.R, color.G, color.B));

    /// <summary>
    /// Labels wrap by default; single-line callers override TextWrapping themselves, as
    /// RgbDeviceRow does.
    /// </summary>
    public static TextBlock Label(string text, double size = 13, Brush? foreground = null,
        FontWeight? weight = null) => new()
        {
            Text = text,
            FontSize = size,
            Foreground = foreground ?? Text,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };

    /// <summary>
    /// The label sits in a fixed-width column (150 by default) and the content fills the rest. The
    /// content is added as a child here, so it must not already have a parent.
    /// </summary>
    public static Grid Row(string label, UIElement content, double labelWidth = 150)
    {
        var grid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var name = Label(label, 13, Muted);
        Grid.SetColumn(name, 0);
        Grid.SetColumn(content, 1);
        grid.Children.Add(name);
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>Slider with the RGB slider style.</summary>
    public static Slider CreateSlider(FrameworkElement resources, double min, double max, double value)
    {
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            Value = Math.Clamp(value, min, max),
            Style = (Style)resources.FindResource("RgbSliderStyle"),
            MaxWidth = 320,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 260
        };
        return slider;
    }

    /// <summary>ComboBox whose items carry <c>Tag</c>s.</summary>
    public static ComboBox CreateCombo(IEnumerable<(string Tag, string Text)> items, string? selectedTag)
    {
        var combo = new ComboBox { MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var (tag, text) in items)
        {
            var item = new ComboBoxItem { Content = text, Tag = tag };
            combo.Items.Add(item);
            // Tag matching is ordinal and case-sensitive; if several items match, the last one
            // stays selected.
            if (string.Equals(tag, selectedTag, StringComparison.Ordinal))
                combo.SelectedItem = item;
        }
        // With no match, or a null selectedTag, the first item is selected. An empty list stays
        // unselected, and SelectedTag then returns null.
        if (combo.SelectedItem is null && combo.Items.Count > 0) combo.SelectedIndex = 0;
        return combo;
    }

    /// <summary>
    /// Returns null when nothing is selected or the Tag is not a string.
    /// </summary>
    public static string? SelectedTag(ComboBox combo) =>
        (combo.SelectedItem as ComboBoxItem)?.Tag as string;

    public static Button CreateButton(FrameworkElement resources, string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text, Style = (Style)resources.FindResource("RgbActionButtonStyle") };
        button.Click += click;
        return button;
    }

    /// <summary>Segmented toggle button.</summary>
    public static ToggleButton CreateChoice(FrameworkElement resources, string text, bool isChecked,
        RoutedEventHandler click)
    {
        var button = new ToggleButton
        {
            Content = text,
            IsChecked = isChecked,
            Style = (Style)resources.FindResource("RgbChoiceButtonStyle")
        };
        button.Click += click;
        return button;
    }

    public static CheckBox CreateCheck(FrameworkElement resources, string text, bool isChecked) =>
        new()
        {
            Content = text,
            IsChecked = isChecked,
            Style = (Style)resources.FindResource("RgbCheckBoxStyle")
        };

    /// <summary>Square color swatch, optionally clickable.</summary>
    public static Border Swatch(RgbColor color, double size, Action? clicked, string? toolTip = null)
    {
        var swatch = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(Math.Max(4, size / 4)),
            BorderBrush = Outline,
            BorderThickness = new Thickness(1),
            Background = Fill(color),
            Cursor = clicked is null ? Cursors.Arrow : Cursors.Hand,
            ToolTip = toolTip ?? color.ToHex()
        };
        // The click handler fires on left-button release and is only attached when an action is
        // given.
        if (clicked is not null)
            swatch.MouseLeftButtonUp += (_, _) => clicked();
        return swatch;
    }

    /// <summary>Resamples a palette to a mode's expected color count.</summary>
    public static RgbColor[] FitPalette(IReadOnlyList<RgbColor> palette, int minColors, int maxColors)
    {
        // Both bounds are floored at 1, and maxColors must not end up below minColors. Example: 6
        // colors with bounds 1–4 become 4 samples at 0, 1/3, 2/3 and 1.
        var count = Math.Clamp(palette.Count, Math.Max(1, minColors), Math.Max(1, maxColors));
        // A palette already within range is copied unchanged.
        if (count == palette.Count) return palette.ToArray();
        var result = new RgbColor[count];
        for (var i = 0; i < count; i++)
            result[i] = RgbPalette.Sample(palette, count <= 1 ? 0 : i / (double)(count - 1), false);
        return result;
    }

    /// <summary>Horizontal gradient bar from a palette.</summary>
    public static Brush Gradient(IReadOnlyList<RgbColor> colors)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, .5),
            EndPoint = new Point(1, .5)
        };
        // Stops are spaced evenly from 0 to 1; a single color gets one stop at 0 and paints a
        // solid bar.
        for (var i = 0; i < colors.Count; i++)
            brush.GradientStops.Add(new GradientStop(
                Color.FromRgb(colors[i].R, colors[i].G, colors[i].B),
                colors.Count == 1 ? 0 : i / (double)(colors.Count - 1)));
        brush.Freeze();
        return brush;
    }

    /// <summary>Built-in preset palettes.</summary>
    public static readonly IReadOnlyList<RgbColor[]> Palettes =
    [
        [new(255, 46, 136), new(0, 200, 255)],
        [new(255, 0, 0), new(255, 255, 0), new(0, 255, 0), new(0, 255, 255), new(0, 0, 255), new(255, 0, 255)],
        [new(0, 30, 110), new(0, 110, 255), new(0, 220, 255)],
        [new(255, 59, 0), new(255, 46, 136), new(140, 60, 255)],
        [new(40, 0, 0), new(160, 10, 0), new(255, 70, 0), new(255, 170, 20)],
        [new(0, 60, 20), new(0, 160, 60), new(180, 255, 80)],
        [new(0, 255, 208), new(255, 0, 229), new(255, 242, 0)],
        [new(255, 255, 255), new(158, 230, 255), new(60, 140, 255)],
    ];

    public static string ZoneName(RgbZoneInfo zone)
    {
        // "Name for Led N" / "D_LEDn_..." names are meaningless: show a short label.
        var match = Regex.Match(zone.Name, @"^Name for Led (\d+)$", RegexOptions.IgnoreCase);
        if (match.Success) return RgbUi.F("UI.Rgb.Zone.Board", match.Groups[1].Value);
        match = Regex.Match(zone.Name, @"^D_LED(\d+)", RegexOptions.IgnoreCase);
        // "Name for Led 3" becomes the Board text with "3", and "D_LED2_xyz" becomes the ARGB text
        // with "2"; any other name is shown as is.
        return match.Success ? RgbUi.F("UI.Rgb.Zone.Argb", match.Groups[1].Value) : zone.Name;
    }

    public static ToggleButton CreateChip(FrameworkElement resources, string text, bool isChecked,
        RoutedEventHandler click)
    {
        // This is a CreateChoice toggle with smaller padding and font, plus a 6-unit right and
        // bottom margin.
        var chip = CreateChoice(resources, text, isChecked, click);
        chip.Padding = new Thickness(11, 4, 11, 4);
        chip.Margin = new Thickness(0, 0, 6, 6);
        chip.FontSize = 12;
        return chip;
    }

    /// <summary>Localized name of a controller mode; modes without a translation
    /// keep the device's own name.</summary>
    public static string HardwareModeName(string rawName)
    {
        var key = HardwareModeKey(rawName);
        // A mode whose key is missing from the active language keeps its device-reported name.
        return LocalizationService.Current.Contains(key) ? T(key) : rawName;
    }

    /// <summary>Localization key of a reported mode name, slugified from the name itself.</summary>
    internal static string HardwareModeKey(string rawName)
    {
        // " Color Cycle (Fast) " becomes "color-cycle-fast", giving
        // "UI.Rgb.HwMode.color-cycle-fast". Any run of characters outside a–z and 0–9 turns into
        // one dash.
        var slug = Regex.Replace(rawName.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return "UI.Rgb.HwMode." + slug;
    }

    public static string EffectName(string id) => T("UI.Rgb.Effect." + id);

    /// <summary>
    /// These keys are built from the enum member's name, so renaming a member changes its
    /// localization key.
    /// </summary>
    public static string CategoryName(RgbEffectCategory category) => T($"UI.Rgb.Category.{category}");

    public static string DirectionName(RgbDirection direction) => T($"UI.Rgb.Direction.{direction}");

    public static string SensorName(RgbSensorSource source) => T($"UI.Rgb.Sensor.{source}");

    public static string KindName(RgbDeviceKind kind) => T($"UI.Rgb.Kind.{kind}");

    /// <summary>
    /// Any kind not listed falls back to a plain dot.
    /// </summary>
    public static string KindGlyph(RgbDeviceKind kind) => kind switch
    {
        RgbDeviceKind.Motherboard => "▦",
        RgbDeviceKind.DramKit => "▤",
        RgbDeviceKind.Gpu => "▣",
        RgbDeviceKind.CaseFan => "✲",
        RgbDeviceKind.Radiator => "≋",
        RgbDeviceKind.Keyboard => "⌨",
        RgbDeviceKind.Mouse => "◖",
        RgbDeviceKind.MousePad => "▭",
        RgbDeviceKind.Headset => "◠",
        RgbDeviceKind.HeadsetStand => "⌓",
        RgbDeviceKind.LedStrip => "◈",
        RgbDeviceKind.Light => "✦",
        RgbDeviceKind.LightingController => "◉",
        RgbDeviceKind.Accessory => "◇",
        _ => "●"
    };

    /// <summary>
    /// A comma is accepted as the decimal mark, so "1,5" parses as 1.5, but "1,000.5" becomes
    /// "1.000.5" and fails. Null, NaN and infinities all return false.
    /// </summary>
    public static bool TryParseDouble(string? text, out double value) =>
        double.TryParse(text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value);

    private static Brush Frozen(Color color)
    {
        // Freezing makes the brush immutable, so it can be shared across controls and threads.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

/// <summary>Coalesces fast property changes (slider drags) into a single
/// store on a short timer.</summary>
internal sealed class RgbDebouncer
{
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private Action? _pending;

    public RgbDebouncer(TimeSpan delay)
    {
        // The timer belongs to the dispatcher of the thread that creates the debouncer, and Tick
        // runs on that thread.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = delay };
        _timer.Tick += (_, _) =>
        {
            // Stopping first makes each quiet period run one action. Clearing _pending before
            // invoking means a Run call from inside the action schedules a new run instead of
            // being wiped.
            _timer.Stop();
            var action = _pending;
            _pending = null;
            action?.Invoke();
        };
    }

    /// <summary>
    /// Each call replaces the pending action and restarts the delay. With a 200 ms delay and calls
    /// at 0, 50 and 100 ms, only the last action runs, at about 300 ms.
    /// </summary>
    public void Run(Action action)
    {
        _pending = action;
        _timer.Stop();
        _timer.Start();
    }
}
