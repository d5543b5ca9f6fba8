/*
 * A WPF page that shows and edits the scheduled-cleaning settings held by a coordinator's service
 * and launches previews and manual runs. Initialize must be called first; until then Refresh, Save
 * and the click handlers return without doing anything, while ShowState can still draw a given
 * state. Refresh and ShowState rebuild the choice lists, copy stored settings into the controls
 * while _loading is set, then Render paints status, buttons and history. Save, Preview and RunNow
 * read the controls through TryRead or the stored file. The _busy flag, set through SetBusy,
 * disables actions while an asynchronous operation is pending.
 */
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.App.Localization;
using Sentinel.Core.Maintenance;
using Sentinel.Core.ScheduledCleaning;

namespace Sentinel.App;

public partial class ScheduledCleaningPageControl : UserControl
{
    private ScheduledCleaningCoordinator? _coordinator;
    /// <summary>
    /// True while a preview or manual run is awaited; Render uses it to disable every action
    /// button, and the click handlers refuse to start a second operation.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set while the page itself fills and selects combo items, so Frequency_Changed ignores
    /// selection changes it did not receive from the user.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Raised by Back_Click with this control as sender; the page does no navigation itself.
    /// </summary>
    public event EventHandler? BackRequested;

    public ScheduledCleaningPageControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shorthand for a localized string; it is also passed as a delegate to the presentation
    /// helpers.
    /// </summary>
    private static string L(string key)
    {
        return LocalizationService.Current.Get(key);
    }

    private static string LF(string key, params object[] arguments)
    {
        return LocalizationService.Current.Format(key, arguments);
    }

