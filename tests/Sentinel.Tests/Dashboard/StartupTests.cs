/*
 * Exercises the startup-entry workflows end to end. Entries are written into a startup location,
 * read back through the monitor or the inventory reader, then disabled, recorded, restored,
 * repaired or removed, and each result is read back again. Optimisation history lives in a JSON
 * file under a per-test temp folder, which Dispose deletes. The last test works on the machine's
 * default locations and a real service host, so its entries carry a random tag and are removed in
 * a finally block.
 */
using Sentinel.Core.Services;
using Sentinel.Core.Startup;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.Dashboard;

public sealed class StartupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own temp folder and no
    /// files are shared between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("sentinel-startup-").FullName;
    private readonly StartupSources _sources = new(WindowsStartupLocations.Create());

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Single throws unless exactly one location matches the source and scope pair.
    /// </summary>
    private static IStartupLocation Location(StartupSources sources, StartupItemSource source, StartupItemScope scope) =>
        sources.Locations.Single(location => location.Source == source && location.Scope == scope);

    /// <summary>
    /// Writes a placeholder file so the entry's executable path exists. Commands pointing anywhere
    /// else are read as missing.
    /// </summary>
    private string Program(string relativePath)
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "program");
        return path;
    }

    [Fact]
    public void Optimisation_disables_the_chosen_entries_records_them_and_restores_them()
    {
        var run = Location(_sources, StartupItemSource.RunRegistry, StartupItemScope.CurrentUser);
        var program = Program("vendor/app.exe");
        // 4 << 20 is 4,194,304 bytes; together with 1500 ms of CPU this entry is asserted below to
        // rate High, while Light stays at 50 ms and 10,000 bytes.
        run.Write(new StartupLocationEntry("Heavy", $"\"{program}\" --tray", true) { ImpactCpuMilliseconds = 1500, ImpactDiskBytes = 4 << 20, ImpactMeasuredAt = DateTime.Now });
        run.Write(new StartupLocationEntry("Light", $"\"{program}\"", true) { ImpactCpuMilliseconds = 50, ImpactDiskBytes = 10_000 });
        // SecurityHealth is analysed as Protected and is left out of the disable options.
        run.Write(new StartupLocationEntry("SecurityHealth", $"\"{program}\"", true));
        run.Write(new StartupLocationEntry("Unmeasured", $"\"{program}\"", true));
        // The scheduled task is read into the snapshot, but the options asserted below list only
        // Heavy, Light and Unmeasured.
        Location(_sources, StartupItemSource.ScheduledTask, StartupItemScope.CurrentUser).Write(new StartupLocationEntry("Updater", $"\"{program}\"", true));
        using var monitor = new SystemMonitorService(TestPipe.NewName(), _sources);
        var optimizer = new StartupOptimizationService();
        // No admin client is given: current-user entries are changed without going through the
        // service.
        var actions = new StartupActionService(_sources, null);
        var history = new StartupOptimizationHistoryService(Path.Combine(_root, "history.json"));

        var items = monitor.ReadStartupSnapshot().Items;
        var options = optimizer.GetDisableOptions(items);
        // Traced: CPU is 1500 + 50 = 1550 ms and disk is 4,194,304 + 10,000 bytes. The last two
        // numbers match the two options that carry impact data and the three options in all.
        var cost = StartupOptimizationService.EstimateCost(options.Select(option => option.Item));
        // options[0] is Heavy, the only option that is pre-selected.
        var heavy = options[0].Item;
        Assert.True(actions.SetEnabled(heavy, false).Succeeded);
        Assert.True(history.RecordDisabled(heavy).Success);
        // Restorable entries are matched against a fresh snapshot, where Heavy is still disabled.
        var restorable = Assert.Single(history.GetRestorable(monitor.ReadStartupSnapshot().Items));
        Assert.True(actions.SetEnabled(restorable.Item, true).Succeeded);
        // Stamps RestoredAtUtc on the single history entry, which the last assertion checks.
        Assert.True(history.MarkRestored(restorable.Item.Id).Success);
        var restored = monitor.ReadStartupSnapshot().Items;

        Assert.Equal(["Heavy", "Light", "Unmeasured"], options.Select(option => option.Item.Name));
        Assert.Equal([true, false, false], options.Select(option => option.PreSelected));
        Assert.Equal(StartupImpactLevel.High, heavy.ImpactLevel);
        Assert.Contains(optimizer.Analyze(items), assessment => assessment.Item.Name == "SecurityHealth" && assessment.Category == StartupOptimizationCategory.Protected);
        Assert.Equal(new StartupCostEstimate(1550, (4 << 20) + 10_000, 2, 3), cost);
        Assert.False(restorable.Item.IsEnabled);
        Assert.True(restored.Single(item => item.Name == "Heavy").IsEnabled);
        Assert.Empty(history.GetRestorable(restored));
        Assert.NotNull(Assert.Single(history.ReadHistory()).RestoredAtUtc);
    }

    [Fact]
    public void An_entry_turned_back_on_outside_Sentinel_is_no_longer_restorable()
    {
        var run = Location(_sources, StartupItemSource.RunRegistry, StartupItemScope.CurrentUser);
        run.Write(new StartupLocationEntry("Chat", $"\"{Program("chat.exe")}\"", false));
        var reader = new StartupInventoryReader(_sources);
        var history = new StartupOptimizationHistoryService(Path.Combine(_root, "history.json"));
        // From here on the history holds Chat as an entry disabled by the app, even though it was
        // written already disabled.
        history.RecordDisabled(reader.Read().Items.Single());

        run.SetEnabled("Chat", true);
        // Reconcile runs while Chat is enabled, so it sees the change and closes the entry.
        // Disabling Chat again afterwards does not reopen it.
        history.Reconcile(reader.Read().Items);
        run.SetEnabled("Chat", false);

        Assert.Empty(history.GetRestorable(reader.Read().Items));
        Assert.NotNull(history.ReadHistory().Single().RestoredAtUtc);
    }

    [Fact]
    public void Missing_paths_are_repaired_from_the_new_install_and_unrepairable_entries_removed()
    {
        var run = Location(_sources, StartupItemSource.RunRegistry, StartupItemScope.CurrentUser);
        var installed = Program(Path.Combine("App", "app-2.0", "tool.exe"));
        // The command names a version folder that was never created, while app-2.0 holds the real
        // file, so Tool reads as missing until it is repaired.
        run.Write(new StartupLocationEntry("Tool", $"\"{Path.Combine(_root, "App", "app-1.0", "tool.exe")}\" --hidden", true));
        run.Write(new StartupLocationEntry("Ghost", $"\"{Path.Combine(_root, "Gone", "ghost.exe")}\"", true));
        var reader = new StartupInventoryReader(_sources);
        // Sorted by name, Ghost comes before Tool, which fixes the order of the repair results
        // asserted below.
        var missing = reader.Read().Items.Where(item => item.ExecutableExists == false).OrderBy(item => item.Name).ToArray();

        var repair = new StartupRepairService(_sources, searchRoots: []).RepairMissingPaths(missing);
        var repaired = reader.Read().Items;
        // Every entry is passed, again as Ghost then Tool. Only Ghost, which is still missing, is
        // removed, as the [true, false] result shows.
        var removal = new StartupRemovalService(_sources).RemoveEntries(repaired.OrderBy(item => item.Name).ToArray());

        Assert.Equal([StartupRepairStatus.NoCandidate, StartupRepairStatus.Repaired], repair.Results.Select(result => result.Status));
        Assert.Equal(1, repair.RemainingCount);
        // The repair replaces only the path, keeping the quoting and the --hidden argument.
        Assert.Equal($"\"{installed}\" --hidden", repaired.Single(item => item.Name == "Tool").Command);
        Assert.Equal([true, false], removal.Results.Select(result => result.Removed));
        Assert.Equal("Tool", Assert.Single(reader.Read().Items).Name);
    }

    [Fact]
    public async Task Machine_entries_go_through_the_service_which_refuses_protected_and_session_entries()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        // These entries go into the machine's real default locations. A random tag keeps them
        // apart from real entries and lets the finally block find them.
        var tag = Guid.NewGuid().ToString("N");
        var program = $"\"{Program("vendor.exe")}\"";
        var machine = Location(StartupSources.Default, StartupItemSource.RunRegistry, StartupItemScope.AllUsers);
        var user = Location(StartupSources.Default, StartupItemSource.RunRegistry, StartupItemScope.CurrentUser);
        machine.Write(new StartupLocationEntry("Vendor " + tag, program, true));
        machine.Write(new StartupLocationEntry("SecurityHealth " + tag, program, true));
        user.Write(new StartupLocationEntry("Session " + tag, program, true));
        var admin = new SentinelStartupAdminClient(site.Options.PipeName);
        var actions = new StartupActionService(StartupSources.Default, admin);
        var reader = new StartupInventoryReader();
        try
        {
            // Each key is the first word of the name; for example, "Vendor {tag}" becomes
            // "Vendor".
            var items = reader.Read().Items.Where(item => item.Name.EndsWith(tag, StringComparison.Ordinal)).ToDictionary(item => item.Name.Split(' ')[0]);

            var disabled = actions.SetEnabled(items["Vendor"], false);

            // The policy routes an all-users Run entry through the service, which performs the
            // write for the client.
            Assert.True(StartupAdminPolicy.NeedsService(items["Vendor"]));
            Assert.True(disabled.Succeeded, disabled.Message);
            Assert.False(reader.Read().Items.Single(item => item.Id == items["Vendor"].Id).IsEnabled);
            Assert.Equal(StartupActionStatus.Refused, actions.SetEnabled(items["SecurityHealth"], false).Status);
            // The service refuses protected names itself, not only when asked through
            // StartupActionService.
            Assert.Equal(StartupActionStatus.Refused, admin.SetEnabled(items["SecurityHealth"].Id, false).Status);
            // The service also refuses a current-user entry, even one that is not protected.
            Assert.Equal(StartupActionStatus.Refused, admin.SetEnabled(items["Session"].Id, false).Status);
            // An id that names no existing entry is reported as NotFound.
            Assert.Equal(StartupActionStatus.NotFound, admin.SetEnabled(@"HKLM\nowhere|x", false).Status);
            Assert.True(reader.Read().Items.Single(item => item.Id == items["SecurityHealth"].Id).IsEnabled);
            // A raw request that carries only Enabled and no entry id is rejected as
            // invalid_payload.
            Assert.Equal("invalid_payload", (await site.SendAsync(StartupAdminCommands.SetEnabled, new { Enabled = true })).Error?.Code);
        }
        finally
        {
            // Cleanup runs even when an assertion fails, because these entries live outside the
            // temp folder.
            machine.Remove("Vendor " + tag);
            machine.Remove("SecurityHealth " + tag);
            user.Remove("Session " + tag);
        }
    }
}
