/*
 * The detail panel for one RGB device. The constructor builds it once: the header, any problem
 * warning, an optional separate-modules check, the live preview, the drive choices, one slider per
 * resizable zone, and a body panel. Changing the drive or the hardware mode rebuilds only the
 * body. `Commit` holds the current setting and passes each change to the caller's callback. The
 * host calls `Tick` repeatedly to update the preview and the gallery and editor that are shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.Core.Rgb;

namespace Sentinel.App.Rgb;

/// <summary>
/// One device: its live preview, how it is lit (off, Sentinel's effects or the device's own
/// modes), the effect or mode settings, and the sizes of its resizable zones.
/// </summary>
internal sealed class RgbDeviceDetail : StackPanel
{
    private readonly FrameworkElement _resources;
    private readonly RgbDeviceInfo _device;
    private readonly Action<RgbDeviceSetting> _commit;
    /// <summary>
    /// Read on every tick, so a master brightness change appears in the preview at once.
    /// </summary>
    private readonly Func<int> _masterBrightness;
    private readonly RgbStripPreview _preview = new() { Height = 10, Gap = 1, MaxCorner = 2, Margin = new Thickness(0, 10, 0, 12) };
    private readonly StackPanel _body = new();
    /// <summary>
    /// Replaced with a `with` copy on each commit, never changed in place.
    /// </summary>
    private RgbDeviceSetting _setting;
    private RgbEffectGallery? _gallery;
    private RgbEffectEditor? _editor;

    /// <param name="problem">"NotResponding", "Unsupported" or null (RgbController.DeviceProblem).</param>
    /// <param name="modulesLike">How many identical memory modules this entry drives together.</param>
    public RgbDeviceDetail(
        FrameworkElement resources,
        RgbDeviceInfo device,
        RgbDeviceSetting? setting,
        string? problem,
        Action<RgbDeviceSetting> commit,
        Action<string, int, int> resizeZone,
        Func<int> masterBrightness,
        string displayName,
        int modulesLike,
        bool separateModules,
        Action<bool> setSeparateModules)
    {
        _resources = resources;
        _device = device;
        _commit = commit;
        _masterBrightness = masterBrightness;
        // A device with no saved setting starts in the off mode.
        _setting = setting ?? new RgbDeviceSetting { Key = device.Key, Drive = RgbDriveMode.Off };

        Children.Add(RgbUi.Label(displayName, 18, Brushes.White, FontWeights.SemiBold));
        Children.Add(RgbUi.Label($"{RgbUi.KindName(device.Kind)} · {RgbUi.F("UI.Rgb.Device.Leds", device.LedCount)}", 12, RgbUi.Muted));
        if (problem is not null)
        {
            // Any problem other than "NotResponding" shows the unsupported text.
            var warning = RgbUi.Label(problem == "NotResponding" ? RgbUi.T("UI.Rgb.Problem.NotResponding") : RgbUi.T("UI.Rgb.Problem.Unsupported"), 12, RgbUi.Warning);
            warning.Margin = new Thickness(0, 6, 0, 0);
            Children.Add(warning);
        }

        // The check appears only for memory that drives several identical modules, or that is
        // already split, so the split can still be undone.
        if (device.Kind == RgbDeviceKind.Dram && (modulesLike > 1 || separateModules))
        {
            var separate = RgbUi.CreateCheck(resources, RgbUi.T("UI.Rgb.Memory.Separate"), separateModules);
            separate.Margin = new Thickness(0, 8, 0, 0);
            separate.Click += (_, _) => setSeparateModules(separate.IsChecked == true);
            Children.Add(separate);
        }

        Children.Add(_preview);
        // Unsupported devices stop after the header and the preview: no drive choices, zones or
        // body are added.
        if (device.IsUnsupported)
        {
            return;
        }

        var drives = new WrapPanel();
        // Off is always offered; full control needs direct control support, and hardware mode
        // needs at least one device mode.
        foreach (var drive in Enum.GetValues<RgbDriveMode>().Where(Offered))
        {
            var text = drive switch
            {
                RgbDriveMode.FullControl => RgbUi.T("UI.Rgb.Drive.FullControl"),
                RgbDriveMode.Hardware => RgbUi.T("UI.Rgb.Drive.Hardware"),
                _ => RgbUi.T("UI.Rgb.Drive.Off")
            };
            // A click checks only the toggle whose `Tag` equals this drive, then commits and
            // rebuilds the body.
            var choice = RgbUi.CreateChoice(resources, text, _setting.Drive == drive, (_, _) =>
            {
                foreach (var other in drives.Children.OfType<System.Windows.Controls.Primitives.ToggleButton>())
                {
                    other.IsChecked = Equals(other.Tag, drive);
                }

                Commit(_setting with { Drive = drive }, rebuild: true);
            });
            choice.Tag = drive;
            choice.Margin = new Thickness(0, 0, 6, 6);
            drives.Children.Add(choice);
        }

        Children.Add(RgbUi.Row(RgbUi.T("UI.Rgb.Device.Drive"), drives, 120));
        Children.Add(_body);
        BuildZones(resizeZone);
        BuildBody();
    }

    public void Tick(double seconds, RgbSensors sensors)
    {
        // Hardware mode previews through the hardware preview frame; every other drive renders
        // through the controller using master brightness and sensors.
        _preview.SetColors(_setting.Drive == RgbDriveMode.Hardware
            ? RgbUiHardwarePreview.Frame(_device, _setting, seconds)
            : RgbController.RenderDeviceFrame(_device, _setting, _masterBrightness(), seconds, sensors));
        // These are null whenever the body is not showing the effect controls.
        _gallery?.Tick(seconds);
        _editor?.Tick(sensors.Audio);
    }

    private bool Offered(RgbDriveMode drive) => drive switch
    {
        RgbDriveMode.FullControl => _device.SupportsDirectControl,
        RgbDriveMode.Hardware => _device.Modes.Count > 0,
        _ => true
    };

    /// <summary>
    /// `rebuild` is false when the editor itself made the change, so the editor is not replaced
    /// while in use.
    /// </summary>
    private void Commit(RgbDeviceSetting setting, bool rebuild)
    {
        _setting = setting;
        _commit(setting);
        if (rebuild)
        {
            BuildBody();
        }
    }

    private void BuildBody()
    {
        // The references are cleared along with the children, so `Tick` stops driving controls
        // that are no longer shown.
        _body.Children.Clear();
        _gallery = null;
        _editor = null;
        if (_setting.Drive == RgbDriveMode.FullControl)
        {
            // A pick in the gallery is forwarded to the editor; a change in the editor marks the
            // gallery and commits without a rebuild.
            _gallery = new RgbEffectGallery(_resources, _setting.Effect, true, id => _editor?.ChooseEffect(id));
            _editor = new RgbEffectEditor(_resources, _setting.Effect, _device.LedCount, 0, true, effect =>
            {
                _gallery.SetSelected(effect);
                Commit(_setting with { Effect = effect }, rebuild: false);
            });
            _body.Children.Add(_gallery);
            _body.Children.Add(_editor);
        }
        else if (_setting.Drive == RgbDriveMode.Hardware)
        {
            BuildHardware();
        }
    }

    /// <summary>The device's own modes, and the colours of a mode that takes colours.</summary>
    private void BuildHardware()
    {
        var hardware = _setting.Hardware;
        // Each combo item's tag is the mode's index in `_device.Modes`, written as text.
        var combo = RgbUi.CreateCombo(_device.Modes.Select((mode, index) => (index.ToString(), RgbUi.HardwareModeName(mode.Name))), hardware.ModeIndex.ToString());
        combo.SelectionChanged += (_, _) =>
        {
            // Selecting the mode that is already set does nothing.
            if (int.TryParse(RgbUi.SelectedTag(combo), out var index) && index != _setting.Hardware.ModeIndex)
            {
                var mode = _device.Modes[index];
                // A new mode that takes colours keeps the current colours, or one default colour
                // if there are none, fitted to 1 to `MaxColors`; a mode without colours gets an
                // empty list.
                var colors = mode.UsesColors ? RgbUi.FitPalette(_setting.Hardware.Colors.Count > 0 ? _setting.Hardware.Colors : [new RgbColor(255, 46, 136)], 1, mode.MaxColors) : [];
                Commit(_setting with { Hardware = new RgbHardwareSetting { ModeIndex = index, Colors = colors } }, rebuild: true);
            }
        };
        _body.Children.Add(RgbUi.Row(RgbUi.T("UI.Rgb.Hardware.Mode"), combo, 120));
        // No swatches appear when the stored index has no mode or that mode takes no colours.
        if (_device.Modes.ElementAtOrDefault(hardware.ModeIndex) is not { UsesColors: true })
        {
            return;
        }

        var swatches = new WrapPanel();
        for (var i = 0; i < hardware.Colors.Count; i++)
        {
            var index = i;
            // Cancelling the picker changes nothing. A pick replaces one colour in a copied array
            // and rebuilds the body, so the swatch shows it.
            var swatch = RgbUi.Swatch(hardware.Colors[i], 30, () =>
            {
                if (RgbColorPickerDialog.Pick(Window.GetWindow(this), _setting.Hardware.Colors[index]) is RgbColor picked)
                {
                    var colors = _setting.Hardware.Colors.ToArray();
                    colors[index] = picked;
                    Commit(_setting with { Hardware = _setting.Hardware with { Colors = colors } }, rebuild: true);
                }
            });
            swatch.Margin = new Thickness(0, 0, 8, 4);
            swatches.Children.Add(swatch);
        }

        _body.Children.Add(RgbUi.Row(RgbUi.T("UI.Rgb.Hardware.Colors"), swatches, 120));
    }

    /// <summary>A slider per resizable zone; the size is sent once the slider rests.</summary>
    private void BuildZones(Action<string, int, int> resizeZone)
    {
        // Non-resizable zones get no row, but the loop index still counts them, so `index` stays
        // the zone's position in `_device.Zones`.
        for (var i = 0; i < _device.Zones.Count; i++)
        {
            var zone = _device.Zones[i];
            if (!zone.Resizable)
            {
                continue;
            }

            // A per-iteration copy, so each slider's closure keeps its own zone index.
            var index = i;
            // The LED count label updates at once; the resize is sent only after the slider has
            // been still for 400 ms.
            var debouncer = new RgbDebouncer(TimeSpan.FromMilliseconds(400));
            var slider = RgbUi.CreateSlider(_resources, zone.MinLeds, zone.MaxLeds, zone.LedCount);
            var count = RgbUi.Label(RgbUi.F("UI.Rgb.Device.Leds", zone.LedCount), 12, RgbUi.Muted);
            slider.ValueChanged += (_, e) =>
            {
                // The slider value is rounded to a whole number of LEDs.
                var size = (int)Math.Round(e.NewValue);
                count.Text = RgbUi.F("UI.Rgb.Device.Leds", size);
                debouncer.Run(() => resizeZone(_device.Key, index, size));
            };
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(slider);
            content.Children.Add(count);
            Children.Add(RgbUi.Row(RgbUi.ZoneName(zone), content, 120));
        }
    }
}
