/*
 * Hosts the hardware check-up inside the service and exposes it over IPC. Start runs the
 * coordinator on a background task, Report stores each progress step and Execute stores the final
 * result. All three replace an immutable status snapshot under one lock, so GetStatus always
 * returns a whole snapshot. A single cancellation source serves both Evaluate and the run, and
 * once StopAsync cancels it no new run can start. The client extensions send each command and turn
 * a refusal or an empty answer into an exception.
 */
using System.Text.Json;
using Sentinel.Core.Ipc;

namespace Sentinel.Core.Hardware.FirstRun;

/// <summary>Runs the check-up in the background for the service and stops it with the service.</summary>
public sealed class FirstRunRuntimeService(SentinelFirstRunCoordinator coordinator) : IAsyncDisposable
{
    private readonly object _sync = new();
    private readonly CancellationTokenSource _stop = new();
    private FirstRunStatusSnapshot _status = new() { State = FirstRunState.NotStarted };
    private Task? _run;

    public SentinelFirstRunCoordinator Coordinator { get; } = coordinator;

    public FirstRunEvaluationResult Evaluate() => Coordinator.Evaluate(_stop.Token);

    /// <summary>Starts a check-up unless one is running; either way answers the current status.</summary>
    public FirstRunStatusSnapshot Start()
    {
        lock (_sync)
        {
            // After StopAsync the service is closed for good: Start throws instead of launching a
            // run that nothing would await.
            ObjectDisposedException.ThrowIf(_stop.IsCancellationRequested, this);
            if (_status.IsRunning)
            {
                return _status;
            }

            // LastResult is carried over so the previous outcome stays visible during a new run.
            _status = new FirstRunStatusSnapshot
            {
                State = FirstRunState.Running,
                IsRunning = true,
                Progress = new FirstRunProgress(0, "Démarrage du check-up matériel…", false),
                LastResult = _status.LastResult
            };
            var status = _status;
            // Started inside the lock: Execute's Report calls block until Start returns, so this
            // Running snapshot cannot overwrite the first reported step.
            _run = Task.Run(Execute);
            return status;
        }
    }

    public FirstRunStatusSnapshot GetStatus()
    {
        lock (_sync)
        {
            return _status;
        }
    }

    public async Task StopAsync()
    {
        Task? run;
        lock (_sync)
        {
            // Cancelling under the lock means a concurrent Start has either already stored its
            // task, which is then awaited, or sees the cancellation and throws.
            _stop.Cancel();
            run = _run;
        }

        if (run is not null)
        {
            // Execute catches cancellation, and the coordinator turns other failures into results,
            // so this normally completes without throwing.
            await run.ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _stop.Dispose();
    }

    private void Execute()
    {
        FirstRunResult result;
        try
        {
            result = Coordinator.Run(Report, _stop.Token);
        }
        catch (OperationCanceledException)
        {
            // The coordinator lets cancellation escape; here it becomes a Failed result so the
            // status never stays Running.
            result = new FirstRunResult(FirstRunState.Failed, ["Check-up interrompu par l'arrêt du service."], [], DateTimeOffset.UtcNow);
        }

        lock (_sync)
        {
            _status = new FirstRunStatusSnapshot
            {
                State = result.Status,
                IsRunning = false,
                Progress = _status.Progress,
                LastResult = result,
                Error = result.Errors.Count > 0 ? string.Join(Environment.NewLine, result.Errors) : null
            };
        }
    }

    private void Report(FirstRunProgress progress)
    {
        lock (_sync)
        {
            _status = _status with { Progress = progress };
        }
    }
}

public static class FirstRunCommands
{
    public const string Evaluate = "first-run.evaluate";
    public const string Start = "first-run.start";
    public const string Status = "first-run.status";
}

public sealed class FirstRunIpcHandler : SentinelIpcCommandHandler
{
    public FirstRunIpcHandler(FirstRunRuntimeService firstRun)
    {
        ArgumentNullException.ThrowIfNull(firstRun);
        On(FirstRunCommands.Evaluate, _ => IpcResponse.Ok(firstRun.Evaluate()));
        On(FirstRunCommands.Start, _ => IpcResponse.Ok(firstRun.Start()));
        On(FirstRunCommands.Status, _ => IpcResponse.Ok(firstRun.GetStatus()));
    }
}

/// <summary>The app's first-run calls. A refused or unanswered request throws, so the caller can offer a retry.</summary>
public static class FirstRunIpcClientExtensions
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public static Task<FirstRunEvaluationResult> EvaluateFirstRunAsync(this SentinelIpcClient client, CancellationToken cancellationToken = default) =>
        SendAsync<FirstRunEvaluationResult>(client, FirstRunCommands.Evaluate, cancellationToken);

    public static Task<FirstRunStatusSnapshot> StartFirstRunAsync(this SentinelIpcClient client, CancellationToken cancellationToken = default) =>
        SendAsync<FirstRunStatusSnapshot>(client, FirstRunCommands.Start, cancellationToken);

    public static Task<FirstRunStatusSnapshot> GetFirstRunStatusAsync(this SentinelIpcClient client, CancellationToken cancellationToken = default) =>
        SendAsync<FirstRunStatusSnapshot>(client, FirstRunCommands.Status, cancellationToken);

    private static async Task<T> SendAsync<T>(SentinelIpcClient client, string command, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        var response = await client.SendAsync(SentinelIpcProtocol.CreateRequest(command), Timeout, cancellationToken).ConfigureAwait(false);
        if (!response.Success)
        {
            throw new InvalidOperationException($"{response.Error?.Code}: {response.Error?.Message}");
        }

        // A missing payload, or one that deserializes to null, also throws, so callers get either
        // a value or an exception.
        return response.Payload is { } payload && payload.Deserialize<T>(SentinelIpcProtocol.ReadOptions) is { } value
            ? value
            : throw new InvalidOperationException($"{command}: réponse vide du service.");
    }
}
