/*
 * Runs the first-run check-up through a real host and SentinelIpcClient. Evaluate says whether the
 * app must show the first-run UI and which hardware-identity state the host sees. Start launches
 * the check-up, and WaitForEndAsync polls its status until it ends. The tests then edit or break
 * hardware-profile.json directly to reach the changed, interrupted, invalid and failed cases.
 */
using Sentinel.Core.Hardware.FirstRun;
using Sentinel.Core.Hardware.Identity;
using Sentinel.Core.Ipc;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.FirstRun;

/// <summary>The app's first-run calls, through the real host on a pipe of its own and the real client.</summary>
public sealed class FirstRunTests
{
    [Fact]
    public async Task Check_up_goes_from_never_scanned_to_completed_and_is_then_not_required()
    {
        await using var site = new ServiceTestSite();
        var host = await site.StartHostAsync();
        var client = new SentinelIpcClient(site.Options.PipeName, false);

        var first = await client.EvaluateFirstRunAsync();
        await client.StartFirstRunAsync();
        var done = await WaitForEndAsync(client);
        var second = await client.EvaluateFirstRunAsync();
        // The host is stopped and restarted to show that the completed check-up persists on disk.
        await host.DisposeAsync();
        await site.StartHostAsync();
        var afterRestart = await client.EvaluateFirstRunAsync();
        // Starting again once the identity is current ends as NoUpdateRequired instead of a new
        // scan.
        var rerun = await WaitForEndAsync(client, await client.StartFirstRunAsync());

        Assert.Equal(new FirstRunEvaluationResult(true, HardwareIdentityState.NeverScanned), first);
        Assert.Equal(FirstRunState.Completed, done.State);
        // Progress ends at 100 and completed; the message text is not checked.
        Assert.Equal(new FirstRunProgress(100, done.Progress!.Message, true), done.Progress);
        Assert.Null(done.Error);
        Assert.False(string.IsNullOrWhiteSpace(new HardwareIdentityService(Store(site)).LoadState().State.Fingerprint!.CriticalSha256));
        Assert.Equal(new FirstRunEvaluationResult(false, HardwareIdentityState.Current), second);
        Assert.False(afterRestart.RequiresFirstRunUi);
        Assert.Equal(FirstRunState.NoUpdateRequired, rerun.State);
    }

    [Fact]
    public async Task Changed_interrupted_or_damaged_profile_calls_for_a_new_check_up_that_keeps_the_identity()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var client = new SentinelIpcClient(site.Options.PipeName, false);
        await WaitForEndAsync(client, await client.StartFirstRunAsync());
        var store = Store(site);
        var scanned = store.Load()!;

        // A different components hash makes the stored profile look like other hardware, so the
        // state is Changed.
        store.Save(scanned with { Fingerprint = scanned.Fingerprint! with { ComponentsSha256 = "old-components" } });
        var changed = await client.EvaluateFirstRunAsync();
        var update = await WaitForEndAsync(client, await client.StartFirstRunAsync());
        var rescanned = store.Load()!;
        // A scan start time later than the completion time reads as an interrupted scan.
        store.Save(scanned with { ScanStartedAtUtc = scanned.ScanCompletedAtUtc!.Value.AddMinutes(1) });
        var interrupted = await client.EvaluateFirstRunAsync();
        // Unparseable JSON makes the profile Invalid, and a check-up is required again.
        File.WriteAllText(store.Path, "{ not json");
        var damaged = await client.EvaluateFirstRunAsync();

        Assert.Equal(new FirstRunEvaluationResult(true, HardwareIdentityState.Changed), changed);
        Assert.Equal(FirstRunState.Completed, update.State);
        // The rescan produces the same fingerprint, so the identity is kept.
        Assert.Equal(scanned.Fingerprint, rescanned.Fingerprint);
        Assert.Equal(new FirstRunEvaluationResult(true, HardwareIdentityState.ScanInterrupted), interrupted);
        Assert.Equal(new FirstRunEvaluationResult(true, HardwareIdentityState.Invalid), damaged);
    }

    [Fact]
    public async Task Check_up_that_cannot_store_the_profile_ends_failed_with_its_error()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var client = new SentinelIpcClient(site.Options.PipeName, false);
        // A file where the Hardware folder should be means the profile cannot be saved, so the run
        // fails.
        File.WriteAllText(Path.Combine(site.DataDirectory, "Hardware"), "a file where the folder belongs");

        var failed = await WaitForEndAsync(client, await client.StartFirstRunAsync());

        Assert.Equal(FirstRunState.Failed, failed.State);
        Assert.False(failed.IsRunning);
        Assert.False(failed.Progress!.IsCompleted);
        Assert.False(string.IsNullOrWhiteSpace(failed.Error));
        // The status error is the single error in the last result.
        Assert.Equal(failed.Error, Assert.Single(failed.LastResult!.Errors));
        Assert.True((await client.EvaluateFirstRunAsync()).RequiresFirstRunUi);
    }

    /// <summary>
    /// The profile path the host writes, as the tests above rely on.
    /// </summary>
    private static HardwareIdentityStore Store(ServiceTestSite site) =>
        new(Path.Combine(site.DataDirectory, "Hardware", "hardware-profile.json"));

    /// <summary>Polls every 100 ms as the app does, until the run is no longer running.</summary>
    internal static async Task<FirstRunStatusSnapshot> WaitForEndAsync(SentinelIpcClient client, FirstRunStatusSnapshot? started = null)
    {
        // A 10-second deadline makes a stuck check-up fail the test instead of hanging it.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        var status = started ?? await client.GetFirstRunStatusAsync();
        // NotStarted also keeps the loop going, in case the first status is read before the run
        // has begun.
        while (status.IsRunning || status.State == FirstRunState.NotStarted)
        {
            Assert.True(DateTime.UtcNow < deadline, "The check-up did not end.");
            await Task.Delay(100);
            status = await client.GetFirstRunStatusAsync();
        }

        return status;
    }
}
