/*
 * Holds one background task and its cancellation source, both created and cleared under the same
 * lock that guards the cycle counters, so status reads see a consistent state. StartAsync launches
 * the loop and returns at once. StopAsync cancels, waits for the loop to end, then flushes the
 * coordinator's pending history. Start after stop is allowed because stopping clears the task.
 */
namespace Sentinel.Core.Runtime;

public sealed record SentinelServiceLoopStatus
{
    public bool IsRunning { get; init; }
    public long CompletedCycleCount { get; init; }
    public DateTime? LastCycleUtc { get; init; }
    public string? LastError { get; init; }
    public DateTime? LastErrorUtc { get; init; }
}

/// <summary>
/// Runs the coordinator's collection cycle from start to stop: the first cycle at once, then each
/// after the delay the coordinator asks for. A failed cycle is recorded and the loop goes on.
/// </summary>
public sealed class SentinelRuntimeServiceLoop : IAsyncDisposable
{
    private readonly SentinelRuntimeCoordinator _runtime;
    private readonly object _sync = new();
    private CancellationTokenSource? _stop;
    private Task? _task;
    private long _completedCycles;
    private DateTime? _lastCycleUtc;
    private string? _lastError;
    private DateTime? _lastErrorUtc;

    public SentinelRuntimeServiceLoop(SentinelRuntimeCoordinator runtime)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            // A second start while a loop exists does nothing and does not wait for it.
            if (_task is not null) return Task.CompletedTask;
            // Linked, so cancelling the caller's token also ends the loop.
            _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _stop.Token;
            _task = Task.Run(() => RunAsync(token), CancellationToken.None);
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        Task? task;
        lock (_sync)
        {
            task = _task;
            // Only the cancel happens under the lock; the wait comes later, outside it, because
            // RunAsync takes the same lock after each cycle.
            _stop?.Cancel();
        }

        if (task is null) return;
        await task.ConfigureAwait(false);
        lock (_sync)
        {
            _task = null;
            _stop?.Dispose();
            _stop = null;
        }

        // Runs once the loop has ended, so samples from the last cycles still reach the history
        // store.
        _runtime.FlushHistory();
    }

    public SentinelServiceLoopStatus GetStatus()
    {
        lock (_sync)
        {
            return new SentinelServiceLoopStatus
            {
                IsRunning = _task is { IsCompleted: false } && _stop is { IsCancellationRequested: false },
                CompletedCycleCount = _completedCycles,
                LastCycleUtc = _lastCycleUtc,
                LastError = _lastError,
                LastErrorUtc = _lastErrorUtc
            };
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked between cycles; a Collect under way runs to its end.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                _runtime.Collect();
                lock (_sync)
                {
                    _completedCycles++;
                    _lastCycleUtc = DateTime.UtcNow;
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                lock (_sync)
                {
                    // The error stays set after later successful cycles; only a newer failure
                    // replaces it.
                    _lastError = exception.GetBaseException().Message;
                    _lastErrorUtc = DateTime.UtcNow;
                }
            }

            try
            {
                // The delay is read again after each cycle, so a game-mode change takes effect
                // from the next wait.
                await Task.Delay(_runtime.GetCollectionDelay(), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
