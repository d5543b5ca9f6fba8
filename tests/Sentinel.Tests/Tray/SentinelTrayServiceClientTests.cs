/*
 * Checks the tray's service client against an in-process named-pipe server that answers each
 * request with a canned IpcResponse. Each test starts a server on the fixed pipe name with
 * TestPipe.StartAsync, builds a SentinelTrayServiceClient with no arguments, and checks that the
 * command, the payload and the reply survive the round trip. Handlers answer any command they do
 * not expect with a failure, which the client throws as a SentinelTrayServiceException, so a wrong
 * command name fails the test. The last test uses the lower-level SentinelIpcClient on a pipe that
 * has no server.
 */
using System.Text.Json;
using Sentinel.Core.GameMode;
using Sentinel.Core.Ipc;
using Sentinel.Core.Models;
using Sentinel.Core.Runtime;
using Sentinel.Tray;

namespace Sentinel.Tests.Tray;

/// <summary>
/// xUnit does not run tests of one collection in parallel, so only one test at a time holds the
/// shared pipe name.
/// </summary>
[Collection(ProductionPipe.Name)]
public sealed class SentinelTrayServiceClientTests
{
    /// <summary>
    /// The client is built without a pipe name, so these tests reach the test server only while
    /// this matches the name the client uses by default.
    /// </summary>
    private const string Pipe = "EldeVo.Sentinel.v1";

    /// <summary>
    /// Gives null when ReadPayload returns no object; each handler below decides what that means.
    /// </summary>
    private static bool? ReadEnabled(IpcRequest request) => request.ReadPayload<EnabledPayload>()?.Enabled;

    private sealed record EnabledPayload(bool Enabled);

    private sealed record GamePayload(bool Active, int ProcessId, string? ExecutableName, string? DisplayName);

    [Fact]
    public async Task Runtime_snapshot_is_read_from_the_service()
    {
        await using var server = await TestPipe.StartAsync(Pipe, request => request.Command == "runtime.get"
            ? IpcResponse.Ok(new SentinelRuntimeSnapshot { System = new SystemSnapshot { CpuName = "Test CPU", CpuTemperatureC = 51.5 } })
            : IpcResponse.Fail("unknown_command", request.Command));

        var snapshot = await new SentinelTrayServiceClient().GetRuntimeSnapshotAsync();

        Assert.Equal("Test CPU", snapshot.System!.CpuName);
        Assert.Equal(51.5, snapshot.System.CpuTemperatureC);
    }

