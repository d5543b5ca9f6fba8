/*
 * Displays the journal's abnormal shutdowns as cards and lets the user refresh, rescan, delete one
 * card or clear them all. Every request goes through the single journal client and returns a full
 * result, which ShowResult renders by rebuilding every card from scratch. The _loading flag and
 * _entryCount, both taken from the last result shown, control which buttons are enabled and
 * whether a request may start. Each card's text comes from CrashJournalPresentation; this control
 * only turns that model into WPF elements and handles the clipboard.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.App.Localization;
using Sentinel.Core.CrashJournal;
using Sentinel.Core.Ipc;
using Sentinel.Core.Services;

namespace Sentinel.App;

/// <summary>
/// Onglet « Arrêts anormaux » : la liste des arrêts « sales » de l’historique,
/// chacun déroulé en vraie analyse.
/// </summary>
public partial class CrashJournalPageControl : UserControl
{
    /// <summary>
    /// One client is shared by refresh, delete and clear, so all three read from the same journal.
    /// </summary>
    private readonly SentinelCrashJournalClient _client = new();
    /// <summary>
    /// True while a request is in flight; RefreshAsync, DeleteAsync and ClearAll_Click return early
    /// while it is set, so overlapping clicks are dropped, not queued.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Entry count of the last rendered result; it enables Clear all and is quoted in its
    /// confirmation text.
    /// </summary>
    private int _entryCount;

    public CrashJournalPageControl()
    {
        InitializeComponent();
    }

    private static string L(string key)
        => LocalizationService.Current.Get(key);

    private static string LF(string key, params object[] arguments)
        => LocalizationService.Current.Format(key, arguments);

    /// <summary>
    /// An unknown language name makes GetCultureInfo throw, so date formatting falls back to the
    /// invariant culture instead of failing.
    /// </summary>
    private static System.Globalization.CultureInfo CurrentCulture()
    {
        try
        {
            return System.Globalization.CultureInfo.GetCultureInfo(
                LocalizationService.Current.ActiveLanguage);
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            return System.Globalization.CultureInfo.InvariantCulture;
        }
    }

    /// <summary>Recharge l’historique ; <paramref name="rescan"/> déclenche en plus un nouveau balayage.</summary>
    public async Task RefreshAsync(bool rescan = false)
    {
        // A second call during a load does nothing rather than wait for the first.
        if (_loading)
        {
            return;
        }

        _loading = true;
        RefreshButton.IsEnabled = false;
        if (rescan)
        {
            // Only a rescan shows a progress message; a plain reload leaves the previous status
            // visible until it finishes.
            ShowStatus(L("UI.CrashJournal.Refreshing"), isError: false);
        }

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
            var result = await _client.GetAsync(rescan).ConfigureAwait(true);
            // The status is hidden before rendering so that a warning carried by the result can
            // show it again.
            HideStatus();
            ShowResult(result);
        }
        catch (CrashJournalServiceUnavailableException)
        {
            ShowStatus(L("UI.CrashJournal.Unavailable"), isError: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException)
        {
            ShowStatus(LF("UI.CrashJournal.Error", ex.Message), isError: true);
        }
        finally
        {
            _loading = false;
            RefreshButton.IsEnabled = true;
            // After a failure the count still comes from the last successful result, so Clear all
            // keeps its earlier state.
            ClearAllButton.IsEnabled = _entryCount > 0;
        }
    }

    internal void ShowResult(CrashJournalIpcResult result)
    {
        var culture = CurrentCulture();
        // Each call replaces every card, so a result always shows the complete journal.
        CardsPanel.Children.Clear();

        foreach (var entry in result.Entries)
        {
            // The localization delegates and the culture are passed in, so the card text and dates
            // follow the active language.
            var card = CrashJournalPresentation.Build(entry, L, LF, culture);
            CardsPanel.Children.Add(BuildCard(card));
        }

        EmptyText.Visibility = result.Entries.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        CountText.Text = LF("UI.CrashJournal.Count", result.Entries.Count);
        _entryCount = result.Entries.Count;
        // During RefreshAsync _loading is still true here, so the button stays disabled until the
        // finally block runs.
        ClearAllButton.IsEnabled = _entryCount > 0 && !_loading;

        // A LastScanUtc of DateTime.MinValue is treated as "no scan yet" and hides the line.
        if (result.LastScanUtc > DateTime.MinValue)
        {
            LastScanText.Text = LF(
                "UI.CrashJournal.LastScan",
                result.LastScanUtc.ToLocalTime().ToString("G", culture));
            LastScanText.Visibility = Visibility.Visible;
        }
        else
        {
            LastScanText.Visibility = Visibility.Collapsed;
        }

        // A warning is shown after the list is rendered, so the data and the error appear
        // together.
        if (!string.IsNullOrWhiteSpace(result.Warning))
        {
            ShowStatus(LF("UI.CrashJournal.Error", result.Warning), isError: true);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await RefreshAsync(rescan: true);

    /// <summary>
    /// async void is needed because this is an event handler; any exception that is not caught ends
    /// on the dispatcher.
    /// </summary>
    private async void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || _entryCount == 0)
        {
            return;
        }

        // If the user cancels, the method returns without sending a request.
        if (!UpdaterActionDialog.ShowConfirm(
            Window.GetWindow(this),
            L("UI.CrashJournal.Clear.Title"),
            LF("UI.CrashJournal.Clear.Text", _entryCount),
            L("UI.MainWindow.Annuler"),
            L("UI.CrashJournal.ClearAll")))
        {
            return;
        }

        await RemoveAsync(() => _client.ClearAsync(), L("UI.CrashJournal.Cleared"));
    }

    /// <summary>
    /// Unlike Clear all, this does not check the count, because the card itself proves an entry
    /// exists.
    /// </summary>
    private async Task DeleteAsync(CrashCard card)
    {
        if (_loading)
        {
            return;
        }

        if (!UpdaterActionDialog.ShowConfirm(
            Window.GetWindow(this),
            L("UI.CrashJournal.Delete.Title"),
            L("UI.CrashJournal.Delete.Text"),
            L("UI.MainWindow.Annuler"),
            L("UI.CrashJournal.Delete")))
        {
            return;
        }

        await RemoveAsync(() => _client.DeleteAsync(card.Id), L("UI.CrashJournal.Deleted"));
    }

    /// <summary>
    /// Shared by delete and clear: it runs the given request, renders the returned journal and
    /// reports doneText when no warning came back.
    /// </summary>
    private async Task RemoveAsync(
        Func<Task<CrashJournalIpcResult>> remove, string doneText)
    {
        // The callers check _loading but do not set it; this method sets it for the length of the
        // request.
        _loading = true;
        RefreshButton.IsEnabled = false;
        // Both buttons are disabled here, while RefreshAsync leaves Clear all to ShowResult.
        ClearAllButton.IsEnabled = false;
        try
        {
            var result = await remove().ConfigureAwait(true);
            ShowResult(result);
            // The success text is skipped when ShowResult has already shown a warning, so the
            // warning is not overwritten.
            if (string.IsNullOrWhiteSpace(result.Warning))
            {
                ShowStatus(doneText, isError: false);
            }
        }
        catch (CrashJournalServiceUnavailableException)
        {
            ShowStatus(L("UI.CrashJournal.Unavailable"), isError: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException)
        {
            ShowStatus(LF("UI.CrashJournal.Error", ex.Message), isError: true);
        }
        finally
        {
            _loading = false;
            RefreshButton.IsEnabled = true;
            ClearAllButton.IsEnabled = _entryCount > 0;
        }
    }

    private void ShowStatus(string text, bool isError)
    {
        StatusText.Text = text;
        StatusText.Foreground = isError
            ? new SolidColorBrush(Color.FromRgb(0xFF, 0xA5, 0x4B))
            : MutedBrush();
        StatusText.Visibility = Visibility.Visible;
    }

    private void HideStatus()
        => StatusText.Visibility = Visibility.Collapsed;

    /// <summary>
    /// If the MutedBrush resource is missing, this fixed colour is used instead.
    /// </summary>
    private Brush MutedBrush()
        => TryFindResource("MutedBrush") as Brush
           ?? new SolidColorBrush(Color.FromRgb(0x90, 0x94, 0xA3));

    /// <summary>
    /// The header grid gives the time and kind badge the star column, and the action buttons the
    /// auto column on the right.
    /// </summary>
    private UIElement BuildCard(CrashCard card)
    {
        var stack = new StackPanel();
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel();
        info.Children.Add(new TextBlock
        {
            Text = card.When,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        // The badge fills with the kind colour at alpha 0x33 (51/255, about 20%) and uses the same
        // colour at full opacity for its border and text.
        info.Children.Add(new Border
        {
            Background = new SolidColorBrush(
                Color.FromArgb(0x33, KindColor(card.Kind).R, KindColor(card.Kind).G, KindColor(card.Kind).B)),
            BorderBrush = new SolidColorBrush(KindColor(card.Kind)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = card.Headline,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(KindColor(card.Kind)),
                TextWrapping = TextWrapping.Wrap,
            },
        });
        header.Children.Add(info);

        var copyButton = new Button
        {
            Content = L("UI.CrashJournal.Copy"),
            Padding = new Thickness(12, 6, 12, 6),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The lambda captures this card, so Copy and Delete always act on the card they were built
        // with.
        copyButton.Click += (_, _) => CopySummary(card);

        var deleteButton = new Button
        {
            Content = L("UI.CrashJournal.Delete"),
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        deleteButton.Click += async (_, _) => await DeleteAsync(card);

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        actions.Children.Add(copyButton);
        actions.Children.Add(deleteButton);
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);
        stack.Children.Add(header);

        foreach (var fact in card.Facts)
        {
            stack.Children.Add(BuildLine(fact, bullet: false, topMargin: 8));
        }

        // A title comes before the analysis; a locked card with no title gets only a 6-unit
        // spacer.
        if (card.AnalysisTitle is not null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = card.AnalysisTitle,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 14, 0, 0),
            });
        }
        else if (card.Locked)
        {
            stack.Children.Add(new Border { Height = 6 });
        }

        foreach (var line in card.Analysis)
        {
            // Bullets are added only to unlocked analysis lines; locked lines show as plain text.
            stack.Children.Add(BuildLine(line, bullet: !card.Locked, topMargin: 6));
        }

        var outer = new Border
        {
            Style = TryFindResource("CardBorder") as Style,
            Margin = new Thickness(0, 0, 14, 14),
            Child = stack,
        };
        return outer;
    }

    private TextBlock BuildLine(CrashCardLine line, bool bullet, double topMargin)
    {
        // Warning uses the same colour as error status text; any tone not listed gets the default
        // text colour.
        Brush foreground = line.Tone switch
        {
            CrashLineTone.Good => new SolidColorBrush(Color.FromRgb(0x6F, 0xD0, 0x8C)),
            CrashLineTone.Warning => new SolidColorBrush(Color.FromRgb(0xFF, 0xA5, 0x4B)),
            CrashLineTone.Muted => MutedBrush(),
            _ => new SolidColorBrush(Color.FromRgb(0xE6, 0xE8, 0xEF)),
        };

        return new TextBlock
        {
            Text = bullet ? "•  " + line.Text : line.Text,
            Foreground = foreground,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, topMargin, 0, 0),
        };
    }

    /// <summary>
    /// Crash and Hang share one colour; any kind not listed falls back to the last one.
    /// </summary>
    private static Color KindColor(UnexpectedShutdownKind kind) => kind switch
    {
        UnexpectedShutdownKind.PowerLoss => Color.FromRgb(0xFF, 0x6B, 0x7A),
        UnexpectedShutdownKind.Crash => Color.FromRgb(0xFF, 0xA5, 0x4B),
        UnexpectedShutdownKind.Hang => Color.FromRgb(0xFF, 0xA5, 0x4B),
        UnexpectedShutdownKind.ForcedRestart => Color.FromRgb(0xE8, 0xC5, 0x47),
        _ => Color.FromRgb(0x9A, 0x9F, 0xB0),
    };

    private void CopySummary(CrashCard card)
    {
        // Clipboard.SetText can raise COMException while another process holds the clipboard.
        try
        {
            // The clipboard text comes from the same card model, so it matches what is shown.
            Clipboard.SetText(CrashJournalPresentation.ToPlainText(card));
            ShowStatus(L("UI.CrashJournal.Copied"), isError: false);
        }
        catch (COMException)
        {
            // Presse-papiers verrouillé par une autre application : rien à faire.
        }
    }
}
