/*
 * Runs the RGB page: it mirrors an attached controller's connection state, profiles, per-game
 * overrides and devices into WPF controls, and sends user edits back to that controller.
 * Controller and engine-problem events are posted to the dispatcher and funnel into
 * UpdateFromController, which compares a structure signature and rebuilds the profile controls and
 * device rows only when that signature changes. Handlers mostly call the controller on Task.Run
 * and clear the signature, so the next Changed event forces a rebuild. The _loading flag mutes
 * handlers while controls are filled from code. A dispatcher timer ticks the detail previews and,
 * on every third tick, the device rows.
 */
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Sentinel.Core.Rgb;

namespace Sentinel.App.Rgb;

/// <summary>
/// The RGB page: a header with the master brightness and the profile controls, the device list — every
/// device plus the whole-board target entry — and the effect detail on the right, all driven by one
/// 15 Hz animation timer. The connection overlays run before the main view and stay until the engine is
/// connected.
/// </summary>
public partial class RgbPageControl : UserControl
{
    /// <summary>
    /// Fills for the state dot: green when connected, amber while a connect is running or the
    /// controller reports Connecting, red otherwise.
    /// </summary>
    private static readonly Brush GreenBrush = RgbUi.Fill(new RgbColor(0x2E, 0xCC, 0x71));
    private static readonly Brush AmberBrush = RgbUi.Fill(new RgbColor(0xF0, 0x8A, 0x24));
    private static readonly Brush RedBrush = RgbUi.Fill(new RgbColor(0xE5, 0x48, 0x4D));
    private static readonly Brush GrayBrush = RgbUi.Fill(new RgbColor(0x8B, 0x90, 0xA0));