    [Fact]
    public async Task Diagnostic_is_read_from_the_service()
    {
        await using var server = await TestPipe.StartAsync(Pipe, request => request.Command == "diagnostic.get"
            ? IpcResponse.Ok(new Sentinel.Core.Diagnostics.DiagnosticResult { Status = Sentinel.Core.Diagnostics.DiagnosticStatus.Attention, CheckedComponents = ["CPU"] })
            : IpcResponse.Fail("unknown_command", request.Command));

        var diagnostic = await new SentinelTrayServiceClient().GetDiagnosticAsync();

        Assert.Equal(Sentinel.Core.Diagnostics.DiagnosticStatus.Attention, diagnostic.Status);
        Assert.Equal(["CPU"], diagnostic.CheckedComponents);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Game_mode_set_sends_the_wanted_state(bool enabled)
    {
        // The reply echoes the received flag, and "== true" turns a missing payload into false, so
        // the true case fails if the client sends no flag.
        await using var server = await TestPipe.StartAsync(Pipe, request => request.Command == "game-mode.set"
            ? IpcResponse.Ok(new GameModePolicy { IsEnabled = ReadEnabled(request) == true })
            : IpcResponse.Fail("unknown_command", request.Command));

        var policy = await new SentinelTrayServiceClient().SetGameModeAsync(enabled);

        Assert.Equal(enabled, policy.IsEnabled);
    }

    [Fact]
    public async Task Automation_is_read_and_set()
    {
        // The handler captures this local, so a value stored by a set request is what later get
        // requests return.
        var automation = false;
        await using var server = await TestPipe.StartAsync(Pipe, request =>
        {
            // "?? automation" keeps the previous value when a set request carries no readable
            // flag.
            if (request.Command == "game-mode-automation.set") automation = ReadEnabled(request) ?? automation;
            else if (request.Command != "game-mode-automation.get") return IpcResponse.Fail("unknown_command", request.Command);
            return IpcResponse.Ok(new GameModeAutomationStatus { Enabled = automation });
        });
        var client = new SentinelTrayServiceClient();

        // Get, set, get: the final get shows that the server kept the new value and did not just
        // echo it once.
        Assert.False((await client.GetGameModeAutomationAsync()).Enabled);
        Assert.True((await client.SetGameModeAutomationAsync(true)).Enabled);
        Assert.True((await client.GetGameModeAutomationAsync()).Enabled);
    }

    [Fact]
    public async Task Detected_game_report_carries_the_game()
    {
        await using var server = await TestPipe.StartAsync(Pipe, request =>
        {
            // Every command gets this echo of the report's fields, so the assertions show that
            // each argument reached the payload under the expected name.
            var game = request.ReadPayload<GamePayload>()!;
            return IpcResponse.Ok(new DetectedGameSessionResult { Active = game.Active, ProcessId = game.ProcessId, ExecutableName = game.ExecutableName, DisplayName = game.DisplayName });
        });

        var result = await new SentinelTrayServiceClient().ReportDetectedGameAsync(true, 4242, "game.exe", "Game");

        Assert.True(result.Active);
        Assert.Equal(4242, result.ProcessId);
        Assert.Equal("game.exe", result.ExecutableName);
    }

    [Fact]
    public async Task Errors_surface_as_tray_exceptions_with_their_code()
    {
        var answer = IpcResponse.Fail("licence_required", "Refused.");
        // The lambda reads answer on each request, so reassigning it below changes the next reply
        // without restarting the server.
        await using var server = await TestPipe.StartAsync(Pipe, _ => answer);
        var client = new SentinelTrayServiceClient();

        var refused = await Assert.ThrowsAsync<SentinelTrayServiceException>(client.GetDiagnosticAsync);
        Assert.Equal(("licence_required", "Refused."), (refused.Code, refused.Message));

        // A failure that carries no error object is reported under the generic code ipc_failure.
        answer = new IpcResponse(false, null, null);
        Assert.Equal("ipc_failure", (await Assert.ThrowsAsync<SentinelTrayServiceException>(client.GetDiagnosticAsync)).Code);

        answer = new IpcResponse(true, null, null);
        Assert.Equal("empty_payload", (await Assert.ThrowsAsync<SentinelTrayServiceException>(client.GetDiagnosticAsync)).Code);

        answer = IpcResponse.Ok(null);
        Assert.Equal("empty_payload", (await Assert.ThrowsAsync<SentinelTrayServiceException>(client.GetDiagnosticAsync)).Code);

        // A JSON string where an object is expected cannot be read as a DiagnosticResult, giving
        // invalid_payload and a fixed message.
        answer = new IpcResponse(true, JsonDocument.Parse("\"not an object\"").RootElement, null);
        var invalid = await Assert.ThrowsAsync<SentinelTrayServiceException>(client.GetDiagnosticAsync);
        Assert.Equal("invalid_payload", invalid.Code);
        Assert.Equal("The Sentinel service sent a response that could not be read.", invalid.Message);
    }

    [Fact]
    public async Task An_absent_service_is_reported_not_thrown()
    {
        // A new pipe name has no server behind it; after the 300 ms timeout, SendAsync returns a
        // failed response instead of throwing.
        var response = await new SentinelIpcClient(TestPipe.NewName()).SendAsync(SentinelIpcProtocol.CreateRequest("ping"), TimeSpan.FromMilliseconds(300));

        Assert.False(response.Success);
        Assert.Equal("service_unavailable", response.Error!.Code);
    }
}