    /// <summary>
    /// Culture of the active interface language, used for week order, day names and formatting; an
    /// unknown language name falls back to the invariant culture instead of throwing.
    /// </summary>
    private static CultureInfo CurrentCulture()
    {
        try
        {
            return CultureInfo.GetCultureInfo(LocalizationService.Current.ActiveLanguage);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }

    internal void Initialize(ScheduledCleaningCoordinator coordinator)
    {
        // Only one Changed subscription is made here, so calling Initialize twice would refresh
        // twice per run.
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        // Le changement peut venir d'un autre thread : le rafraîchissement
        // repasse par le Dispatcher.
        _coordinator.Changed += () => Dispatcher.InvokeAsync(() => Refresh(false));
    }

    /// <summary>
    /// With applyControls false only the status, buttons and history are redrawn, which keeps the
    /// user's unsaved edits in the form; true reloads the form from the stored settings.
    /// </summary>
    public void Refresh(bool applyControls = true)
    {
        if (_coordinator is null)
        {
            return;
        }
        var file = _coordinator.Service.Get();
        var culture = CurrentCulture();
        if (applyControls)
        {
            _loading = true;
            try
            {
                BuildChoices(culture);
                Apply(file.Settings, culture);
            }
            finally
            {
                _loading = false;
            }
        }
        Render(file, culture);
    }

    /// <summary>
    /// Draws the supplied file and flags instead of reading the coordinator, so the page can
    /// display a state without one.
    /// </summary>
    internal void ShowState(ScheduledCleaningFile file, bool proAllowed, bool running = false)
    {
        var culture = CurrentCulture();
        _loading = true;
        try
        {
            BuildChoices(culture);
            Apply(file.Settings, culture);
        }
        finally
        {
            _loading = false;
        }
        Render(file, culture, proAllowed, running);
    }

    private void BuildChoices(CultureInfo culture)
    {
        // Every list is cleared before refilling, so repeated refreshes never duplicate entries
        // and labels follow a language change.
        FrequencyCombo.Items.Clear();
        FrequencyCombo.Items.Add(new ComboBoxItem
        {
            Content = L("UI.ScheduledCleaning.Frequency.Daily"),
            Tag = CleaningFrequency.Daily
        });
        FrequencyCombo.Items.Add(new ComboBoxItem
        {
            Content = L("UI.ScheduledCleaning.Frequency.Weekly"),
            Tag = CleaningFrequency.Weekly
        });

        DayCombo.Items.Clear();
        // Semaine locale : la première entrée est le premier jour de la
        // semaine selon la culture.
        var first = (int)culture.DateTimeFormat.FirstDayOfWeek;
        for (var i = 0; i < 7; i++)
        {
            // The modulo wraps past Saturday: with Monday (1) as first day, i = 0 gives Monday and
            // i = 6 gives (1 + 6) % 7 = 0, Sunday.
            var day = (DayOfWeek)((first + i) % 7);
            DayCombo.Items.Add(new ComboBoxItem
            {
                Content = ScheduledCleaningPresentation.DayName(day, culture),
                Tag = day
            });
        }

        AgeCombo.Items.Clear();
        // Only the ages in AllowedAgeDays are offered, each tagged with its day count so TryRead
        // gets the number back.
        foreach (var age in ScheduledCleaningRules.AllowedAgeDays)
        {
            AgeCombo.Items.Add(new ComboBoxItem
            {
                Content = ScheduledCleaningPresentation.AgeLabel(age, L),
                Tag = age
            });
        }

        UserCheck.Content = ScheduledCleaningPresentation.CategoryName(MaintenanceCategory.UserTemporaryFiles, L);
        WindowsCheck.Content = ScheduledCleaningPresentation.CategoryName(MaintenanceCategory.WindowsTemporaryFiles, L);
        CacheCheck.Content = ScheduledCleaningPresentation.CategoryName(MaintenanceCategory.SentinelCache, L);
        UserHelp.Text = L(ScheduledCleaningPresentation.Key("Category.UserTemporaryFiles.Help"));
        WindowsHelp.Text = L(ScheduledCleaningPresentation.Key("Category.WindowsTemporaryFiles.Help"));
        CacheHelp.Text = L(ScheduledCleaningPresentation.Key("Category.SentinelCache.Help"));
    }

    private void Apply(CleaningScheduleSettings settings, CultureInfo culture)
    {
        // L'âge minimal est une sélection bornée, jamais un champ libre.
        SelectTag(FrequencyCombo, settings.Frequency);
        SelectTag(DayCombo, settings.Day);
        SelectTag(AgeCombo, settings.MinimumAgeDays);
        TimeBox.Text = AutomationPresentation.Minutes(settings.TimeMinutes);
        UserCheck.IsChecked = settings.UserTemporaryFiles;
        WindowsCheck.IsChecked = settings.WindowsTemporaryFiles;
        CacheCheck.IsChecked = settings.SentinelCache;
        // Mirrors Frequency_Changed, which is muted by _loading while this runs.
        DayCombo.IsEnabled = settings.Frequency == CleaningFrequency.Weekly;
    }

    /// <summary>
    /// Matches by tag value with object.Equals, so boxed enums and ints compare by value. A stored
    /// value absent from the list selects the first item, and an empty list clears the selection; a
    /// later save then writes whatever is shown.
    /// </summary>
    private static void SelectTag(ComboBox combo, object? tag)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem entry && Equals(entry.Tag, tag))
            {
                combo.SelectedItem = entry;
                return;
            }
        }
        combo.SelectedIndex = combo.Items.Count > 0 ? 0 : -1;
    }

    private void Render(
        ScheduledCleaningFile file,
        CultureInfo culture,
        bool? proOverride = null,
        bool? runningOverride = null)
    {
        // Explicit overrides win; without overrides or a coordinator, Pro and running both count
        // as false, which disables Run now.
        var proAllowed = proOverride ?? _coordinator?.ProAllowed ?? false;
        var running = runningOverride ?? _coordinator?.Service.IsRunning ?? false;
        // Le fuseau est celui du coordinateur ; l'instant de calcul est
        // l'UTC machine.
        var zone = _coordinator?.Zone ?? TimeZoneInfo.Local;
        var status = ScheduledCleaningPresentation.Status(
            file, proAllowed, running, DateTime.UtcNow, zone, L, LF, culture);
        StatusText.Text = status.Text;
        StatusText.Foreground = ToneBrush(status.Tone);
        SummaryText.Text = ScheduledCleaningPresentation.Summary(file.Settings, L, LF, culture);
        EnableToggleButton.Content = file.Settings.Enabled ? L("UI.ScheduledCleaning.Disable") : L("UI.ScheduledCleaning.Enable");
        // Activer relève du Pro ; désactiver reste toujours possible.
        EnableToggleButton.IsEnabled = !_busy && !running && (file.Settings.Enabled || proAllowed);
        RunNowButton.IsEnabled = !_busy && !running && proAllowed;
        PreviewButton.IsEnabled = !_busy && !running;
        SaveButton.IsEnabled = !_busy && !running;
        ProNoteText.Visibility = proAllowed ? Visibility.Collapsed : Visibility.Visible;

        HistoryPanel.Children.Clear();
        // At most the first ten records are shown; the empty notice below still looks at the full
        // count.
        foreach (var record in file.History.Take(10))
        {
            HistoryPanel.Children.Add(new TextBlock
            {
                Text = ScheduledCleaningPresentation.DescribeRun(record, L, LF, culture),
                Foreground = record.Outcome == CleaningRunOutcome.Completed
                    ? ToneBrush(CleaningTone.Neutral)
                    : ToneBrush(CleaningTone.Warning),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });
        }
        HistoryEmpty.Visibility = file.History.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns a new brush on each call; Muted prefers the MutedBrush resource found from this
    /// control and falls back to a fixed grey.
    /// </summary>
    private Brush ToneBrush(CleaningTone tone)
    {
        return tone switch
        {
            CleaningTone.Good => new SolidColorBrush(Color.FromRgb(111, 208, 140)),
            CleaningTone.Warning => new SolidColorBrush(Color.FromRgb(255, 165, 75)),
            CleaningTone.Muted => TryFindResource("MutedBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(144, 148, 163)),
            _ => new SolidColorBrush(Color.FromRgb(230, 232, 239))
        };
    }

    private void ShowMessage(string text, bool isError)
    {
        MessageText.Text = text;
        MessageText.Foreground = ToneBrush(isError ? CleaningTone.Warning : CleaningTone.Good);
        MessageText.Visibility = Visibility.Visible;
    }

    private void ShowResult(IEnumerable<CleaningLine> lines)
    {
        ResultPanel.Children.Clear();
        foreach (var line in lines)
        {
            ResultPanel.Children.Add(new TextBlock
            {
                Text = line.Text,
                Foreground = ToneBrush(line.Tone),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });
        }
    }

    /// <summary>
    /// Builds settings from the form on top of the stored ones, so fields the form does not show
    /// keep their saved values. An unreadable selection falls back to weekly, Sunday and 7 days.
    /// Callers must have checked that a coordinator exists.
    /// </summary>
    private bool TryRead(bool enabled, out CleaningScheduleSettings settings)
    {
        var frequency = (FrequencyCombo.SelectedItem as ComboBoxItem)?.Tag as CleaningFrequency?
            ?? CleaningFrequency.Weekly;
        var day = (DayCombo.SelectedItem as ComboBoxItem)?.Tag as DayOfWeek?
            ?? DayOfWeek.Sunday;
        var age = (AgeCombo.SelectedItem as ComboBoxItem)?.Tag as int? ?? 7;
        var current = _coordinator!.Service.Get();
        // On a bad time the stored settings are returned unchanged, the error is shown and false
        // tells the caller not to save.
        if (!AutomationPresentation.TryParseMinutes(TimeBox.Text, out var minutes))
        {
            settings = current.Settings;
            ShowMessage(ScheduledCleaningPresentation.ErrorText("time", L), true);
            return false;
        }

        settings = current.Settings with
        {
            Enabled = enabled,
            Frequency = frequency,
            Day = day,
            TimeMinutes = minutes,
            MinimumAgeDays = age,
            UserTemporaryFiles = UserCheck.IsChecked == true,
            WindowsTemporaryFiles = WindowsCheck.IsChecked == true,
            SentinelCache = CacheCheck.IsChecked == true
        };
        return true;
    }

    private void Frequency_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // Le jour n'est actif qu'en fréquence hebdomadaire.
        DayCombo.IsEnabled = (FrequencyCombo.SelectedItem as ComboBoxItem)?.Tag is CleaningFrequency.Weekly;
    }

    private void Save(bool enabled)
    {
        if (_coordinator is null || !TryRead(enabled, out var settings))
        {
            return;
        }
        // The service decides validity; on failure its error code picks the message and the form
        // keeps the user's input.
        var result = _coordinator.Service.Save(settings);
        if (!result.Success)
        {
            ShowMessage(ScheduledCleaningPresentation.ErrorText(result.ErrorCode!, L), true);
            return;
        }
        ShowMessage(L("UI.ScheduledCleaning.Saved"), false);
        // A full refresh reloads the form from what was actually saved.
        Refresh();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Saving from the form keeps the current enabled state; only Toggle_Click changes it.
        Save(_coordinator?.Service.Get().Settings.Enabled == true);
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (_coordinator is null)
        {
            return;
        }
        // The toggle flips the stored flag, not a form field, and Save also writes the form's
        // other current values.
        var desired = !_coordinator.Service.Get().Settings.Enabled;
        // Activation = Pro ; la désactivation est toujours accessible.
        if (desired && !_coordinator.ProAllowed)
        {
            return;
        }
        Save(desired);
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (_coordinator is null || _busy
            || !TryRead(_coordinator.Service.Get().Settings.Enabled, out var settings))
        {
            return;
        }
        SetBusy(true);
        ShowResult([new CleaningLine(L("UI.ScheduledCleaning.Preview.Running"), CleaningTone.Muted)]);
        try
        {
            // The service is copied to a local so the thread-pool lambda never reads the page's
            // field.
            var service = _coordinator.Service;
            var scan = await Task.Run(
                () => service.Preview(settings));
            ShowResult(ScheduledCleaningPresentation.PreviewLines(
                scan, L, LF, CurrentCulture()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ShowResult([new CleaningLine(
                LF("UI.ScheduledCleaning.Preview.Failed", ex.Message), CleaningTone.Warning)]);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void RunNow_Click(object sender, RoutedEventArgs e)
    {
        if (_coordinator is null || _busy || !_coordinator.ProAllowed)
        {
            return;
        }
        // Un lancement manuel passe toujours par une confirmation.
        var file = _coordinator.Service.Get();
        // Cancelling returns before SetBusy, so nothing changes on screen.
        if (!UpdaterActionDialog.ShowConfirm(
                Window.GetWindow(this),
                L("UI.ScheduledCleaning.Run.Confirm.Title"),
                LF("UI.ScheduledCleaning.Run.Confirm.Text",
                    ScheduledCleaningPresentation.AgeLabel(
                        file.Settings.MinimumAgeDays, L)),
                L("UI.MainWindow.Annuler"),
                L("UI.ScheduledCleaning.RunNow")))
        {
            return;
        }
        SetBusy(true);
        ShowResult([new CleaningLine(L("UI.ScheduledCleaning.Status.Running"), CleaningTone.Muted)]);
        try
        {
            var result = await _coordinator.RunNowAsync();
            var culture = CurrentCulture();
            // A run reported as started but with no record is shown as a failure too. Reasons
            // other than the two listed, such as the coordinator's not-pro code, get the generic
            // message.
            if (!result.Started || result.Record is null)
            {
                var message = result.Reason switch
                {
                    "already-running" => L("UI.ScheduledCleaning.Run.Busy"),
                    "no-category" => L("UI.ScheduledCleaning.Error.no-category"),
                    _ => L("UI.ScheduledCleaning.Run.Failed")
                };
                ShowResult([new CleaningLine(message, CleaningTone.Warning)]);
                return;
            }
            ShowResult([new CleaningLine(
                ScheduledCleaningPresentation.DescribeRun(result.Record, L, LF, culture),
                result.Record.Outcome == CleaningRunOutcome.Completed
                    ? CleaningTone.Good : CleaningTone.Warning)]);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Redraws without reloading the form, so only button states and status follow the new flag.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        Refresh(false);
    }
}
