/*
 * Shows a recap of a finished game session: the report passed to SetReport is rendered at once,
 * then the card polls the performance test client's session list to find the stored session that
 * matches it. Polling stops once a match is found, after five attempts, or three minutes after the
 * session ended. Render rebuilds every visible part from the current fields and is called after
 * each state change and on a language change. Frame data is fetched only when the frame button
 * first opens the panel, then kept in _series. Results that arrive after an await are checked
 * against the current report key or session id, so a late answer for an earlier session is
 * dropped.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.App.Localization;
using Sentinel.App.PerformanceTest;
using Sentinel.Core.GameMode;
using Sentinel.Core.PerformanceTest;
using Sentinel.Core.Services;

namespace Sentinel.App;

/// <summary>
/// The whole session at a glance. Report in memory first, measurements once they arrive.
/// The Performance Test service owns the measurements; nothing here is persisted, so a restart or an
/// unreachable service simply leaves the report card standing on its own.
/// </summary>
public partial class SessionRecapCard : UserControl
{
    private static readonly Brush TextBrush = Frozen(200, 203, 213);
    private static readonly Brush MutedBrush = Frozen(144, 148, 163);
    private static readonly Brush HeaderBrush = Frozen(255, 177, 205);
    /// <summary>Tries to find the ended session while the service finishes storing it.</summary>
    private static readonly TimeSpan LookupInterval = TimeSpan.FromSeconds(4);
    /// <summary>How long after the end the service may still be answering; past this the report stands alone.</summary>
    private static readonly TimeSpan LookupWindow = TimeSpan.FromMinutes(3);
    /// <summary>
    /// The first attempt runs at once from SetReport and later ones run on timer ticks 4 s apart,
    /// so five attempts end about 16 s in unless the list calls are slow.
    /// </summary>
    private const int MaximumLookups = 5;

    private readonly SentinelPerformanceTestClient _client = new();
    private readonly System.Windows.Threading.DispatcherTimer _lookupTimer = new() { Interval = LookupInterval };

    private GameModeSessionReport? _report;
    /// <summary>
    /// Executable name plus end time in ticks identifies the shown report; repeated SetReport calls
    /// with the same key are ignored, and lookups that finish after the key has changed are
    /// discarded.
    /// </summary>
    private string? _reportKey;
    private PerformanceSessionSummary? _session;
    private IReadOnlyList<PerformanceSessionSummary> _previous = Array.Empty<PerformanceSessionSummary>();
    /// <summary>
    /// While true and no session has matched, Render puts a single loading line in the performance
    /// section.
    /// </summary>
    private bool _looking;
    private int _lookups;
    /// <summary>
    /// Guards against overlapping list calls when a tick fires while an earlier call is still
    /// awaiting.
    /// </summary>
    private bool _lookupRunning;
    private bool _framesOpen;
    private FrameSeries? _series;
    private bool _framesFailed;

    public SessionRecapCard()
    {
        InitializeComponent();
        _lookupTimer.Tick += async (_, _) => await LookupAsync();
        FrameGraph.HoverTextChanged += (_, text) => FrameHoverText.Text = text ?? string.Empty;
        Loaded += (_, _) =>
        {
            LocalizationService.Current.PropertyChanged += OnLanguageChanged;
            Render();
            // Unloaded stops the timer, so polling resumes here if the card is shown again while
            // still looking.
            if (_looking) { _lookupTimer.Start(); }
        };
        Unloaded += (_, _) =>
        {
            LocalizationService.Current.PropertyChanged -= OnLanguageChanged;
            _lookupTimer.Stop();
        };
    }

    /// <summary>
    /// Freezing makes the brush read-only, so one static instance can be shared by every TextBlock
    /// the card creates.
    /// </summary>
    private static Brush Frozen(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    private static string T(string key)
    {
        return LocalizationService.Current.Get(key);
    }

    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        // Queues Render on the card's dispatcher thread, whichever thread raised the change.
        _ = Dispatcher.InvokeAsync(Render);
    }

    /// <summary>Shows a newly ended session's report.</summary>
    public void SetReport(GameModeSessionReport? report)
    {
        // Invariant formatting keeps the key independent of the current culture.
        var key = report is null ? null : FormattableString.Invariant($"{report.ExecutableName}|{report.EndedAtUtc.Ticks}");
        // The same report, or null again, leaves the card and any running lookup untouched.
        if (key == _reportKey) { return; }

        _report = report;
        _reportKey = key;
        _session = null;
        _previous = Array.Empty<PerformanceSessionSummary>();
        _series = null;
        _framesOpen = false;
        _framesFailed = false;
        _lookups = 0;
        _lookupTimer.Stop();
        FrameGraph.SetSeries(null);
        // Only a session that ended less than three minutes ago shows the loading line; an older
        // report still gets the one lookup started below.
        _looking = report is not null && DateTime.UtcNow - report.EndedAtUtc < LookupWindow;
        Render();
        if (report is not null) { _ = LookupAsync(); }
    }

    private async Task LookupAsync()
    {
        var report = _report;
        if (report is null || _lookupRunning) { return; }

        var startedFor = _reportKey;
        _lookupRunning = true;
        try
        {
            var summaries = await _client.ListAsync();
            // SetReport replaced the report during the await, so this result belongs to the old
            // one and is dropped without counting as an attempt.
            if (startedFor != _reportKey) { return; }
            _lookups++;

            var match = summaries is null ? null : SessionRecapPresentation.FindAutomaticSession(report, summaries);
            // A match implies summaries was non-null; the second check only satisfies nullability.
            if (match is not null && summaries is not null)
            {
                _session = match;
                _previous = SessionRecapPresentation.PreviousSessions(match, summaries);
                _looking = false;
                _lookupTimer.Stop();
            }
            else if (_lookups >= MaximumLookups || DateTime.UtcNow - report.EndedAtUtc >= LookupWindow)
            {
                // Give up and let the report stand alone with whatever sections it has.
                _looking = false;
                _lookupTimer.Stop();
            }
            else
            {
                // Starting a running DispatcherTimer keeps it running; after the first immediate
                // attempt this is what begins the polling.
                _lookupTimer.Start();
            }

            Render();
        }
        finally
        {
            // Releases the guard even if ListAsync throws, so later ticks can try again.
            _lookupRunning = false;
        }
    }

    private async void Frame_Click(object sender, RoutedEventArgs eventArgs)
    {
        var session = _session;
        if (session is null) { return; }

        // Toggles the panel; the series is fetched only on an opening with nothing cached, so a
        // failed fetch (null series) is retried on the next opening.
        _framesOpen = !_framesOpen;
        if (_framesOpen && _series is null)
        {
            _framesFailed = false;
            // Renders before the await so the panel opens showing the loading text.
            Render();
            var series = await _client.GetFrameSeriesAsync(session.Id);
            // If SetReport cleared or replaced the session during the fetch, the series belongs to
            // another session and is dropped.
            if (_session?.Id != session.Id) { return; }
            _series = series;
            _framesFailed = series is null;
            FrameGraph.SetSeries(series);
        }

        Render();
    }

    private void Render()
    {
        var report = _report;
        if (report is null)
        {
            EmptyText.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            return;
        }

        var localization = LocalizationService.Current;
        var view = SessionRecapPresentation.Describe(report, _session, _previous, localization, CultureInfo.CurrentCulture);

        EmptyText.Visibility = Visibility.Collapsed;
        ContentPanel.Visibility = Visibility.Visible;
        GameText.Text = view.Title;
        WhenText.Text = view.When;

        SectionsPanel.Children.Clear();
        AddSection("UI.Recap.Section.Performance", _looking && _session is null ? new[] { localization.Get("UI.Recap.Loading") } : view.Performance);
        AddSection("UI.Recap.Section.Comparison", view.Comparison);
        AddSection("UI.Recap.Section.Hardware", view.Hardware);
        AddSection("UI.Recap.Section.Settings", view.Settings);

        var hasFrames = view.HasFrameData;
        FrameButton.Visibility = hasFrames ? Visibility.Visible : Visibility.Collapsed;
        FramePanel.Visibility = _framesOpen && hasFrames ? Visibility.Visible : Visibility.Collapsed;
        // Stats win when a series exists; otherwise a failed fetch shows the failure text and
        // anything else shows loading.
        FrameStatsText.Text = _series is not null
            ? PerformanceTestPresentation.DescribeFrameSeries(_series, localization, CultureInfo.CurrentCulture)
            : _framesFailed
                ? T("UI.PerfTest.Frametime.Failed")
                : T("UI.PerfTest.Frametime.Loading");
    }

    private void AddSection(string headerKey, IReadOnlyList<string> lines)
    {
        // An empty section adds no header at all.
        if (lines.Count == 0) { return; }

        // The first header has no top margin and each later one gets a 12-unit gap above it.
        SectionsPanel.Children.Add(new TextBlock
        {
            Text = T(headerKey),
            Foreground = HeaderBrush,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, SectionsPanel.Children.Count == 0 ? 0 : 12, 0, 3)
        });

        foreach (var line in lines)
        {
            SectionsPanel.Children.Add(new TextBlock
            {
                Text = line,
                Foreground = TextBrush,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }
    }
}
