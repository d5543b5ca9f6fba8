/*
 * Drives performance-test recording, listing, comparison, renaming, deletion and live FPS through
 * a real host and the app's client, with this test process reported as the game.
 * StartWithGameAsync starts the host and reports the game via game-detection.report. Recordings
 * must reach Recording before FinishRecordingAsync stops them. The expected statistics are
 * recomputed here from the stored capture.csv that CaptureFrames reads, and compared with what the
 * service reports. The last test seeds leftover folders and a live capture on disk before the host
 * starts, to check how they are recovered.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Sentinel.Core.PerformanceTest;
using Sentinel.Core.Services;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.PerformanceTest;

/// <summary>The performance-test jobs through the real host on a pipe of its own and the app's client.</summary>
public sealed class PerformanceTestServiceTests
{
    /// <summary>The game a test reports: this test process, running, as PresentMon needs it to capture frames.</summary>
    private static readonly (string Executable, int ProcessId) Game = (Process.GetCurrentProcess().ProcessName + ".exe", Environment.ProcessId);

    [Fact]
    public async Task Recorded_test_is_listed_with_statistics_from_its_capture()
    {
        await using var site = new ServiceTestSite();
        var client = await StartWithGameAsync(site);

        // The label " Before " is stored trimmed as "Before". The second start, made while
        // recording, is refused with already_recording.
        var started = await client.StartAsync(" Before ", null);
        var again = await client.StartAsync("other", null);
        var stopped = await FinishRecordingAsync(client);
        var session = Assert.Single((await client.ListAsync())!);
        var frames = CaptureFrames(site, session.Id);
        var sorted = frames.Order().ToArray();

        // Capture start-up can still be in progress when StartAsync answers, so either state is
        // accepted.
        Assert.Contains(started!.State, new[] { PerformanceTestState.Starting, PerformanceTestState.Recording });
        Assert.Equal("already_recording", again!.Code);
        Assert.Equal((PerformanceTestState.Ready, "finished", session.Id), (stopped.State, stopped.Code, stopped.LastSessionId));
        Assert.Equal(("Before", Game.Executable, Game.ProcessId, false, false), (session.Label, session.Application, session.ProcessId, session.Automatic, session.Truncated));
        Assert.True(session.Context.GameModeEnabled);
        var statistics = session.Statistics!;
        Assert.Equal(frames.Length, statistics.FrameCount);
        // Average fps is the frame count over the total time: for example, 100 frames summing to
        // 1000 ms give 100 × 1000 / 1000 = 100 fps.
        Assert.Equal(frames.Length * 1000 / frames.Sum(), statistics.AverageFps, tolerance: 1e-9);
        // P99 is the nearest-rank value. With 250 frames, ceil(0.99 × 250) = 248, so it is the
        // sorted frame at index 247.
        Assert.Equal(sorted[(int)Math.Ceiling(0.99 * sorted.Length) - 1], statistics.P99FrameTimeMs);
        // The 1 % low fps is the P99 frame time turned back into a rate.
        Assert.Equal(1000 / statistics.P99FrameTimeMs, statistics.Low1PercentFps, tolerance: 1e-9);
        Assert.Equal(frames.Sum() / 1000, session.DurationSeconds, tolerance: 1e-9);
    }

    [Fact]
    public async Task Two_tests_and_two_groups_compare_from_their_statistics()
    {
        await using var site = new ServiceTestSite();
        var client = await StartWithGameAsync(site);
        var ids = new List<string>();
        for (var run = 0; run < 3; run++)
        {
            ids.Add(await RecordAsync(client, $"run {run}"));
        }

        var sessions = (await client.ListAsync())!.ToDictionary(session => session.Id);
        var pair = (await client.CompareAsync(ids[0], ids[1]))!;
        var groups = (await client.CompareGroupsAsync([ids[0], ids[1]], [ids[2]]))!;

        var average = pair.Metrics.Single(metric => metric.Metric == "AverageFps");
        var (a, b) = (sessions[ids[0]].Statistics!.AverageFps, sessions[ids[1]].Statistics!.AverageFps);
        Assert.Equal((a, b), (average.Baseline, average.Candidate));
        // The delta is relative to the baseline: a = 100 fps and b = 110 fps give (110 − 100) /
        // 100 × 100 = 10 %.
        Assert.Equal((b - a) / a * 100, average.DeltaPercent, tolerance: 1e-9);
        Assert.True(average.CiLowPercent < average.DeltaPercent && average.DeltaPercent < average.CiHighPercent);
        // Short single captures are expected to give InsufficientEvidence, warning about too few
        // blocks and a short session. SingleRunGroup appears only in the group comparison.
        Assert.Equal(OverallVerdict.InsufficientEvidence, pair.Verdict);
        Assert.Contains(nameof(ComparisonWarning.TooFewBlocks), pair.Warnings);
        Assert.Contains(nameof(ComparisonWarning.ShortSession), pair.Warnings);
        Assert.DoesNotContain(nameof(ComparisonWarning.SingleRunGroup), pair.Warnings);
        Assert.Equal((2, 1), (groups.BaselineRuns, groups.CandidateRuns));
        // The two-run baseline group is compared on the mean of its runs' average fps.
        Assert.Equal((a + b) / 2, groups.Metrics[0].Baseline, tolerance: 1e-9);
        Assert.Equal(sessions[ids[2]].Statistics!.AverageFps, groups.Metrics[0].Candidate, tolerance: 1e-9);
        Assert.Contains(nameof(ComparisonWarning.SingleRunGroup), groups.Warnings);
        Assert.Contains(nameof(ComparisonWarning.FewRuns), groups.Warnings);
    }

    [Fact]
    public async Task Frame_series_holds_every_frame_of_the_capture()
    {
        await using var site = new ServiceTestSite();
        var client = await StartWithGameAsync(site);
        var id = await RecordAsync(client, null);

        var series = (await client.GetFrameSeriesAsync(id))!;
        var frames = CaptureFrames(site, id);

        // The series must hold every captured frame in capture order, not a resampled subset.
        Assert.Equal(frames, series.FrameTimesMs);
        Assert.Equal(frames.Max(), series.WorstMs);
        Assert.Equal(frames.Average(), series.MeanMs, tolerance: 1e-9);
        Assert.InRange(series.MedianMs, frames.Min(), series.P99Ms);
    }

    [Fact]
    public async Task Renamed_test_keeps_its_new_name_and_a_blank_one_clears_it()
    {
        await using var site = new ServiceTestSite();
        var client = await StartWithGameAsync(site);
        var id = await RecordAsync(client, "first");

        // The new name is trimmed. A blank name then clears the label to null, while the
        // statistics stay unchanged.
        Assert.True(await client.RenameAsync(id, "  After driver update "));
        var renamed = Assert.Single((await client.ListAsync())!);
        Assert.True(await client.RenameAsync(id, " "));
        var cleared = Assert.Single((await client.ListAsync())!);

        Assert.Equal("After driver update", renamed.Label);
        Assert.Null(cleared.Label);
        Assert.Equal(renamed.Statistics, cleared.Statistics);
    }

    [Fact]
    public async Task Deleted_test_leaves_the_list_and_the_disk()
    {
        await using var site = new ServiceTestSite();
        var client = await StartWithGameAsync(site);
        var id = await RecordAsync(client, null);

        Assert.True(await client.DeleteAsync(id));

        Assert.Empty((await client.ListAsync())!);
        // Deletion removes the session's folder under PerformanceTests. A second delete of the
        // same id returns false.
        Assert.False(Directory.Exists(Path.Combine(site.DataDirectory, "PerformanceTests", id)));
        Assert.False(await client.DeleteAsync(id));
    }

    [Fact]
    public async Task Detected_game_is_recorded_by_itself_when_auto_record_is_on()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var client = new SentinelPerformanceTestClient(site.Options.PipeName);
        // With no argument the call only reads the setting, which is off on a new site. Passing
        // true turns it on and returns the new value.
        Assert.False(await client.AutoRecordAsync());
        Assert.True(await client.AutoRecordAsync(true));

        await ReportGameAsync(site, active: true);
        await WaitAsync(async () => (await client.GetLiveFpsAsync())?.Code == "running");
        // Lets the live capture gather frames before the game is reported as ended, which is what
        // triggers the automatic save.
        await Task.Delay(300);
        await ReportGameAsync(site, active: false);
        PerformanceSessionSummary? session = null;
        await WaitAsync(async () => (session = (await client.ListAsync())?.SingleOrDefault()) is not null);
        var frames = CaptureFrames(site, session!.Id);

        Assert.True(await client.AutoRecordAsync());
        Assert.Equal((Game.Executable, Game.ProcessId, true, false), (session.Application, session.ProcessId, session.Automatic, session.Truncated));
        Assert.Equal(frames.Length * 1000 / frames.Sum(), session.Statistics!.AverageFps, tolerance: 1e-9);
        Assert.Equal(session.Id, (await client.GetStatusAsync())!.LastSessionId);
        // Once the automatic session is saved, no files remain in the live folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(site.DataDirectory, "PerformanceTests", "live")));
    }

    [Fact]
    public async Task Live_fps_runs_during_the_game_and_keeps_nothing_without_auto_record()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var client = new SentinelPerformanceTestClient(site.Options.PipeName);
        var before = await client.GetLiveFpsAsync();

        await ReportGameAsync(site, active: true);
        LiveFpsStatus? running = null;
        await WaitAsync(async () => (running = await client.GetLiveFpsAsync())?.Code == "running");
        await ReportGameAsync(site, active: false);
        await WaitAsync(async () => (await client.GetLiveFpsAsync())?.Code == "off");

        Assert.Equal("off", before!.Code);
        Assert.Equal(Game.Executable, running!.Application);
        // Only a wide range is checked for live fps, since it depends on this process's present
        // rate. The frame time must equal 1000 / fps.
        Assert.InRange(running.Fps!.Value, 40, 200);
        Assert.Equal(1000 / running.Fps.Value, running.FrameTimeMs!.Value, tolerance: 1e-9);
        Assert.True(running.Low1PercentFps <= running.Fps * 1.1);
        Assert.Empty((await client.ListAsync())!);
    }

    [Fact]
    public async Task A_test_of_a_program_that_is_not_running_records_no_frames()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var client = new SentinelPerformanceTestClient(site.Options.PipeName);

        // A start for a program that is not running is accepted and stays in Starting. Stopping
        // then reports no_frames and stores nothing.
        var started = await client.StartAsync("absent", "notrunning.exe");
        await Task.Delay(500);
        var stopped = await client.StopAsync();

        Assert.Equal(PerformanceTestState.Starting, started!.State);
        Assert.Equal("no_frames", stopped!.Code);
        Assert.Empty((await client.ListAsync())!);
    }

    [Fact]
    public async Task Refusals_name_what_is_missing()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var client = new SentinelPerformanceTestClient(site.Options.PipeName);

        var idle = await client.GetStatusAsync();
        var noGame = await client.StartAsync("x", null);
        var notRecording = await client.StopAsync();
        // A full path instead of an executable name is refused as invalid_game.
        var invalid = await client.StartAsync("x", @"C:\Games\game.exe");

        Assert.Equal((PerformanceTestState.Idle, "no_game_detected"), (idle!.State, idle.Code));
        Assert.Equal("no_game_detected", noGame!.Code);
        Assert.Equal("not_recording", notRecording!.Code);
        Assert.Equal("invalid_game", invalid!.Code);
        // Unknown ids give null for comparisons. A path-like id such as "../data" gives null for
        // the frame series as well.
        Assert.Null(await client.CompareAsync("20240101-000000-unknown1", "20240101-000000-unknown2"));
        Assert.Null(await client.CompareGroupsAsync(["20240101-000000-unknown1"], []));
        Assert.Null(await client.GetFrameSeriesAsync("../data"));
        Assert.False(await client.RenameAsync("20240101-000000-unknown1", "name"));
    }

    [Fact]
    public async Task Interrupted_recordings_are_kept_as_truncated_at_the_next_start()
    {
        await using var site = new ServiceTestSite();
        var store = Path.Combine(site.DataDirectory, "PerformanceTests");
        var started = new DateTime(2024, 5, 1, 20, 0, 0, DateTimeKind.Utc);
        // Only Old.exe rows with a numeric msBetweenPresents count: 10, 20 and 10. The dwm.exe
        // row, the NA row and the cut-off last line are skipped. That gives 3 frames over 40 ms,
        // so 3000 / 40 = 75 fps, and P99 is sorted index ceil(2.97) − 1 = 2, which is 20 ms.
        WriteLeftover(store, "20240501-200000-aaaaaaaa", "Old.exe", 77, started,
            "Application,ProcessID,SwapChainAddress,Runtime,SyncInterval,PresentFlags,AllowsTearing,PresentMode,Dropped,TimeInSeconds,msInPresentAPI,msBetweenPresents,msBetweenDisplayChange",
            "Old.exe,77,0x1,DXGI,0,0,1,Hardware: Independent Flip,0,0.010,0.1,10.0,10.0",
            "dwm.exe,1000,0x2,DXGI,1,0,0,Composed: Flip,0,0.012,0.1,16.6,16.6",
            "Old.exe,77,0x1,DXGI,0,0,1,Hardware: Independent Flip,0,0.030,0.1,20.0,NA",
            "Old.exe,77,0x1,DXGI,0,0,1,Hardware: Independent Flip,0,0.040,0.1,NA,NA",
            "Old.exe,77,0x1,DXGI,0,0,1,Hardware: Independent Flip,0,0.050,0.1,10.0,10.0",
            "Old.exe,77,0x1,DXG");
        // A capture with only a header holds no frames, so this leftover folder is removed rather
        // than listed.
        WriteLeftover(store, "20240501-210000-bbbbbbbb", "Empty.exe", 78, started.AddHours(1), "Application,ProcessID,MsBetweenPresents");
        var live = Path.Combine(store, "live", "live-20240501-220000-000.csv");
        WriteCapture(live, "Application,ProcessID,MsBetweenPresents", "Live.exe,90,25", "Live.exe,90,15");
        // The sidecar JSON next to the live CSV describes the game the live capture belongs to.
        // Its frames of 25 and 15 ms give 2 frames over 40 ms, which is 50 fps.
        File.WriteAllText(Path.ChangeExtension(live, ".json"), JsonSerializer.Serialize(
            new LiveSessionCapture("Live.exe", 90, started.AddHours(2), started.AddHours(2), live, new PerformanceTestContext(true, true, 90), false)));
        // Auto-record is already on, and the recovered live capture comes back marked Automatic.
        File.WriteAllText(Path.Combine(store, "auto-record.json"), """{"Enabled":true}""");

        await site.StartHostAsync();
        var sessions = (await new SentinelPerformanceTestClient(site.Options.PipeName).ListAsync())!;

        // The live capture started two hours after Old.exe and comes first in the list.
        Assert.Equal(["Live.exe", "Old.exe"], sessions.Select(session => session.Application));
        Assert.All(sessions, session => Assert.True(session.Truncated));
        var old = sessions[1].Statistics!;
        Assert.Equal((3, 3000 / 40.0, 20.0), (old.FrameCount, old.AverageFps, old.P99FrameTimeMs));
        Assert.Equal((2, 50.0, true), (sessions[0].Statistics!.FrameCount, sessions[0].Statistics!.AverageFps, sessions[0].Automatic));
        Assert.False(Directory.Exists(Path.Combine(store, "20240501-210000-bbbbbbbb")));
        Assert.Empty(Directory.GetFiles(Path.Combine(store, "live")));
    }

    /// <summary>
    /// Writes a capture and a summary without statistics into a session folder, as an interrupted
    /// recording would leave them.
    /// </summary>
    private static void WriteLeftover(string store, string id, string application, int processId, DateTime startedUtc, params string[] capture)
    {
        var folder = Path.Combine(store, id);
        WriteCapture(Path.Combine(folder, "capture.csv"), capture);
        File.WriteAllText(Path.Combine(folder, "recording.json"), JsonSerializer.Serialize(
            new PerformanceSessionSummary { Id = id, Application = application, ProcessId = processId, StartedUtc = startedUtc }));
    }

    private static void WriteCapture(string path, params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Lines are joined with CRLF and end with a final line break.
        File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
    }

    /// <summary>Starts the host, reports the game running, and gives the app's client to it.</summary>
    private static async Task<SentinelPerformanceTestClient> StartWithGameAsync(ServiceTestSite site)
    {
        await site.StartHostAsync();
        await ReportGameAsync(site, active: true);
        return new SentinelPerformanceTestClient(site.Options.PipeName);
    }

    private static async Task<string> RecordAsync(SentinelPerformanceTestClient client, string? label)
    {
        await client.StartAsync(label, null);
        return (await FinishRecordingAsync(client)).LastSessionId!;
    }

    /// <summary>
    /// Reports this process as the active or ended game through the host's game-detection command.
    /// </summary>
    private static Task ReportGameAsync(ServiceTestSite site, bool active) =>
        site.GetAsync<JsonElement>("game-detection.report", new { active, processId = Game.ProcessId, executableName = Game.Executable, displayName = "Bench" });

    /// <summary>Waits for the capture to hold frames, lets it run a little, and stops it.</summary>
    private static async Task<PerformanceTestStatus> FinishRecordingAsync(SentinelPerformanceTestClient client)
    {
        // Stops only after the state reaches Recording, then waits 300 ms so the capture holds
        // frames; stopping earlier could yield no frames.
        await WaitAsync(async () => (await client.GetStatusAsync())?.State == PerformanceTestState.Recording);
        await Task.Delay(300);
        return (await client.StopAsync())!;
    }

    /// <summary>
    /// Re-evaluates condition every 50 ms and fails the test if it is still false after 10 seconds.
    /// </summary>
    private static async Task WaitAsync(Func<Task<bool>> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!await condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "The expected state was not reached.");
            await Task.Delay(50);
        }
    }

    /// <summary>The frame times of a stored capture, read from its CSV here.</summary>
    private static double[] CaptureFrames(ServiceTestSite site, string id)
    {
        var lines = File.ReadAllLines(Path.Combine(site.DataDirectory, "PerformanceTests", id, "capture.csv"));
        // The frame column is found by its header name, and each line is split on plain commas.
        var column = Array.IndexOf(lines[0].Split(','), "MsBetweenPresents");
        return lines.Skip(1).Select(line => double.Parse(line.Split(',')[column], CultureInfo.InvariantCulture)).ToArray();
    }
}
