/*
 * Maps the pipe commands to the performance-test service and its store, the live FPS status and
 * the auto-record setting. Each handler reads an optional payload into a private record, and a
 * missing payload or field becomes null, an empty string or an empty array before the call. Answer
 * turns a null result into an "unknown_session" failure.
 */
using Sentinel.Core.Ipc;

namespace Sentinel.Core.PerformanceTest;

/// <summary>The pipe commands of the performance tests and the live FPS, shared by the handler and the app's client.</summary>
public static class PerformanceTestCommands
{
    public const string AutoRecord = "performance-test.auto-record";
    public const string Status = "performance-test.status";
    public const string List = "performance-test.list";
    public const string Start = "performance-test.start";
    public const string Stop = "performance-test.stop";
    public const string Compare = "performance-test.compare";
    public const string CompareGroups = "performance-test.compare-groups";
    public const string FrameSeries = "performance-test.frame-series";
    public const string Rename = "performance-test.rename";
    public const string Delete = "performance-test.delete";
    public const string LiveFps = "live-fps.get";
}

public sealed class PerformanceTestIpcHandler : SentinelIpcCommandHandler
{
    public PerformanceTestIpcHandler(PerformanceTestService tests, LiveFpsService liveFps, AutoRecordSettings autoRecord)
    {
        On(PerformanceTestCommands.AutoRecord, request =>
        {
            // Without a value the flag is only read.
            if (request.ReadPayload<EnabledRequest>()?.Enabled is bool enabled) autoRecord.Enabled = enabled;
            // The reply carries the current flag after any change, in the same shape as the
            // request.
            return IpcResponse.Ok(new EnabledRequest(autoRecord.Enabled));
        });
        On(PerformanceTestCommands.Status, _ => IpcResponse.Ok(tests.GetStatus()));
        On(PerformanceTestCommands.List, _ => IpcResponse.Ok(tests.Store.List()));
        On(PerformanceTestCommands.Start, request =>
        {
            var start = request.ReadPayload<StartRequest>();
            // Without a payload, both the label and the application are passed as null.
            return IpcResponse.Ok(tests.Start(start?.Label, start?.Application));
        });
        On(PerformanceTestCommands.Stop, _ => IpcResponse.Ok(tests.Stop()));
        On(PerformanceTestCommands.Compare, request =>
        {
            var compare = request.ReadPayload<CompareRequest>();
            // Missing ids become empty strings, so the lookup returns null and the reply is
            // "unknown_session".
            return Answer(tests.Compare(compare?.BaselineId ?? string.Empty, compare?.CandidateId ?? string.Empty));
        });
        On(PerformanceTestCommands.CompareGroups, request =>
        {
            var groups = request.ReadPayload<CompareGroupsRequest>();
            // Missing id lists become empty arrays before the group comparison.
            return Answer(tests.CompareGroups(groups?.BaselineIds ?? [], groups?.CandidateIds ?? []));
        });
        On(PerformanceTestCommands.FrameSeries, request => Answer(tests.GetFrameSeries(request.ReadPayload<IdRequest>()?.Id ?? string.Empty)));
        On(PerformanceTestCommands.Rename, request =>
        {
            var rename = request.ReadPayload<RenameRequest>();
            // A false result from Rename becomes null and is answered as "unknown_session"; the
            // name itself may be null.
            return Answer(tests.Store.Rename(rename?.Id ?? string.Empty, rename?.Name) ? new { Renamed = true } : null);
        });
        On(PerformanceTestCommands.Delete, request => Answer(tests.Store.Delete(request.ReadPayload<IdRequest>()?.Id ?? string.Empty) ? new { Deleted = true } : null));
        // The status is read under the live service's lock, so it matches one finished tick.
        On(PerformanceTestCommands.LiveFps, _ => IpcResponse.Ok(liveFps.GetStatus()));
    }

    /// <summary>
    /// Every null result gets this same failure, whatever made the call return null.
    /// </summary>
    private static IpcResponse Answer(object? result) =>
        result is null ? IpcResponse.Fail("unknown_session", "No recorded test has this id.") : IpcResponse.Ok(result);

    /// <summary>
    /// Enabled is nullable so that an absent value can be told apart from false.
    /// </summary>
    private sealed record EnabledRequest(bool? Enabled);

    private sealed record StartRequest(string? Label, string? Application);

    private sealed record IdRequest(string? Id);

    private sealed record RenameRequest(string? Id, string? Name);

    private sealed record CompareRequest(string? BaselineId, string? CandidateId);

    private sealed record CompareGroupsRequest(string[]? BaselineIds, string[]? CandidateIds);
}
