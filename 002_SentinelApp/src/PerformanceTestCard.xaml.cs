/*
 * A WPF card that starts and stops measurement runs through a client, lists the recorded sessions,
 * lets the user sort them into a baseline group A and a candidate group B, and shows an A/B
 * comparison plus a per-session frame-time panel. Control enters from a one-second timer,
 * visibility and language events and the click handlers; each path awaits the client, stores the
 * outcome in private fields, then calls the Render methods. Those methods rebuild the visible
 * controls from the fields and the current localization, so every change to a field must be
 * followed by the matching Render call. _busy keeps start, stop and compare from overlapping, and
 * _refreshing stops status polls from piling up.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sentinel.App.Localization;
using Sentinel.App.PerformanceTest;
using Sentinel.Core.PerformanceTest;
using Sentinel.Core.Services;

namespace Sentinel.App;

/// <summary>Carte « Tests de performance » : captures des runs de mesure + comparaisons A/B.</summary>
public partial class PerformanceTestCard : UserControl
{
    /// <summary>
    /// Single gateway for every data call. A null return from it is treated throughout as an
    /// unreachable or failed service, and the card then keeps or restores its last known state.
    /// </summary>
    private readonly SentinelPerformanceTestClient _client = new();
    /// <summary>
    /// Ticks every second, but TickAsync only polls on every tick while a run is starting or
    /// recording. The timer runs only while the card is visible.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Session ids of the baseline group, in the order they were added. ToggleSelection caps the
    /// list at 20 by dropping the oldest id, and AssignGroups takes the first id that still
    /// resolves to a session to pick the application.
    /// </summary>
    private readonly List<string> _groupA = new();
    private readonly List<string> _groupB = new();

    /// <summary>
    /// Last list the client returned. LoadSessionsAsync leaves it as it was when the list call
    /// fails.
    /// </summary>
    private IReadOnlyList<PerformanceSessionSummary> _sessions = System.Array.Empty<PerformanceSessionSummary>();
    /// <summary>
    /// Session whose frame-time panel is open, or null when the panel is closed. ShowFramesAsync
    /// compares against it to drop stale results.
    /// </summary>
    private PerformanceSessionSummary? _frameSession;
    private FrameSeries? _frameSeries;
    private bool _frameLoading;
    private bool _frameFailed;
    /// <summary>
    /// May still be null after a call. _statusKnown separates "never asked" from "asked and got
    /// nothing", and RenderStatus shows these two cases differently.
    /// </summary>
    private PerformanceTestStatus? _status;
    private bool _statusKnown;
    private PerformanceComparison? _result;
    /// <summary>
    /// Set only when one session is compared with one session, so the result can name both of them.
    /// Group comparisons leave it null.
    /// </summary>
    private (PerformanceSessionSummary Baseline, PerformanceSessionSummary Candidate)? _resultPair;
    /// <summary>
    /// When set, this text replaces the A/B count line in RenderCompareControls. Any new selection
    /// clears it.
    /// </summary>
    private string? _compareStatus;
    private bool _busy;
    /// <summary>
    /// Re-entrancy guard, because a timer tick and a visibility change can both call RefreshAsync
    /// while an earlier call is still awaiting.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Counts idle ticks so that polling drops to every third second when no run is active.
    /// </summary>
    private int _idleTicks;
    /// <summary>
    /// Raised while code itself sets AutoRecordBox, so that AutoRecord_Changed does not treat the
    /// change as a user request and send it back to the client.
    /// </summary>
    private bool _loadingAutoRecord;

    /// <summary>
    /// Frozen brushes are immutable and can be shared as static instances by every row that is
    /// built.
    /// </summary>
    private static readonly Brush SelectedBackground = Frozen(58, 24, 35);
    private static readonly Brush SelectedBorder = Frozen(122, 45, 77);
    private static readonly Brush RowBackground = Frozen(21, 22, 28);
    private static readonly Brush RowBorder = Frozen(48, 50, 61);
    private static readonly Brush TextBrush = Frozen(200, 203, 213);
    private static readonly Brush MutedBrush = Frozen(144, 148, 163);
    private static readonly Brush GoodBrush = Frozen(109, 215, 168);
    private static readonly Brush BadBrush = Frozen(255, 90, 157);
    private static readonly Brush WarningBrush = Frozen(245, 196, 81);
    private static readonly Brush NeutralBrush = Frozen(185, 189, 202);
    private static readonly Brush ReferenceBackground = Frozen(22, 36, 51);
    private static readonly Brush ReferenceBorder = Frozen(45, 94, 138);

    public PerformanceTestCard()
    {
        InitializeComponent();
        // Ticks are not serialized. Overlap is stopped inside RefreshAsync by _refreshing.
        _timer.Tick += async (_, _) => await TickAsync();
        FrameGraph.HoverTextChanged += (_, text) => FrameHoverText.Text = text ?? string.Empty;
        // Visibility alone drives polling: hiding the card stops the timer, and showing it
        // triggers a full refresh.
        IsVisibleChanged += (_, eventArgs) => OnVisibilityChanged((bool)eventArgs.NewValue);
        // The subscription is tied to Loaded and Unloaded so the localization service holds no
        // handler for an unloaded card.
        Loaded += (_, _) => LocalizationService.Current.PropertyChanged += OnLanguageChanged;
        Unloaded += (_, _) => LocalizationService.Current.PropertyChanged -= OnLanguageChanged;
        // First render, before any data: RenderStatus shows the Ready text with both buttons
        // disabled, because _statusKnown is still false.
        RenderAll();
    }

    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        // Queues the full rebuild on the card's dispatcher, so it runs on the UI thread whatever
        // thread raised the change.
        Dispatcher.InvokeAsync(RenderAll);
    }

    private void OnVisibilityChanged(bool visible)
    {
        if (!visible)
        {
            _timer.Stop();
            return;
        }

        // Resets the idle count so the throttling in TickAsync starts fresh each time the card is
        // shown.
        _idleTicks = 0;
        _timer.Start();
        // Fire-and-forget full refresh that also reloads the session list and the auto-record
        // setting.
        _ = RefreshAsync(includeList: true);
    }

    private async Task TickAsync()
    {
        // The && short-circuits, so _idleTicks only advances while no run is active. Example: idle
        // ticks 1 and 2 are skipped and tick 3 polls, giving one poll every three seconds.
        var active = _status?.State is PerformanceTestState.Starting or PerformanceTestState.Recording;
        if (!active && ++_idleTicks % 3 != 0)
        {
            return;
        }

        await RefreshAsync(includeList: false);
    }

    // ------------------------------------------------------------------ données

    private async Task LoadAutoRecordAsync()
    {
        // The flag is raised only after the await, just around the assignments. A null answer
        // disables the box and shows it unchecked.
        var enabled = await _client.AutoRecordAsync();
        _loadingAutoRecord = true;
        try
        {
            AutoRecordBox.IsEnabled = enabled is not null;
            AutoRecordBox.IsChecked = enabled ?? false;
        }
        finally
        {
            _loadingAutoRecord = false;
        }
    }

    private async void AutoRecord_Changed(object sender, RoutedEventArgs eventArgs)
    {
        if (_loadingAutoRecord)
        {
            return;
        }

        // The box stays disabled during the call, so the user cannot send a second request before
        // the first one is answered.
        var wanted = AutoRecordBox.IsChecked == true;
        AutoRecordBox.IsEnabled = false;
        var applied = await _client.AutoRecordAsync(wanted);
        _loadingAutoRecord = true;
        try
        {
            // Refus = IPC HS : on revient à l'état réellement observé, la case ne ment jamais.
            AutoRecordBox.IsChecked = applied ?? !wanted;
            AutoRecordBox.IsEnabled = applied is not null;
        }
        finally
        {
            _loadingAutoRecord = false;
        }

        if (applied is null)
        {
            // After a failure, asks the service for its real setting again, which re-enables the
            // box if the service answers.
            _ = LoadAutoRecordAsync();
        }
    }

    private async Task RefreshAsync(bool includeList)
    {
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            // The previous status is kept so a finished run can be detected by comparing states.
            var previous = _status;
            _status = await _client.GetStatusAsync();
            _statusKnown = true;

            // A run counts as finished when it goes from Starting or Recording to Ready between
            // two polls.
            var finished = previous?.State is PerformanceTestState.Starting or PerformanceTestState.Recording
                && _status?.State == PerformanceTestState.Ready;
            // The list is reloaded on a full refresh, on a finished run, or when LastSessionId
            // changes. That last case catches sessions recorded without the card seeing the
            // Recording state, for example while polling every third second.
            if (includeList || finished || (_status?.LastSessionId is not null && _status.LastSessionId != previous?.LastSessionId))
            {
                await LoadSessionsAsync();
            }

            if (includeList)
            {
                await LoadAutoRecordAsync();
            }

            // Only the status is rendered here. LoadSessionsAsync renders the list and the compare
            // controls itself.
            RenderStatus();
        }
        finally
        {
            // Reset in finally, so a throwing client call does not block all later polls.
            _refreshing = false;
        }
    }

    private async Task LoadSessionsAsync()
    {
        var sessions = await _client.ListAsync();
        // A failed list leaves _sessions, the groups and the rows exactly as they were.
        if (sessions is null)
        {
            return;
        }

        _sessions = sessions;
        // On ne garde que les groupes encore valides (une séance supprimée ailleurs ne doit pas fantômer).
        _groupA.RemoveAll(id => sessions.All(session => session.Id != id));
        // Pruning both groups keeps Compare and AssignGroups from sending ids the service no
        // longer lists.
        _groupB.RemoveAll(id => sessions.All(session => session.Id != id));
        RenderSessions();
        RenderCompareControls();
    }

    private async void Start_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        // Rendering before the await lets ResolveState see _busy and reflect it in the buttons
        // while the call runs.
        RenderStatus();
        try
        {
            // The label is trimmed before sending, and the second argument is passed as null.
            _status = await _client.StartAsync(LabelBox.Text.Trim(), null);
            _statusKnown = true;
            // The label is cleared only when the service reports Starting, so a refused start
            // leaves the typed text for a retry.
            if (_status?.State == PerformanceTestState.Starting)
            {
                LabelBox.Clear();
            }
        }
        finally
        {
            _busy = false;
            RenderStatus();
        }
    }

    private async void Stop_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        RenderStatus();
        try
        {
            _status = await _client.StopAsync();
            _statusKnown = true;
            // Reloads the list at once, so the run just stopped shows up without waiting for a
            // tick.
            await LoadSessionsAsync();
        }
        finally
        {
            _busy = false;
            RenderStatus();
        }
    }

    private async void Compare_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_busy || _groupA.Count == 0 || _groupB.Count == 0)
        {
            return;
        }

        // The ids are copied into arrays, so clicks on rows during the await do not change the
        // request being sent.
        var baselineIds = _groupA.ToArray();
        var candidateIds = _groupB.ToArray();
        // The first id of each group is resolved to a summary. If either one is missing from
        // _sessions, the click does nothing.
        var first = _sessions.FirstOrDefault(session => session.Id == baselineIds[0]);
        var second = _sessions.FirstOrDefault(session => session.Id == candidateIds[0]);
        // One session against one session uses the pair call. Any larger group uses the group
        // call.
        var single = baselineIds.Length == 1 && candidateIds.Length == 1;
        if (first is null || second is null)
        {
            return;
        }

        _busy = true;
        _result = null;
        _resultPair = null;
        _compareStatus = T("UI.PerfTest.Compare.Running");
        RenderResult();
        RenderCompareControls();
        try
        {
            var comparison = single
                ? await _client.CompareAsync(first.Id, second.Id)
                : await _client.CompareGroupsAsync(baselineIds, candidateIds);
            _result = comparison;
            // The pair is kept only when a one-to-one comparison succeeded. A failed comparison
            // leaves both the result and the pair null.
            _resultPair = comparison is not null && single ? (first, second) : null;
            _compareStatus = comparison is null ? T("UI.PerfTest.Compare.Failed") : null;
        }
        finally
        {
            _busy = false;
            RenderResult();
            RenderCompareControls();
        }
    }

    /// <summary>Cycle d'affectation : aucun → groupe A → groupe B → aucun. Borné à 20 séances par groupe.</summary>
    private void ToggleSelection(string id)
    {
        // Removing and then adding moves an id from A to B. If B then holds 21 ids, the oldest one
        // (index 0) is dropped, so B keeps at most 20.
        if (_groupA.Remove(id))
        {
            _groupB.Add(id);
            if (_groupB.Count > 20)
            {
                _groupB.RemoveAt(0);
            }
        }
        else if (_groupB.Remove(id))
        {
            // Sorti du groupe B : il retombe sans groupe.
        }
        else
        {
            // A new id goes to A with the same cap. Example: adding a 21st id drops A's first id.
            _groupA.Add(id);
            if (_groupA.Count > 20)
            {
                _groupA.RemoveAt(0);
            }
        }

        // Any change in the selection makes the shown result stale, so the result and the status
        // line are both cleared.
        _result = null;
        _resultPair = null;
        _compareStatus = null;
        RenderSessions();
        RenderResult();
        RenderCompareControls();
    }

    /// <summary>
    /// Groupage automatique : les séances sans le réglage = référence (A), celles avec = candidat (B).
    /// Deux groupes = une seule paire A/B.
    /// </summary>
    private void GroupByGameMode_Click(object sender, RoutedEventArgs eventArgs)
    {
        AssignGroups(context => context.GameModeEnabled);
    }

    private void GroupByTuning_Click(object sender, RoutedEventArgs eventArgs)
    {
        AssignGroups(context => context.GameBoostTuningApplied);
    }

    private void AssignGroups(Func<PerformanceTestContext, bool> flag)
    {
        // Takes the application of the first selected id that still resolves to a session. With
        // nothing selected this is null, and SplitByContext receives null.
        var application = _groupA.Concat(_groupB)
            .Select(id => _sessions.FirstOrDefault(session => session.Id == id)?.Application)
            .FirstOrDefault(name => name is not null);
        var split = PerformanceTestPresentation.SplitByContext(_sessions, application, flag, 20);

        _groupA.Clear();
        _groupB.Clear();
        _result = null;
        _resultPair = null;
        // If either side of the split is empty, both groups stay cleared and only the "nothing"
        // message is shown.
        if (split.Without.Count == 0 || split.With.Count == 0)
        {
            _compareStatus = T("UI.PerfTest.Group.Nothing");
        }
        else
        {
            _groupA.AddRange(split.Without);
            _groupB.AddRange(split.With);
            _compareStatus = LocalizationService.Current.Format(
                "UI.PerfTest.Group.Assigned", split.Application ?? string.Empty, split.Without.Count, split.With.Count);
        }

        RenderSessions();
        RenderResult();
        RenderCompareControls();
    }

    // ------------------------------------------------------------------ fréquence de trame

    private async Task ShowFramesAsync(PerformanceSessionSummary session)
    {
        // All frame state is reset and rendered before the fetch, so the panel shows the loading
        // text right away.
        _frameSession = session;
        _frameSeries = null;
        _frameFailed = false;
        _frameLoading = true;
        FrameGraph.SetSeries(null);
        FrameHoverText.Text = string.Empty;
        RenderFramePanel();

        var series = await _client.GetFrameSeriesAsync(session.Id);
        // Also true when the panel was closed during the await, since _frameSession is then null.
        if (_frameSession?.Id != session.Id)
        {
            return; // Ouvert sur une autre séance entre-temps : ce résultat n'est plus montré.
        }

        _frameLoading = false;
        _frameSeries = series;
        // A null series switches the stats line to the failed text through RenderFramePanel.
        _frameFailed = series is null;
        FrameGraph.SetSeries(series);
        RenderFramePanel();
    }

    private void FrameClose_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Only the session and the series are reset. Any fetch still in flight will find
        // _frameSession null and drop its result.
        _frameSession = null;
        _frameSeries = null;
        FrameGraph.SetSeries(null);
        RenderFramePanel();
    }

    private void RenderFramePanel()
    {
        if (_frameSession is null)
        {
            FramePanel.Visibility = Visibility.Collapsed;
            return;
        }

        var view = PerformanceTestPresentation.DescribeSession(_frameSession, LocalizationService.Current, Culture);
        FrameTitleText.Text = LocalizationService.Current.Format("UI.PerfTest.Frametime.Title", view.Title);
        // The stats line picks loading text first, then the series description if one loaded,
        // otherwise the failed text.
        FrameStatsText.Text = _frameLoading
            ? T("UI.PerfTest.Frametime.Loading")
            : _frameSeries is { } series
                ? PerformanceTestPresentation.DescribeFrameSeries(series, LocalizationService.Current, Culture)
                : T("UI.PerfTest.Frametime.Failed");
        FramePanel.Visibility = Visibility.Visible;
    }

    private async Task RenameAsync(PerformanceSessionSummary session)
    {
        // The dialog is pre-filled with the current label. A null answer means it was cancelled
        // and nothing is sent.
        var name = Rgb.RgbPromptDialog.Ask(Window.GetWindow(this), T("UI.PerfTest.Rename.Prompt"), session.Label);
        if (name is null)
        {
            return;
        }

        // The list is reloaded only when the service confirms the rename.
        if (await _client.RenameAsync(session.Id, name))
        {
            await LoadSessionsAsync();
        }
    }

    private async Task DeleteAsync(PerformanceSessionSummary session)
    {
        // A blank label falls back to the application name in the confirmation text.
        var label = string.IsNullOrWhiteSpace(session.Label) ? session.Application : session.Label;
        var confirmed = UpdaterActionDialog.ShowConfirm(
            Window.GetWindow(this),
            T("UI.PerfTest.Delete.Title"),
            LocalizationService.Current.Format("UI.PerfTest.Delete.Body", label),
            T("UI.MainWindow.Annuler"),
            T("UI.PerfTest.Delete"));
        if (!confirmed)
        {
            return;
        }

        if (await _client.DeleteAsync(session.Id))
        {
            // After a confirmed delete, the id is removed from both groups, the frame panel is
            // closed if it showed this session, and the result is dropped.
            _groupA.Remove(session.Id);
            _groupB.Remove(session.Id);
            if (_frameSession?.Id == session.Id)
            {
                FrameClose_Click(this, new RoutedEventArgs());
            }

            _result = null;
            _resultPair = null;
            await LoadSessionsAsync();
            RenderResult();
        }
    }

    // ------------------------------------------------------------------ rendu

    private void RenderAll()
    {
        // Used at construction and on each language change, so every text is rebuilt with the
        // current localization.
        RenderStatus();
        RenderSessions();
        RenderResult();
        RenderCompareControls();
        RenderFramePanel();
    }

    private void RenderStatus()
    {
        // Before any answer from the service, the Ready text is shown with both buttons disabled.
        var state = _statusKnown
            ? PerformanceTestPresentation.ResolveState(_status, _busy, LocalizationService.Current)
            : new PerformanceCardState(T("UI.PerfTest.State.Ready"), false, false);

        StatusText.Text = state.Message;
        StartButton.IsEnabled = state.StartEnabled;
        StopButton.IsEnabled = state.StopEnabled;
        // The arms are checked in order, so Starting shows the good color even if a failure code
        // is also present. Recording without one of the listed codes stays muted.
        StatusText.Foreground = _status switch
        {
            null => _statusKnown ? WarningBrush : MutedBrush,
            { State: PerformanceTestState.Unavailable } => WarningBrush,
            { State: PerformanceTestState.Starting } => GoodBrush,
            { Code: "failed" or "no_frames" or "invalid_game" or "no_game_detected" } => WarningBrush,
            _ => MutedBrush,
        };
    }

    private void RenderSessions()
    {
        SessionsPanel.Children.Clear();
        // The hint is shown only when there are at least two sessions, which is also the threshold
        // for the grouping buttons.
        ListHintText.Visibility = _sessions.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        if (_sessions.Count == 0)
        {
            SessionsPanel.Children.Add(new TextBlock
            {
                Text = T("UI.PerfTest.List.Empty"),
                Foreground = MutedBrush,
                FontSize = 11,
            });
            return;
        }

        // Every row is rebuilt from scratch. Its handlers capture the summary instance from this
        // render.
        foreach (var session in _sessions)
        {
            SessionsPanel.Children.Add(BuildRow(session));
        }
    }

    private Border BuildRow(PerformanceSessionSummary session)
    {
        var view = PerformanceTestPresentation.DescribeSession(session, LocalizationService.Current, Culture);
        var inA = _groupA.Contains(session.Id);
        var inB = _groupB.Contains(session.Id);

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = view.Title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = view.Meta, Foreground = MutedBrush, FontSize = 11, Margin = new Thickness(0, 3, 0, 0) });
        // Optional lines are added only when their text is not empty, so rows can differ in
        // height.
        if (view.Stats.Length > 0)
        {
            text.Children.Add(new TextBlock { Text = view.Stats, Foreground = TextBrush, FontSize = 12, Margin = new Thickness(0, 3, 0, 0) });
        }

        if (view.FrametimeStats.Length > 0)
        {
            text.Children.Add(new TextBlock { Text = view.FrametimeStats, Foreground = MutedBrush, FontSize = 11, Margin = new Thickness(0, 2, 0, 0) });
        }

        if (view.Context.Length > 0)
        {
            text.Children.Add(new TextBlock { Text = view.Context, Foreground = MutedBrush, FontSize = 10, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
        }

        var frame = new Button { Content = T("UI.PerfTest.Frametime.Button"), Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 6, 0), FontSize = 11 };
        frame.Click += async (_, _) => await ShowFramesAsync(session);
        var rename = new Button { Content = T("UI.PerfTest.Rename"), Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 6, 0), FontSize = 11 };
        rename.Click += async (_, _) => await RenameAsync(session);
        var delete = new Button { Content = T("UI.PerfTest.Delete"), Padding = new Thickness(10, 5, 10, 5), FontSize = 11 };
        delete.Click += async (_, _) => await DeleteAsync(session);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(frame);
        actions.Children.Add(rename);
        actions.Children.Add(delete);

        // The badge is hidden for ungrouped rows. When it is visible, not being in A means the row
        // is in B, which gives the "B" text and color.
        var badge = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = inA || inB ? Visibility.Visible : Visibility.Collapsed,
            Background = inA ? ReferenceBorder : SelectedBorder,
            Child = new TextBlock
            {
                Text = inA ? "A" : "B",
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(badge);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var row = new Border
        {
            Background = inA ? ReferenceBackground : inB ? SelectedBackground : RowBackground,
            BorderBrush = inA ? ReferenceBorder : inB ? SelectedBorder : RowBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = Cursors.Hand,
            Child = grid,
        };
        // A click anywhere on the row moves the session one step along the none → A → B → none
        // cycle.
        row.MouseLeftButtonUp += (_, _) => ToggleSelection(session.Id);
        return row;
    }

    private void RenderCompareControls()
    {
        // Compare needs both groups non-empty. The grouping buttons need at least two sessions,
        // one for each side.
        CompareButton.IsEnabled = !_busy && _groupA.Count > 0 && _groupB.Count > 0;
        GroupByGameModeButton.IsEnabled = !_busy && _sessions.Count >= 2;
        GroupByTuningButton.IsEnabled = !_busy && _sessions.Count >= 2;
        // _compareStatus wins. Otherwise the counts are shown, for example "A : 2 · B : 1", and
        // the line is empty when nothing is selected.
        CompareStatusText.Text = _compareStatus ?? (_groupA.Count + _groupB.Count > 0
            ? $"A : {_groupA.Count} · B : {_groupB.Count}"
            : string.Empty);
    }

    private void RenderResult()
    {
        ResultPanel.Children.Clear();
        if (_result is null)
        {
            ResultPanel.Visibility = Visibility.Collapsed;
            return;
        }

        var view = PerformanceTestPresentation.DescribeResult(_result, LocalizationService.Current, Culture);
        var localization = LocalizationService.Current;
        ResultPanel.Children.Add(new Border { Height = 1, Background = RowBorder, Margin = new Thickness(0, 0, 0, 14) });
        ResultPanel.Children.Add(new TextBlock { Text = T("UI.PerfTest.Result.Title"), FontWeight = FontWeights.SemiBold, FontSize = 15 });
        // A one-to-one comparison names both sessions. A group comparison uses the group line from
        // the view, or else the run counts of each side.
        var identity = _resultPair is { } pair
            ? localization.Format("UI.PerfTest.Result.Before", PerformanceTestPresentation.DescribeSession(pair.Baseline, localization, Culture).Title)
              + "  →  "
              + localization.Format("UI.PerfTest.Result.After", PerformanceTestPresentation.DescribeSession(pair.Candidate, localization, Culture).Title)
            : view.GroupsLine ?? localization.Format("UI.PerfTest.Result.Groups", _result.BaselineRuns, _result.CandidateRuns);
        ResultPanel.Children.Add(new TextBlock { Text = identity, Foreground = MutedBrush, FontSize = 11, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
        if (view.SpreadLine is not null)
        {
            ResultPanel.Children.Add(new TextBlock { Text = view.SpreadLine, Foreground = MutedBrush, FontSize = 11, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap });
        }

        ResultPanel.Children.Add(new TextBlock
        {
            Text = view.Headline,
            Foreground = ToneBrush(view.Tone),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });

        foreach (var metricLine in view.MetricLines)
        {
            ResultPanel.Children.Add(new TextBlock { Text = metricLine, Foreground = TextBrush, FontSize = 12, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
        }

        foreach (var warning in view.Warnings)
        {
            ResultPanel.Children.Add(new TextBlock { Text = warning, Foreground = WarningBrush, FontSize = 11, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
        }

        if (view.Footnote is not null)
        {
            ResultPanel.Children.Add(new TextBlock { Text = view.Footnote, Foreground = MutedBrush, FontSize = 10, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap });
        }

        ResultPanel.Visibility = Visibility.Visible;
    }

    private static Brush ToneBrush(PerformanceResultTone tone)
    {
        // Any tone not listed falls back to the muted color.
        return tone switch
        {
            PerformanceResultTone.Good => GoodBrush,
            PerformanceResultTone.Bad => BadBrush,
            PerformanceResultTone.Warning => WarningBrush,
            PerformanceResultTone.Neutral => NeutralBrush,
            _ => MutedBrush,
        };
    }

    /// <summary>
    /// Read on every access, so formatting follows the current culture at render time.
    /// </summary>
    private static CultureInfo Culture => CultureInfo.CurrentCulture;

    /// <summary>
    /// Shorthand for a lookup in the current localization, which every render uses.
    /// </summary>
    private static string T(string key)
    {
        return LocalizationService.Current.Get(key);
    }

    private static Brush Frozen(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        // Once frozen, the brush cannot be changed, which lets one static instance be shared by
        // all rows and cards.
        brush.Freeze();
        return brush;
    }
}
