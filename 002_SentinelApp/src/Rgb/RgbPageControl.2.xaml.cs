/*
 * Mirrors an RgbController's connection state, profiles and devices into WPF controls and sends
 * user edits back to the controller. Attach wires controller and integration change events through
 * Dispatcher.BeginInvoke to UpdateFromController. That method restyles the state badge on every
 * call but rebuilds the profile combos and device rows only when a text signature of profiles and
 * device layout differs from _structureSignature. Handlers that change structure clear that
 * signature so the next update rebuilds the tree. A 66 ms dispatcher timer calls Animate while the
 * page is loaded and visible, and _loading mutes the selection and slider handlers while controls
 * are refilled from state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.Core.Rgb;

namespace Sentinel.App.Rgb;

/// <summary>Individual RGB workspace: engine state, profile management, all-device control and the device tree.</summary>
public partial class RgbPageControl : UserControl
{
    /// <summary>
    /// Badge fills created once and shared by every instance; UpdateFromController picks green when
    /// connected, amber while starting and red otherwise.
    /// </summary>
    private static readonly Brush GreenBrush = RgbUi.Fill(new RgbColor(46, 204, 113));
    private static readonly Brush AmberBrush = RgbUi.Fill(new RgbColor(240, 138, 36));
    private static readonly Brush RedBrush = RgbUi.Fill(new RgbColor(229, 72, 77));
    private static readonly Brush GrayBrush = RgbUi.Fill(new RgbColor(139, 144, 160));

    /// <summary>
    /// Slider writes are routed through these debouncers so a drag does not push every intermediate
    /// value: 200 ms for master brightness, 300 ms for frame rate.
    /// </summary>
    private readonly RgbDebouncer _masterDebouncer = new(TimeSpan.FromMilliseconds(200));
    private readonly RgbDebouncer _frameRateDebouncer = new(TimeSpan.FromMilliseconds(300));
    /// <summary>Render cadence (15 fps): state sampling lives off-thread, so this timer only styles the UI.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _animation = new(System.Windows.Threading.DispatcherPriority.Render)
    {
        Interval = TimeSpan.FromMilliseconds(66),
    };
    /// <summary>
    /// One clock started at construction gives the detail views and the rows a common time base, so
    /// their animations stay in phase.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// Both stay null until Attach; every handler and update path returns early while _controller
    /// is null.
    /// </summary>
    private RgbIntegration? _integration;
    private RgbController? _controller;
    private RgbDeviceDetail? _detail;
    private RgbAllDevicesDetail? _allDetail;
    /// <summary>
    /// Rows currently in DevicesPanel, in the same order; index 0 is the all-devices row, whose
    /// Device is null.
    /// </summary>
    private readonly List<RgbDeviceRow> _rows = [];
    private string? _selectedKey;          // null with _allSelected=true = "all devices"
    private bool _allSelected;
    /// <summary>
    /// Last effect applied from the all-devices view, handed to each new RgbAllDevicesDetail so the
    /// view reopens with it; it lives only as long as this control.
    /// </summary>
    private RgbEffectSettings _allSettings = RgbEffects.CreateDefault(RgbEffects.IdRainbowWave);
    private bool _loading;                 // suppresses handlers while rebuilding the UI from state
    /// <summary>
    /// True for the duration of ConnectAsync: it blocks overlapping connects and keeps the badge
    /// amber even if the controller has not yet reported Connecting.
    /// </summary>
    private bool _connectBusy;
    /// <summary>
    /// Incremented by every Animate call that gets past the connection check; rows only tick when
    /// it is a multiple of EveryTickRows.
    /// </summary>
    private int _animationTick;
    /// <summary>Signature of the structural state (profiles + device layout): rebuilds happen only when this changes.</summary>
    private string _structureSignature = string.Empty;
    /// <summary>Numbering of the memory sticks while they are shown individually (device key → module number).</summary>
    private readonly Dictionary<string, int> _moduleNumbers = new(StringComparer.OrdinalIgnoreCase);

    public RgbPageControl()
    {
        // The timer never starts itself: Loaded and visibility changes decide, so a hidden or
        // unloaded page does no styling work.
        InitializeComponent();
        _animation.Tick += (_, _) => Animate();
        Loaded += (_, _) => UpdateAnimationState();
        Unloaded += (_, _) => _animation.Stop();
        IsVisibleChanged += (_, _) => UpdateAnimationState();
    }

    public void Attach(RgbIntegration integration)
    {
        _integration = integration;
        _controller = integration.Controller;
        // Controller work in this file runs on Task.Run, so change notifications can arrive on
        // worker threads; BeginInvoke queues the refresh onto the UI thread instead of touching
        // controls directly.
        _controller.Changed += (_, _) => Dispatcher.BeginInvoke(UpdateFromController);
        integration.EngineProblemChanged += (_, _) => Dispatcher.BeginInvoke(UpdateFromController);
        // Initial sync so the page reflects the current state without waiting for the first change
        // event.
        UpdateFromController();
    }

    /// <summary>
    /// Forces a structural rebuild (test hook, e.g. after toggling the separate memory modules via the controller).
    /// </summary>
    internal void RebuildForTest()
    {
        // An empty signature can never equal a computed one, so the following update is forced
        // through the full rebuild.
        _structureSignature = string.Empty;
        UpdateFromController();
    }

    /// <summary>Test hook: styles one animation tick for every visible widget, outside the timer cadence.</summary>
    internal void AnimateForTest(double seconds)
    {
        _animationTick = 0; // refresh every row (the throttle is a running cadence, not a test concern)
        // The explicit seconds make the frame deterministic instead of reading _clock.
        Animate(seconds);
    }

    /// <summary>Page entry point: if the engine is down, retry the local connection (non-blocking).</summary>
    public async Task RefreshAsync()
    {
        // Called before Attach there is nothing to show or connect.
        if (_controller is null)
        {
            return;
        }

        // Re-entering the page rebuilds the panel, not just the colors.
        _structureSignature = string.Empty;
        UpdateFromController();

        // Connects only when not already connected and no connect is in flight; awaiting lets the
        // caller observe completion.
        if (_controller.State != RgbConnectionState.Connected && !_connectBusy)
        {
            await ConnectAsync();
        }
    }

    /// <summary>Animates only while the page is actually shown.</summary>
    private void UpdateAnimationState()
    {
        // Both conditions are needed: a page can stay loaded while hidden, for example behind
        // another tab.
        if (IsLoaded && IsVisible)
        {
            _animation.Start();
        }
        else
        {
            _animation.Stop();
        }
    }

    /// <summary>Syncs the state badge, picker and tree with the controller. Structural rebuilds only when the device layout or profiles change (the timer animates in between).</summary>
    private void UpdateFromController()
    {
        if (_controller is null)
        {
            return; // inert until a controller is attached
        }

        var state = _controller.State;
        var connected = state == RgbConnectionState.Connected;

        // Three-way choice: Connected gives green and Ready; otherwise a local connect in progress
        // or a Connecting state gives amber and Starting; any other state gives red and Failed.
        StateDot.Fill = connected ? GreenBrush : _connectBusy || state == RgbConnectionState.Connecting ? AmberBrush : RedBrush;
        StateText.Text = connected ? RgbUi.T("UI.Rgb.State.Ready") : _connectBusy || state == RgbConnectionState.Connecting ? RgbUi.T("UI.Rgb.State.Starting") : RgbUi.T("UI.Rgb.State.Failed");
        // The setup card and the connected panel are mutually exclusive.
        SetupCard.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        ConnectedPanel.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        AllOffButton.IsEnabled = connected;
        // UpdateExclusiveBar is not reached while disconnected, so the bar is hidden here instead.
        if (!connected)
        {
            ExclusiveBar.Visibility = Visibility.Collapsed;
        }

        if (!connected)
        {
            var busy = _connectBusy || state == RgbConnectionState.Connecting;
            var problem = _integration?.EngineProblem;
            EngineTitleText.Text = busy ? RgbUi.T("UI.Rgb.Engine.Starting") : RgbUi.T("UI.Rgb.State.Failed");
            // Busy wins over any problem; otherwise only the problem value "missing" gets its own
            // text, and every other case falls back to the generic failure text.
            SetupStatusText.Text = busy ? RgbUi.T("UI.Rgb.Engine.StartingHint")
                : problem == "missing" ? RgbUi.T("UI.Rgb.Engine.Missing")
                : RgbUi.T("UI.Rgb.Engine.Failed");
            // An empty localized string collapses the line instead of leaving a blank gap.
            SetupStatusText.Visibility = string.IsNullOrEmpty(SetupStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            RetryButton.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
            // Cleared so the first update after reconnecting rebuilds profiles and devices from
            // scratch.
            _structureSignature = string.Empty; // a fresh connection must rebuild the tree
            return;
        }

        // Keep a non-blocking note while device control is unavailable.
        if (_integration?.DriverMissing == true)
        {
            SetStatus(RgbUi.T("UI.Rgb.Driver.Failed"));
        }
        else if (StatusText.Text == RgbUi.T("UI.Rgb.Driver.Failed"))
        {
            SetStatus(string.Empty);
        }

        UpdateExclusiveBar();

        var profile = _controller.CurrentProfile;
        var devices = _controller.Devices;
        // The signature covers the detecting flag, current profile id and its device-setting
        // count, the separate-modules flag, each profile's id and name, and per device its key,
        // LED count, zone count and zone LED counts. For example, a device "k" with LedCount 20
        // and zones of 8 and 12 LEDs contributes "k:20:2:8.12". Colors and effects are left out,
        // so editing them never triggers a rebuild.
        var signature = $"{_controller.IsDetecting}|{profile.Id}|{profile.Devices.Count}|"
            + $"{_controller.Settings.SeparateMemoryModules}|"
            + string.Join(",", _controller.Settings.Profiles.Select(candidate => $"{candidate.Id}:{candidate.Name}")) + "|"
            + string.Join(",", devices.Select(device => $"{device.Key}:{device.LedCount}:{device.Zones.Count}:"
                + string.Join('.', device.Zones.Select(zone => zone.LedCount))));
        if (signature == _structureSignature)
        {
            return; // styling-only tick: the live controls are updated by Animate()
        }

        _structureSignature = signature;
        // Refilling combos and setting slider values raises their change handlers; _loading makes
        // those handlers ignore the programmatic changes. The finally block resets the flag even
        // if a rebuild throws.
        _loading = true;
        try
        {
            RebuildProfileControls(profile);
            RebuildDevices(devices);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>Shows/hides the exclusive-control toggle and the "apps paused" notice.</summary>
    private void UpdateExclusiveBar()
    {
        if (_controller is null || _integration is null)
        {
            return;
        }

        var exclusive = _controller.Settings.ExclusiveControl;
        // Exclusive_Click also checks _loading, so setting IsChecked here is not treated as a user
        // toggle.
        _loading = true;
        try
        {
            ExclusiveCheck.IsChecked = exclusive;
        }
        finally
        {
            _loading = false;
        }

        // Paused apps are listed only while exclusive control is on, and the bar appears only when
        // at least one app is paused and the engine is connected.
        IReadOnlyList<string> paused = exclusive ? _integration.PausedApps : Array.Empty<string>();
        ExclusiveText.Text = paused.Count > 0
            ? RgbUi.F("UI.Rgb.Exclusive.Paused", string.Join(", ", paused))
            : string.Empty;
        ExclusiveBar.Visibility = paused.Count > 0 && _controller.State == RgbConnectionState.Connected
            ? Visibility.Visible
            : Visibility.Collapsed;
        ExclusiveHint.Text = RgbUi.T(exclusive ? "UI.Rgb.Exclusive.Idle" : "UI.Rgb.Exclusive.Off");
        ExclusiveCheck.ToolTip = RgbUi.T("UI.Rgb.Exclusive.Tip");
    }

    private void RebuildProfileControls(RgbProfile current)
    {
        // All three profile combos are emptied and refilled on each structural rebuild. The
        // startup and game combos get a leading "None" entry with an empty tag, which their
        // handlers turn into a null profile id.
        var settings = _controller!.Settings;
        ProfileCombo.Items.Clear();
        StartupProfileCombo.Items.Clear();
        GameProfileCombo.Items.Clear();
        StartupProfileCombo.Items.Add(new ComboBoxItem { Content = RgbUi.T("UI.Rgb.Advanced.None"), Tag = string.Empty });
        GameProfileCombo.Items.Add(new ComboBoxItem { Content = RgbUi.T("UI.Rgb.Advanced.None"), Tag = string.Empty });
        foreach (var profile in settings.Profiles)
        {
            var tag = profile.Id.ToString();
            var name = RgbUi.ProfileName(profile.Name); // built-in names follow the UI language
            ProfileCombo.Items.Add(new ComboBoxItem { Content = name, Tag = tag });
            StartupProfileCombo.Items.Add(new ComboBoxItem { Content = name, Tag = tag });
            GameProfileCombo.Items.Add(new ComboBoxItem { Content = name, Tag = tag });
        }

        // SelectByTag falls back to the first item; for the startup and game combos that is the
        // "None" entry, for example when the referenced profile was deleted.
        SelectByTag(ProfileCombo, current.Id.ToString());
        SelectByTag(StartupProfileCombo, settings.StartupProfileId?.ToString() ?? string.Empty);
        SelectByTag(GameProfileCombo, settings.GameProfileId?.ToString() ?? string.Empty);

        GamePolicyCombo.Items.Clear();
        // One item per enum value, labelled with a key built from the value's name and tagged with
        // that name for Enum.TryParse in the handler.
        foreach (var policy in Enum.GetValues<RgbGamePolicy>())
        {
            GamePolicyCombo.Items.Add(new ComboBoxItem
            {
                Content = RgbUi.T($"UI.Rgb.Advanced.Game.{policy}"),
                Tag = policy.ToString(),
            });
        }

        SelectByTag(GamePolicyCombo, settings.GamePolicy.ToString());
        // The game profile picker only matters for the SwitchProfile policy.
        GameProfileRow.Visibility = settings.GamePolicy == RgbGamePolicy.SwitchProfile
            ? Visibility.Visible
            : Visibility.Collapsed;

        // These assignments raise ValueChanged, but _loading is still set by the caller, so
        // nothing is written back to the controller.
        MasterSlider.Value = current.MasterBrightness;
        MasterValueText.Text = $"{current.MasterBrightness} %";
        ApplyOnStartupCheck.IsChecked = settings.ApplyOnStartup;
        FrameRateSlider.Value = settings.FrameRate;
        FrameRateText.Text = RgbUi.F("UI.Rgb.Advanced.FrameRate", settings.FrameRate);
    }

    /// <summary>The listed devices; memory sticks of the same name share one row unless modules are separated.</summary>
    private IReadOnlyList<(RgbDeviceInfo Device, int Modules)> VisibleDevices(IReadOnlyList<RgbDeviceInfo> devices)
    {
        // Separated mode gives each memory stick its own entry and records a per-name number in
        // enumeration order. Grouped mode keeps the first stick of each name and counts the rest
        // into its Modules. For example, devices [DIMM, DIMM, GPU] become [(DIMM, 2), (GPU, 1)]
        // when grouped and three entries numbered DIMM 1 and DIMM 2 when separated. Non-memory
        // devices always get their own entry.
        var separate = _controller?.Settings.SeparateMemoryModules == true;
        // Cleared on each call, so DisplayNameOf only appends module numbers after a call made in
        // separated mode.
        _moduleNumbers.Clear();
        var result = new List<(RgbDeviceInfo Device, int Modules)>();
        var memoryTotals = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var device in devices)
        {
            if (device.Kind == RgbDeviceKind.Memory && separate)
            {
                memoryTotals[device.Name] = memoryTotals.GetValueOrDefault(device.Name) + 1;
                _moduleNumbers[device.Key] = memoryTotals[device.Name];
                result.Add((device, 1));
                continue;
            }

            // Linear search for an earlier memory entry with the same ordinal name; non-memory
            // devices skip it with -1.
            var index = device.Kind == RgbDeviceKind.Memory
                ? result.FindIndex(entry => entry.Device.Kind == RgbDeviceKind.Memory
                    && string.Equals(entry.Device.Name, device.Name, StringComparison.Ordinal))
                : -1;
            if (index >= 0)
            {
                result[index] = (result[index].Device, result[index].Modules + 1);
            }
            else
            {
                result.Add((device, 1));
            }
        }

        return result;
    }

    /// <summary>The device name with its module number appended while the sticks are listed individually.</summary>
    private string DisplayNameOf(RgbDeviceInfo device) =>
        _moduleNumbers.TryGetValue(device.Key, out var module)
            ? $"{device.Name} · {RgbUi.F("UI.Rgb.Memory.Module", module)}"
            : device.Name;

    /// <summary>How many physical modules of this memory name the setting applies to — broadcast to all of them while grouped.</summary>
    private int MemoryModulesLike(RgbDeviceInfo device) =>
        device.Kind != RgbDeviceKind.Memory || _controller is null
            ? 1
            : _controller.Devices.Count(other => other.Kind == RgbDeviceKind.Memory
                && string.Equals(other.Name, device.Name, StringComparison.Ordinal));

    /// <summary>Persists the separate-memory-modules setting and rewrites the tree on the spot.</summary>
    private void SetSeparateModules(bool separate)
    {
        if (_controller is null)
        {
            return;
        }

        // The setting is written synchronously, then the cleared signature forces an immediate
        // rebuild so the rows regroup at once.
        _controller.UpdateSettings(settings => settings with { SeparateMemoryModules = separate });
        _structureSignature = string.Empty;
        UpdateFromController();
    }

    private void RebuildDevices(IReadOnlyList<RgbDeviceInfo> devices)
    {
        var controller = _controller!;
        var profile = controller.CurrentProfile;
        var visible = VisibleDevices(devices);
        DevicesPanel.Children.Clear();
        _rows.Clear();
        // Detecting takes precedence over the empty hint; with devices present and detection idle,
        // the text is empty and collapsed.
        DevicesEmptyText.Text = controller.IsDetecting ? RgbUi.T("UI.Rgb.Devices.Detecting")
            : visible.Count == 0 ? RgbUi.T("UI.Rgb.Devices.EmptyHint") : string.Empty;
        DevicesEmptyText.Visibility = string.IsNullOrEmpty(DevicesEmptyText.Text)
            ? Visibility.Collapsed : Visibility.Visible;

        // With nothing chosen and the all-devices row not selected, the first visible device
        // becomes the selection.
        if (_selectedKey is null && !_allSelected && visible.Count > 0)
        {
            _selectedKey = visible[0].Device.Key;
        }

        // A selected key that is no longer listed falls back to the first entry, or null when the
        // list is empty. Example: in separated mode the second stick is selected; after grouping
        // only the first stick's key is listed, so that row takes the selection.
        if (_selectedKey is not null && visible.All(entry => entry.Device.Key != _selectedKey))
        {
            _selectedKey = visible.Count > 0 ? visible[0].Device.Key : null;
        }

        // The all-devices row always comes first, with no device, zero modules and an empty name.
        var all = new RgbDeviceRow(null, 0, profile,
            selected: _allSelected, string.Empty);
        all.MouseLeftButtonUp += (_, _) => Select(null, all: true);
        DevicesPanel.Children.Add(all);
        _rows.Add(all);

        foreach (var (device, modules) in visible)
        {
            var row = new RgbDeviceRow(device, modules, profile,
                selected: !_allSelected && device.Key == _selectedKey, DisplayNameOf(device));
            // Copied into a local so each row's handler selects its own device key.
            var key = device.Key;
            row.MouseLeftButtonUp += (_, _) => Select(key);
            DevicesPanel.Children.Add(row);
            _rows.Add(row);
        }

        ShowDetail();
    }

    private void Select(string? key, bool all = false)
    {
        if (_controller is null)
        {
            return;
        }

        // With all set, the only row marked selected is the one whose Device is null; otherwise
        // rows match by key.
        _allSelected = all;
        _selectedKey = key;

        foreach (var row in _rows)
        {
            row.IsSelected = all ? row.Device is null : row.Device?.Key == key;
        }

        ShowDetail();
    }

    private void ShowDetail()
    {
        // Cleared first so Animate never ticks a detail view that is no longer shown.
        _detail = null;
        _allDetail = null;
        if (_controller is null)
        {
            DetailHost.Content = null;
            return;
        }

        var profile = _controller.CurrentProfile;
        if (_allSelected)
        {
            // The all-devices view starts from the last applied effect and reports its edits
            // through ApplyAll.
            _allDetail = new RgbAllDevicesDetail(this, _allSettings, ApplyAll);
            DetailHost.Content = _allDetail;
            DetailScroll.ScrollToTop();
            Animate();
            return;
        }

        // Looked up in the full device list, so a grouped row resolves to its representative
        // stick; an unknown key leaves the detail area empty.
        var device = _controller.Devices.FirstOrDefault(candidate => candidate.Key == _selectedKey);
        if (device is null)
        {
            DetailHost.Content = null;
            return;
        }

        // Zone resizes go straight to a worker thread. Master brightness is passed as a getter so
        // the view reads the value current at each use. The module count and separated flag let
        // the view offer the grouping toggle, which SetSeparateModules applies.
        _detail = new RgbDeviceDetail(this, device, profile.FindDevice(device.Key),
            _controller.DeviceProblem(device.Key), CommitDevice,
            (key, zone, count) => _ = Task.Run(() => _controller.ResizeZone(key, zone, count)),
            () => _controller.CurrentProfile.MasterBrightness,
            DisplayNameOf(device), MemoryModulesLike(device), _controller.Settings.SeparateMemoryModules,
            SetSeparateModules);
        DetailHost.Content = _detail;
        DetailScroll.ScrollToTop();
        // One immediate frame so the new view is styled before the next timer tick.
        Animate();
    }

    /// <summary>Grouped memory sticks carry one shared setting, so a sticks edit reaches every physical module.</summary>
    private void CommitDevice(RgbDeviceSetting setting)
    {
        if (_controller is null)
        {
            return;
        }

        var device = _controller.Devices.FirstOrDefault(candidate => candidate.Key == setting.Key);
        List<RgbDeviceSetting> settings = [setting];
        // In grouped mode every other memory device with the same ordinal name gets a copy of the
        // setting under its own key. Example: four sticks named alike produce four settings in one
        // SetDevices call. In separated mode, or for an unknown key, only the edited device is
        // sent.
        if (device is not null && device.Kind == RgbDeviceKind.Memory && !_controller.Settings.SeparateMemoryModules)
        {
            settings.AddRange(_controller.Devices
                .Where(twin => twin.Kind == RgbDeviceKind.Memory && twin.Key != device.Key
                    && string.Equals(twin.Name, device.Name, StringComparison.Ordinal))
                .Select(twin => setting with { Key = twin.Key }));
        }

        _ = Task.Run(() => _controller.SetDevices(settings));
    }

    private string ApplyAll(RgbEffectSettings effect)
    {
        if (_controller is null)
        {
            return string.Empty;
        }

        _allSettings = effect;
        // Only devices that support direct control and are controllable are switched to the
        // effect; others keep their current settings.
        var settings = _controller.Devices
            .Where(device => device.SupportsDirectControl && device.IsControllable)
            .Select(device => new RgbDeviceSetting { Key = device.Key, Drive = RgbDriveMode.Effect, Effect = effect })
            .ToArray();
        _ = Task.Run(() => _controller.SetDevices(settings));
        // The status text is returned straight away; the write runs in the background.
        return RgbUi.T("UI.Rgb.Status.Applied");
    }

    /// <summary>Frame of the shared clock. The detail views refresh on every tick; the rows refresh every third one.
    /// Sensors are consumed with whatever arrived last.</summary>
    private void Animate(double? secondsOverride = null)
    {
        if (_controller is null || _controller.State != RgbConnectionState.Connected)
        {
            return;
        }

        // The test override replaces the clock; otherwise seconds since construction.
        var seconds = secondsOverride ?? _clock.Elapsed.TotalSeconds;
        var sensors = _integration?.CurrentSensors ?? default;
        // With no audio frame sampled yet, a synthetic envelope computed from the same seconds
        // drives the widget.
        sensors.Audio ??= RgbAudioFrame.Synthetic(seconds); // nothing sampled yet: the synthetic envelope drives the widget

        // Detail views refresh on every 66 ms tick.
        _detail?.Tick(seconds, sensors);
        _allDetail?.Tick(seconds, sensors);
        // Rows refresh every third tick, about every 198 ms.
        if (++_animationTick % EveryTickRows != 0)
        {
            return;
        }

        var profile = _controller.CurrentProfile;
        foreach (var row in _rows)
        {
            row.Tick(profile, seconds, sensors);
        }
    }

    /// <summary>Row animation cadence: every third tick — the rows' styled elements are too small to read faster.</summary>
    private const int EveryTickRows = 3;

    private static void SelectByTag(ComboBox combo, string tag)
    {
        // Matches tags by exact ordinal comparison and stops at the first hit.
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag as string, tag, StringComparison.Ordinal))
            {
                combo.SelectedItem = item;
                return;
            }
        }

        // With no match the first item is chosen; an empty combo is left unselected.
        if (combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }
    }

    private void SetStatus(string text)
    {
        // An empty text also collapses the status line.
        StatusText.Text = text;
        StatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task ConnectAsync(bool userInitiated = false)
    {
        // Returns immediately before Attach or while another connect is running.
        if (_integration is null || _connectBusy)
        {
            return;
        }

        _connectBusy = true;
        UpdateFromController(); // show "Starting…" while the launch runs
        try
        {
            await _integration.ConnectAsync(userInitiated);
        }
        finally
        {
            // The flag is cleared even if the connect throws; in that case the exception
            // propagates and the second refresh is skipped.
            _connectBusy = false;
        }

        UpdateFromController();
    }

    /// <summary>
    /// Marks the attempt as user-initiated, unlike the automatic attempt from RefreshAsync.
    /// </summary>
    private async void Retry_Click(object sender, System.Windows.RoutedEventArgs e) => await ConnectAsync(userInitiated: true);

    private async void Refresh_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_controller is null)
        {
            return;
        }

        // Cleared before the rescan so the following update rebuilds the tree even if the layout
        // looks unchanged.
        _structureSignature = string.Empty;
        // The rescan runs off the UI thread; the await resumes on it before the update touches
        // controls.
        await Task.Run(() => _controller.RefreshDevices());
        UpdateFromController();
    }

    private void Credits_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var notice = _integration?.Engine.NoticePath;
        try
        {
            // Opens the engine's notice file through the shell when it exists, otherwise falls
            // back to a web page; the returned process handle is disposed at once.
            Process.Start(new ProcessStartInfo(notice is not null && File.Exists(notice) ? notice : "https://openrgb.org/")
            {
                UseShellExecute = true,
            })?.Dispose();
        }
        catch
        {
            // Best effort.
        }
    }

    private async void Exclusive_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Ignores changes made while UpdateExclusiveBar or a rebuild sets the checkbox.
        if (_loading || _integration is null)
        {
            return;
        }

        await _integration.SetExclusiveControlAsync(ExclusiveCheck.IsChecked == true);
        // Refreshed after the await so the paused-apps list matches the new mode.
        UpdateExclusiveBar();
    }

    private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic changes, tags that are not Guids (including an empty selection) and
        // re-selecting the current profile.
        if (_loading || _controller is null || RgbUi.SelectedTag(ProfileCombo) is not { } tag
            || !Guid.TryParse(tag, out var id) || id == _controller.CurrentProfile.Id)
        {
            return;
        }

        _structureSignature = string.Empty; // a different profile is a different tree
        _ = Task.Run(() => _controller.ActivateProfile(id));
    }

    private void NewProfile_Click(object sender, System.Windows.RoutedEventArgs e) => CreateProfile(copyCurrent: false);

    private void DuplicateProfile_Click(object sender, System.Windows.RoutedEventArgs e) => CreateProfile(copyCurrent: true);

    private void CreateProfile(bool copyCurrent)
    {
        if (_controller is null)
        {
            return;
        }

        // Suggests a name numbered one past the current profile count, for example 4 when three
        // profiles exist.
        var suggestion = RgbUi.F("UI.Rgb.Profile.DefaultName", _controller.Settings.Profiles.Count + 1);
        var name = RgbPromptDialog.Ask(Window.GetWindow(this), RgbUi.T("UI.Rgb.Profile.NamePrompt"), suggestion);
        // A null answer means the dialog was cancelled.
        if (name is null)
        {
            return;
        }

        _structureSignature = string.Empty;
        _ = Task.Run(() => _controller.CreateProfile(name, copyCurrent));
    }

    private void RenameProfile_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_controller is null)
        {
            return;
        }

        var current = _controller.CurrentProfile;
        // The prompt is prefilled with the stored name, not its localized display form.
        var name = RgbPromptDialog.Ask(Window.GetWindow(this), RgbUi.T("UI.Rgb.Profile.NamePrompt"), current.Name);
        if (name is null)
        {
            return;
        }

        _structureSignature = string.Empty;
        _ = Task.Run(() => _controller.RenameProfile(current.Id, name));
    }

    private void DeleteProfile_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_controller is null)
        {
            return;
        }

        var current = _controller.CurrentProfile;
        // The last remaining profile cannot be deleted; a status note explains instead.
        if (_controller.Settings.Profiles.Count <= 1)
        {
            SetStatus(RgbUi.T("UI.Rgb.Profile.DeleteLast"));
            return;
        }

        // Deletion proceeds only after an explicit confirmation naming the profile.
        if (!UpdaterActionDialog.ShowConfirm(Window.GetWindow(this), RgbUi.T("UI.Rgb.Profile.Delete"),
                RgbUi.F("UI.Rgb.Profile.ConfirmDelete", current.Name),
                RgbUi.T("UI.Rgb.Picker.Cancel"), RgbUi.T("UI.Rgb.Profile.Delete")))
        {
            return;
        }

        _structureSignature = string.Empty;
        _ = Task.Run(() => _controller.DeleteProfile(current.Id));
    }

    private void MasterSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        // The null check covers the handler running before the value text block exists, as can
        // happen while the XAML is still being built.
        if (_loading || _controller is null || MasterValueText is null)
        {
            return;
        }

        // The label follows the slider at once, while the controller write is debounced and then
        // pushed to a worker thread.
        var percent = (int)Math.Round(e.NewValue);
        MasterValueText.Text = $"{percent} %";
        _masterDebouncer.Run(() => _ = Task.Run(() => _controller.SetMasterBrightness(percent)));
    }

    private void AllOff_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_controller is null)
        {
            return;
        }

        // Cleared so the next controller change rebuilds the rows for the switched-off state.
        _structureSignature = string.Empty;
        _ = Task.Run(() => _controller.TurnAllOff());
    }

    private void Advanced_Click(object sender, System.Windows.RoutedEventArgs e) => AdvancedPopup.IsOpen = !AdvancedPopup.IsOpen;

    private void ApplyOnStartup_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_controller is null)
        {
            return;
        }

        // Written immediately, without debouncing, since a checkbox click is a single change.
        var value = ApplyOnStartupCheck.IsChecked == true;
        _controller.UpdateSettings(settings => settings with { ApplyOnStartup = value });
    }

    private void StartupProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _controller is null || RgbUi.SelectedTag(StartupProfileCombo) is not { } tag)
        {
            return;
        }

        // The "None" item's empty tag fails to parse, so it clears the startup profile with a null
        // id.
        var id = Guid.TryParse(tag, out var parsed) ? (Guid?)parsed : null;
        _controller.UpdateSettings(settings => settings with { StartupProfileId = id });
    }

    private void GamePolicyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _controller is null || RgbUi.SelectedTag(GamePolicyCombo) is not { } tag
            || !Enum.TryParse<RgbGamePolicy>(tag, out var policy))
        {
            return;
        }

        // The game profile row is toggled locally so it reacts before any rebuild.
        GameProfileRow.Visibility = policy == RgbGamePolicy.SwitchProfile ? Visibility.Visible : Visibility.Collapsed;
        _controller.UpdateSettings(settings => settings with { GamePolicy = policy });
    }

    private void GameProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _controller is null || RgbUi.SelectedTag(GameProfileCombo) is not { } tag)
        {
            return;
        }

        // The same empty-tag rule as the startup combo: "None" stores a null game profile.
        var id = Guid.TryParse(tag, out var parsed) ? (Guid?)parsed : null;
        _controller.UpdateSettings(settings => settings with { GameProfileId = id });
    }

    private void FrameRateSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading || _controller is null || FrameRateText is null)
        {
            return;
        }

        // Like the master slider, the label updates immediately and only the debounced value is
        // saved.
        var fps = (int)Math.Round(e.NewValue);
        FrameRateText.Text = RgbUi.F("UI.Rgb.Advanced.FrameRate", fps);
        _frameRateDebouncer.Run(() => _controller.UpdateSettings(settings => settings with { FrameRate = fps }));
    }
}
