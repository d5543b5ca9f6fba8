/*
 * Shows the automation rules reported by the service, polls their live statuses every three
 * seconds while the page is visible, and lets the user reorder, toggle, delete, create and edit
 * rules. Each change builds a complete new rule list and sends it through SendAsync, then redraws
 * from the state the service returns. The shared _busy flag makes refreshes and sends exclude each
 * other, so a call made during another is dropped, not queued. The inline editor edits mutable
 * draft objects bound to text boxes, and TryBuildRule turns them into immutable conditions and
 * actions only on save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Sentinel.Core.Automation;
using Sentinel.Core.GameMode;
using Sentinel.Core.Services;

namespace Sentinel.App;

public partial class AutomationPageControl
{
    /// <summary>
    /// Each tick runs a states-only refresh, which skips the profile reload and does nothing while
    /// the editor is open.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private readonly SentinelAutomationClient _client = new();
    private readonly SentinelFanController _fan = new();
    /// <summary>
    /// Drafts behind the editor rows; BeginEdit clears and refills both lists, and row controls
    /// write user input straight back into these objects.
    /// </summary>
    private readonly List<DraftCondition> _conditions = [];
    private readonly List<DraftAction> _actions = [];
    /// <summary>
    /// Last state from the service or ShowState, null until the first one arrives; every reorder,
    /// toggle, delete and save starts from this rule list.
    /// </summary>
    private AutomationState? _state;
    /// <summary>
    /// Fan profile ids and names; a failed load keeps the previous list.
    /// </summary>
    private IReadOnlyList<(Guid Id, string Name)> _profiles = [];
    private DispatcherTimer? _timer;
    /// <summary>
    /// Set by RefreshAsync and SendAsync for the whole call; while it is true, both return at once,
    /// and SendAsync reports false.
    /// </summary>
    private bool _busy;
    private bool _editing;
    /// <summary>
    /// Id of the rule being edited; for a new rule it is a fresh Guid, so Save_Click finds no match
    /// and appends the rule.
    /// </summary>
    private Guid _editingId;
    private bool _editingEnabled;
    /// <summary>
    /// Error code of the last failed send, read by Save_Click because it sends with reporting
    /// turned off.
    /// </summary>
    private string? _lastErrorCode;

    public AutomationPageControl()
    {
        InitializeComponent();
        // Polling follows visibility, so a hidden page makes no periodic service calls.
        IsVisibleChanged += (_, eventArgs) =>
        {
            if (eventArgs.NewValue is true)
            {
                StartPolling();
            }
            else
            {
                StopPolling();
            }
        };
    }
    private static string L(string key) => Localization.LocalizationService.Current.Get(key);
    private static string LF(string key, params object[] arguments) => Localization.LocalizationService.Current.Format(key, arguments);

    /// <summary>
    /// Falls back to a fixed grey when the MutedBrush resource cannot be found.
    /// </summary>
    private Brush MutedBrush() => TryFindResource("MutedBrush") as Brush
        ?? new SolidColorBrush(Color.FromRgb(144, 148, 163));

    /// <summary>
    /// A full refresh reloads state and profiles; a states-only refresh, used by the poll timer,
    /// reloads state only.
    /// </summary>
    public async Task RefreshAsync(bool statesOnly = false)
    {
        // Polls are skipped while editing, so _state stays as it was when the editor opened; a
        // full refresh still runs.
        if (_busy || (_editing && statesOnly))
        {
            return;
        }

        _busy = true;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below
            // require.
            AutomationState state = await _client.GetStateAsync().ConfigureAwait(true);
            if (!statesOnly)
            {
                await LoadProfilesAsync().ConfigureAwait(true);
            }

            // _state is assigned only after profiles load, so Render sees matching rules and
            // profile names.
            _state = state;
            HideStatus();
            Render();
        }
        catch (AutomationServiceUnavailableException)
        {
            // On failure _state keeps its previous value; only the three listed exception types
            // are caught here, and others reach the caller.
            ShowStatus(L("UI.Automation.Status.Unavailable"), true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or TimeoutException)
        {
            ShowStatus(L("UI.Automation.Error.failed"), true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Any failure except OutOfMemoryException is swallowed, so a missing fan service never blocks
    /// showing rules.
    /// </summary>
    private async Task LoadProfilesAsync()
    {
        try
        {
            FanProfilesStatus profiles = await _fan.GetProfilesAsync().ConfigureAwait(true);
            _profiles = profiles.Set.Profiles.Select(profile => (profile.Id, profile.Name)).ToArray();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The last known profile list is kept when the service is unavailable.
        }
    }

    private void StartPolling()
    {
        // The timer is created once and reused across visibility changes.
        _timer ??= new DispatcherTimer { Interval = PollInterval };
        // Removing before adding keeps exactly one PollTick handler, however often the page
        // becomes visible.
        _timer.Tick -= PollTick;
        _timer.Tick += PollTick;
        _timer.Start();
    }

    private void StopPolling() => _timer?.Stop();

    /// <summary>
    /// async void because it is an event handler; RefreshAsync handles the expected service errors
    /// itself.
    /// </summary>
    private async void PollTick(object? sender, EventArgs eventArgs) => await RefreshAsync(statesOnly: true);

    /// <summary>
    /// Shows state and profiles supplied by the caller without any service call.
    /// </summary>
    internal void ShowState(AutomationState state, IReadOnlyList<(Guid Id, string Name)> profiles)
    {
        _state = state;
        _profiles = profiles;
        Render();
    }

    private void Render()
    {
        if (_state is null)
        {
            return;
        }

        AutomationState state = _state;
        // Profile ids become keys for rule descriptions; a duplicate profile id would make
        // ToDictionary throw.
        Dictionary<Guid, string> names = _profiles.ToDictionary(profile => profile.Id, profile => profile.Name);
        int active = state.Statuses.Count(status => status.State == AutomationRuleState.Active);
        SummaryText.Text = LF("UI.Automation.Status.Summary", active, state.Rules.Rules.Count);
        // New rules need Pro, a closed editor and fewer than 20 existing rules; with 20 rules the
        // button is disabled.
        NewRuleButton.IsEnabled = state.ProAllowed && !_editing && state.Rules.Rules.Count < 20;
        // This runs on every render, so the Pro message returns even after HideStatus in
        // RefreshAsync or SendAsync.
        if (!state.ProAllowed)
        {
            ShowStatus(L("UI.Automation.ProRequired"), true);
        }

        RulesPanel.Children.Clear();
        // While editing, the rule list is hidden and no cards are built.
        RulesPanel.Visibility = _editing ? Visibility.Collapsed : Visibility.Visible;
        EmptyText.Visibility = !_editing && state.Rules.Rules.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_editing)
        {
            return;
        }

        for (int index = 0; index < state.Rules.Rules.Count; index++)
        {
            AutomationRule rule = state.Rules.Rules[index];
            // Status is matched by rule id and may be null when the service reports none for that
            // rule.
            AutomationRuleStatus? status = state.Statuses.FirstOrDefault(candidate => candidate.RuleId == rule.Id);
            RulesPanel.Children.Add(BuildRuleCard(state, rule, status, index, names));
        }
    }

    private UIElement BuildRuleCard(
        AutomationState state,
        AutomationRule rule,
        AutomationRuleStatus? status,
        int index,
        IReadOnlyDictionary<Guid, string> names)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel details = new();
        details.Children.Add(new TextBlock
        {
            Text = rule.Name,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        details.Children.Add(new TextBlock
        {
            Text = AutomationPresentation.DescribeRule(rule, names, L, LF),
            FontSize = 13,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        // A disabled rule always shows Disabled; an enabled rule with no status shows Inactive.
        AutomationRuleState shown = rule.Enabled ? status?.State ?? AutomationRuleState.Inactive : AutomationRuleState.Disabled;
        string stateText = AutomationPresentation.StateText(shown, L);
        string? fan = AutomationPresentation.FanEffectText(status?.FanEffect, L);
        // These fan effects mean the rule is active but its profile is not in force, which turns
        // an active rule's line orange instead of green.
        bool losingProfile = status?.FanEffect is "mode-inactive" or "profile-missing" or "overridden";
        // Without Pro, the state line is kept only for disabled rules.
        if (state.ProAllowed || !rule.Enabled)
        {
            details.Children.Add(new TextBlock
            {
                Text = fan is null ? stateText : stateText + " · " + fan,
                FontSize = 12,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = shown == AutomationRuleState.Active
                    ? new SolidColorBrush(losingProfile ? Color.FromRgb(255, 165, 75) : Color.FromRgb(111, 208, 140))
                    : MutedBrush()
            });
        }

        grid.Children.Add(details);

        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(14, 0, 0, 0)
        };
        // Each button captures its card's index; the first card cannot move up, and the last
        // cannot move down.
        actions.Children.Add(CardButton("▲", index > 0, async (_, _) => await MoveAsync(index, -1)));
        actions.Children.Add(CardButton("▼", index < state.Rules.Rules.Count - 1, async (_, _) => await MoveAsync(index, 1)));
        // The label shows the current state; the button stays enabled for an enabled rule even
        // without Pro, so a non-Pro user can switch rules off but not on.
        actions.Children.Add(CardButton(rule.Enabled ? L("UI.MainWindow.ACTIVE") : L("UI.MainWindow.DESACTIVE"),
            rule.Enabled || state.ProAllowed, async (_, _) => await ReplaceAsync(rule with { Enabled = !rule.Enabled })));
        // Editing needs Pro, while Delete is always enabled.
        actions.Children.Add(CardButton(L("UI.Automation.Edit"), state.ProAllowed, (_, _) => BeginEdit(rule)));
        actions.Children.Add(CardButton(L("UI.Automation.Delete"), true, async (_, _) => await DeleteAsync(rule)));
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        Border card = new()
        {
            Style = TryFindResource("CardBorder") as Style,
            Margin = new Thickness(0, 0, 14, 10),
            Child = grid
        };
        return card;
    }

    /// <summary>
    /// Builds the small action buttons on a card; the tooltip is set only when one is given.
    /// </summary>
    internal static Button CardButton(string content, bool enabled, RoutedEventHandler click, string? tip = null)
    {
        Button button = new()
        {
            Content = content,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(6, 0, 0, 0),
            IsEnabled = enabled
        };
        if (tip is not null)
        {
            button.ToolTip = tip;
        }

        button.Click += click;
        return button;
    }

    private void ShowStatus(string text, bool isError)
    {
        StatusText.Text = text;
        // Errors use the same orange as the editor errors; other messages use the muted brush.
        StatusText.Foreground = isError
            ? new SolidColorBrush(Color.FromRgb(255, 165, 75))
            : MutedBrush();
        StatusText.Visibility = Visibility.Visible;
    }

    private void HideStatus() => StatusText.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Replaces the service's whole rule list with rules and returns true only when the service
    /// reports success.
    /// </summary>
    private async Task<bool> SendAsync(IReadOnlyList<AutomationRule> rules, bool report = true)
    {
        if (_busy)
        {
            return false;
        }

        _busy = true;
        _lastErrorCode = null;
        try
        {
            AutomationSetResult result = await _client.SetAsync(new AutomationRuleSet(rules)).ConfigureAwait(true);
            // State is taken from the result even on failure, so the page shows what the service
            // actually holds.
            _state = result.State;
            if (!result.Ok)
            {
                // A failure without an error code is recorded as "failed", which Save_Click then
                // shows.
                _lastErrorCode = result.ErrorCode ?? "failed";
                // Save_Click passes report false so the error appears in the editor, not in the
                // page status line.
                if (report)
                {
                    ShowStatus(AutomationPresentation.ErrorText(result.ErrorCode, L), true);
                }

                Render();
                return false;
            }

            HideStatus();
            Render();
            return true;
        }
        catch (AutomationServiceUnavailableException)
        {
            _lastErrorCode = "unavailable";
            // An unavailable service is shown on the page even when report is false.
            ShowStatus(L("UI.Automation.Status.Unavailable"), true);
            return false;
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or TimeoutException)
        {
            _lastErrorCode = "failed";
            if (report)
            {
                ShowStatus(L("UI.Automation.Error.failed"), true);
            }

            return false;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Swaps in the changed rule by id and keeps every rule's position.
    /// </summary>
    private async Task ReplaceAsync(AutomationRule changed)
    {
        if (_state is null)
        {
            return;
        }

        // Toggle clicks call this; the rule's new Enabled value comes from the card via a with
        // expression.
        await SendAsync(_state.Rules.Rules.Select(rule => rule.Id == changed.Id ? changed : rule).ToArray());
    }

    /// <summary>
    /// Swaps the rule at index with its neighbour; for example, index 2 with delta -1 swaps rules 2
    /// and 1.
    /// </summary>
    private async Task MoveAsync(int index, int delta)
    {
        if (_state is null)
        {
            return;
        }

        List<AutomationRule> rules = _state.Rules.Rules.ToList();
        int destination = index + delta;
        // The index was captured when the card was built, so it is checked again against the
        // current list.
        if (index < 0 || index >= rules.Count || destination < 0 || destination >= rules.Count)
        {
            return;
        }

        (rules[index], rules[destination]) = (rules[destination], rules[index]);
        await SendAsync(rules);
    }

    private async Task DeleteAsync(AutomationRule rule)
    {
        if (_state is null)
        {
            return;
        }

        // Deletion happens only when the user confirms; the last two strings are the cancel and
        // confirm button texts.
        if (UpdaterActionDialog.ShowConfirm(
                Window.GetWindow(this),
                L("UI.Automation.Delete.Title"),
                LF("UI.Automation.Delete.Text", rule.Name),
                L("UI.MainWindow.Annuler"),
                L("UI.Automation.Delete")))
        {
            // Sends every rule except the one with this id.
            await SendAsync(_state.Rules.Rules.Where(candidate => candidate.Id != rule.Id).ToArray());
        }
    }
    /// <summary>
    /// Opens the editor for existing, or for a new rule when existing is null.
    /// </summary>
    private void BeginEdit(AutomationRule? existing)
    {
        _editing = true;
        _editingId = existing?.Id ?? Guid.NewGuid();
        // A new rule starts enabled; an existing rule keeps its enabled flag, which the editor
        // does not show.
        _editingEnabled = existing?.Enabled ?? true;
        NameBox.Text = existing?.Name ?? String.Empty;
        _conditions.Clear();
        _actions.Clear();
        if (existing is null)
        {
            // New rule: one metric condition and one action, the first fan profile or else an alert.
            _conditions.Add(new DraftCondition { Kind = AutomationConditionKind.AboveFor });
            _actions.Add(_profiles.Count > 0
                ? new DraftAction { Kind = AutomationActionKind.ApplyFanProfile, ProfileId = _profiles[0].Id }
                : new DraftAction { Kind = AutomationActionKind.Alert });
        }
        else
        {
            foreach (AutomationCondition condition in existing.Conditions)
            {
                // Every field is copied whatever the kind, so switching kinds is never needed;
                // numbers and minutes are turned into editable text.
                _conditions.Add(new DraftCondition
                {
                    Kind = condition.Kind,
                    Metric = condition.Metric,
                    Comparison = condition.Comparison,
                    Value = AutomationPresentation.Number(condition.Threshold),
                    Hold = condition.HoldSeconds.ToString(CultureInfo.InvariantCulture),
                    Name = condition.Name ?? String.Empty,
                    From = AutomationPresentation.Minutes(condition.FromMinute),
                    To = AutomationPresentation.Minutes(condition.ToMinute)
                });
            }

            foreach (AutomationAction action in existing.Actions)
            {
                _actions.Add(new DraftAction
                {
                    Kind = action.Kind,
                    ProfileId = action.ProfileId,
                    Message = action.Message ?? String.Empty
                });
            }
        }

        // Clears any error left from an earlier editing session.
        EditorStatusText.Visibility = Visibility.Collapsed;
        EditorBorder.Visibility = Visibility.Visible;
        RenderEditor();
        // Render now hides the rule list and disables the New button, because _editing is set.
        Render();
    }

    /// <summary>
    /// The drafts are left as they are; BeginEdit clears them the next time.
    /// </summary>
    private void CloseEditor()
    {
        _editing = false;
        EditorBorder.Visibility = Visibility.Collapsed;
        Render();
    }

    /// <summary>
    /// Rebuilds every editor row from the drafts; it runs after each add or remove, so the rows
    /// always mirror the lists.
    /// </summary>
    private void RenderEditor()
    {
        ConditionsPanel.Children.Clear();
        foreach (DraftCondition draft in _conditions)
        {
            ConditionsPanel.Children.Add(BuildConditionRow(draft));
        }

        ActionsPanel.Children.Clear();
        foreach (DraftAction draft in _actions)
        {
            ActionsPanel.Children.Add(BuildActionRow(draft));
        }

        // At most 5 conditions, one fan action (only when a profile exists) and one alert action
        // are allowed.
        bool full = _conditions.Count >= 5;
        AddMetricButton.IsEnabled = AddGameButton.IsEnabled = AddProcessButton.IsEnabled = AddTimeButton.IsEnabled = !full;
        AddFanActionButton.IsEnabled = _actions.All(action => action.Kind != AutomationActionKind.ApplyFanProfile)
            && _profiles.Count > 0;
        AddAlertActionButton.IsEnabled = _actions.All(action => action.Kind != AutomationActionKind.Alert);
    }

    /// <summary>
    /// Lays out a 150-pixel label, the content, and a remove button that runs remove and then
    /// redraws the editor.
    /// </summary>
    private Grid Row(string label, UIElement content, Action remove)
    {
        Grid row = new() { Margin = new Thickness(0, 0, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Foreground = MutedBrush() });
        Grid.SetColumn(content, 1);
        row.Children.Add(content);

        Button delete = new()
        {
            Content = "✕",
            ToolTip = L("UI.Automation.Remove"),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(8, 0, 0, 0)
        };
        delete.Click += (_, _) =>
        {
            remove();
            RenderEditor();
        };
        Grid.SetColumn(delete, 2);
        row.Children.Add(delete);
        return row;
    }

    /// <summary>
    /// Pushes every keystroke into the draft through changed, so nothing is read from the box at
    /// save time.
    /// </summary>
    private static TextBox Box(string text, double width, Action<string> changed, string? tip = null)
    {
        TextBox box = new()
        {
            Text = text,
            Width = width,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        if (tip is not null)
        {
            box.ToolTip = tip;
        }

        box.TextChanged += (_, _) => changed(box.Text);
        return box;
    }

    /// <summary>
    /// Builds the input controls that fit the draft's condition kind and wires each control to its
    /// draft field.
    /// </summary>
    private UIElement BuildConditionRow(DraftCondition draft)
    {
        WrapPanel body = new() { VerticalAlignment = VerticalAlignment.Center };
        string label;
        switch (draft.Kind)
        {
            case AutomationConditionKind.AboveFor:
            {
                label = L("UI.Automation.Add.Metric");
                ComboBox metric = new()
                {
                    Margin = new Thickness(0, 0, 8, 0),
                    MinWidth = 210
                };
                // Items follow the enum's declared order, and the selection is set by casting the
                // enum value to an index, so both assume values numbered 0, 1, 2 in that order.
                foreach (AutomationMetric item in Enum.GetValues<AutomationMetric>())
                {
                    metric.Items.Add(AutomationPresentation.MetricName(item, L));
                }

                metric.SelectedIndex = (int)draft.Metric;
                TextBlock unit = new()
                {
                    Text = AutomationPresentation.Unit(draft.Metric),
                    Margin = new Thickness(0, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                metric.SelectionChanged += (_, _) =>
                {
                    // A cleared selection reports -1 and leaves the draft unchanged.
                    if (metric.SelectedIndex < 0)
                    {
                        return;
                    }

                    draft.Metric = (AutomationMetric)metric.SelectedIndex;
                    unit.Text = AutomationPresentation.Unit(draft.Metric);
                };
                ComboBox comparison = new()
                {
                    Margin = new Thickness(0, 0, 8, 0),
                    MinWidth = 120
                };
                comparison.Items.Add(L("UI.Automation.Above"));
                comparison.Items.Add(L("UI.Automation.Below"));
                // Index 0 is Above and 1 is Below, cast back to AutomationComparison the same way.
                comparison.SelectedIndex = (int)draft.Comparison;
                comparison.SelectionChanged += (_, _) =>
                {
                    if (comparison.SelectedIndex >= 0)
                    {
                        draft.Comparison = (AutomationComparison)comparison.SelectedIndex;
                    }
                };
                body.Children.Add(metric);
                body.Children.Add(comparison);
                body.Children.Add(Box(draft.Value, 64, text => draft.Value = text));
                body.Children.Add(unit);
                body.Children.Add(new TextBlock
                {
                    Text = L("UI.Automation.HoldFor"),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = MutedBrush()
                });
                body.Children.Add(Box(draft.Hold, 56, text => draft.Hold = text));
                break;
            }

            case AutomationConditionKind.FullscreenGame:
                label = L("UI.Automation.Add.Game");
                body.Children.Add(Box(draft.Name, 280, text => draft.Name = text, L("UI.Automation.GameHint")));
                break;
            case AutomationConditionKind.ProcessRunning:
                label = L("UI.Automation.Add.Process");
                body.Children.Add(Box(draft.Name, 280, text => draft.Name = text));
                break;
            // Every kind not matched above, including TimeWindow, gets the from and to time boxes.
            default:
                label = L("UI.Automation.Add.Time");
                body.Children.Add(Box(draft.From, 64, text => draft.From = text));
                body.Children.Add(new TextBlock
                {
                    Text = L("UI.Automation.TimeAnd"),
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = MutedBrush()
                });
                body.Children.Add(Box(draft.To, 64, text => draft.To = text));
                break;
        }

        // The draft is removed by reference, so only this row's condition goes.
        return Row(label, body, () => _conditions.Remove(draft));
    }

    private UIElement BuildActionRow(DraftAction draft)
    {
        WrapPanel body = new() { VerticalAlignment = VerticalAlignment.Center };
        string label;
        if (draft.Kind == AutomationActionKind.ApplyFanProfile)
        {
            label = L("UI.Automation.Add.FanProfile");
            ComboBox combo = new() { MinWidth = 240 };
            foreach ((Guid _, string name) in _profiles)
            {
                combo.Items.Add(name);
            }

            // When the stored profile id is missing from the list, for example a deleted profile,
            // the first profile is chosen and written back to the draft; with no profiles the
            // selection is -1 and ProfileId is left as it was.
            int selection = _profiles.ToList().FindIndex(profile => profile.Id == draft.ProfileId);
            combo.SelectedIndex = selection >= 0 ? selection : _profiles.Count > 0 ? 0 : -1;
            if (combo.SelectedIndex >= 0)
            {
                draft.ProfileId = _profiles[combo.SelectedIndex].Id;
            }

            combo.SelectionChanged += (_, _) =>
            {
                // The bounds check guards against an index that does not fit the current profile
                // list.
                if (combo.SelectedIndex >= 0 && combo.SelectedIndex < _profiles.Count)
                {
                    draft.ProfileId = _profiles[combo.SelectedIndex].Id;
                }
            };
            body.Children.Add(combo);
        }
        else
        {
            label = L("UI.Automation.Add.Alert");
            body.Children.Add(Box(draft.Message, 380, text => draft.Message = text, L("UI.Automation.AlertHint")));
        }

        return Row(label, body, () => _actions.Remove(draft));
    }
    private void AddMetric_Click(object sender, RoutedEventArgs eventArgs) => AddCondition(AutomationConditionKind.AboveFor);
    private void AddGame_Click(object sender, RoutedEventArgs eventArgs) => AddCondition(AutomationConditionKind.FullscreenGame);
    private void AddProcess_Click(object sender, RoutedEventArgs eventArgs) => AddCondition(AutomationConditionKind.ProcessRunning);
    private void AddTime_Click(object sender, RoutedEventArgs eventArgs) => AddCondition(AutomationConditionKind.TimeWindow);

    /// <summary>
    /// The cap of 5 is enforced here as well as by the disabled buttons.
    /// </summary>
    private void AddCondition(AutomationConditionKind kind)
    {
        if (_conditions.Count >= 5)
        {
            return;
        }

        _conditions.Add(new DraftCondition { Kind = kind });
        RenderEditor();
    }

    private void AddFanAction_Click(object sender, RoutedEventArgs eventArgs)
    {
        // A fan action needs at least one profile, and only one fan action is allowed.
        if (_profiles.Count == 0 || _actions.Any(action => action.Kind == AutomationActionKind.ApplyFanProfile))
        {
            return;
        }

        _actions.Add(new DraftAction { Kind = AutomationActionKind.ApplyFanProfile, ProfileId = _profiles[0].Id });
        RenderEditor();
    }

    private void AddAlertAction_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_actions.Any(action => action.Kind == AutomationActionKind.Alert))
        {
            return;
        }

        _actions.Add(new DraftAction { Kind = AutomationActionKind.Alert });
        RenderEditor();
    }

    private void NewRule_Click(object sender, RoutedEventArgs eventArgs) => BeginEdit(null);

    private void Cancel_Click(object sender, RoutedEventArgs eventArgs) => CloseEditor();

    private void ShowEditorError(string code)
    {
        EditorStatusText.Text = AutomationPresentation.ErrorText(code, L);
        EditorStatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 165, 75));
        EditorStatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// async void as a click handler; validation errors and send errors both appear in the editor
    /// status line.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_state is null)
        {
            return;
        }

        // error is always set when TryBuildRule returns false.
        if (!TryBuildRule(out AutomationRule? rule, out string? error))
        {
            ShowEditorError(error!);
            return;
        }

        List<AutomationRule> rules = _state.Rules.Rules.ToList();
        // An existing id replaces that rule in place; an unknown id, as for a new rule, appends it
        // at the end.
        int existing = rules.FindIndex(candidate => candidate.Id == rule!.Id);
        if (existing >= 0)
        {
            rules[existing] = rule!;
        }
        else
        {
            rules.Add(rule!);
        }

        // The editor closes only on success, so a rejected rule keeps the user's input for
        // correction.
        if (await SendAsync(rules, report: false))
        {
            CloseEditor();
        }
        else
        {
            ShowEditorError(_lastErrorCode ?? "failed");
        }
    }

    /// <summary>
    /// Turns the drafts into a rule; the first invalid condition stops the build with error code
    /// "number" or "time-window".
    /// </summary>
    private bool TryBuildRule(out AutomationRule? rule, out string? error)
    {
        rule = null;
        error = null;
        // Clearing it here means a validation error is not mixed up with an earlier send failure.
        _lastErrorCode = null;
        List<AutomationCondition> conditions = [];
        foreach (DraftCondition draft in _conditions)
        {
            switch (draft.Kind)
            {
                case AutomationConditionKind.AboveFor:
                    // Hold accepts plain digits only after trimming: "60" parses, while "-5",
                    // "1.5" or "+3" fail and give "number".
                    if (!AutomationPresentation.TryParseNumber(draft.Value, out double threshold) ||
                        !int.TryParse(draft.Hold.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int hold))
                    {
                        error = "number";
                        return false;
                    }

                    conditions.Add(new AutomationCondition(
                        AutomationConditionKind.AboveFor, draft.Metric, draft.Comparison, threshold, hold, null, 0, 0));
                    break;

                case AutomationConditionKind.TimeWindow:
                    if (!AutomationPresentation.TryParseMinutes(draft.From, out int from) ||
                        !AutomationPresentation.TryParseMinutes(draft.To, out int to))
                    {
                        error = "time-window";
                        return false;
                    }

                    conditions.Add(new AutomationCondition(AutomationConditionKind.TimeWindow, default, default, 0, 0, null, from, to));
                    break;

                default:
                    // Game and process names are stored as typed, including an empty string.
                    conditions.Add(new AutomationCondition(draft.Kind, default, default, 0, 0, draft.Name, 0, 0));
                    break;
            }
        }

        // The name is taken from NameBox as typed, and each action keeps its profile id and
        // message whatever its kind.
        rule = new AutomationRule(
            _editingId,
            NameBox.Text,
            _editingEnabled,
            conditions.ToArray(),
            _actions.Select(action => new AutomationAction(action.Kind, action.ProfileId, action.Message)).ToArray());
        return true;
    }
    /// <summary>
    /// Defaults for a new condition: threshold 80, hold 60 seconds, empty name and a 22:00 to 07:00
    /// window; the metric and comparison start at their enums' default values.
    /// </summary>
    private sealed class DraftCondition
    {
        public AutomationConditionKind Kind;
        public AutomationMetric Metric;
        public AutomationComparison Comparison;
        public string Value = "80";
        public string Hold = "60";
        public string Name = String.Empty;
        public string From = "22:00";
        public string To = "07:00";
    }

    /// <summary>
    /// An editor row's action; ProfileId is used only by fan actions, and Message only by alerts.
    /// </summary>
    private sealed class DraftAction
    {
        public AutomationActionKind Kind;
        public Guid? ProfileId;
        public string Message = String.Empty;
    }
}