    /// <summary>
    /// Slider drags raise many ValueChanged events, so the writes go through these debouncers: a
    /// 200 ms window for master brightness and 300 ms for frame rate.
    /// </summary>
    private readonly RgbDebouncer _masterDebouncer = new(TimeSpan.FromMilliseconds(200));
    private readonly RgbDebouncer _frameRateDebouncer = new(TimeSpan.FromMilliseconds(300));
    /// <summary>
    /// A 66 ms interval gives about 15 ticks per second. Row previews refresh on every third tick,
    /// which is about 5 Hz.
    /// </summary>
    private readonly DispatcherTimer _animation = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(66) };
    /// <summary>
    /// Animation time comes from this always-running stopwatch rather than from a tick count, so
    /// previews stay continuous while the timer is stopped and restarted.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Holds the whole-board row first, then one row per visible device, in panel order. Select
    /// walks this list to move the highlight.
    /// </summary>
    private readonly List<RgbDeviceRow> _rows = [];
    /// <summary>
    /// Maps a device key to its 1-based number among DRAM modules of the same name. VisibleDevices
    /// fills it only when separate modules are on; otherwise it stays empty.
    /// </summary>
    private readonly Dictionary<string, int> _moduleNumbers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last effect sent to the whole board. It is passed back in whenever the all-devices detail is
    /// reopened.
    /// </summary>
    private RgbEffectSettings _allSettings = RgbEffects.CreateDefault("rainbow-wave");
    private RgbIntegration? _integration;
    private RgbController? _controller;
    private RgbDeviceDetail? _detail;
    private RgbAllDevicesDetail? _allDetail;
    /// <summary>
    /// The whole-board entry is selected when _allSelected is true and _selectedKey is null;
    /// otherwise _selectedKey names the device shown in the detail.
    /// </summary>
    private string? _selectedKey;
    private bool _allSelected;
    /// <summary>
    /// A built signature always contains the "|" separators and is never empty, so setting this to
    /// empty forces the next UpdateFromController to rebuild.
    /// </summary>
    private string _structureSignature = string.Empty;
    /// <summary>
    /// True while code fills controls, so selection, value and click handlers ignore changes that
    /// did not come from the user.
    /// </summary>
    private bool _loading;
    private bool _connectBusy;
    private bool _restartBusy;
    private int _animationTick;

    public RgbPageControl()
    {
        InitializeComponent();
        // Together, Loaded, Unloaded and IsVisibleChanged keep the timer running only while the
        // page is loaded and visible.
        _animation.Tick += (_, _) => Animate();
        Loaded += (_, _) => UpdateAnimationState();
        Unloaded += (_, _) => _animation.Stop();
        IsVisibleChanged += (_, _) => UpdateAnimationState();
    }

    public void Attach(RgbIntegration integration)
    {
        _integration = integration;
        _controller = integration.Controller;
        // Controller calls are often made on Task.Run, so these events are posted with BeginInvoke
        // to make UpdateFromController run on the UI thread.
        _controller.Changed += (_, _) => Dispatcher.BeginInvoke(UpdateFromController);
        integration.EngineProblemChanged += (_, _) => Dispatcher.BeginInvoke(UpdateFromController);
        UpdateFromController();
    }

    internal void RebuildForTest()
    {
        // Clearing the signature makes the following update a full rebuild.
        _structureSignature = string.Empty;
        UpdateFromController();
    }

    internal void AnimateForTest(double seconds)
    {
        // With the counter reset, Animate raises it to 1. Because 1 % 3 is not 0, only the detail
        // previews tick and the rows do not.
        _animationTick = 0;
        Animate(seconds);
    }

    /// <summary>Called when the hardware list or profile structure should be rebuilt, for example after a Refresh.</summary>
    public async Task RefreshAsync()
    {
        if (_controller is null)
        {
            return;
        }

        // Forces a rebuild even if nothing structural changed, then starts a connect unless one is
        // already in flight.
        _structureSignature = string.Empty;
        UpdateFromController();
        if (_controller.State != RgbConnectionState.Connected && !_connectBusy)
        {
            await ConnectAsync();
        }
    }

    private void UpdateAnimationState()
    {
        if (IsLoaded && IsVisible)
        {
            _animation.Start();
        }
        else
        {
            _animation.Stop();
        }
    }

    private void UpdateFromController()
    {
        var controller = _controller;
        if (controller is null)
        {
            return;
        }

        var connected = controller.State == RgbConnectionState.Connected;
        // Treated as starting either during this page's own ConnectAsync or while the controller
        // reports Connecting. Otherwise a disconnected state shows as failed.
        var starting = _connectBusy || controller.State == RgbConnectionState.Connecting;
        (StateDot.Fill, StateText.Text) = connected
            ? (GreenBrush, RgbUi.T("UI.Rgb.State.Ready"))
            : starting ? (AmberBrush, RgbUi.T("UI.Rgb.State.Starting")) : (RedBrush, RgbUi.T("UI.Rgb.State.Failed"));

        // The setup card and the connected panel swap visibility, so exactly one of them is shown.
        SetupCard.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        ConnectedPanel.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        AllOffButton.IsEnabled = connected;
        if (!connected)
        {
            ExclusiveBar.Visibility = Visibility.Collapsed;
            NotRespondingBar.Visibility = Visibility.Collapsed;
        }

        if (!connected)
        {
            // Only the "missing" problem gets its own message. Any other problem, or none, shows
            // the generic failure text.
            var problem = _integration?.EngineProblem;
            EngineTitleText.Text = starting ? RgbUi.T("UI.Rgb.Engine.Starting") : RgbUi.T("UI.Rgb.State.Failed");
            SetupStatusText.Text = starting
                ? RgbUi.T("UI.Rgb.Engine.StartingHint")
                : problem == "missing"
                    ? RgbUi.T("UI.Rgb.Engine.Missing")
                    : RgbUi.T("UI.Rgb.Engine.Failed");
            SetupStatusText.Visibility = string.IsNullOrEmpty(SetupStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            RetryButton.Visibility = starting ? Visibility.Collapsed : Visibility.Visible;
            // Resetting the signature here makes the first update after reconnecting rebuild
            // everything, even if the structure matches the one from before the disconnect.
            _structureSignature = string.Empty;
            return;
        }

        // The status line is cleared only while it still shows the driver message, so any other
        // status text survives this update.
        if (_integration?.DriverMissing == true)
        {
            SetStatus(RgbUi.T("UI.Rgb.Driver.Failed"));
        }
        else if (StatusText.Text == RgbUi.T("UI.Rgb.Driver.Failed"))
        {
            SetStatus(string.Empty);
        }

        UpdateExclusiveBar();
        UpdateNotRespondingBar();
        var profile = controller.CurrentProfile;
        var devices = controller.Devices;
        // Covers only what changes the shape of the page: detection, unresponsive keys, games, the
        // active profile and its device count, the module setting, profile names and LED layout. A
        // device "k1" with LedCount 22 and zones of 10 and 12 contributes "k1:22:2:10.12". Effect
        // and colour edits leave it unchanged, so they do not rebuild the rows or reset the
        // detail.
        var signature = string.Join("|",
            controller.IsDetecting,
            string.Join(",", controller.NotRespondingDeviceKeys),
            string.Join(",", controller.Games.Select(game => $"{game.Key}:{game.Name}:{game.ProfileId}")),
            profile.Id,
            profile.Devices.Count,
            controller.Settings.SeparateMemoryModules,
            string.Join(",", controller.Settings.Profiles.Select(candidate => $"{candidate.Id}:{candidate.Name}")),
            string.Join(",", devices.Select(device => $"{device.Key}:{device.LedCount}:{device.Zones.Count}:{string.Join('.', device.Zones.Select(zone => zone.LedCount))}")));
        if (signature == _structureSignature)
        {
            return;
        }

        _structureSignature = signature;
        // Rebuilding selects combo items and sets slider values, and _loading stops those handlers
        // from writing the same values back to the controller.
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

    /// <summary>
    /// Keeps the exclusive-control toggle in sync with the settings and shows which applications caused
    /// the last automatic pause.
    /// </summary>
    private void UpdateExclusiveBar()
    {
        if (_controller is null || _integration is null)
        {
            return;
        }

        var exclusive = _controller.Settings.ExclusiveControl;
        // Set under _loading like the other control updates made from code.
        _loading = true;
        try
        {
            ExclusiveCheck.IsChecked = exclusive;
        }
        finally
        {
            _loading = false;
        }

        // Paused applications are reported only while exclusive control is on. With it off the
        // list is empty, and the bar and its text stay hidden.
        var paused = exclusive ? _integration.PausedApps : Array.Empty<string>();
        ExclusiveText.Text = paused.Count > 0
            ? RgbUi.F("UI.Rgb.Exclusive.Paused", string.Join(", ", paused))
            : string.Empty;
        ExclusiveBar.Visibility = paused.Count > 0 && _controller.State == RgbConnectionState.Connected
            ? Visibility.Visible
            : Visibility.Collapsed;
        ExclusiveHint.Text = RgbUi.T(exclusive ? "UI.Rgb.Exclusive.Idle" : "UI.Rgb.Exclusive.Off");
        ExclusiveCheck.ToolTip = RgbUi.T("UI.Rgb.Exclusive.Tip");
    }

    /// <summary>
    /// Shows the devices that stopped responding, with the one-click engine restart.
    /// </summary>
    private void UpdateNotRespondingBar()
    {
        if (_controller is null)
        {
            return;
        }

        var notResponding = _controller.State == RgbConnectionState.Connected
            ? _controller.NotRespondingDeviceKeys
            : Array.Empty<string>();
        // During a restart the bar stays up even with no unresponsive keys, so the restarting text
        // and the disabled button stay visible.
        if (notResponding.Count == 0 && !_restartBusy)
        {
            NotRespondingBar.Visibility = Visibility.Collapsed;
            return;
        }

        var devices = _controller.Devices;
        // Keys with no matching device, compared case-insensitively, are dropped rather than shown
        // as raw keys.
        var names = notResponding
            .Select(key => devices.FirstOrDefault(device => string.Equals(device.Key, key, StringComparison.OrdinalIgnoreCase)))
            .Where(device => device is not null)
            .Select(device => DisplayNameOf(device!))
            .ToArray();
        NotRespondingText.Text = _restartBusy
            ? RgbUi.T("UI.Rgb.NotResponding.Restarting")
            : RgbUi.F("UI.Rgb.NotResponding.Text", string.Join(", ", names));
        RestartEngineButton.IsEnabled = !_restartBusy;
        NotRespondingBar.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Restarts the engine, then refreshes the page.
    /// </summary>
    private async void RestartEngine_Click(object sender, RoutedEventArgs e)
    {
        if (_integration is null || _restartBusy)
        {
            return;
        }

        // Setting busy before refreshing the bar disables the restart button and shows the
        // restarting text while the await runs. The finally block clears the flag even when the
        // restart throws.
        _restartBusy = true;
        UpdateNotRespondingBar();
        try
        {
            await _integration.RestartEngineAsync();
        }
        finally
        {
            _restartBusy = false;
        }

        // This reruns UpdateNotRespondingBar with the flag cleared, so the bar hides or lists
        // whatever keys remain.
        UpdateFromController();
    }

    private void RebuildProfileControls(RgbProfile current)
    {
        var settings = _controller!.Settings;
        ProfileCombo.Items.Clear();
        StartupProfileCombo.Items.Clear();
        GameProfileCombo.Items.Clear();
        // The first "None" entry has an empty tag. The selection handlers fail to parse it as a
        // Guid and store null.
        StartupProfileCombo.Items.Add(new ComboBoxItem { Content = RgbUi.T("UI.Rgb.Advanced.None"), Tag = string.Empty });
        GameProfileCombo.Items.Add(new ComboBoxItem { Content = RgbUi.T("UI.Rgb.Advanced.None"), Tag = string.Empty });
        foreach (var profile in settings.Profiles)
        {
            var tag = profile.Id.ToString();
            var displayed = RgbUi.ProfileName(profile.Name);
            ProfileCombo.Items.Add(new ComboBoxItem { Content = displayed, Tag = tag });
            StartupProfileCombo.Items.Add(new ComboBoxItem { Content = displayed, Tag = tag });
            GameProfileCombo.Items.Add(new ComboBoxItem { Content = displayed, Tag = tag });
        }

        // SelectByTag falls back to the first item, so an unknown startup or game profile id shows
        // as "None".
        SelectByTag(ProfileCombo, current.Id.ToString());
        SelectByTag(StartupProfileCombo, settings.StartupProfileId?.ToString() ?? string.Empty);
        SelectByTag(GameProfileCombo, settings.GameProfileId?.ToString() ?? string.Empty);
        GamePolicyCombo.Items.Clear();
        // Each item's tag is the enum name, which GamePolicyCombo_SelectionChanged parses back
        // with Enum.TryParse.
        foreach (var policy in Enum.GetValues<RgbGamePolicy>())
        {
            GamePolicyCombo.Items.Add(new ComboBoxItem
            {
                Content = RgbUi.T("UI.Rgb.Advanced.Game." + policy),
                Tag = policy.ToString(),
            });
        }

        SelectByTag(GamePolicyCombo, settings.GamePolicy.ToString());
        GameProfileRow.Visibility = settings.GamePolicy == RgbGamePolicy.Profile ? Visibility.Visible : Visibility.Collapsed;
        RebuildGameRows(settings);
        // This is set inside the _loading window, so MasterSlider_ValueChanged returns early and
        // does not start a debounced write.
        MasterSlider.Value = current.MasterBrightness;
        MasterValueText.Text = $"{current.MasterBrightness} %";
        ApplyOnStartupCheck.IsChecked = settings.ApplyOnStartup;
        FrameRateSlider.Value = settings.FrameRate;
        FrameRateText.Text = RgbUi.F("UI.Rgb.Advanced.FrameRate", settings.FrameRate);
    }

    /// <summary>
    /// Per-game overrides — every known game with its name and the profile that overrides the general
    /// choice; the ✕ button forgets a game.
    /// </summary>
    private void RebuildGameRows(RgbSettings settings)
    {
        PerGamePanel.Children.Clear();
        PerGameEmptyText.Visibility = settings.Games.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var game in settings.Games)
        {
            var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = new TextBlock
            {
                Text = game.Name,
                ToolTip = game.Key,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            // The game key is stored on both the combo and the forget button, so one shared
            // handler serves every row.
            var combo = new ComboBox { MinWidth = 150, Tag = game.Key };
            combo.Items.Add(new ComboBoxItem { Content = RgbUi.T("UI.Rgb.Advanced.PerGameNone"), Tag = string.Empty });
            foreach (var profile in settings.Profiles)
            {
                combo.Items.Add(new ComboBoxItem
                {
                    Content = RgbUi.ProfileName(profile.Name),
                    Tag = profile.Id.ToString(),
                });
            }

            // The initial item is chosen before the handler is attached, so filling the row never
            // triggers a profile change.
            SelectByTag(combo, game.ProfileId?.ToString() ?? string.Empty);
            combo.SelectionChanged += GameRowCombo_SelectionChanged;
            var forget = new Button
            {
                Content = "✕",
                ToolTip = RgbUi.T("UI.Rgb.Advanced.PerGameForget"),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(6, 0, 0, 0),
                Tag = game.Key,
                Style = (Style)FindResource("RgbActionButtonStyle"),
            };
            forget.Click += GameRowForget_Click;
            // The name stays in column 0, the star column, and is trimmed with an ellipsis when
            // the combo and button need the room.
            Grid.SetColumn(combo, 1);
            Grid.SetColumn(forget, 2);
            row.Children.Add(name);
            row.Children.Add(combo);
            row.Children.Add(forget);
            PerGamePanel.Children.Add(row);
        }
    }

    private void GameRowCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _controller is null || sender is not ComboBox { Tag: string key } combo
            || RgbUi.SelectedTag(combo) is not { } tag)
        {
            return;
        }

        // The empty-tag "None" entry becomes null, which clears the game's override.
        Guid? profileId = Guid.TryParse(tag, out var parsed) ? parsed : null;
        // The field is copied into a local so the background lambda does not read _controller
        // later.
        var controller = _controller;
        _ = Task.Run(() => controller.SetGameProfile(key, profileId));
    }

    private void GameRowForget_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null || sender is not Button { Tag: string key })
        {
            return;
        }

        var controller = _controller;
        // Nothing is rebuilt here. The row disappears when the controller's Changed event arrives
        // with a different games list in the signature.
        _ = Task.Run(() => controller.RemoveGame(key));
    }

    /// <summary>
    /// Orders and filters the rows. Identical memory modules collapse into one row with a count unless the
    /// per-module setting (`SeparateMemoryModules`) asks for separate rows — which then show numbered
    /// module names.
    /// </summary>
    private IReadOnlyList<(RgbDeviceInfo Device, int Count)> VisibleDevices(IReadOnlyList<RgbDeviceInfo> devices)
    {
        // This runs on every rebuild, so the module numbers always match the current device order.
        var separate = _controller?.Settings.SeparateMemoryModules == true;
        _moduleNumbers.Clear();
        var rows = new List<(RgbDeviceInfo Device, int Count)>();
        var numbering = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var device in devices)
        {
            var isMemory = device.Kind == RgbDeviceKind.Dram;
            if (isMemory && separate)
            {
                // Numbers are assigned per name in device order. Three DRAM devices named "X" get
                // 1, 2 and 3, keyed by their device keys.
                numbering[device.Name] = numbering.GetValueOrDefault(device.Name) + 1;
                _moduleNumbers[device.Key] = numbering[device.Name];
                rows.Add((device, 1));
                continue;
            }

            // Only DRAM merges, into the first row whose name matches exactly. With separate
            // modules off, three "X" modules and a GPU become [X×3, GPU×1]. Non-memory devices
            // with equal names keep their own rows.
            var twin = isMemory ? rows.FindIndex(entry => entry.Device.Kind == RgbDeviceKind.Dram
                && string.Equals(entry.Device.Name, device.Name, StringComparison.Ordinal)) : -1;
            if (twin >= 0)
            {
                rows[twin] = (rows[twin].Device, rows[twin].Count + 1);
            }
            else
            {
                rows.Add((device, 1));
            }
        }

        return rows;
    }

    /// <summary>
    /// The visible device's name — with a module number when the per-module setting is on. Remembered
    /// per structure rebuild.
    /// </summary>
    private string DisplayNameOf(RgbDeviceInfo device) =>
        _moduleNumbers.TryGetValue(device.Key, out var module)
            ? device.Name + " · " + RgbUi.F("UI.Rgb.Memory.Module", module)
            : device.Name;

    /// <summary>How many identical modules a device row controls together.</summary>
    private int MemoryModulesLike(RgbDeviceInfo device) =>
        device.Kind != RgbDeviceKind.Dram || _controller is null ? 1
            : _controller.Devices.Count(other => other.Kind == RgbDeviceKind.Dram
                && string.Equals(other.Name, device.Name, StringComparison.Ordinal));

    private void SetSeparateModules(bool separate)
    {
        if (_controller is null)
        {
            return;
        }

        // The settings update runs on the calling thread. The signature is then cleared, and the
        // rebuild switches between merged and numbered rows.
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
        DevicesEmptyText.Text = controller.IsDetecting
            ? RgbUi.T("UI.Rgb.Devices.Detecting")
            : visible.Count == 0 ? RgbUi.T("UI.Rgb.Devices.EmptyHint") : string.Empty;
        DevicesEmptyText.Visibility = string.IsNullOrEmpty(DevicesEmptyText.Text) ? Visibility.Collapsed : Visibility.Visible;
        // A device is chosen by default only when nothing is selected and the whole-board entry is
        // not chosen either.
        if (_selectedKey is null && !_allSelected && visible.Count > 0)
        {
            _selectedKey = visible[0].Device.Key;
        }
        else if (_selectedKey is not null && visible.All(entry => entry.Device.Key != _selectedKey))
        {
            // The selection survives a rebuild while the device is still listed; otherwise it falls back
            // to the first visible device.
            _selectedKey = visible.Count > 0 ? visible[0].Device.Key : null;
        }

        // The whole-board row has no device, a count of 0 and an empty name. Select and Tick
        // recognise it by its null Device.
        var allRow = new RgbDeviceRow(null, 0, profile, _allSelected, string.Empty);
        allRow.MouseLeftButtonUp += (_, _) => Select(null, true);
        DevicesPanel.Children.Add(allRow);
        _rows.Add(allRow);
        foreach (var (device, count) in visible)
        {
            var row = new RgbDeviceRow(device, count, profile, !_allSelected && device.Key == _selectedKey, DisplayNameOf(device));
            var key = device.Key;
            // The key is copied so each row's handler keeps its own device key.
            row.MouseLeftButtonUp += (_, _) => Select(key, false);
            DevicesPanel.Children.Add(row);
            _rows.Add(row);
        }

        // Each rebuild replaces the detail, so a detail that was open is recreated from the
        // current profile.
        ShowDetail();
    }

    private void Select(string? key, bool all)
    {
        if (_controller is null)
        {
            return;
        }

        _allSelected = all;
        _selectedKey = key;
        foreach (var row in _rows)
        {
            // When all is true only the whole-board row is highlighted; otherwise only the row
            // whose key matches.
            row.IsSelected = all ? row.Device is null : row.Device?.Key == key;
        }

        ShowDetail();
    }

    private void ShowDetail()
    {
        // Both details are cleared first, so Animate ticks only the one now shown.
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
            // The last applied board effect is passed in, so the panel reopens showing it.
            // ApplyAll is the callback that sends a new effect.
            _allDetail = new RgbAllDevicesDetail(this, _allSettings, ApplyAll);
            DetailHost.Content = _allDetail;
            DetailScroll.ScrollToTop();
            // Ticking at once draws the previews without waiting up to 66 ms for the timer.
            Animate();
            return;
        }

        var device = _controller.Devices.FirstOrDefault(candidate => candidate.Key == _selectedKey);
        // The selected key may belong to a device the controller no longer reports. In that case
        // the detail area is left empty.
        if (device is null)
        {
            DetailHost.Content = null;
            return;
        }

        // The zone-resize callback runs on the thread pool. The master brightness callback reads
        // the current profile each time it is called, so the detail sees later slider changes.
        _detail = new RgbDeviceDetail(
            this,
            device,
            profile.FindDevice(device.Key),
            _controller.DeviceProblem(device.Key),
            CommitDevice,
            (key, zone, count) => _ = Task.Run(() => _controller.ResizeZone(key, zone, count)),
            () => _controller.CurrentProfile.MasterBrightness,
            DisplayNameOf(device),
            MemoryModulesLike(device),
            _controller.Settings.SeparateMemoryModules,
            SetSeparateModules);
        DetailHost.Content = _detail;
        DetailScroll.ScrollToTop();
        Animate();
    }

    /// <summary>
    /// Commits a settings change for the selected device. For a memory module without the per-module
    /// setting (`SeparateMemoryModules`) the change also goes to every identical module.
    /// </summary>
    private void CommitDevice(RgbDeviceSetting setting)
    {
        if (_controller is null)
        {
            return;
        }

        var device = _controller.Devices.FirstOrDefault(candidate => candidate.Key == setting.Key);
        var settings = new List<RgbDeviceSetting> { setting };
        // With three "X" modules keyed a, b and c, committing a also sends copies for b and c.
        // Each copy is the same setting with only its Key replaced.
        if (device is not null && device.Kind == RgbDeviceKind.Dram && !_controller.Settings.SeparateMemoryModules)
        {
            settings.AddRange(_controller.Devices
                .Where(twin => twin.Kind == RgbDeviceKind.Dram && twin.Key != device.Key
                    && string.Equals(twin.Name, device.Name, StringComparison.Ordinal))
                .Select(twin => setting with { Key = twin.Key }));
        }

        // All settings go in one SetDevices call, so merged modules are updated together.
        _ = Task.Run(() => _controller.SetDevices(settings));
    }

    private string ApplyAll(RgbEffectSettings effect)
    {
        if (_controller is null)
        {
            return string.Empty;
        }

        _allSettings = effect;
        // Only devices that support direct control and are controllable are included. Each is set
        // to full control with the same effect.
        var settings = _controller.Devices
            .Where(device => device.SupportsDirectControl && device.IsControllable)
            .Select(device => new RgbDeviceSetting { Key = device.Key, Drive = RgbDriveMode.FullControl, Effect = effect })
            .ToArray();
        _ = Task.Run(() => _controller.SetDevices(settings));
        // The returned text goes back to the all-devices detail through its callback.
        return RgbUi.T("UI.Rgb.Status.Applied");
    }

    // --- Animation at 15 Hz, and only while the tab is visible ---

    private void Animate(double? secondsOverride = null)
    {
        // No previews are drawn while disconnected. Ticks that arrive then do not advance the row
        // counter.
        if (_controller is null || _controller.State != RgbConnectionState.Connected)
        {
            return;
        }

        var seconds = secondsOverride ?? _clock.Elapsed.TotalSeconds;
        // Missing sensor data falls back to default.
        var sensors = _integration?.CurrentSensors ?? default;
        // When no audio frame is available, a synthetic one built from the same time value lets
        // audio-driven previews still move.
        sensors.Audio ??= RgbAudioFrame.Synthetic(seconds);
        // The detail gets every animation tick — its previews are small; rows only every third (5 Hz).
        _detail?.Tick(seconds, sensors);
        _allDetail?.Tick(seconds, sensors);
        // Rows refresh on ticks 3, 6, 9 and so on.
        if (++_animationTick % 3 is not 0)
        {
            return;
        }

        var profile = _controller.CurrentProfile;
        foreach (var row in _rows)
        {
            row.Tick(profile, seconds, sensors);
        }
    }

    private static void SelectByTag(ComboBox combo, string tag)
    {
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            // Items whose Tag is not a string never match.
            if (string.Equals(item.Tag as string, tag, StringComparison.Ordinal))
            {
                combo.SelectedItem = item;
                return;
            }
        }

        // When no tag matches, the first item is selected, which is "None" in the combos that have
        // one.
        if (combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }
    }

    private void SetStatus(string text)
    {
        StatusText.Text = text;
        // An empty status collapses the line so it takes no space.
        StatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task ConnectAsync(bool userInitiated = false)
    {
        if (_integration is null || _connectBusy)
        {
            return;
        }

        // The busy flag blocks overlapping connects. The update before the await shows the amber
        // starting state.
        _connectBusy = true;
        UpdateFromController();
        try
        {
            await _integration.ConnectAsync(userInitiated);
        }
        finally
        {
            // The flag is cleared even when the connect throws, so Retry works again afterwards.
            _connectBusy = false;
        }

        UpdateFromController();
    }

    /// <summary>
    /// Marked as user-initiated, which RefreshAsync does not do.
    /// </summary>
    private async void Retry_Click(object sender, RoutedEventArgs e) => await ConnectAsync(userInitiated: true);

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null)
        {
            return;
        }

        _structureSignature = string.Empty;
        var controller = _controller;
        // The device refresh runs off the UI thread. The signature was cleared beforehand, so the
        // follow-up update always rebuilds.
        await Task.Run(() => controller.RefreshDevices());
        UpdateFromController();
    }

    private void Credits_Click(object sender, RoutedEventArgs e)
    {
        // Opens the engine's notice file when it is installed, otherwise the OpenRGB site.
        var notice = _integration?.Engine.NoticePath;
        try
        {
            // UseShellExecute lets the shell open the file or the web address with its default
            // handler. The returned Process is disposed immediately, and any exception from the
            // launch is caught and ignored.
            Process.Start(new ProcessStartInfo(notice is not null && File.Exists(notice) ? notice : "https://openrgb.org/") { UseShellExecute = true })?.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>"Controlo exclusivo" — the engine stops driving while another RGB application runs.</summary>
    private async void Exclusive_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || _integration is null)
        {
            return;
        }

        // After the awaited change, the bar is refreshed to match the new setting and the paused
        // list.
        await _integration.SetExclusiveControlAsync(ExclusiveCheck.IsChecked == true);
        UpdateExclusiveBar();
    }

    private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing the profile that is already active does nothing, so a rebuild that reselects it
        // never triggers a reactivation.
        if (_loading || _controller is null || RgbUi.SelectedTag(ProfileCombo) is not { } tag
            || !Guid.TryParse(tag, out var id) || id == _controller.CurrentProfile.Id)
        {
            return;
        }

        _structureSignature = string.Empty;
        var controller = _controller;
        _ = Task.Run(() => controller.ActivateProfile(id));
    }

    private void NewProfile_Click(object sender, RoutedEventArgs e) => CreateProfile(copyCurrent: false);

    private void DuplicateProfile_Click(object sender, RoutedEventArgs e) => CreateProfile(copyCurrent: true);

    private void CreateProfile(bool copyCurrent)
    {
        if (_controller is null)
        {
            return;
        }

        // The suggestion is numbered one past the profile count, so with three profiles it carries
        // 4.
        var suggested = RgbUi.F("UI.Rgb.Profile.DefaultName", _controller.Settings.Profiles.Count + 1);
        var name = RgbPromptDialog.Ask(Window.GetWindow(this), RgbUi.T("UI.Rgb.Profile.NamePrompt"), suggested);
        // A null result means the prompt was cancelled.
        if (name is null)
        {
            return;
        }

        _structureSignature = string.Empty;
        var controller = _controller;
        _ = Task.Run(() => controller.CreateProfile(name, copyCurrent));
    }

    private void RenameProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null)
        {
            return;
        }

        // The profile is captured before the dialog opens, so the rename targets the profile that
        // was active when the user clicked.
        var profile = _controller.CurrentProfile;
        var name = RgbPromptDialog.Ask(Window.GetWindow(this), RgbUi.T("UI.Rgb.Profile.NamePrompt"), profile.Name);
        if (name is null)
        {
            return;
        }

        _structureSignature = string.Empty;
        var controller = _controller;
        _ = Task.Run(() => controller.RenameProfile(profile.Id, name));
    }

    private void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null)
        {
            return;
        }

        var profile = _controller.CurrentProfile;
        // At least one profile is always kept. With only one left, a status message is shown and
        // no dialog appears.
        if (_controller.Settings.Profiles.Count <= 1)
        {
            SetStatus(RgbUi.T("UI.Rgb.Profile.DeleteLast"));
            return;
        }

        var confirmed = UpdaterActionDialog.ShowConfirm(
            Window.GetWindow(this),
            RgbUi.T("UI.Rgb.Profile.Delete"),
            RgbUi.F("UI.Rgb.Profile.ConfirmDelete", profile.Name),
            RgbUi.T("UI.Rgb.Picker.Cancel"),
            RgbUi.T("UI.Rgb.Profile.Delete"),
            null);
        if (!confirmed)
        {
            return;
        }

        _structureSignature = string.Empty;
        var controller = _controller;
        _ = Task.Run(() => controller.DeleteProfile(profile.Id));
    }

    private void MasterSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null check on MasterValueText covers ValueChanged events raised while the XAML is
        // still loading.
        if (_loading || _controller is null || MasterValueText is null)
        {
            return;
        }

        // The label updates immediately with the rounded value, for example 72.6 becomes 73 %.
        // Only the write to the controller is debounced.
        var value = (int)Math.Round(e.NewValue);
        MasterValueText.Text = value + " %";
        _masterDebouncer.Run(() => { var controller = _controller; _ = Task.Run(() => controller.SetMasterBrightness(value)); });
    }

    private void AllOff_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null)
        {
            return;
        }

        // Clears the signature so the update that follows turning everything off rebuilds the
        // page.
        _structureSignature = string.Empty;
        var controller = _controller;
        _ = Task.Run(() => controller.TurnAllOff());
    }

    private void Advanced_Click(object sender, RoutedEventArgs e) => AdvancedPopup.IsOpen = !AdvancedPopup.IsOpen;

    private void ApplyOnStartup_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is null)
        {
            return;
        }

        var value = ApplyOnStartupCheck.IsChecked == true;
        // The setting is written synchronously on the UI thread, unlike the profile commands.
        _controller.UpdateSettings(settings => settings with { ApplyOnStartup = value });
    }

    private void StartupProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _controller is null || RgbUi.SelectedTag(StartupProfileCombo) is not { } tag)
        {
            return;
        }

        // The "None" entry's empty tag becomes null, which clears the startup profile.
        Guid? id = Guid.TryParse(tag, out var parsed) ? parsed : null;
        _controller.UpdateSettings(settings => settings with { StartupProfileId = id });
    }

    private void GamePolicyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _controller is null || RgbUi.SelectedTag(GamePolicyCombo) is not { } tag
            || !Enum.TryParse(tag, out RgbGamePolicy policy))
        {
            return;
        }

        // The game-profile row is shown or hidden at once, without waiting for a rebuild.
        GameProfileRow.Visibility = policy == RgbGamePolicy.Profile ? Visibility.Visible : Visibility.Collapsed;
        _controller.UpdateSettings(settings => settings with { GamePolicy = policy });
    }

    private void GameProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _controller is null || RgbUi.SelectedTag(GameProfileCombo) is not { } tag)
        {
            return;
        }

        Guid? id = Guid.TryParse(tag, out var parsed) ? parsed : null;
        _controller.UpdateSettings(settings => settings with { GameProfileId = id });
    }

    private void FrameRateSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading || _controller is null || FrameRateText is null)
        {
            return;
        }

        // The label follows the slider at once, and the settings write waits for the 300 ms
        // debouncer.
        var value = (int)Math.Round(e.NewValue);
        FrameRateText.Text = RgbUi.F("UI.Rgb.Advanced.FrameRate", value);
        _frameRateDebouncer.Run(() => _controller.UpdateSettings(settings => settings with { FrameRate = value }));
    }
}
