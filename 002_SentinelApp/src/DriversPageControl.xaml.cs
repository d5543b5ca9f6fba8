/*
 * Drives a WPF page that lists installed drivers, searches for updates, confirms and runs
 * installs, and shows install history. RefreshAsync reads the inventory on the thread pool and
 * builds a snapshot. Search_Click scans that snapshot while leaving out excluded keys. Choosing a
 * candidate stores a PendingAction. RunPendingAsync runs it through the batch service, with
 * progress marshalled back by DispatcherProgress. It then either asks again without a restore
 * point or shows the result and forces a refresh. All page state lives in private fields that
 * Render rebuilds every panel from, and the _loading, _searching and _operationRunning flags block
 * overlapping work.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.App.Drivers;
using Sentinel.App.Localization;
using Sentinel.Core.Drivers;

namespace Sentinel.App;

public partial class DriversPageControl : UserControl
{
    /// <summary>
    /// Brushes are frozen once and shared by every instance of the page; a frozen brush cannot be
    /// modified and can be used from any thread.
    /// </summary>
    private static readonly Brush TextBrush = Frozen(244, 245, 247);
    private static readonly Brush MutedBrush = Frozen(144, 148, 163);
    private static readonly Brush HeaderBrush = Frozen(255, 177, 205);
    private static readonly Brush OldBrush = Frozen(240, 180, 76);
    private static readonly Brush RecentBrush = Frozen(111, 208, 140);
    private static readonly Brush OfferBrush = Frozen(255, 46, 136);
    private static readonly Brush ErrorBrush = Frozen(255, 107, 107);
    /// <summary>
    /// A non-forced refresh re-reads the inventory only once the snapshot is at least this old.
    /// </summary>
    private static readonly System.TimeSpan SnapshotLifetime = System.TimeSpan.FromMinutes(2);
    /// <summary>
    /// A finished Windows Update job is recorded in history only if it ended less than this long
    /// ago.
    /// </summary>
    private static readonly System.TimeSpan RecoveryWindow = System.TimeSpan.FromDays(7);

    /// <summary>
    /// Default wiring used when the page is created from XAML, with the WMI driver source and the
    /// Windows Update source.
    /// </summary>
    public DriversPageControl()
        : this(new WmiDriverSource(), new WindowsUpdateDriverSource(null))
    {
    }

    /// <summary>
    /// Rejects null sources before building the default service bundle, so the internal constructor
    /// always receives complete services.
    /// </summary>
    public DriversPageControl(IDriverSource source, IDriverUpdateSource updates)
        : this(DriversPageServices.CreateDefault(
            source ?? throw new System.ArgumentNullException(nameof(source)),
            updates ?? throw new System.ArgumentNullException(nameof(updates))))
    {
    }

    /// <summary>
    /// Render runs once here so the page shows its initial loading state before Loaded fires.
    /// Loaded can fire again when the control is re-added, and it subscribes each time; Unloaded
    /// removes the handler so LocalizationService.Current no longer keeps the page alive through
    /// the event.
    /// </summary>
    internal DriversPageControl(DriversPageServices services)
    {
        _services = services ?? throw new System.ArgumentNullException(nameof(services));
        InitializeComponent();
        Loaded += (_, _) =>
        {
            LocalizationService.Current.PropertyChanged += OnLanguageChanged;
            Render();
        };
        Unloaded += (_, _) => LocalizationService.Current.PropertyChanged -= OnLanguageChanged;
        Render();
    }

    /// <summary>
    /// Builds an RGB solid brush and freezes it, for the shared static brushes above.
    /// </summary>
    private static Brush Frozen(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The language notification may arrive off the UI thread, so the full re-render is queued on
    /// the dispatcher rather than run inline.
    /// </summary>
    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        Dispatcher.InvokeAsync(Render);
    }

    /// <summary>
    /// Returns at once if a load is already running. Unless forced, it also returns if a snapshot
    /// is still fresh. For example, a snapshot taken 90 seconds ago is kept because 90 s is under 2
    /// min; at exactly 2 min the comparison fails and the inventory is read again.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshAsync(bool force = false)
    {
        if (_loading)
        {
            return;
        }

        if (!force && _snapshot != null
            && System.DateTime.UtcNow - _snapshotAtUtc < SnapshotLifetime)
        {
            return;
        }

        // The flag is set and the page redrawn before awaiting, so the refresh button disables
        // while the read is running.
        _loading = true;
        Render();
        try
        {
            // The read runs on the thread pool. ConfigureAwait(true) resumes on the UI thread, so
            // the fields and controls below are touched only there.
            var raw = await System.Threading.Tasks.Task.Run(() => _services.Source.Read()).ConfigureAwait(true);
            // The snapshot is stamped with the time after the build, which is the time the
            // freshness check above measures from.
            _snapshot = DriverInventory.Build(raw, System.DateTime.UtcNow);
            _snapshotAtUtc = System.DateTime.UtcNow;
            _loadError = null;
        }
        catch (System.Exception exception)
        {
            // On failure the previous snapshot is kept, so the page goes on showing the last
            // inventory and Render adds the load error as state text. GetBaseException reports the
            // innermost exception's message.
            _loadError = exception.GetBaseException().Message;
        }
        finally
        {
            _loading = false;
            Render();
        }

        // Runs after every refresh, successful or not, but the _recovered flag makes the status
        // query happen only once per page instance.
        await RecoverFinishedJobAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Queries the Windows Update client's job status and writes a history entry for a finished job
    /// that history does not hold yet. Every exception is swallowed, so a failing status query
    /// never affects the refresh that called it.
    /// </summary>
    private async System.Threading.Tasks.Task RecoverFinishedJobAsync()
    {
        if (_recovered)
        {
            return;
        }

        // Set before the await, so a refresh that finishes while the query is still pending does
        // not start a second query. A failed query is not retried either.
        _recovered = true;
        try
        {
            var status = await System.Threading.Tasks.Task.Run(async () =>
                    await _services.WindowsUpdateClient.GetStatusAsync(
                        string.Empty, System.Threading.CancellationToken.None).ConfigureAwait(false))
                .ConfigureAwait(true);
            // Nothing is recorded if there is no status, the job has not finished, or no end time
            // is known.
            if (status == null || !status.Finished || status.EndedUtc is not { } ended)
            {
                return;
            }

            // Example: a job that ended eight days ago is skipped. A job that ended three days ago
            // is recorded, unless its JobId is already in history; that check keeps repeated
            // launches from adding duplicates.
            if (System.DateTime.UtcNow - ended >= RecoveryWindow
                || _services.History.ContainsJob(status.JobId))
            {
                return;
            }

            // The outcome is Rebooting when the job succeeded and needs a reboot, Success when it
            // succeeded without one, and Failed otherwise. The restore point is marked Skipped,
            // and the entry id is a new GUID in "N" form (32 hex digits, no hyphens).
            _services.History.Add(new DriverHistoryEntry(
                System.Guid.NewGuid().ToString("N"),
                status.StartedUtc,
                ended,
                DriverOperationKind.ApproveUpdate,
                "Windows Update",
                string.Empty,
                null,
                null,
                null,
                null,
                status.Succeeded
                    ? (status.RebootRequired ? DriverOperationOutcome.Rebooting : DriverOperationOutcome.Success)
                    : DriverOperationOutcome.Failed,
                status.ErrorCode,
                RestorePointStatus.Skipped,
                null,
                status.RebootRequired,
                null,
                status.JobId));
            // Redraws so the new entry appears in the history list.
            Render();
        }
        catch (System.Exception)
        {
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs eventArgs)
    {
        // A forced refresh bypasses the freshness window, but it still returns early if a load is
        // already running.
        await RefreshAsync(force: true).ConfigureAwait(true);
    }

    private async void Search_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Matches the SearchButton.IsEnabled condition in Render, in case a click arrives before
        // the button has been redrawn.
        if (_searching || _operationRunning || _snapshot == null)
        {
            return;
        }

        _searching = true;
        _searchError = null;
        // Each search gets its own token source. Cancel_Click cancels it, and the finally block
        // disposes it and clears the field, so a later cancel click does nothing.
        _searchCancellation = new System.Threading.CancellationTokenSource();
        var token = _searchCancellation.Token;
        // The snapshot and exclusion keys are captured on the UI thread before the hand-off, so a
        // refresh during the scan does not change what is scanned.
        var snapshot = _snapshot;
        var excluded = _services.Exclusions.Load()
            .Select(exclusion => exclusion.Key)
            .ToHashSet();
        Render();

        try
        {
            _scan = await System.Threading.Tasks.Task.Run(
                    async () => await _services.Scanner.ScanAsync(snapshot, excluded, token).ConfigureAwait(false))
                .ConfigureAwait(true);
        }
        catch (System.Exception exception)
        {
            // A failed scan drops the previous results, which hides the candidates card because
            // RenderCandidates requires a scan.
            _scan = null;
            _searchError = exception.GetBaseException().Message;
        }
        finally
        {
            _searching = false;
            _searchCancellation.Dispose();
            _searchCancellation = null;
            Render();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs eventArgs)
    {
        _searchCancellation?.Cancel();
    }

    private IReadOnlySet<string> ExcludedKeys()
    {
        // Reloads the exclusion store on every call, so an exclusion added or removed is reflected
        // by the very next Render or candidate lookup.
        return _services.Exclusions.Load().Select(exclusion => exclusion.Key).ToHashSet();
    }

    private DriverEntry? EntryByKey(string key)
    {
        // Reads the field once into a local, then matches entries by the same key the exclusion
        // store uses. Returns null when there is no snapshot or no entry with that key.
        var snapshot = _snapshot;
        return snapshot?.Entries.FirstOrDefault(entry => DriverExclusionStore.KeyOf(entry) == key);
    }

    /// <summary>
    /// Rebuilds the page from the current fields in order: button states, scan status and source
    /// lines, the candidates card, the operation card, driver groups, and finally history. History
    /// is drawn even when there is no snapshot yet.
    /// </summary>
    private void Render()
    {
        var loc = LocalizationService.Current;
        var culture = CultureInfo.CurrentCulture;
        var excluded = ExcludedKeys();

        // These enable conditions mirror the guards at the top of the click handlers.
        RefreshButton.IsEnabled = !_loading && !_operationRunning;
        SearchButton.IsEnabled = !_searching && !_operationRunning && _snapshot != null;
        CancelButton.Visibility = _searching ? Visibility.Visible : Visibility.Collapsed;

        var scanView = DriversPresentation.DescribeScan(_scan, excluded, _searching, loc, culture);
        // A search error replaces the scan status text and is drawn in the warning colour.
        UpdatesStatusText.Text = _searchError != null
            ? loc.Format("UI.Drivers.Updates.Failed", _searchError)
            : scanView.Status;
        UpdatesStatusText.Foreground = _searchError != null ? OldBrush : TextBrush;

        UpdatesPanel.Children.Clear();
        foreach (var line in scanView.SourceLines)
        {
            UpdatesPanel.Children.Add(Label(
                "• " + line.Text,
                12,
                line.Failed ? OldBrush : TextBrush,
                new Thickness(0, 3, 0, 0)));
        }

        RenderCandidates(scanView, loc);
        RenderOperation(loc, culture);

        GroupsPanel.Children.Clear();
        if (_snapshot == null)
        {
            SummaryText.Text = string.Empty;
            CaveatText.Text = string.Empty;
            NotListedText.Visibility = Visibility.Collapsed;
            // Without a snapshot the state line shows the load error if there is one, otherwise
            // the loading message.
            ShowState(_loadError != null
                ? loc.Format("UI.Drivers.LoadFailed", _loadError)
                : loc.Get("UI.Drivers.Loading"));
            RenderHistory(loc, culture);
            return;
        }

        // With a snapshot, loading takes precedence over a stale error. When neither applies, null
        // is passed, which collapses the state line.
        ShowState(_loading
            ? loc.Get("UI.Drivers.Loading")
            : _loadError != null ? loc.Format("UI.Drivers.LoadFailed", _loadError) : null);

        // The current scan and exclusion keys go into the description so that rows can reflect
        // offers and ignored drivers.
        var view = DriversPresentation.Describe(_snapshot, new DriversCheckContext(_scan, excluded), loc, culture);
        SummaryText.Text = view.Summary;
        CaveatText.Text = view.Caveat;
        NotListedText.Text = view.NotListed ?? string.Empty;
        NotListedText.Visibility = view.NotListed != null ? Visibility.Visible : Visibility.Collapsed;

        foreach (var group in view.Groups)
        {
            GroupsPanel.Children.Add(BuildGroup(group));
        }

        RenderHistory(loc, culture);
    }

    private void ShowState(string? text)
    {
        // Null or empty text collapses the state line instead of leaving an empty gap.
        StateText.Text = text ?? string.Empty;
        StateText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RenderCandidates(DriverScanView view, LocalizationService loc)
    {
        CandidatesPanel.Children.Clear();
        // The card is shown only when a scan result exists and no search is running.
        var active = _scan != null && !_searching;
        CandidatesCard.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (!active)
        {
            return;
        }

        // Install buttons are disabled while an operation runs and while a confirmation is open.
        // Otherwise a second click could replace the pending action under the user.
        var idle = !_operationRunning && _pending == null;
        // "Install all" appears only for two or more candidates, and its label carries the count.
        InstallAllButton.Visibility = view.Candidates.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        InstallAllButton.Content = loc.Format("UI.Drivers.Candidates.InstallAll", view.Candidates.Count);
        InstallAllButton.IsEnabled = idle;
        if (view.Candidates.Count == 0)
        {
            CandidatesPanel.Children.Add(Label(
                loc.Get("UI.Drivers.Candidates.Empty"), 13, MutedBrush, new Thickness(0, 4, 0, 0)));
        }

        foreach (var candidate in view.Candidates)
        {
            CandidatesPanel.Children.Add(BuildCandidate(candidate, loc, idle));
        }

        NotCoveredText.Text = view.NotCovered ?? string.Empty;
    }

    /// <summary>
    /// Builds a two-column row: the text stacks in the star column and the install button sits in
    /// the auto-sized column.
    /// </summary>
    private UIElement BuildCandidate(CandidateView candidate, LocalizationService loc, bool enabled)
    {
        var grid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel();
        text.Children.Add(Label(candidate.Title, 14, TextBrush, new Thickness(0), FontWeights.SemiBold));
        if (candidate.Versions != null)
        {
            text.Children.Add(Label(candidate.Versions, 12, OfferBrush, new Thickness(0, 3, 0, 0)));
        }

        text.Children.Add(Label(candidate.Meta, 12, MutedBrush, new Thickness(0, 2, 0, 0)));
        text.Children.Add(Label(candidate.Mode, 11, MutedBrush, new Thickness(0, 2, 0, 0)));
        grid.Children.Add(text);

        // Only the id is captured. OnCandidateInstall re-resolves it against the candidates
        // visible at click time, not the ones visible when the row was built.
        var id = candidate.Id;
        var install = SmallButton(loc.Get("UI.Drivers.Candidates.Install"),
            () => OnCandidateInstall(id), primary: true, new Thickness(14, 0, 0, 0));
        install.IsEnabled = enabled;
        install.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(install, 1);
        grid.Children.Add(install);
        return grid;
    }

    private IReadOnlyList<UpdateCandidate> VisibleCandidates()
    {
        // Filters the current scan by the exclusions as they are now, so a candidate whose driver
        // was just ignored drops out.
        return DriversPresentation.VisibleCandidates(_scan, ExcludedKeys());
    }

    private void OnCandidateInstall(string id)
    {
        if (_operationRunning)
        {
            return;
        }

        // An id that is no longer visible, for example because its driver was ignored after the
        // card was drawn, is silently ignored.
        var candidate = VisibleCandidates().FirstOrDefault(item => item.Id == id);
        if (candidate == null)
        {
            return;
        }

        // Clears any finished result so the operation card switches to the confirmation view. The
        // candidate title becomes the device name used in the operation title.
        _operation = null;
        _pending = new PendingAction(new[] { candidate }, candidate.Title, null);
        Render();
    }

    private void InstallAll_Click(object sender, RoutedEventArgs eventArgs)
    {
        if (_operationRunning)
        {
            return;
        }

        var candidates = VisibleCandidates();
        if (candidates.Count == 0)
        {
            return;
        }

        _operation = null;
        // The device name is left empty. With two or more candidates the batch title is used
        // instead; with exactly one visible candidate the single-install title is formatted with
        // that empty name.
        _pending = new PendingAction(candidates, string.Empty, null);
        Render();
    }

    private UIElement BuildGroup(DriverGroupView group)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = group.Title,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = HeaderBrush,
        });
        foreach (var row in group.Rows)
        {
            panel.Children.Add(BuildRow(row));
        }

        // The card style is looked up by key at build time; FindResource throws if the
        // "CardBorder" resource cannot be found.
        return new Border
        {
            Style = (Style)FindResource("CardBorder"),
            Margin = new Thickness(0, 0, 14, 14),
            Child = panel,
        };
    }

    /// <summary>
    /// Two-column row: name, vendor, offers, note and action buttons on the left, age and badge
    /// right-aligned in the auto column.
    /// </summary>
    private UIElement BuildRow(DriverRowView row)
    {
        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel();
        var nameLine = new StackPanel { Orientation = Orientation.Horizontal };
        nameLine.Children.Add(new TextBlock
        {
            Text = row.Name,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The count is optional and is appended after the name in muted text.
        if (row.Count != null)
        {
            nameLine.Children.Add(new TextBlock
            {
                Text = "  " + row.Count,
                FontSize = 12,
                Foreground = MutedBrush,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        text.Children.Add(nameLine);
        text.Children.Add(Label(row.Vendor + " · " + row.Detail, 12, MutedBrush, new Thickness(0, 2, 0, 0)));
        foreach (var offer in row.Offers)
        {
            text.Children.Add(Label("↑ " + offer, 12, OfferBrush, new Thickness(0, 3, 0, 0)));
        }

        if (row.Note != null)
        {
            text.Children.Add(Label(row.Note, 12, MutedBrush, new Thickness(0, 3, 0, 0)));
        }

        if (row.Actions.Count > 0)
        {
            var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (var action in row.Actions)
            {
                // Each button's click handler keeps its own row and action.
                var capturedRow = row;
                var capturedAction = action;
                actions.Children.Add(SmallButton(action.Label, () => OnRowAction(capturedRow, capturedAction), primary: false));
            }

            text.Children.Add(actions);
        }

        grid.Children.Add(text);

        var side = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(14, 0, 0, 0) };
        side.Children.Add(new TextBlock
        {
            Text = row.Age,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = row.AgeBand == DriverAgeBand.Old ? OldBrush : TextBrush,
        });
        if (row.Badge != null)
        {
            side.Children.Add(new TextBlock
            {
                Text = row.Badge,
                Margin = new Thickness(0, 2, 0, 0),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = row.BadgeTone switch
                {
                    DriverBadgeTone.UpdateAvailable => OfferBrush,
                    DriverBadgeTone.Old => OldBrush,
                    DriverBadgeTone.Ignored => MutedBrush,
                    _ => RecentBrush,
                },
            });
        }

        Grid.SetColumn(side, 1);
        grid.Children.Add(side);
        return grid;
    }

    private void OnRowAction(DriverRowView row, DriverRowActionView action)
    {
        // Row actions are ignored while an install is running.
        if (_operationRunning)
        {
            return;
        }

        var entry = EntryByKey(row.Key);
        switch (action.Action)
        {
            case DriverRowAction.Ignore:
                // Ignoring needs the snapshot entry, because the store builds its key from the
                // entry. A row with no matching entry does nothing.
                if (entry != null)
                {
                    _services.Exclusions.Add(entry);
                    Render();
                }

                break;
            case DriverRowAction.Unignore:
                // Removes by the action's argument when one is given, otherwise by the row key.
                _services.Exclusions.Remove(action.Argument ?? row.Key);
                Render();
                break;
            case DriverRowAction.Install:
                // A missing argument becomes an empty id, which OnCandidateInstall looks up like
                // any other id.
                OnCandidateInstall(action.Argument ?? string.Empty);
                break;
        }
    }

    /// <summary>
    /// The operation card has three states, checked in order: an operation (running progress, batch
    /// result or single result), then a pending confirmation, then hidden. During a run both
    /// _operation and _pending are set, so the progress view takes precedence.
    /// </summary>
    private void RenderOperation(LocalizationService loc, CultureInfo culture)
    {
        OperationPanel.Children.Clear();

        var operation = _operation;
        if (operation != null)
        {
            OperationCard.Visibility = Visibility.Visible;
            // Deconstructs the positional record in declaration order.
            var (title, phase, percent, running, canCancel, result, batch) = operation;
            OperationPanel.Children.Add(Label(title, 17, TextBrush, new Thickness(0), FontWeights.SemiBold));
            if (running)
            {
                OperationPanel.Children.Add(Label(phase, 13, TextBrush, new Thickness(0, 8, 0, 0)));
                // A percent of zero or less shows an indeterminate bar. For example, the initial
                // CreatingRestorePoint state at 0 animates, and a report of 40 fills 40 of the 100
                // range.
                OperationPanel.Children.Add(new ProgressBar
                {
                    Height = 6,
                    Margin = new Thickness(0, 8, 0, 0),
                    Minimum = 0,
                    Maximum = 100,
                    Value = percent,
                    IsIndeterminate = percent <= 0,
                    Foreground = OfferBrush,
                    Background = Frozen(36, 38, 48),
                    BorderThickness = new Thickness(0),
                });
                // The cancel button appears only when the latest progress report allowed it; see
                // CanCancelStep.
                if (canCancel)
                {
                    OperationPanel.Children.Add(SmallButton(
                        loc.Get("UI.Drivers.Confirm.Cancel"),
                        () => _operationCancellation?.Cancel(),
                        primary: false,
                        new Thickness(0, 10, 0, 0)));
                }
            }
            else if (batch is { } batchResult)
            {
                OperationPanel.Children.Add(Label(batchResult.Title, 13, ToneBrush(batchResult.Tone), new Thickness(0, 8, 0, 0)));
                foreach (var line in batchResult.Lines)
                {
                    OperationPanel.Children.Add(Label("• " + line.Text, 12, ToneBrush(line.Tone), new Thickness(0, 4, 0, 0)));
                }

                if (batchResult.StopNote != null)
                {
                    OperationPanel.Children.Add(Label(batchResult.StopNote, 12, OldBrush, new Thickness(0, 8, 0, 0)));
                }

                if (batchResult.RestorePoint != null)
                {
                    OperationPanel.Children.Add(Label(batchResult.RestorePoint, 12, MutedBrush, new Thickness(0, 8, 0, 0)));
                }

                OperationPanel.Children.Add(CloseButton(loc));
            }
            else if (result is { } singleResult)
            {
                OperationPanel.Children.Add(Label(singleResult.Title, 13, ToneBrush(singleResult.Tone),
                    new Thickness(0, 8, 0, 0)));
                if (singleResult.Detail != null)
                {
                    OperationPanel.Children.Add(Label(singleResult.Detail, 12, MutedBrush,
                        new Thickness(0, 4, 0, 0)));
                }

                if (singleResult.RestorePoint != null)
                {
                    OperationPanel.Children.Add(Label(singleResult.RestorePoint, 12, MutedBrush,
                        new Thickness(0, 4, 0, 0)));
                }

                OperationPanel.Children.Add(CloseButton(loc));
            }

            return;
        }

        var pending = _pending;
        if (pending == null)
        {
            OperationCard.Visibility = Visibility.Collapsed;
            return;
        }

        OperationCard.Visibility = Visibility.Visible;
        // A reason is set only after a run stopped because no restore point could be made. The
        // user then chooses to continue without one or to drop the action.
        var restoreReason = pending.RestoreDecisionReason;
        if (restoreReason != null)
        {
            OperationPanel.Children.Add(Label(loc.Get("UI.Drivers.Confirm.NoRestoreTitle"), 17,
                TextBrush, new Thickness(0), FontWeights.SemiBold));
            OperationPanel.Children.Add(Label(
                loc.Format("UI.Drivers.Confirm.NoRestoreBody",
                    DriversPresentation.DescribeReason(restoreReason, null, loc)),
                13, OldBrush, new Thickness(0, 8, 0, 0)));
            OperationPanel.Children.Add(Label(loc.Get("UI.Drivers.Restore.Hint"), 12, MutedBrush,
                new Thickness(0, 4, 0, 0)));
            var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            // Continuing re-runs the same pending candidates with proceedWithoutRestorePoint set.
            row.Children.Add(SmallButton(loc.Get("UI.Drivers.Confirm.NoRestoreContinue"),
                () => RunPendingAsync(proceedWithoutRestorePoint: true), primary: true));
            row.Children.Add(SmallButton(loc.Get("UI.Drivers.Confirm.Cancel"), CancelPending, primary: false));
            OperationPanel.Children.Add(row);
            return;
        }

        var confirmation = DriversPresentation.DescribeCandidateConfirmation(pending.Candidates, loc, culture);
        OperationPanel.Children.Add(Label(confirmation.Title, 17, TextBrush, new Thickness(0),
            FontWeights.SemiBold));
        // Items may be null, for example when there are no per-item lines, so an empty array is
        // used instead.
        foreach (var item in confirmation.Items ?? System.Array.Empty<string>())
        {
            OperationPanel.Children.Add(Label("• " + item, 12, OfferBrush, new Thickness(0, 4, 0, 0)));
        }

        // Steps are numbered from 1. The first step gets a wider top margin so the list separates
        // from the items above.
        for (var index = 0; index < confirmation.Steps.Count; index++)
        {
            OperationPanel.Children.Add(Label(
                $"{index + 1}. {confirmation.Steps[index]}", 13, TextBrush,
                new Thickness(0, index == 0 ? 10 : 6, 0, 0)));
        }

        OperationPanel.Children.Add(Label(confirmation.Warning, 12, OldBrush, new Thickness(0, 10, 0, 0)));
        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(SmallButton(confirmation.Confirm,
            () => RunPendingAsync(proceedWithoutRestorePoint: false), primary: true));
        buttons.Children.Add(SmallButton(confirmation.Cancel, CancelPending, primary: false));
        OperationPanel.Children.Add(buttons);
    }

    /// <summary>
    /// Maps result tones to brushes; neutral or unknown tones use the normal text colour.
    /// </summary>
    private static Brush ToneBrush(OperationTone tone)
    {
        return tone switch
        {
            OperationTone.Success => RecentBrush,
            OperationTone.Error => ErrorBrush,
            OperationTone.Warning => OldBrush,
            _ => TextBrush,
        };
    }

    /// <summary>
    /// Closing clears only the finished operation. _pending was already cleared when the run
    /// completed.
    /// </summary>
    private Button CloseButton(LocalizationService loc)
    {
        return SmallButton(loc.Get("UI.Drivers.Result.Close"), () =>
        {
            _operation = null;
            Render();
        }, primary: false, new Thickness(0, 10, 0, 0));
    }

    private void CancelPending()
    {
        _pending = null;
        Render();
    }

    /// <summary>
    /// Runs the pending action once. Re-entry while a run is in progress, or with nothing pending,
    /// returns immediately.
    /// </summary>
    private async System.Threading.Tasks.Task RunPendingAsync(bool proceedWithoutRestorePoint)
    {
        var pending = _pending;
        if (pending == null || _operationRunning)
        {
            return;
        }

        var loc = LocalizationService.Current;
        _operationRunning = true;
        _operationCancellation = new System.Threading.CancellationTokenSource();
        var token = _operationCancellation.Token;
        // Batch wording is used only for two or more candidates; a single candidate gets the
        // per-device title.
        var batch = pending.Candidates.Count > 1;
        var title = batch
            ? loc.Get("UI.Drivers.Batch.Operation.Title")
            : loc.Format("UI.Drivers.Operation.Title", pending.DeviceName);
        // The pending action is kept with its reason cleared, so a NoRestorePoint stop below can
        // restore it with the new reason.
        _pending = pending with { RestoreDecisionReason = null };
        // Starts the card at the restore-point phase at 0 percent, not cancellable, so an
        // indeterminate bar shows until the first report arrives.
        _operation = new OperationState(title,
            DriversPresentation.DescribePhase(new DriverInstallProgress(DriverInstallPhase.CreatingRestorePoint, 0), loc),
            0, true, false, null, null);
        Render();

        // Reports are posted to the dispatcher and applied only while the operation is still
        // running, so reports that land after completion are dropped. Only the operation card is
        // redrawn, not the whole page.
        var reporter = new DispatcherProgress<BatchProgress>(Dispatcher, progress =>
        {
            if (_operation is { Running: true } current)
            {
                _operation = current with
                {
                    PhaseText = batch
                        ? DriversPresentation.DescribeBatchProgress(progress, LocalizationService.Current)
                        : DriversPresentation.DescribePhase(progress.Step, LocalizationService.Current),
                    Percent = progress.Step.Percent,
                    CanCancel = CanCancelStep(
                        progress.Step,
                        progress.Candidate.Source is CandidateSource.Vendor or CandidateSource.Manufacturer),
                };
                RenderOperation(LocalizationService.Current, CultureInfo.CurrentCulture);
            }
        });

        BatchResult? batchResult = null;
        DriverInstallResult? installResult = null;
        try
        {
            // The batch runs on the thread pool with the shared token, and resumes on the UI
            // thread to update fields.
            batchResult = await System.Threading.Tasks.Task.Run(
                    async () => await _services.Batch.RunAsync(
                        pending.Candidates,
                        proceedWithoutRestorePoint,
                        reporter,
                        token).ConfigureAwait(false))
                .ConfigureAwait(true);
        }
        catch (System.Exception exception)
        {
            // Any exception becomes a Failed single result with a skipped restore point, so the
            // card still shows an outcome with a Close button.
            installResult = new DriverInstallResult(DriverInstallStatus.Failed, null,
                exception.GetBaseException().Message,
                new RestorePointOutcome(RestorePointStatus.Skipped, null, null), null, null, null);
        }

        // The running flag is cleared and the token source disposed before the result is
        // inspected. The card's cancel handler uses ?. so a late click does nothing.
        _operationRunning = false;
        _operationCancellation.Dispose();
        _operationCancellation = null;

        // A missing restore point sends the user back to the confirmation card instead of a
        // result. The reason is the batch stop reason, else the install reason code, else
        // "unknown".
        if (batchResult?.Stop == BatchStop.NoRestorePoint
            || installResult?.Status == DriverInstallStatus.NoRestorePoint)
        {
            _operation = null;
            _pending = pending with
            {
                RestoreDecisionReason = batchResult?.StopReason ?? installResult?.ReasonCode ?? "unknown",
            };
            Render();
            return;
        }

        _pending = null;
        if (batchResult != null)
        {
            // A batch with exactly one item that has a result is shown like a single install.
            // Otherwise the batch summary is shown; for example, Install all with three candidates
            // shows the summary.
            _operation = batchResult.Items.Count == 1 && batchResult.Items[0].Result is { } single
                ? new OperationState(title, string.Empty, 100, false, false,
                    DriversPresentation.DescribeResult(single, pending.DeviceName, loc), null)
                : new OperationState(title, string.Empty, 100, false, false, null,
                    DriversPresentation.DescribeBatchResult(batchResult, loc));
        }
        else
        {
            _operation = new OperationState(title, string.Empty, 100, false, false,
                DriversPresentation.DescribeResult(installResult, pending.DeviceName, loc), null);
        }

        // The old scan is dropped because installs change the installed versions; the candidates
        // card hides until the next search. The forced refresh then re-reads the inventory.
        _scan = null;
        Render();
        await RefreshAsync(force: true).ConfigureAwait(true);
    }

    private void RenderHistory(LocalizationService loc, CultureInfo culture)
    {
        HistoryPanel.Children.Clear();
        // History is reloaded from the store on every render. Only the first 15 entries are shown,
        // in the order the store returns them.
        var entries = _services.History.Load();
        HistoryEmptyText.Text = entries.Count == 0 ? loc.Get("UI.Drivers.History.Empty") : string.Empty;
        HistoryEmptyText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var entry in entries.Take(15))
        {
            var described = DriversPresentation.DescribeHistoryEntry(entry, loc, culture);
            var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            panel.Children.Add(Label(described.Title, 13, TextBrush, new Thickness(0), FontWeights.SemiBold));
            panel.Children.Add(Label(described.Detail, 12, MutedBrush, new Thickness(0, 2, 0, 0)));
            // The outcome line appends the restore point and rollback notes with " · " only when
            // they are present.
            panel.Children.Add(Label(
                described.Outcome
                + (described.RestorePoint == null ? string.Empty : " · " + described.RestorePoint)
                + (described.RolledBack == null ? string.Empty : " · " + described.RolledBack),
                12,
                described.Tone switch
                {
                    OperationTone.Success => RecentBrush,
                    OperationTone.Error => ErrorBrush,
                    OperationTone.Warning => OldBrush,
                    _ => MutedBrush,
                },
                new Thickness(0, 2, 0, 0)));
            HistoryPanel.Children.Add(panel);
        }
    }

    /// <summary>
    /// Every label wraps. A missing weight means Normal.
    /// </summary>
    private static TextBlock Label(string text, double size, Brush foreground, Thickness margin,
        FontWeight? weight = default)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = foreground,
            Margin = margin,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
        };
    }

    /// <summary>
    /// The primary button is marked only by a pink border. The default margin leaves space on the
    /// right and bottom for buttons laid out in wrap panels.
    /// </summary>
    private static Button SmallButton(string text, System.Action click, bool primary, Thickness? margin = default)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(12, 5, 12, 5),
            Margin = margin ?? new Thickness(0, 0, 8, 4),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        if (primary)
        {
            button.BorderBrush = OfferBrush;
        }

        // The handler ignores the event arguments and just runs the supplied action.
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Examples: a vendor candidate in CreatingRestorePoint can cancel; the same candidate in
    /// InstallingOfficialDriver or FinishingInstall cannot; a non-vendor candidate never can.
    /// </summary>
    internal static bool CanCancelStep(DriverInstallProgress step, bool vendor)
    {
        return vendor
               && step.Phase is not (DriverInstallPhase.InstallingOfficialDriver or DriverInstallPhase.FinishingInstall);
    }

    private readonly DriversPageServices _services;
    private DriverInventorySnapshot? _snapshot;
    /// <summary>
    /// Meaningful only while _snapshot is non-null; it is compared against SnapshotLifetime.
    /// </summary>
    private System.DateTime _snapshotAtUtc;
    /// <summary>
    /// Null before any search, after a failed search, and after an install run. Null hides the
    /// candidates card.
    /// </summary>
    private UpdateScan? _scan;
    private string? _searchError;
    private System.Threading.CancellationTokenSource? _searchCancellation;
    private string? _loadError;
    private bool _loading;
    private bool _searching;
    /// <summary>
    /// One-shot flag for RecoverFinishedJobAsync, set for the life of this page instance.
    /// </summary>
    private bool _recovered;
    /// <summary>
    /// The action awaiting confirmation. It keeps its candidates across a no-restore-point retry.
    /// </summary>
    private PendingAction? _pending;
    /// <summary>
    /// The running or finished operation shown on the card. It takes precedence over _pending when
    /// both are set.
    /// </summary>
    private OperationState? _operation;
    private System.Threading.CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Guards RunPendingAsync, the row actions, search and refresh against overlapping work.
    /// </summary>
    private bool _operationRunning;

    /// <summary>One action awaiting the user's nod.</summary>
    private sealed record PendingAction(
        IReadOnlyList<UpdateCandidate> Candidates,
        string DeviceName,
        string? RestoreDecisionReason);

    /// <summary>What the operation card renders for the in-flight or last run.</summary>
    private sealed record OperationState(
        string Title,
        string PhaseText,
        int Percent,
        bool Running,
        bool CanCancel,
        OperationResultView? Result,
        BatchResultView? Batch);

    /// <summary>Marshals progress reports back to the dispatcher, whatever the caller's context.</summary>
    private sealed class DispatcherProgress<T> : System.IProgress<T>
    {
        /// <summary>
        /// Receives each report value on the dispatcher thread.
        /// </summary>
        private readonly System.Action<T> _report;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        public DispatcherProgress(System.Windows.Threading.Dispatcher dispatcher, System.Action<T> report)
        {
            _dispatcher = dispatcher;
            _report = report;
        }

        /// <summary>
        /// Posts the report asynchronously without waiting, so the reporting thread is never
        /// blocked by UI work.
        /// </summary>
        public void Report(T value)
        {
            _dispatcher.InvokeAsync(() => _report(value));
        }
    }
}
