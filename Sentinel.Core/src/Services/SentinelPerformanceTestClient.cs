using System.Text.Json;
using Sentinel.Core.Ipc;
using Sentinel.Core.PerformanceTest;

namespace Sentinel.Core.Services;

/// <summary>
/// The app's side of the performance tests. Every call answers null (or false) when the service
/// refuses it or cannot be reached; the cards show that state rather than an error.
/// </summary>
public sealed class SentinelPerformanceTestClient
{
    /// <summary>Reads are polled; stopping a recording and comparing parse captures, so they may take longer.</summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan WorkTimeout = TimeSpan.FromSeconds(30);
    private readonly SentinelIpcClient _client;

    public SentinelPerformanceTestClient()
        : this(SentinelProductNames.PipeName)
    {
    }

    public SentinelPerformanceTestClient(string pipeName)
    {
        _client = new SentinelIpcClient(pipeName);
    }

    /// <summary>Sets auto-record when a value is given; answers the flag in force.</summary>
    public async Task<bool?> AutoRecordAsync(bool? enabled = null) =>
        (await SendAsync<AutoRecordState>(PerformanceTestCommands.AutoRecord, new { Enabled = enabled }, ReadTimeout).ConfigureAwait(false))?.Enabled;

    public Task<PerformanceTestStatus?> GetStatusAsync() =>
        SendAsync<PerformanceTestStatus>(PerformanceTestCommands.Status, null, ReadTimeout);

    /// <summary>Newest first.</summary>
    public Task<IReadOnlyList<PerformanceSessionSummary>?> ListAsync() =>
        SendAsync<IReadOnlyList<PerformanceSessionSummary>>(PerformanceTestCommands.List, null, WorkTimeout);

    /// <param name="application">The executable to measure; the detected game when null.</param>
    public Task<PerformanceTestStatus?> StartAsync(string? label, string? application) =>
        SendAsync<PerformanceTestStatus>(PerformanceTestCommands.Start, new { Label = label, Application = application }, ReadTimeout);

    public Task<PerformanceTestStatus?> StopAsync() =>
        SendAsync<PerformanceTestStatus>(PerformanceTestCommands.Stop, null, WorkTimeout);

    public Task<PerformanceComparison?> CompareAsync(string baselineId, string candidateId) =>
        SendAsync<PerformanceComparison>(PerformanceTestCommands.Compare, new { BaselineId = baselineId, CandidateId = candidateId }, WorkTimeout);

    public Task<PerformanceComparison?> CompareGroupsAsync(IReadOnlyList<string> baselineIds, IReadOnlyList<string> candidateIds) =>
        SendAsync<PerformanceComparison>(PerformanceTestCommands.CompareGroups, new { BaselineIds = baselineIds, CandidateIds = candidateIds }, WorkTimeout);

    public Task<FrameSeries?> GetFrameSeriesAsync(string id) =>
        SendAsync<FrameSeries>(PerformanceTestCommands.FrameSeries, new { Id = id }, WorkTimeout);

    public async Task<bool> RenameAsync(string id, string name) =>
        await SendAsync<JsonElement?>(PerformanceTestCommands.Rename, new { Id = id, Name = name }, ReadTimeout).ConfigureAwait(false) is not null;

    public async Task<bool> DeleteAsync(string id) =>
        await SendAsync<JsonElement?>(PerformanceTestCommands.Delete, new { Id = id }, ReadTimeout).ConfigureAwait(false) is not null;

    public Task<LiveFpsStatus?> GetLiveFpsAsync() =>
        SendAsync<LiveFpsStatus>(PerformanceTestCommands.LiveFps, null, ReadTimeout);

    private async Task<T?> SendAsync<T>(string command, object? payload, TimeSpan timeout)
    {
        var response = await _client.SendAsync(SentinelIpcProtocol.CreateRequest(command, payload), timeout).ConfigureAwait(false);
        if (!response.Success || response.Payload is not { } result) return default;
        try
        {
            return result.Deserialize<T>();
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private sealed record AutoRecordState(bool Enabled);
}
