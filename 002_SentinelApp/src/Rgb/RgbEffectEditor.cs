/*
 * Builds a WPF settings panel for one RGB effect from that effect's descriptor, and keeps an
 * immutable settings record in step with the panel. Each control handler derives a new record from
 * the current one with a `with` expression and passes it to Update. Update stores the record,
 * optionally rebuilds every row, and then invokes the host callback. A rebuild happens when a
 * change alters which rows show or what they display, such as a new effect, colors, palette or
 * sensor. While rows are built, the _building flag keeps handlers from publishing. The host calls
 * Tick to drive the audio meter, and the paint grid edits a local color array that is copied into
 * the settings on each stroke.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Sentinel.Core.Rgb;

namespace Sentinel.App.Rgb;

/// <summary>
/// Renders the editor for one effect. It shows color chips and palettes, speed and
/// brightness sliders, the audio and sensor options, and a "More settings" section for
/// direction, size and sensor range. Effects with per-LED colors also get a paint grid.
/// Every effective change is reported through <see cref="_changed"/>.
/// </summary>
internal sealed class RgbEffectEditor : StackPanel
{
    /// <summary>
    /// Width of the label column.
    /// </summary>
    private const double LabelWidth = 120;

    /// <summary>
    /// Element passed to the RgbUi factory methods that create the buttons, sliders and chips.
    /// </summary>
    private readonly FrameworkElement _resources;

    private readonly Action<RgbEffectSettings> _changed;

    private readonly int _ledCount;

    private readonly int _matrixWidth;

    private readonly bool _allowCustom;

    /// <summary>
    /// Current record; the editor only replaces it through Update, and each handler reads it when
    /// it fires, so edits made through different controls build on each other.
    /// </summary>
    private RgbEffectSettings _settings;

    /// <summary>
    /// Fill bar inside the audio meter; null whenever the current effect has no audio rows, which
    /// makes Tick do nothing.
    /// </summary>
    private Border? _meterFill;

    /// <summary>
    /// Open state of the "More settings" section, flipped by its toggle button and read by
    /// ShowAdvanced.
    /// </summary>
    private bool _advancedOpen;

    /// <summary>
    /// True while Rebuild creates controls; handlers check it so that events raised during
    /// construction don't call Update.
    /// </summary>
    private bool _building;

    /// <summary>
    /// Brush color for the paint grid; it is kept across rebuilds, changed only through the brush
    /// swatch's picker, and never written into the settings.
    /// </summary>
    private RgbColor _paintColor = new RgbColor(255, 46, 136);

    /// <summary>
    /// Initializes the editor for one settings object.
    /// </summary>
    /// <param name="resources">Host element providing the application resources.</param>
    /// <param name="settings">Initial settings.</param>
    /// <param name="ledCount">LED count when the layout is known; 0 leaves the paint grid empty.</param>
    /// <param name="matrixWidth">
    /// Matrix width. Greater than zero switches the per-LED paint grid into matrix mode.
    /// </param>
    /// <param name="allowCustom">Whether the custom matrix effect may be selected.</param>
    /// <param name="changed">Callback for live changes.</param>
    public RgbEffectEditor(
        FrameworkElement resources,
        RgbEffectSettings settings,
        int ledCount,
        int matrixWidth,
        bool allowCustom,
        Action<RgbEffectSettings> changed)
    {
        _resources = resources;

        _settings = settings;

        // Clamped to at least 0, so a negative count yields an empty paint grid instead of a
        // failing array allocation in BuildPaint.
        _ledCount = Math.Max(0, ledCount);

        _matrixWidth = matrixWidth;

        _allowCustom = allowCustom;

        _changed = changed;

        // Builds the rows without publishing; the callback first fires on the first change made
        // through the editor.
        Rebuild();
    }

    /// <summary>
    /// Gets the edited settings.
    /// </summary>
    public RgbEffectSettings Settings => _settings;

    /// <summary>
    /// Switches to another effect, carrying over the compatible settings.
    /// </summary>
    public void ChooseEffect(string id)
    {
        // Ordinal comparison; choosing the current id again neither resets any values nor
        // publishes.
        if (!string.Equals(id, _settings.EffectId, StringComparison.Ordinal))
        {
            // A rebuild is needed because the new descriptor may call for different rows.
            Update(SwitchEffect(id), rebuild: true);
        }
    }

    /// <summary>
    /// Animates the audio level meter from the analyzer frame.
    /// </summary>
    public void Tick(RgbAudioFrame? audio)
    {
        // Returns early when no audio meter exists, when the fill is no longer inside a Border
        // track, or before layout has given the track a width.
        if (_meterFill is null || _meterFill.Parent is not Border track || track.ActualWidth <= 0)
        {
            return;
        }

        // The 2 subtracted covers the track's 1-pixel border on each side. For example, a 260-wide
        // track at level 0.5 gives (260 - 2) × 0.5 = 129. A null frame empties the bar, and a
        // negative result is clamped to 0.
        _meterFill.Width = Math.Max(0, (track.ActualWidth - 2) * (audio?.Level ?? 0));
    }

    /// <summary>
    /// Replaces the settings, optionally rebuilding the layout, and publishes them.
    /// </summary>
    private void Update(RgbEffectSettings settings, bool rebuild)
    {
        // Stored before rebuilding so the new rows read the new values, and before the callback so
        // the host gets the same record that Settings returns.
        _settings = settings;

        if (rebuild)
        {
            Rebuild();
        }

        // Published on every change, including the ones that rebuild, and only after the layout is
        // current.
        _changed(_settings);
    }

    /// <summary>
    /// Rebuilds the setting rows for the current effect, including the "More settings" toggle.
    /// </summary>
    private void Rebuild()
    {
        // Set before the children are cleared and reset in finally, so even a failed build doesn't
        // leave the handlers muted.
        _building = true;

        try
        {
            Children.Clear();

            // Cleared so Tick doesn't size a bar in a removed row; BuildAudio sets it again when
            // the new effect is audio-driven.
            _meterFill = null;

            // Rows follow the descriptor flags in a fixed order: colors, speed, audio, sensor,
            // brightness, the More settings section, and then the paint grid.
            RgbEffectDescriptor descriptor = RgbEffects.Describe(_settings.EffectId);

            if (descriptor.UsesColors)
            {
                Children.Add(Row(RgbUi.T("UI.Rgb.Editor.Colors"), BuildColors(descriptor)));
            }

            if (descriptor.UsesSpeed)
            {
                Children.Add(
                    Row(
                        RgbUi.T("UI.Rgb.Editor.Speed"),
                        MakeSlider(1, 100, _settings.Speed, v => _settings with { Speed = v })));
            }

            if (descriptor.AudioDriven)
            {
                BuildAudio();
            }

            if (descriptor.SensorDriven)
            {
                BuildSensorChoice();
            }

            // Brightness is offered for every effect except the one whose id is "off".
            if (descriptor.Id != "off")
            {
                Children.Add(
                    Row(
                        RgbUi.T("UI.Rgb.Editor.Brightness"),
                        MakeSlider(0, 100, _settings.Brightness, v => _settings with { Brightness = v })));
            }

            // Direction, size and sensor range go into this collapsed panel; the panel and its
            // toggle are added only when at least one of them applies.
            StackPanel advanced = new()
            {
                Visibility = Visibility.Collapsed,
            };

            if (descriptor.UsesDirection)
            {
                advanced.Children.Add(Row(RgbUi.T("UI.Rgb.Editor.Direction"), BuildDirection(descriptor)));
            }

            if (descriptor.UsesSize)
            {
                advanced.Children.Add(
                    Row(
                        RgbUi.T("UI.Rgb.Editor.Size"),
                        MakeSlider(1, 100, _settings.Size, v => _settings with { Size = v })));
            }

            // The sensor picker stays among the main rows (BuildSensorChoice); only its numeric
            // range is placed here.
            if (descriptor.SensorDriven)
            {
                advanced.Children.Add(Row(RgbUi.T("UI.Rgb.Editor.Range"), BuildSensorRange()));
            }

            if (advanced.Children.Count > 0)
            {
                // _advancedOpen is a field rather than per-rebuild state, so the section stays
                // open or closed across rebuilds caused by colour, palette or effect changes.
                // The button is created with an empty handler, and the real handler is attached
                // below because it needs ShowAdvanced, which captures both the toggle and the
                // panel.
                Button toggle = RgbUi.CreateButton(_resources, string.Empty, (_, _) => { });

                toggle.Click += (_, _) =>
                {
                    _advancedOpen = !_advancedOpen;

                    ShowAdvanced();
                };

                toggle.Padding = new Thickness(12, 5, 12, 5);

                toggle.Margin = new Thickness(0, 6, 0, 6);

                toggle.HorizontalAlignment = HorizontalAlignment.Left;

                // Called once now so the button text and the panel visibility match _advancedOpen
                // before the first click.
                ShowAdvanced();

                Children.Add(toggle);

                Children.Add(advanced);

                // Local function that captures this rebuild's panel and toggle, so each toggle
                // button controls its own panel.
                void ShowAdvanced()
                {
                    advanced.Visibility =
                        _advancedOpen ? Visibility.Visible : Visibility.Collapsed;

                    toggle.Content =
                        RgbUi.T("UI.Rgb.Settings.More") + (_advancedOpen ? " ▴" : " ▾");
                }
            }

            // The paint grid sits outside the collapsible section, so it is visible whenever the
            // effect uses per-LED colors.
            if (descriptor.PerLedColors)
            {
                Children.Add(BuildPaint());
            }
        }
        finally
        {
            _building = false;
        }
    }

    /// <summary>
    /// Creates a labelled row with the shared label column width.
    /// </summary>
    private static Grid Row(string label, UIElement content) => RgbUi.Row(label, content, LabelWidth);

    /// <summary>
    /// Creates an integer slider applying one partial update.
    /// </summary>
    private Slider MakeSlider(int min, int max, int value, Func<int, RgbEffectSettings> apply)
    {
        Slider slider = RgbUi.CreateSlider(_resources, min, max, value);

        // Publishes without rebuilding, so dragging doesn't replace the slider under the pointer;
        // the apply function reads _settings only when it runs, so the latest record is its base.
        slider.ValueChanged += (_, e) =>
        {
            if (!_building)
            {
                // The slider's double value is rounded to an int before it reaches the record; for
                // example, 42.6 becomes 43.
                Update(apply((int)Math.Round(e.NewValue)), rebuild: false);
            }
        };

        return slider;
    }

    /// <summary>
    /// Creates the defaults of another effect, keeping the current values that still fit.
    /// </summary>
    private RgbEffectSettings SwitchEffect(string id)
    {
        // Both descriptors are needed: the target decides what the new effect shows, and the
        // current one decides whether the old values carry the same meaning there.
        RgbEffectDescriptor target = RgbEffects.Describe(id);

        RgbEffectSettings defaults = RgbEffects.CreateDefault(id);

        RgbEffectDescriptor current = RgbEffects.Describe(_settings.EffectId);

        // Colors carry over only when both effects use colors, share a category, neither is
        // sensor-driven, and the current count fits the target's bounds. For example, 3 colors
        // going into a target that allows 1 to 4 are kept, while 5 colors fall back to the
        // target's defaults.
        bool keepColors = target.UsesColors
            && _settings.Colors.Count >= target.MinColors
            && _settings.Colors.Count <= target.MaxColors
            && !target.SensorDriven
            && !current.SensorDriven
            && target.Category == current.Category
            && current.UsesColors;

        // Speed, brightness, size, sensitivity, the sensor choice and range, and the painted LED
        // colors always carry over; only colors, audio source and direction depend on conditions.
        return defaults with
        {
            Colors = keepColors ? _settings.Colors : defaults.Colors,
            Speed = _settings.Speed,
            Brightness = _settings.Brightness,
            Size = _settings.Size,
            Sensitivity = _settings.Sensitivity,
            AudioSource = target.AudioDriven && current.AudioDriven && id != "audio-bass"
                ? _settings.AudioSource
                : defaults.AudioSource,
            Direction = target.UsesDirection
                && (_settings.Direction != RgbDirection.Bounce || SupportsBounce(target))
                    ? _settings.Direction
                    : RgbDirection.Forward,
            Sensor = _settings.Sensor,
            SensorMin = _settings.SensorMin,
            SensorMax = _settings.SensorMax,
            LedColors = _settings.LedColors,
        };
    }

    /// <summary>
    /// Tells whether ping-pong travel exists for a descriptor.
    /// </summary>
    private static bool SupportsBounce(RgbEffectDescriptor descriptor) =>
        descriptor.Id is
            "comet" or
            "audio-spectrum" or
            "audio-vu";

    /// <summary>
    /// Builds the color chips (click opens the picker, the cross removes) and the palettes.
    /// </summary>
    private UIElement BuildColors(RgbEffectDescriptor descriptor)
    {
        // Chips are built from the current colors; every color edit rebuilds, so they are
        // recreated after each change.
        WrapPanel row = new();

        for (int i = 0; i < _settings.Colors.Count; i++)
        {
            RgbColor color = _settings.Colors[i];

            // Copy of i so each chip's handlers refer to their own position.
            int index = i;

            Grid cell = new() { Margin = new Thickness(0, 0, 8, 4) };

            cell.Children.Add(
                RgbUi.Swatch(
                    color,
                    30,
                    () =>
                    {
                        // Reads the color at click time and gives the picker the parent window; a
                        // null result leaves the colors unchanged.
                        RgbColor? picked = RgbColorPickerDialog.Pick(Window.GetWindow(this), _settings.Colors[index]);

                        if (picked is RgbColor value)
                        {
                            // Edits a copy, so the list held by the current record isn't changed
                            // in place.
                            RgbColor[] colors = _settings.Colors.ToArray();

                            colors[index] = value;

                            Update(_settings with { Colors = colors }, rebuild: true);
                        }
                    }));

            // The remove cross appears only above the descriptor's minimum, so a removal never
            // takes the list below MinColors.
            if (_settings.Colors.Count > descriptor.MinColors)
            {
                TextBlock cross = new()
                {
                    Text = "×",
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Color.FromArgb(192, 0, 0, 0)),
                    Padding = new Thickness(3, 0, 3, 1),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Cursor = Cursors.Hand,
                    ToolTip = RgbUi.T("UI.Rgb.Editor.RemoveColor"),
                };

                cross.MouseLeftButtonUp += (_, e) =>
                {
                    // Marking the event handled stops the release from bubbling further up through
                    // the cell's ancestors.
                    e.Handled = true;

                    // Filters by position, not by value, so an identical color elsewhere in the
                    // list is kept.
                    RgbColor[] kept = _settings.Colors.Where((_, position) => position != index).ToArray();

                    Update(_settings with { Colors = kept }, rebuild: true);
                };

                cell.Children.Add(cross);
            }

            row.Children.Add(cell);
        }

        // The add button appears only below MaxColors, which keeps AddColor within the
        // descriptor's bounds.
        if (_settings.Colors.Count < descriptor.MaxColors)
        {
            Button add = RgbUi.CreateButton(_resources, RgbUi.T("UI.Rgb.Editor.AddColor"), AddColor);

            add.Margin = new Thickness(0, 0, 8, 4);

            add.Padding = new Thickness(10, 4, 10, 4);

            row.Children.Add(add);
        }

        StackPanel panel = new();

        panel.Children.Add(row);

        // Palette chips sit under the color chips in the same labelled row.
        panel.Children.Add(BuildPaletteRow(descriptor));

        return panel;
    }

    /// <summary>
    /// Builds the predefined palette chips; choosing one replaces the color set.
    /// </summary>
    private UIElement BuildPaletteRow(RgbEffectDescriptor descriptor)
    {
        WrapPanel row = new() { Margin = new Thickness(0, 2, 0, 0) };

        foreach (RgbColor[] palette in RgbUi.Palettes)
        {
            RgbColor[] captured = palette;

            Border swatch = new()
            {
                Width = 56,
                Height = 18,
                Margin = new Thickness(0, 0, 6, 4),
                CornerRadius = new CornerRadius(5),
                BorderBrush = RgbUi.Outline,
                BorderThickness = new Thickness(1),
                Background = RgbUi.Gradient(captured),
                Cursor = Cursors.Hand,
                ToolTip = RgbUi.T("UI.Rgb.Editor.Palettes"),
            };

            swatch.MouseLeftButtonUp += (_, _) =>
            {
                // A palette replaces the whole color list with what RgbUi.FitPalette returns for
                // the descriptor's minimum and maximum, then rebuilds so the chips show the new
                // colors.
                Update(
                    _settings with
                    {
                        Colors = RgbUi.FitPalette(
                            captured,
                            descriptor.MinColors,
                            descriptor.MaxColors),
                    },
                    rebuild: true);
            };

            row.Children.Add(swatch);
        }

        return row;
    }

    /// <summary>
    /// Builds the direction chips: forward, reverse and — where it applies — bounce.
    /// </summary>
    private UIElement BuildDirection(RgbEffectDescriptor descriptor)
    {
        // Forward and reverse are always offered; bounce appears only for the ids SupportsBounce
        // lists, which matches what SwitchEffect carries over.
        List<(RgbDirection Value, string Icon)> choices =
        [
            (RgbDirection.Forward, "→"),
            (RgbDirection.Reverse, "←"),
        ];

        if (SupportsBounce(descriptor))
        {
            choices.Add((RgbDirection.Bounce, "↔"));
        }

        WrapPanel panel = new();

        // Filled as the chips are created; the click handler reads it later, so it sees every chip
        // in this panel.
        List<(ToggleButton Chip, RgbDirection Value)> buttons = [];

        foreach ((RgbDirection value, string icon) in choices)
        {
            RgbDirection captured = value;

            ToggleButton chip = RgbUi.CreateChip(_resources, icon, _settings.Direction == value, (_, _) =>
            {
                // Sets IsChecked on every chip, so the clicked one stays checked even if its
                // toggle just cleared it, and all others clear, giving radio-button behaviour.
                foreach ((ToggleButton button, RgbDirection other) in buttons)
                {
                    button.IsChecked = other == captured;
                }

                // As with the other handlers, publishing happens only outside Rebuild.
                if (!_building)
                {
                    Update(_settings with { Direction = captured }, rebuild: false);
                }
            });

            // The tooltip names the direction because the chip shows only an arrow.
            chip.ToolTip = RgbUi.DirectionName(value);

            chip.MinWidth = 44;

            buttons.Add((chip, value));

            panel.Children.Add(chip);
        }

        return panel;
    }

    /// <summary>
    /// Builds the audio source chips.
    /// </summary>
    private UIElement BuildAudioSource()
    {
        WrapPanel panel = new();

        List<(ToggleButton Chip, RgbAudioSource Value)> chips = [];

        // One chip per enum value; each label key is built from the value's name.
        foreach (RgbAudioSource source in Enum.GetValues<RgbAudioSource>())
        {
            RgbAudioSource captured = source;

            ToggleButton chip = RgbUi.CreateChip(
                _resources,
                RgbUi.T($"UI.Rgb.Audio.Source.{source}"),
                _settings.AudioSource == source,
                (_, _) =>
                {
                    // Same exclusive selection as the direction chips.
                    foreach ((ToggleButton button, RgbAudioSource other) in chips)
                    {
                        button.IsChecked = other == captured;
                    }

                    if (!_building)
                    {
                        Update(_settings with { AudioSource = captured }, rebuild: false);
                    }
                });

            chips.Add((chip, source));

            panel.Children.Add(chip);
        }

        return panel;
    }

    /// <summary>
    /// Builds source, sensitivity and the animated level meter.
    /// </summary>
    private void BuildAudio()
    {
        // Whether the source row shows depends on the effect id, not on a descriptor flag; an
        // audio-driven effect for which UsesAudioSource is false shows only sensitivity and the
        // meter.
        if (RgbEffects.UsesAudioSource(_settings.EffectId))
        {
            Children.Add(Row(RgbUi.T("UI.Rgb.Audio.Source"), BuildAudioSource()));
        }

        Children.Add(
            Row(
                RgbUi.T("UI.Rgb.Audio.Sensitivity"),
                MakeSlider(0, 100, _settings.Sensitivity, v => _settings with { Sensitivity = v })));

        // Track with a fixed 260 width and a 1-pixel border; Tick measures its ActualWidth to size
        // the fill.
        Border meter = new()
        {
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Background = RgbUi.Fill(new RgbColor(36, 38, 48)),
            BorderBrush = RgbUi.Outline,
            BorderThickness = new Thickness(1),
            MaxWidth = 260,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 260,
        };

        // The fill starts at width 0 with a green, yellow and red gradient, and is kept in the
        // field so Tick can resize it.
        _meterFill = new Border
        {
            Width = 0,
            CornerRadius = new CornerRadius(3),
            Background = RgbUi.Gradient([
                new RgbColor(0, 220, 80),
                new RgbColor(255, 200, 0),
                new RgbColor(255, 20, 20),
            ]),
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        meter.Child = _meterFill;

        Children.Add(Row(RgbUi.T("UI.Rgb.Audio.Level"), meter));

        TextBlock hint = RgbUi.Label(RgbUi.T("UI.Rgb.Audio.Hint"), 12, RgbUi.Muted);

        hint.Margin = new Thickness(0, 2, 0, 4);

        Children.Add(hint);
    }

    /// <summary>
    /// Builds the sensor picker for a sensor-driven effect. Choosing another sensor
    /// resets the range to 30–90 for temperatures and to 0–100 otherwise.
    /// Call only when the descriptor is <see cref="RgbEffectDescriptor.SensorDriven"/>.
    /// </summary>
    private void BuildSensorChoice()
    {
        // Each pair puts the enum name first; SelectedTag later returns that name, and
        // Enum.TryParse turns it back into a source.
        ComboBox sensor = RgbUi.CreateCombo(
            Enum.GetValues<RgbSensorSource>()
                .Select(source => (source.ToString(), RgbUi.SensorName(source))),
            _settings.Sensor.ToString());

        sensor.SelectionChanged += (_, _) =>
        {
            // Ignores events during a build, a tag that doesn't parse, and reselection of the
            // current sensor, so the range is reset only on a real change.
            if (!_building
                && RgbUi.SelectedTag(sensor) is string tag
                && Enum.TryParse(tag, out RgbSensorSource source)
                && source != _settings.Sensor)
            {
                // Cpu and Gpu count as temperature sensors and get a 30 to 90 range; every other
                // source gets 0 to 100.
                bool temperature = source is RgbSensorSource.Cpu or RgbSensorSource.Gpu;

                // Rebuilds so the range fields under More settings show the new bounds.
                Update(
                    _settings with
                    {
                        Sensor = source,
                        SensorMin = temperature ? 30 : 0,
                        SensorMax = temperature ? 90 : 100,
                    },
                    rebuild: true);
            }
        };

        Children.Add(Row(RgbUi.T("UI.Rgb.Editor.Sensor"), sensor));
    }

    /// <summary>
    /// Builds the two numeric start/end fields, applied on focus loss.
    /// </summary>
    private UIElement BuildSensorRange()
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal };

        TextBox min = RangeBox(_settings.SensorMin, v => _settings with { SensorMin = v });

        TextBox max = RangeBox(_settings.SensorMax, v => _settings with { SensorMax = v });

        panel.Children.Add(RgbUi.Label(RgbUi.T("UI.Rgb.Editor.Min"), 12, RgbUi.Muted));

        min.Margin = new Thickness(8, 0, 16, 0);

        panel.Children.Add(min);

        panel.Children.Add(RgbUi.Label(RgbUi.T("UI.Rgb.Editor.Max"), 12, RgbUi.Muted));

        max.Margin = new Thickness(8, 0, 0, 0);

        panel.Children.Add(max);

        return panel;
    }

    /// <summary>
    /// Creates one range field keeping its previous value on a bad entry.
    /// </summary>
    private TextBox RangeBox(double value, Func<double, RgbEffectSettings> apply)
    {
        TextBox box = new() { Width = 64, Padding = new Thickness(8, 4, 8, 4) };

        // Invariant "0.#" format shows at most one decimal digit; for example, 30 shows as "30"
        // and 12.5 as "12.5".
        box.Text = value.ToString("0.#", CultureInfo.InvariantCulture);

        // Applied on focus loss rather than on each keystroke, so a half-typed number is never
        // published.
        box.LostFocus += (_, _) =>
        {
            if (!_building)
            {
                // A parsed value is published without rebuilding, and the typed text stays as
                // entered.
                if (RgbUi.TryParseDouble(box.Text, out double parsed))
                {
                    Update(apply(parsed), rebuild: false);
                }
                else
                {
                    // A bad entry puts back the text of the value the field was created with.
                    box.Text = value.ToString("0.#", CultureInfo.InvariantCulture);
                }
            }
        };

        return box;
    }

    /// <summary>
    /// Builds the per-LED paint grid and its swatch-and-actions editor.
    /// </summary>
    /// <returns>Element appended to the editor.</returns>
    private UIElement BuildPaint()
    {
        StackPanel paint = new() { Margin = new Thickness(0, 8, 0, 0) };

        paint.Children.Add(RgbUi.Label(RgbUi.T("UI.Rgb.Paint.Title"), 13, RgbUi.Text, FontWeights.SemiBold));

        paint.Children.Add(RgbUi.Label(RgbUi.T("UI.Rgb.Paint.Hint"), 12, RgbUi.Muted));

        // One slot per LED; when _ledCount is 0 the grid is empty, but the title and the actions
        // still show.
        RgbColor[] colors = new RgbColor[_ledCount];

        IReadOnlyList<RgbColor>? existing = _settings.LedColors;

        // Copies the overlap of the stored and current layouts. With 8 LEDs and 5 stored colors,
        // slots 0 to 4 are filled and slots 5 to 7 keep the array's default; stored colors beyond
        // the LED count don't enter this array.
        if (existing is not null)
        {
            for (int i = 0; i < colors.Length && i < existing.Count; i++)
            {
                colors[i] = existing[i];
            }
        }

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };

        // Host whose content is swapped when the brush color changes, because each swatch is
        // created from one fixed color.
        ContentControl brushSwatchHost = new();

        void RefreshBrushSwatch()
        {
            // Picking a color stores it as the brush and calls RefreshBrushSwatch again to replace
            // this swatch; nothing is published.
            brushSwatchHost.Content = RgbUi.Swatch(_paintColor, 28, () =>
            {
                RgbColor? picked = RgbColorPickerDialog.Pick(Window.GetWindow(this), _paintColor);

                if (picked is RgbColor value)
                {
                    _paintColor = value;

                    RefreshBrushSwatch();
                }
            });
        }

        RefreshBrushSwatch();

        actions.Children.Add(RgbUi.Label(RgbUi.T("UI.Rgb.Paint.Color"), 12, RgbUi.Muted));

        brushSwatchHost.Margin = new Thickness(10, 0, 14, 0);

        actions.Children.Add(brushSwatchHost);

        // A width of zero or less lays the LEDs out as a strip of wrapping cells; a positive width
        // uses a UniformGrid with that many columns.
        if (_matrixWidth <= 0)
        {
            WrapPanel wrap = new();

            // Cells indexed by LED, so Paint and the fill and clear buttons can recolor them
            // without a rebuild.
            Border[] cellsOut = new Border[colors.Length];

            for (int i = 0; i < colors.Length; i++)
            {
                int index = i;

                Border cell = new()
                {
                    Width = 22,
                    Height = 22,
                    Margin = new Thickness(0, 0, 4, 4),
                    CornerRadius = new CornerRadius(5),
                    BorderBrush = RgbUi.Outline,
                    BorderThickness = new Thickness(1),
                    Background = RgbUi.Fill(colors[i]),
                    Cursor = Cursors.Hand,
                    ToolTip = $"LED {i + 1}",
                };

                // Updates the local array and the cell's background, then publishes a copy;
                // cellsOut[index] is already set by the time any click can happen.
                void Paint()
                {
                    colors[index] = _paintColor;

                    cellsOut[index].Background = RgbUi.Fill(_paintColor);

                    PaintChanged(colors);
                }

                cell.MouseLeftButtonDown += (_, _) => Paint();

                // Entering a cell with the left button held paints it too, so dragging across
                // cells paints a stroke; each cell painted publishes once.
                cell.MouseEnter += (_, e) =>
                {
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        Paint();
                    }
                };

                cellsOut[i] = cell;

                wrap.Children.Add(cell);
            }

            // Fill and clear recolor every cell first, then publish once for the whole change.
            Button fillAll = RgbUi.CreateButton(_resources, RgbUi.T("UI.Rgb.Paint.Fill"), (_, _) =>
            {
                for (int index = 0; index < colors.Length; index++)
                {
                    colors[index] = _paintColor;

                    cellsOut[index].Background = RgbUi.Fill(_paintColor);
                }

                PaintChanged(colors);
            });

            Button clear = RgbUi.CreateButton(_resources, RgbUi.T("UI.Rgb.Paint.Clear"), (_, _) =>
            {
                for (int index = 0; index < colors.Length; index++)
                {
                    colors[index] = RgbColor.Black;

                    cellsOut[index].Background = RgbUi.Fill(RgbColor.Black);
                }

                PaintChanged(colors);
            });

            fillAll.Padding = new Thickness(10, 4, 10, 4);

            clear.Padding = new Thickness(10, 4, 10, 4);

            actions.Children.Add(fillAll);

            actions.Children.Add(clear);

            paint.Children.Add(actions);

            paint.Children.Add(wrap);
        }
        else
        {
            // The column count is the matrix width and the rows follow from the cell count; for
            // example, 16 LEDs at width 4 give 4 rows of 4.
            UniformGrid grid = new()
            {
                Columns = _matrixWidth,
                HorizontalAlignment = HorizontalAlignment.Left,
            };

            Border[] cellsOut = new Border[colors.Length];

            for (int i = 0; i < colors.Length; i++)
            {
                int index = i;

                Border cell = new()
                {
                    Width = 22,
                    Height = 22,
                    Margin = new Thickness(0, 0, 4, 4),
                    CornerRadius = new CornerRadius(5),
                    BorderBrush = RgbUi.Outline,
                    BorderThickness = new Thickness(1),
                    Background = RgbUi.Fill(colors[i]),
                    Cursor = Cursors.Hand,
                    ToolTip = $"LED {i + 1}",
                };

                // Same painting logic as the strip layout; only the container differs.
                void Paint()
                {
                    colors[index] = _paintColor;

                    cellsOut[index].Background = RgbUi.Fill(_paintColor);

                    PaintChanged(colors);
                }

                cell.MouseLeftButtonDown += (_, _) => Paint();

                cell.MouseEnter += (_, e) =>
                {
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        Paint();
                    }
                };

                cellsOut[i] = cell;

                grid.Children.Add(cell);
            }

            Button fillAll = RgbUi.CreateButton(_resources, RgbUi.T("UI.Rgb.Paint.Fill"), (_, _) =>
            {
                for (int index = 0; index < colors.Length; index++)
                {
                    colors[index] = _paintColor;

                    cellsOut[index].Background = RgbUi.Fill(_paintColor);
                }

                PaintChanged(colors);
            });

            Button clear = RgbUi.CreateButton(_resources, RgbUi.T("UI.Rgb.Paint.Clear"), (_, _) =>
            {
                for (int index = 0; index < colors.Length; index++)
                {
                    colors[index] = RgbColor.Black;

                    cellsOut[index].Background = RgbUi.Fill(RgbColor.Black);
                }

                PaintChanged(colors);
            });

            fillAll.Padding = new Thickness(10, 4, 10, 4);

            clear.Padding = new Thickness(10, 4, 10, 4);

            actions.Children.Add(fillAll);

            actions.Children.Add(clear);

            paint.Children.Add(actions);

            paint.Children.Add(grid);
        }

        return paint;
    }

    /// <summary>
    /// Publishes the painted layout to the host.
    /// </summary>
    /// <param name="colors">Edited colors.</param>
    private void PaintChanged(RgbColor[] colors)
    {
        // ToArray copies the array, so the published record doesn't change when later strokes
        // alter the grid's array; there is no rebuild, so the grid survives a drag.
        Update(_settings with { LedColors = colors.ToArray() }, rebuild: false);
    }

    /// <summary>
    /// Adds another color by continuing the hue of the last one.
    /// </summary>
    private void AddColor(object sender, RoutedEventArgs e)
    {
        // With no colors yet, the fallback equals the paint brush's starting color.
        RgbColor last = _settings.Colors.Count > 0
            ? _settings.Colors[^1]
            : new RgbColor(255, 46, 136);

        // Shifts the hue by 0.18 from the last color at full saturation and value, so each added
        // color moves further in hue.
        RgbColor added = RgbColor.FromHsv(last.ToHsv().H + 0.18, 1, 1);

        // Append with ToArray builds a new list; the rebuild shows the new chip and drops the add
        // button once MaxColors is reached.
        Update(_settings with { Colors = _settings.Colors.Append(added).ToArray() }, rebuild: true);
    }
}
