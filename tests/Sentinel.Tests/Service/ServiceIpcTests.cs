using System.Text.Json;
using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.GameMode;
using Sentinel.Core.Ipc;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Runtime;

namespace Sentinel.Tests.Service;

/// <summary>The built-in commands, through the real host on a pipe of its own and the real client.</summary>
public sealed class ServiceIpcTests
{
    [Fact]
    public async Task Runtime_snapshot_carries_the_readings_and_the_process_list()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();

        var snapshot = await site.WaitForAsync<SentinelRuntimeSnapshot>("runtime.get", null, _ => true);
        var ping = await site.GetAsync<JsonElement>("ping");

        Assert.False(string.IsNullOrWhiteSpace(snapshot.System!.CpuName));
        Assert.True(snapshot.System.CpuTemperatureC > 0);
        Assert.InRange(snapshot.System.MemoryLoadPercent!.Value, 0.1, 100);
        Assert.Contains(snapshot.Processes, process => process.ProcessId == Environment.ProcessId);
        Assert.True(ping.GetProperty("ServiceLoop").GetProperty("IsRunning").GetBoolean());
    }

    [Fact]
    public async Task Monitoring_samples_grow_and_stay_in_the_history_database()
    {
        await using var site = new ServiceTestSite();
        var host = await site.StartHostAsync();

        var first = await site.WaitForAsync<MonitoringSample[]>("monitoring.get", new { MaximumSamples = 1000 }, samples => samples.Length >= 2);
        var later = await site.WaitForAsync<MonitoringSample[]>("monitoring.get", new { MaximumSamples = 1000 }, samples => samples.Length > first.Length + 2);
        var limited = await site.GetAsync<MonitoringSample[]>("monitoring.get", new { MaximumSamples = 2 });
        await host.DisposeAsync();
        var stored = new SentinelHistoryStore(Path.Combine(site.DataDirectory, "sentinel-history.db")).GetSamples(DateTime.MinValue, 10_000);

        Assert.True(later.Zip(later.Skip(1)).All(pair => pair.First.Timestamp <= pair.Second.Timestamp));
        Assert.Equal(2, limited.Length);
        Assert.True(limited[0].Timestamp >= later[^2].Timestamp && limited[0].Timestamp < limited[1].Timestamp);
        Assert.True(stored.Count >= later.Length);
        Assert.All(stored, sample => Assert.True(sample.CpuTemperatureC > 0));
    }

    [Fact]
    public async Task Crossed_threshold_raises_an_alert_kept_in_the_history_and_the_diagnostic()
    {
        await using var site = new ServiceTestSite(options => options with
        {
            Alerts = new AlertThresholds { CpuTemperatureWarningC = 1, CpuTemperatureCriticalC = 2 }
        });
        await site.StartHostAsync();

        var snapshot = await site.WaitForAsync<SentinelRuntimeSnapshot>("runtime.get", null, value => value.ActiveAlerts.Count > 0);
        var alert = Assert.Single(snapshot.ActiveAlerts, candidate => candidate.Source == "CPU" && candidate.Unit == "°C");
        var history = await site.GetAsync<SentinelAlert[]>("alert.history", new { SinceUtc = DateTime.UtcNow.AddDays(-7), MaximumCount = 250 });
        var diagnostic = await site.GetAsync<DiagnosticResult>("diagnostic.get");

        Assert.Equal(AlertSeverity.Critical, alert.Severity);
        Assert.Equal(2, alert.Threshold);
        Assert.Contains(history, stored => stored.Id == alert.Id && stored.Severity == AlertSeverity.Critical);
        Assert.Equal(DiagnosticStatus.Critical, diagnostic.Status);
        Assert.Contains(diagnostic.Findings, finding => finding.Message == alert.Message);
        Assert.Contains("CPU", diagnostic.CheckedComponents);
    }

    [Fact]
    public async Task Game_mode_and_its_automation_are_set_and_read_back()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();

        var enabled = await site.GetAsync<GameModePolicy>("game-mode.set", new { enabled = true });
        var readBack = await site.GetAsync<GameModePolicy>("game-mode.get");
        var automationBefore = await site.GetAsync<GameModeAutomationStatus>("game-mode-automation.get");
        await site.GetAsync<GameModeAutomationStatus>("game-mode-automation.set", new { enabled = false });
        var automationAfter = await site.GetAsync<GameModeAutomationStatus>("game-mode-automation.get");
        var disabled = await site.GetAsync<GameModePolicy>("game-mode.set", new { enabled = false });

        Assert.True(enabled.IsEnabled);
        Assert.True(readBack.IsEnabled);
        Assert.True(readBack.ReduceDiskWrites);
        Assert.Equal(enabled.EnabledAtUtc, readBack.EnabledAtUtc);
        Assert.True(automationBefore.Enabled);
        Assert.False(automationAfter.Enabled);
        Assert.False(disabled.IsEnabled);
        Assert.Null(disabled.EnabledAtUtc);
    }

    [Fact]
    public async Task Detected_game_is_kept_and_drives_automatic_game_mode()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var game = new { active = true, processId = 4242, executableName = "game.exe", displayName = "Game" };

        var first = await site.GetAsync<DetectedGameSessionResult>("game-detection.report", game);
        await Task.Delay(20);
        var repeated = await site.GetAsync<DetectedGameSessionResult>("game-detection.report", game);
        var duringGame = await site.GetAsync<GameModePolicy>("game-mode.get");
        var ended = await site.GetAsync<DetectedGameSessionResult>("game-detection.report", new { active = false, processId = 4242 });
        var afterGame = await site.GetAsync<GameModePolicy>("game-mode.get");
        await site.GetAsync<GameModeAutomationStatus>("game-mode-automation.set", new { enabled = false });
        await site.GetAsync<DetectedGameSessionResult>("game-detection.report", game);
        var withoutAutomation = await site.GetAsync<GameModePolicy>("game-mode.get");

        Assert.True(first.Active);
        Assert.Equal(("game.exe", "Game", 4242), (first.ExecutableName, first.DisplayName, first.ProcessId));
        Assert.Equal(first.DetectedAtUtc, repeated.DetectedAtUtc);
        Assert.True(duringGame.IsEnabled);
        Assert.False(ended.Active);
        Assert.False(afterGame.IsEnabled);
        Assert.False(withoutAutomation.IsEnabled);
    }

    [Theory]
    [InlineData("no-such.command", null, "unknown_command")]
    [InlineData("game-mode.set", "{}", "invalid_payload")]
    [InlineData("game-detection.report", "{\"active\":true}", "invalid_payload")]
    [InlineData("monitoring.get", "{\"MaximumSamples\":\"many\"}", "invalid_payload")]
    [InlineData("service.stop", null, "self_stop_unavailable")]
    public async Task Refused_requests_name_their_reason(string command, string? payload, string code)
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();

        var response = await site.SendAsync(command, payload is null ? null : JsonSerializer.Deserialize<JsonElement>(payload));

        Assert.False(response.Success);
        Assert.Equal(code, response.Error!.Code);
    }

    [Fact]
    public async Task Before_the_first_sample_the_snapshot_is_unavailable_and_other_commands_reach_their_handler_or_the_host()
    {
        await using var site = new ServiceTestSite();
        var options = site.Options;
        using var runtime = SentinelRuntimeCoordinator.CreateDefault(options.CreateAlertThresholds(), options.CreateGameModeOptions(), Path.Combine(site.DataDirectory, "sentinel-history.db"));
        await using var loop = new SentinelRuntimeServiceLoop(runtime);
        var stopRequested = new TaskCompletionSource();
        var router = new SentinelIpcCommandRouter(runtime, loop, requestSelfStop: () => stopRequested.TrySetResult(), handlers: [new EchoHandler()]);
        await using var server = new SentinelIpcServer(options.PipeName, router.HandleAsync);
        await server.StartAsync();

        var snapshot = await site.SendAsync("runtime.get");
        var diagnostic = await site.SendAsync("diagnostic.get");
        var echo = await site.GetAsync<string>("test.echo", "hello");
        var stop = await site.SendAsync("service.stop");
        await stopRequested.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal("snapshot_unavailable", snapshot.Error!.Code);
        Assert.Equal("snapshot_unavailable", diagnostic.Error!.Code);
        Assert.Equal("hello", echo);
        Assert.True(stop.Success);
    }

    private sealed class EchoHandler : SentinelIpcCommandHandler
    {
        public EchoHandler() => On("test.echo", request => IpcResponse.Ok(request.ReadPayload<string>()));
    }
}
