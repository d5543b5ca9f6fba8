namespace Sentinel.Core.Runtime;

/// <summary>The waiting shared by the service's background schedulers; a cancelled wait ends quietly.</summary>
public static class ScheduledRun
{
    /// <summary>Waits the given time with the scheduler's delay function, then runs the action once.</summary>
    public static async Task AfterDelayAsync(Func<TimeSpan, CancellationToken, Task> delay, TimeSpan wait, Action action, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(delay);
        ArgumentNullException.ThrowIfNull(action);
        try
        {
            await delay(wait, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (!cancellationToken.IsCancellationRequested) action();
    }

    public static async Task UntilCancelledAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
