using System.Drawing;
using System.Windows.Forms;

namespace Sentinel.Tray;

/// <summary>
/// The tray icon the app hosts on its UI thread: the status tooltip, game mode and automatic game
/// mode, open and exit; it also runs the game-detection watcher. Start and Stop are called from
/// the app's UI thread; a second Start does nothing.
/// </summary>
public static class SentinelIntegratedTrayHost
{
    private const int RefreshIntervalMilliseconds = 5000;

    /// <summary>The longest text a notification icon accepts.</summary>
    private const int MaximumToolTipLength = 127;

    private static NotifyIcon? _icon;
    private static ToolStripMenuItem? _gameModeItem;
    private static ToolStripMenuItem? _automationItem;
    private static System.Windows.Forms.Timer? _refreshTimer;
    private static SentinelTrayController? _controller;
    private static SentinelGameDetectionWatcher? _watcher;
    private static bool _refreshing;

    public static void Start(Action showDashboard, Action requestExit, Func<string, string> translate)
    {
        ArgumentNullException.ThrowIfNull(showDashboard);
        ArgumentNullException.ThrowIfNull(requestExit);
        if (_icon is not null)
        {
            return;
        }

        SentinelTrayText.UseCoreTextTranslator(translate);
        var controller = _controller = new SentinelTrayController(new SentinelTrayServiceClient());
        _gameModeItem = new ToolStripMenuItem(SentinelTrayText.Get("Tray.Menu.GameMode"), null, async (_, _) => await ChangeAsync(controller.ToggleGameModeAsync));
        _automationItem = new ToolStripMenuItem(SentinelTrayText.Get("Tray.Menu.GameModeAutomation"), null, async (_, _) => await ChangeAsync(controller.ToggleAutomationAsync));
        var openItem = new ToolStripMenuItem(SentinelTrayText.Get("Tray.Menu.Open"), null, (_, _) => showDashboard());
        openItem.Font = new Font(openItem.Font, FontStyle.Bold);

        var menu = new ContextMenuStrip();
        menu.Items.AddRange(
        [
            openItem,
            new ToolStripSeparator(),
            _gameModeItem,
            _automationItem,
            new ToolStripSeparator(),
            new ToolStripMenuItem(SentinelTrayText.Get("Tray.Menu.Exit"), null, (_, _) => requestExit())
        ]);
        menu.Opening += async (_, _) => await RefreshAsync();

        _icon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = SentinelTrayText.Get("Tray.Title"),
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.MouseClick += (_, eventArgs) =>
        {
            if (eventArgs.Button == MouseButtons.Left)
            {
                showDashboard();
            }
        };

        _refreshTimer = new System.Windows.Forms.Timer { Interval = RefreshIntervalMilliseconds };
        _refreshTimer.Tick += async (_, _) => await RefreshAsync();
        _refreshTimer.Start();
        Apply(controller.State);
        _ = RefreshAsync();

        _watcher = new SentinelGameDetectionWatcher(new SentinelTrayServiceClient());
        _watcher.Start();
    }

    public static void Stop()
    {
        _refreshTimer?.Dispose();
        _refreshTimer = null;
        _watcher?.Stop();
        _watcher = null;
        if (_icon is not null)
        {
            _icon.Visible = false;
            _icon.ContextMenuStrip?.Dispose();
            _icon.Dispose();
            _icon = null;
        }

        _controller = null;
        SentinelTrayText.UseCoreTextTranslator(null);
    }

    private static async Task RefreshAsync()
    {
        if (_controller is not { } controller || _refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            Apply(await controller.RefreshAsync());
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>A refused or unanswered switch is shown in a notification; the menu then shows what the service says.</summary>
    private static async Task ChangeAsync(Func<Task<SentinelTrayMenuState>> change)
    {
        try
        {
            Apply(await change());
        }
        catch (SentinelTrayServiceException exception)
        {
            _icon?.ShowBalloonTip(5000, SentinelTrayText.Get("Tray.Title"), SentinelTrayText.Core(exception.Message), ToolTipIcon.Warning);
            await RefreshAsync();
        }
    }

    private static void Apply(SentinelTrayMenuState state)
    {
        if (_icon is null || _gameModeItem is null || _automationItem is null)
        {
            return;
        }

        _gameModeItem.Checked = state.GameModeEnabled;
        _gameModeItem.Enabled = state.ServiceAvailable;
        _automationItem.Checked = state.AutomationEnabled;
        _automationItem.Enabled = state.ServiceAvailable;
        _icon.Text = state.ToolTip.Length > MaximumToolTipLength ? state.ToolTip[..MaximumToolTipLength] : state.ToolTip;
    }

    /// <summary>The app's own icon, or the standard application icon when it has none.</summary>
    private static Icon LoadIcon()
    {
        try
        {
            return Environment.ProcessPath is { } path ? Icon.ExtractAssociatedIcon(path) ?? SystemIcons.Application : SystemIcons.Application;
        }
        catch (ArgumentException)
        {
            return SystemIcons.Application;
        }
    }
}
