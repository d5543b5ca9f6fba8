/*
 * Checks the app's presentation helpers, which turn core records (crash journal entries, health
 * reports, calibration results, automation rules, performance comparisons, live FPS status, game
 * sessions, driver restart reports and collection errors) into display text. Each helper is called
 * the way a page would call it: with the localizer's Get and Format passed as delegates, or with
 * the localizer itself, plus an English culture. Every test builds its input in memory, except the
 * health report test, which writes samples to a SQLite history file in a temporary folder and
 * deletes the folder afterwards. The expected strings are English translations, so a changed
 * resource text fails these asserts just as a changed helper does.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Sentinel.App;
using Sentinel.App.Drivers;
using Sentinel.App.Localization;
using Sentinel.App.PerformanceTest;
using Sentinel.Core.Automation;
using Sentinel.Core.CrashJournal;
using Sentinel.Core.Drivers;
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware.Profiles;
using Sentinel.Core.HealthReport;
using Sentinel.Core.Monitoring;
using Sentinel.Core.PerformanceLab;
using Sentinel.Core.PerformanceTest;
using Sentinel.Tests.PerformanceTest;

namespace Sentinel.Tests.App;

/// <summary>The app's presentation classes (002, WPF-free) with its own localizer, as the pages call them.</summary>
public sealed class PresentationTests
{
    /// <summary>
    /// Shared by every test. The asserted texts are English, so they hold only while this localizer
    /// resolves keys in English; the English culture passed alongside fixes only number and date
    /// formatting.
    /// </summary>
    private static readonly LocalizationService Loc = LocalizationService.Current;
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");

    /// <summary>
    /// L and LF adapt the localizer to the delegate shapes the builders take: a key to its text,
    /// and a key with arguments to its formatted text.
    /// </summary>
    private static string L(string key) => Loc.Get(key);

    private static string LF(string key, object[] arguments) => Loc.Format(key, arguments);

    [Fact]
    public void A_crash_card_names_the_stop_code_and_its_area_and_keeps_the_analysis_locked_without_the_licence()
    {
        var restart = new DateTime(2026, 5, 3, 8, 0, 0, DateTimeKind.Utc);
        // The assert below requires the card to name 0x1A as MEMORY_MANAGEMENT. With the analysis
        // locked, the telemetry and the WHEA signal must not produce an analysis title.
        var crash = new UnexpectedShutdownRecord("c1", UnexpectedShutdownKind.Crash, null, restart, 0x1A, @"C:\Windows\MEMORY.DMP", null,
            new ShutdownTelemetry(restart.AddMinutes(-1), 50, 91, null, null, 40, 95, null), [new CrashSignal(restart.AddMinutes(-2), CrashSignalKind.Whea, "WHEA-Logger 19")]);

        var card = CrashJournalPresentation.Build(new CrashJournalEntry(crash, AnalysisLocked: true), L, LF, English);
        // The same record, turned into a freeze with no stop code: 125 silent seconds are 2 min 5
        // s, as the last fact line expects.
        var freeze = CrashJournalPresentation.Build(
            new CrashJournalEntry(crash with { Kind = UnexpectedShutdownKind.Freeze, BugCheckCode = 0, SilenceSeconds = 125 }, AnalysisLocked: true), L, LF, English);

        Assert.Equal("Crash (blue screen) — 0x1A", card.Headline);
        // The restart line is built with the same local-time conversion and "G" pattern the card
        // uses, so this assert holds in any machine time zone.
        Assert.Equal(
            ["Restarted: " + restart.ToLocalTime().ToString("G", English), "Stop code: MEMORY_MANAGEMENT (0x1A)",
             "Usually points to the memory (RAM) or a driver corrupting it.", @"Memory dump: C:\Windows\MEMORY.DMP"],
            card.Facts.Select(line => line.Text));
        Assert.True(card.Locked);
        Assert.Null(card.AnalysisTitle);
        // The locked notice follows Environment.NewLine, so the plain text uses the platform's
        // line ending.
        Assert.EndsWith(Environment.NewLine + "- The detailed analysis is reserved for Sentinel Pro.", CrashJournalPresentation.ToPlainText(card));
        Assert.Equal("The PC stopped responding for 2 min 5 s before it went down, without a stop code.", freeze.Facts[^1].Text);
    }

    [Fact]
    public async Task The_exported_health_report_shows_the_free_week_for_a_month_asked_with_its_chart_and_days()
    {
        var folder = Directory.CreateTempSubdirectory("sentinel-health-");
        try
        {
            var history = new SentinelHistoryStore(Path.Combine(folder.FullName, "sentinel-history.db"));
            var now = DateTime.UtcNow;
            // Half an hour at 10:00 on each of two days in a row.
            history.AddSamples([.. new[] { -3, -2 }.SelectMany(day => Enumerable.Range(0, 60).Select(step => new MonitoringSample
            {
                Timestamp = now.Date.AddDays(day).AddHours(10).AddSeconds(30 * step),
                CpuTemperatureC = 70 + step % 10,
                GpuTemperatureC = 60,
                CpuLoadPercent = 50,
                MemoryLoadPercent = 40
            }))]);
            // No extra items, and Pro is refused. A request for 30 days must therefore fall back
            // to the free 7-day range, which still covers the sample days three and two days back.
            var reports = new HealthReportService(history, () => [], proAllowed: () => false);
            var result = await reports.GetAsync(30, default);
            // GetAsync can answer before the report is built (Ready false). It is called again,
            // without delay, up to 20 more times until Ready.
            for (var attempt = 0; attempt < 20 && !result.Ready; attempt++) result = await reports.GetAsync(30, default);

            var html = HealthReportHtml.Build(result.Report!, Loc.ActiveLanguage, L, LF, English, TimeZoneInfo.Utc);

            Assert.Contains("<p class=\"muted\">Last 7 days &#183; ", html);
            Assert.Contains("<p class=\"warning\">Sentinel Free shows the last 7 days. Sentinel Pro unlocks 30 and 90 days.</p>", html);
            Assert.Contains("<polyline class=\"line cpu\"", html);
            // Two table rows: one for each of the two sampled days.
            Assert.Equal(2, Regex.Count(html, "<tr><td>"));
            // No text may come out in the bracketed "[UI." form.
            Assert.DoesNotContain("[UI.", html);
        }
        finally
        {
            // Closes pooled SQLite connections so that the database file is no longer held open
            // when the folder is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public void Auto_calibration_progress_only_moves_forward_and_its_result_lists_the_validated_offsets_GameBoost_then_shows()
    {
        // A memory offset of 0 must read as "no additional setting validated" rather than as +0
        // MHz.
        var body = AutoCalibrationPresentation.AutoCalibrationResultBody(AutoCalibrationPresentation.SentinelUiLanguage.English, 75, 0);
        var validated = new GpuTuningDefinition { CoreClockOffsetMhz = 75, MemoryClockOffsetMhz = 0 };

        Assert.Equal(37.5, AutoCalibrationPresentation.SearchProgressPercent(false, PerformanceLabCandidateControl.CoreOffsetMhz, 100, 0));
        // The earlier 40 is kept when the new value, 37.5, is lower, so the progress never moves
        // back.
        Assert.Equal(40, AutoCalibrationPresentation.MonotonicProgressPercent(40, 37.5));
        // Hours past 24 stay as hours (25) instead of rolling over into days.
        Assert.Equal("Elapsed time: 25:03:07", AutoCalibrationPresentation.ElapsedTimeLabel(new TimeSpan(25, 3, 7)));
        Assert.Contains("\n\nGPU Core: +75 MHz\nGPU Memory: no additional setting validated\n\n", body);
        // The zero memory offset is left out of the line.
        Assert.Equal("GPU Core +75 MHz", GameBoostTuningPresentation.FormatLines(validated));
        // A power limit of 90 with a zero memory offset does not count as a validated value.
        Assert.False(GameBoostTuningPresentation.HasAnyValidatedValue(new GpuTuningDefinition { PowerLimitPercent = 90, MemoryClockOffsetMhz = 0 }));
    }

    [Fact]
    public void An_automation_rule_reads_as_one_sentence_and_times_are_typed_as_HH_MM()
    {
        var silent = Guid.NewGuid();
        // The time window holds minutes after midnight: 22*60 = 1320 and 7*60 = 420 are read as
        // 22:00 and 07:00, a window that crosses midnight.
        var rule = new AutomationRule(Guid.NewGuid(), "Hot", true,
            [
                new(AutomationConditionKind.AboveFor, AutomationMetric.CpuTemperature, AutomationComparison.Above, 85, 30, null, 0, 0),
                new(AutomationConditionKind.TimeWindow, AutomationMetric.CpuLoad, AutomationComparison.Above, 0, 0, null, 22 * 60, 7 * 60)
            ],
            [new(AutomationActionKind.ApplyFanProfile, silent, null), new(AutomationActionKind.Alert, null, "hot")]);

        // The fan profile is named through the id-to-name dictionary, so "Silent" comes from there
        // and not from the rule.
        Assert.Equal("When CPU temperature above 85°C for 30 s · between 22:00 and 07:00 → switch to the fan profile \"Silent\" · show an alert",
            AutomationPresentation.DescribeRule(rule, new Dictionary<Guid, string> { [silent] = "Silent" }, L, LF));
        // Hours may have one digit: 9*60 + 5 = 545.
        Assert.True(AutomationPresentation.TryParseMinutes("9:05", out var minutes) && minutes == 545);
        // Minutes must have two digits.
        Assert.False(AutomationPresentation.TryParseMinutes("9:5", out _));
    }

    [Fact]
    public void A_comparison_reads_as_its_verdict_and_metric_lines_and_a_short_one_asks_for_a_longer_recording()
    {
        // The two comparisons differ only in the second argument of Run, 120 against 5, and only
        // the second must produce the too-little-data warning.
        var faster = PerformanceComparer.Compare([PerformanceComparerTests.Run(10, 120, 1)], [PerformanceComparerTests.Run(9, 120, 2)]);
        var tooShort = PerformanceComparer.Compare([PerformanceComparerTests.Run(10, 5, 1)], [PerformanceComparerTests.Run(9, 5, 2)]);

        var view = PerformanceTestPresentation.DescribeResult(faster, Loc, English);
        var shortView = PerformanceTestPresentation.DescribeResult(tooShort, Loc, English);

        Assert.Equal(("B is faster", PerformanceResultTone.Good), (view.Headline, view.Tone));
        Assert.Equal(["Average FPS", "1% low FPS", "0.1% low FPS"], view.MetricLines.Select(line => line[..line.IndexOf(':')]));
        // Only the integer parts and the +11 difference are fixed; the decimals and the bounds of
        // the range may vary.
        Assert.Matches(@"^Average FPS: 100\.\d → 111\.\d FPS \(\+11\.\d, range \+\d+\.\d to \+\d+\.\d\) · faster$", view.MetricLines[0]);
        Assert.Equal("A change counts only above 2%, at 95% confidence.", view.Footnote);
        // The minute count is taken from RecommendedMinutes itself, so this checks the wording and
        // not the number.
        Assert.Contains($"Too little data: record for at least {PerformanceTestPresentation.RecommendedMinutes(tooShort)} minutes.", shortView.Warnings);
    }

    [Fact]
    public void The_live_fps_card_shows_a_measured_rate_and_never_a_missing_one()
    {
        // 143.6 FPS is shown rounded to 144, the 1% low 98.2 as 98, and 6.96 ms as 7.0 ms.
        Assert.Equal(new LiveFpsCardState("144", "1% low 98 FPS", "7.0 ms per frame", "game.exe", LiveFpsTone.Good),
            LiveFpsPresentation.Describe(new LiveFpsStatus("running", "game.exe", 143.6, 98.2, 6.96), Loc, English));
        // A NaN rate shows "--" and a waiting text, never a number.
        Assert.Equal(new LiveFpsCardState("--", "Waiting for frames…", null, "game.exe", LiveFpsTone.Muted),
            LiveFpsPresentation.Describe(new LiveFpsStatus("running", "game.exe", double.NaN, null, null), Loc, English));
        // A null status means the service gave no answer: warning tone and no process name.
        Assert.Equal(new LiveFpsCardState("--", "Sentinel service not responding", null, null, LiveFpsTone.Warning),
            LiveFpsPresentation.Describe(null, Loc, English));
    }

    [Fact]
    public void A_session_recap_finds_the_automatic_run_of_the_game_and_places_it_among_the_earlier_ones()
    {
        var start = new DateTime(2026, 5, 3, 20, 0, 0, DateTimeKind.Utc);
        var report = new GameModeSessionReport { ExecutableName = "game.exe", DisplayName = "The Game", StartedAtUtc = start, EndedAtUtc = start.AddMinutes(30), FanBoostAllowed = true };
        // Each run is automatic and for game.exe, with the 1% low at 0.7 and the 0.1% low at 0.5
        // of its average FPS; for 100 FPS that gives the 70.0 and 50.0 asserted below.
        PerformanceSessionSummary Run(string id, DateTime at, double fps) => new()
        {
            Id = id, Application = "game.exe", StartedUtc = at, Automatic = true, Statistics = new(fps, fps * 0.7, fps * 0.5, 1000 / (fps * 0.7), 2, 1.5, 1000)
        };
        // A manual run and another game's run fall inside the session, as does "this", three
        // minutes after the start. Runs a, b and c lie one to three days earlier.
        PerformanceSessionSummary[] sessions =
        [
            Run("manual", start.AddMinutes(1), 70) with { Automatic = false }, Run("other", start.AddMinutes(2), 50) with { Application = "other.exe" },
            Run("this", start.AddMinutes(3), 100), Run("a", start.AddDays(-1), 90), Run("b", start.AddDays(-2), 110), Run("c", start.AddDays(-3), 95),
        ];

        var session = SessionRecapPresentation.FindAutomaticSession(report, sessions)!;
        // The earlier runs come newest first. Their averages 90, 110 and 95 give the range 90 to
        // 110 and the median 95, and 100 lies within that range.
        var previous = SessionRecapPresentation.PreviousSessions(session, sessions);
        var view = SessionRecapPresentation.Describe(report, session, previous, Loc, English);

        Assert.Equal("this", session.Id);
        Assert.Equal(["a", "b", "c"], previous.Select(run => run.Id));
        Assert.Equal("The Game", view.Title);
        Assert.Equal("100.0 FPS avg · 70.0 FPS 1% low · 50.0 FPS 0.1% low", view.Performance[0]);
        Assert.Equal(["Your last 3 runs: 90.0 to 110.0 FPS avg (median 95.0)", "This session is within the range of your earlier runs.",
            "Runs of the same game usually vary by about 3%."], view.Comparison);
        Assert.Equal(["No hardware reading for this session."], view.Hardware);
        Assert.Equal(["Game Mode turned on manually", "Hardware GameBoost not allowed"], view.Settings);
    }

    [Fact]
    public void The_check_after_a_driver_restart_says_which_drivers_took_their_new_version()
    {
        var waiting = new PendingRebootItem("k", "Audio", default, null, [], "6.0.1", "6.0.2", DateTime.UtcNow);
        // Each entry gives the expected version, then the one found. Audio expected 6.0.2 but
        // found 6.0.1, so it is the line reported as not applied.
        var report = new PostRebootReport(DateTime.UtcNow,
            [new("GPU", "32.0.1", "32.0.1", PostRebootOutcome.Applied), new("Audio", "6.0.2", "6.0.1", PostRebootOutcome.NotApplied)]);

        var card = DriversRebootPresentation.DescribeRebootCard([waiting], Loc);
        var view = DriversRebootPresentation.DescribeReport(report, Loc);

        Assert.Equal(("1 driver(s) will be in place after the next restart.", "Audio → 6.0.2"), (card.Text, Assert.Single(card.Items)));
        // One driver of two not in place gives the warning tone.
        Assert.Equal(("1 of 2 drivers are in place.", OperationTone.Warning), (view.Summary, view.Tone));
        Assert.Equal(["GPU: version 32.0.1 in place", "Audio: still version 6.0.1, expected 6.0.2"], view.Lines.Select(line => line.Text));
    }

    [Fact]
    public void A_collection_error_reads_as_the_monitoring_part_that_is_unavailable()
    {
        // Different monitoring parts must read differently.
        Assert.NotEqual(HardwareCollectionErrorPresentation.FriendlyMessage("SystemMonitor"), HardwareCollectionErrorPresentation.FriendlyMessage("HistoryStore"));
        // A lower-case spelling gets the same message as an unknown name.
        Assert.Equal(HardwareCollectionErrorPresentation.FriendlyMessage("Unknown"), HardwareCollectionErrorPresentation.FriendlyMessage("systemmonitor"));
        // A known part must resolve to text, not to a bracketed key.
        Assert.DoesNotContain("[", HardwareCollectionErrorPresentation.FriendlyMessage("StorageMonitor"));
    }
}
