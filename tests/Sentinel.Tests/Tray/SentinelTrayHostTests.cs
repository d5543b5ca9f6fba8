/*
 * Tests the tray's controller and game-detection watcher against an in-process server on a fixed
 * pipe name. The server lambdas keep their state in captured locals, so a set command changes what
 * later get commands return. The controller tests cover the tooltip text, toggles that send the
 * opposite of the current state, and failure when nothing answers. The watcher tests use the test
 * process's own executable as a running game and check that a game is matched by its full path,
 * not by its file name alone.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Sentinel.Core.Alerts;
using Sentinel.Core.GameLibrary;
using Sentinel.Core.GameMode;
using Sentinel.Core.Ipc;
using Sentinel.Core.Models;
using Sentinel.Core.Runtime;
using Sentinel.Tray;

namespace Sentinel.Tests.Tray;

/// <summary>The tray host's work without its WinForms controls: the menu state and the game-detection watcher.</summary>
[Collection(ProductionPipe.Name)]
public sealed class SentinelTrayHostTests
{
    /// <summary>
    /// Every test here serves this same fixed name, which is why the class joins the ProductionPipe
    /// collection.
    /// </summary>
    private const string Pipe = "EldeVo.Sentinel.v1";

    private sealed record EnabledPayload(bool Enabled);

    /// <summary>
    /// Reports are read into this record, whose value equality lets whole reports be compared at
    /// the end.
    /// </summary>
    private sealed record GameReport(bool Active, int ProcessId, string? ExecutableName, string? DisplayName);

    [Fact]
    public async Task Menu_state_follows_the_service_and_switches_send_the_opposite()
    {
        var gameMode = true;
        var automation = false;
        var snapshotReady = true;
        // The set branches assign the captured gameMode and automation inside the reply, so the
        // next get sees the new value.
        await using var server = await TestPipe.StartAsync(Pipe, request => request.Command switch
        {
            "game-mode.get" => IpcResponse.Ok(new GameModePolicy { IsEnabled = gameMode }),
            "game-mode.set" => IpcResponse.Ok(new GameModePolicy { IsEnabled = gameMode = request.ReadPayload<EnabledPayload>()!.Enabled }),
            "game-mode-automation.get" => IpcResponse.Ok(new GameModeAutomationStatus { Enabled = automation }),
            "game-mode-automation.set" => IpcResponse.Ok(new GameModeAutomationStatus { Enabled = automation = request.ReadPayload<EnabledPayload>()!.Enabled }),
            "runtime.get" when snapshotReady => IpcResponse.Ok(new SentinelRuntimeSnapshot
            {
                System = new SystemSnapshot { CpuLoadPercent = 45.4, CpuTemperatureC = 62.6, MemoryLoadPercent = 60 },
                ActiveAlerts = [new SentinelAlert { Severity = AlertSeverity.Warning, Message = "Chaud" }]
            }),
            "runtime.get" => IpcResponse.Fail("snapshot_unavailable", "Aucune mesure."),
            _ => IpcResponse.Fail("unknown_command", request.Command)
        });
        var controller = new SentinelTrayController(new SentinelTrayServiceClient());

        var state = await controller.RefreshAsync();
        Assert.Equal((true, true, false), (state.ServiceAvailable, state.GameModeEnabled, state.AutomationEnabled));
        // The tooltip rounds 45.4 to "45 %" and 62.6 to "63 °C", and counts the one alert.
        Assert.Equal(["EldeVo Sentinel", "CPU 45 % · 63 °C", "Memory 60 %", "Active alerts: 1"], state.ToolTip.Split(Environment.NewLine));

        // Game mode was on, so the toggle sends false; the server's captured flag confirms it.
        state = await controller.ToggleGameModeAsync();
        Assert.False(state.GameModeEnabled);
        Assert.False(gameMode);
        state = await controller.ToggleAutomationAsync();
        Assert.True(state.AutomationEnabled);
        Assert.True(automation);

        // runtime.get now fails with snapshot_unavailable; the service still counts as available,
        // and the tooltip shows it is waiting for a reading.
        snapshotReady = false;
        state = await controller.RefreshAsync();
        Assert.True(state.ServiceAvailable);
        Assert.Equal("EldeVo Sentinel" + Environment.NewLine + "Waiting for the first reading", state.ToolTip);
    }

    [Fact]
    public async Task A_silent_service_greys_the_menu_and_switches_fail_with_its_code()
    {
        // No server is started, so every request goes unanswered.
        var controller = new SentinelTrayController(new SentinelTrayServiceClient());

        var state = await controller.RefreshAsync();

        Assert.False(state.ServiceAvailable);
        Assert.Contains("The Sentinel service is not responding", state.ToolTip);
        // The toggle throws with the code service_unavailable, and the controller's state keeps
        // GameModeEnabled false.
        var failure = await Assert.ThrowsAsync<SentinelTrayServiceException>(controller.ToggleGameModeAsync);
        Assert.Equal("service_unavailable", failure.Code);
        Assert.False(controller.State.GameModeEnabled);
    }

    [Fact]
    public async Task Running_library_game_is_reported_once_and_its_end_on_stop()
    {
        // The test process's own executable serves as the game, so a matching process is running.
        var executable = Environment.ProcessPath!;
        var reports = new ConcurrentQueue<GameReport>();
        // The first entry shares only the file name, in a folder that does not exist; only the
        // second points at the real folder.
        InstalledGame[] games =
        [
            new("other", "Same name elsewhere", "Steam", "1", "/nowhere", Path.Combine("/nowhere", Path.GetFileName(executable))),
            new("test", "Test Game", "Steam", "2", Path.GetDirectoryName(executable)!, Path.GetFileName(executable))
        ];
        await using var server = await TestPipe.StartAsync(Pipe, request =>
        {
            switch (request.Command)
            {
                case GameLibraryCommands.Get:
                    return IpcResponse.Ok(new GameLibrarySnapshot(games, DateTimeOffset.UtcNow, []));
                case "game-detection.report":
                    var report = request.ReadPayload<GameReport>()!;
                    reports.Enqueue(report);
                    return IpcResponse.Ok(new DetectedGameSessionResult { Active = report.Active, ProcessId = report.ProcessId });
                default:
                    return IpcResponse.Fail("unknown_command", request.Command);
            }
        });
        var watcher = new SentinelGameDetectionWatcher(new SentinelTrayServiceClient());

        // Two scans of the same running game must give a single start report; Stop adds the end
        // report, for two in all.
        await watcher.ScanOnceAsync();
        await watcher.ScanOnceAsync();
        watcher.Stop();

        var sent = reports.ToArray();
        Assert.Equal(2, sent.Length);
        Assert.Equal(new GameReport(true, sent[0].ProcessId, Path.GetFileName(executable), "Test Game"), sent[0]);
        // The end report repeats the start report with Active set to false.
        Assert.Equal(sent[0] with { Active = false }, sent[1]);
        // The reported process id must belong to the executable the library entry points at.
        using var game = Process.GetProcessById(sent[0].ProcessId);
        Assert.Equal(executable, game.MainModule!.FileName);
    }

    [Fact]
    public async Task A_game_only_named_like_a_running_process_is_not_reported()
    {
        var executable = Environment.ProcessPath!;
        var reported = false;
        // Every request gets a library snapshot, and the flag records whether any report command
        // arrived.
        await using var server = await TestPipe.StartAsync(Pipe, request =>
        {
            reported |= request.Command == "game-detection.report";
            return IpcResponse.Ok(new GameLibrarySnapshot(
                [new InstalledGame("other", "Elsewhere", "Steam", "1", "/nowhere", Path.Combine("/nowhere", Path.GetFileName(executable)))],
                DateTimeOffset.UtcNow,
                []));
        });

        // The only library game matches the running executable by file name alone, so a scan must
        // not report it.
        await new SentinelGameDetectionWatcher(new SentinelTrayServiceClient()).ScanOnceAsync();

        Assert.False(reported);
    }
}
