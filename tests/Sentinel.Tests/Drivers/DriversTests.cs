/*
 * Runs each drivers-page job against a DriverRig. The jobs covered are inventory grouping and
 * counts, scans across Windows Update, the catalog and winget, exclusions, batch installs with and
 * without a restore point, the catalog's download checks, verification after a restart, and
 * Windows Update job history. Each test builds its own rig, so stores and simulated devices start
 * from the seeded state. The last two tests use a real service host instead: one started in
 * process, and one as a separate service process that reads the same PC file as the page.
 */
using Sentinel.Core.Drivers;
using Sentinel.Core.Services;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.Drivers;

/// <summary>The drivers page's jobs through the real Core classes, the real driver administration on a pipe and the real client.</summary>
public sealed class DriversTests
{
    private const string Ethernet = "Intel(R) Ethernet Controller I225-V";
    private const string Audio = "Realtek High Definition Audio";

    [Fact]
    public async Task Inventory_lists_vendor_drivers_and_counts_the_others()
    {
        await using var rig = await DriverRig.StartAsync();
        // A second audio device with a longer hardware id but the same name, provider and version.
        // It joins the existing audio entry, which then counts 2 devices.
        rig.Host.Devices.Add(new SimulatedDevice { Name = Audio, Provider = "Realtek", Version = "6.0.9235.1", DeviceClass = "MEDIA", HardwareId = @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0897&SUBSYS_1" });
        // No name and no provider, so this device is counted as unidentified rather than listed.
        rig.Host.Devices.Add(new SimulatedDevice { Name = "", Provider = "", Version = "1.0", HardwareId = @"ACPI\UNKNOWN" });

        var inventory = rig.Inventory();

        // Only the root port falls under this count, and it is not listed among the entries.
        Assert.Equal(1, inventory.MicrosoftDriverCount);
        Assert.Equal(1, inventory.UnidentifiedDriverCount);
        // Order() sorts by the enum's values, so the expected list follows the enum's order, not
        // the order of the devices.
        Assert.Equal([DriverCategory.Chipset, DriverCategory.Network, DriverCategory.Audio], inventory.Entries.Select(entry => entry.Category).Order());
        var audio = inventory.Entries.Single(entry => entry.Name == Audio);
        Assert.Equal(2, audio.DeviceCount);
        // The Ethernet driver is years old and rates Old. The system driver, dated two months
        // back, rates Recent.
        Assert.Equal(DriverAgeBand.Old, inventory.Entries.Single(entry => entry.Name == Ethernet).AgeBand);
        Assert.Equal(DriverAgeBand.Recent, inventory.Entries.Single(entry => entry.Category == DriverCategory.Chipset).AgeBand);
    }

    [Fact]
    public async Task Scan_finds_updates_in_windows_update_the_catalog_and_winget()
    {
        await using var rig = await DriverRig.StartAsync();
        // Windows Update offers only drivers that rank above the installed one: not the same version, not an older one.
        rig.Host.WindowsUpdateOffers.Add(new SimulatedUpdate("wu-audio-same", "Realtek - MEDIA - 6.0.9235.1", @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0897", "Realtek", "6.0.9235.1", new DateTime(2021, 9, 1), 1));
        rig.Host.WindowsUpdateOffers.Add(new SimulatedUpdate("wu-ethernet-old", "Intel - Net - 1.0.1.0", @"PCI\VEN_8086&DEV_15F3", "Intel", "1.0.1.0", new DateTime(2019, 1, 1), 1));

        var scan = await rig.ScanAsync();

        var keys = rig.Inventory().Entries.ToDictionary(entry => entry.Name, DriverExclusionStore.KeyOf);
        // Only the newer audio offer produces a candidate; the same-version and older offers added
        // above produce none.
        var windowsUpdate = Assert.Single(scan.Candidates, candidate => candidate.Source == CandidateSource.WindowsUpdate);
        var catalog = Assert.Single(scan.Candidates, candidate => candidate.Source == CandidateSource.Catalog);
        Assert.Single(scan.Candidates, candidate => candidate.Source == CandidateSource.Winget && candidate.AvailableVersion == "24.1.13.10");
        Assert.Equal([keys[Audio]], windowsUpdate.CoveredEntryKeys);
        // The catalog's newer Ethernet row becomes the candidate; the row at the installed version
        // is not offered.
        Assert.Equal(("1.0.2.14", "1.1.0.28", DriverRig.EthernetUpdateId), (catalog.InstalledVersion, catalog.AvailableVersion, catalog.PackageId));
        // The system driver's only catalog row equals its installed version, so that driver is
        // listed as up to date.
        Assert.Equal([keys["Intel(R) Serial IO I2C Host Controller"]], scan.UpToDateEntryKeys);
        Assert.Equal(
            [SourceStatus.Completed, SourceStatus.NotApplicable, SourceStatus.NotApplicable, SourceStatus.Completed, SourceStatus.Completed],
            scan.Reports.Select(report => report.Status));
    }

    [Fact]
    public async Task Ignored_device_is_not_searched_until_it_is_unignored()
    {
        await using var rig = await DriverRig.StartAsync();
        var audio = rig.Inventory().Entries.Single(entry => entry.Name == Audio);

        rig.Exclusions.Add(audio);
        // Adding the same entry twice keeps a single exclusion, since one Remove below leaves the
        // store empty.
        rig.Exclusions.Add(audio);
        var ignored = await rig.ScanAsync();
        rig.Exclusions.Remove(DriverExclusionStore.KeyOf(audio));
        var again = await rig.ScanAsync();

        Assert.DoesNotContain(ignored.Candidates, candidate => candidate.Source == CandidateSource.WindowsUpdate);
        // The excluded entry is not searched at all, rather than being found and then filtered
        // out.
        Assert.DoesNotContain(DriverExclusionStore.KeyOf(audio), ignored.SearchedEntryKeys);
        Assert.Empty(rig.Exclusions.Load());
        Assert.Contains(again.Candidates, candidate => candidate.Source == CandidateSource.WindowsUpdate);
    }

    [Fact]
    public async Task Batch_install_makes_a_restore_point_then_installs_through_the_service()
    {
        await using var rig = await DriverRig.StartAsync();
        var scan = await rig.ScanAsync();
        var steps = new List<BatchProgress>();

        // false means the batch does not go on if no restore point can be made. Collect records
        // each progress report.
        var result = await rig.Batch().RunAsync(scan.Candidates, false, new Collect(steps), CancellationToken.None);

        // All three candidates succeed, under one restore point created at the start.
        Assert.Equal((BatchStop.None, RestorePointStatus.Created, 3), (result.Stop, result.RestorePoint.Status, result.Succeeded));
        // The install order is Windows Update, then the catalog, then winget, so Items[1] is the
        // catalog install.
        Assert.Equal([CandidateSource.WindowsUpdate, CandidateSource.Catalog, CandidateSource.Winget], result.Items.Select(item => item.Candidate.Source));
        Assert.Equal(("6.0.9600.1", "1.1.0.28"), (rig.Version(Audio), rig.Version(Ethernet)));
        Assert.Equal("1.1.0.28", result.Items[1].Result!.ToVersion);
        // One restore point covers the whole batch, not one per item.
        Assert.Single(rig.Host.RestorePoints);
        Assert.Equal(DriverInstallPhase.CreatingRestorePoint, steps[0].Step.Phase);
        var history = rig.History.Load();
        Assert.Equal(3, history.Count);
        // Every history entry records the shared restore point.
        Assert.All(history, entry => Assert.Equal((DriverOperationOutcome.Succeeded, RestorePointStatus.Created), (entry.Outcome, entry.RestorePoint)));
    }

    [Fact]
    public async Task Without_a_restore_point_the_batch_stops_and_installs_only_when_told_to_go_on()
    {
        await using var rig = await DriverRig.StartAsync();
        // With System Restore turned off, no restore point can be made.
        rig.Host.SystemRestoreEnabled = false;
        var candidates = (await rig.ScanAsync()).Candidates.Where(candidate => candidate.Source == CandidateSource.Catalog).ToArray();

        // With false, the batch stops before installing anything, and the one catalog candidate is
        // counted as not started.
        var stopped = await rig.Batch().RunAsync(candidates, false, null, CancellationToken.None);
        var unchanged = rig.Version(Ethernet);
        // true allows going on without a restore point; the install then records the restore point
        // as Skipped.
        var resumed = await rig.Batch().RunAsync(candidates, true, null, CancellationToken.None);

        Assert.Equal((BatchStop.RestorePointUnavailable, "restore-point-disabled", 1), (stopped.Stop, stopped.StopReason, stopped.NotStarted));
        Assert.Equal("1.0.2.14", unchanged);
        Assert.Equal((DriverInstallStatus.Succeeded, RestorePointStatus.Skipped), (resumed.Items[0].Result!.Status, resumed.RestorePoint.Status));
        Assert.Equal(RestorePointStatus.Skipped, Assert.Single(rig.History.Load()).RestorePoint);
    }

    [Fact]
    public async Task Catalog_install_refuses_a_download_outside_windows_update_and_a_wrong_digest()
    {
        await using var rig = await DriverRig.StartAsync();
        var request = new CatalogInstallRequest(DriverRig.EthernetUpdateId, [@"PCI\VEN_8086&DEV_15F3&REV_03"], "1.0.2.14");
        // The host ends in example.net; it only begins like the official download host, so a URL
        // check matching by prefix would accept it.
        const string lookalike = "https://download.windowsupdate.com.example.net/ethernet.cab";
        rig.SetDownload(lookalike, null);
        // The lookalike serves a package with a higher version, so an accepted download would show
        // up as a version change.
        rig.Site.Put(lookalike, DriverRig.Cabinet(@"PCI\VEN_8086&DEV_15F3", "9.9.9.9"));

        var unofficial = await rig.Admin.InstallCatalogAsync(request, CancellationToken.None);
        // The official URL, now paired with a digest other than the cabinet's SHA-1 hash, so the
        // download is fetched but fails verification.
        rig.SetDownload(DriverRig.CabUrl, Convert.ToBase64String(new byte[20]));
        var tampered = await rig.Admin.InstallCatalogAsync(request, CancellationToken.None);

        Assert.Equal((DriverInstallStatus.Refused, HttpInstallerDownloader.NotOfficialReason), (unofficial.Status, unofficial.ReasonCode));
        Assert.Equal((DriverInstallStatus.VerificationFailed, "hash-mismatch"), (tampered.Status, tampered.ReasonCode));
        // Neither attempt changes the installed version.
        Assert.Equal("1.0.2.14", rig.Version(Ethernet));
    }

    [Fact]
    public async Task Install_waiting_for_a_restart_is_verified_after_the_next_boot()
    {
        await using var rig = await DriverRig.StartAsync();
        // The audio update now reports that it needs a restart, which gives
        // SucceededRebootRequired below.
        rig.Host.Devices.Single(device => device.Name == Audio).UpdateNeedsRestart = true;
        var candidate = (await rig.ScanAsync()).Candidates.Single(item => item.Source == CandidateSource.WindowsUpdate);
        var batch = await rig.Batch().RunAsync([candidate], false, null, CancellationToken.None);
        // The name resolver maps every pending item to the audio device's name.
        rig.Pending.AddItems(PendingRebootItems.FromBatch(batch, _ => Audio, DateTime.UtcNow));
        var clock = new WindowsBootClock(rig.Host);
        var item = Assert.Single(rig.Pending.Load().Items);
        // Not due before the restart, as the assertion shows; the restart below makes it due.
        var dueBefore = PendingRebootItems.IsDue(item, clock.LastBootUtc());

        // The restart uses zero delay. Afterwards LastBootUtc makes the item due, as dueAfter
        // shows.
        Assert.True(new WindowsPcRestarter(rig.Host).Restart(TimeSpan.Zero, "restart").Success);
        var dueAfter = PendingRebootItems.IsDue(item, clock.LastBootUtc());
        var report = await new PostRebootVerifier(rig.Source, new RegistryInstalledSoftwareReader(rig.Host), (_, _) => Task.FromResult<string?>(null))
            .VerifyAsync([item], CancellationToken.None);
        // Complete removes the item by its key and keeps the report until DismissReport is called.
        rig.Pending.Complete([item.Key], report);

        Assert.Equal(DriverInstallStatus.SucceededRebootRequired, batch.Items[0].Result!.Status);
        Assert.Equal((false, true), (dueBefore, dueAfter));
        Assert.Equal(new PostRebootCheck(Audio, "6.0.9600.1", "6.0.9600.1", PostRebootOutcome.Applied), Assert.Single(report.Checks));
        Assert.Equal((0, true), (rig.Pending.Load().Items.Count, rig.Pending.Load().Report is not null));
        rig.Pending.DismissReport();
        Assert.Null(rig.Pending.Load().Report);
    }

    [Fact]
    public async Task Finished_windows_update_job_is_recorded_once_and_stays_gone_after_a_clear()
    {
        await using var rig = await DriverRig.StartAsync();
        // Starts a Windows Update job for the audio offer through the service.
        var started = await rig.Admin.StartAsync(["wu-audio-9600"], CancellationToken.None);
        WindowsUpdateJob? last;
        while ((last = await rig.Admin.GetStatusAsync(string.Empty, CancellationToken.None)) is not { Finished: true }) await Task.Delay(20);

        // The first check passes, since nothing with that job id has been recorded yet.
        var first = rig.History.CanRecordFinishedJob(last.JobId, last.EndedUtc!.Value);
        rig.History.Add(new DriverHistoryEntry("1", last.StartedUtc, last.EndedUtc, DriverOperationKind.WindowsUpdate, "Windows Update", string.Empty,
            null, null, null, null, DriverOperationOutcome.Succeeded, null, RestorePointStatus.NotCreated, null, false, null, last.JobId));
        // Once an entry carrying the same JobId has been added, the job may not be recorded again.
        var twice = rig.History.CanRecordFinishedJob(last.JobId, last.EndedUtc.Value);
        rig.History.Clear(null);

        Assert.Equal((started.JobId, true, true, false), (last.JobId, last.Succeeded, first, twice));
        Assert.Empty(rig.History.Load());
        // After the clear, even an unknown job id is refused for an end time from before the
        // clear, so cleared jobs stay gone.
        Assert.False(rig.History.CanRecordFinishedJob("another", last.EndedUtc.Value));
        // The finished job installed the audio offer on the simulated PC.
        Assert.Equal("6.0.9600.1", rig.Version(Audio));
    }

    [Fact]
    public async Task Service_host_creates_a_restore_point_and_refuses_windows_update_without_updates()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var client = new SentinelDriverAdminClient(site.Options.PipeName);

        var point = await client.CreateRestorePointAsync("Sentinel test " + Guid.NewGuid(), CancellationToken.None);
        // An empty update list is refused with the code not-found.
        var refusal = await Assert.ThrowsAsync<DriverAdminException>(() => client.StartAsync([], CancellationToken.None));

        Assert.Equal(RestorePointStatus.Created, point.Status);
        Assert.Equal("not-found", refusal.Code);
    }

    [Fact]
    public async Task A_service_started_on_the_pc_file_installs_a_windows_update_offer_that_the_page_then_reads_as_installed()
    {
        await using var site = new ServiceTestSite();
        // The PC file describes the simulated PC for both the service process and the page's rig,
        // so the page's reads see the service's install.
        var pcFile = Path.Combine(site.Root, "driver-pc.json");
        File.WriteAllText(pcFile, """
            {
              "Devices": [
                { "Name": "Realtek High Definition Audio", "Provider": "Realtek", "Version": "6.0.9235.1", "Date": "2021-09-01",
                  "DeviceClass": "MEDIA", "HardwareId": "HDAUDIO\\FUNC_01&VEN_10EC&DEV_0897" },
                { "Name": "Intel(R) Ethernet Controller I225-V", "Provider": "Intel", "Version": "1.0.2.14", "Date": "2020-03-02",
                  "DeviceClass": "NET", "HardwareId": "PCI\\VEN_8086&DEV_15F3&REV_03" }
              ],
              "WindowsUpdateOffers": [
                { "UpdateId": "wu-audio-9600", "Title": "Realtek Semiconductor Corp. - MEDIA - 6.0.9600.1",
                  "HardwareId": "HDAUDIO\\FUNC_01&VEN_10EC&DEV_0897", "Provider": "Realtek", "Version": "6.0.9600.1",
                  "Date": "2024-01-10", "SizeBytes": 42000000 }
              ]
            }
            """);
        // The environment variable points the separate service process at the PC file.
        using var service = ServiceTestSite.StartService(new Dictionary<string, string> { [SimulatedDriverHost.FileVariable] = pcFile },
            "--console", "--settings", site.SettingsPath, "--duration-seconds", "60");
        try
        {
            // Waits until the service answers a ping before the page talks to it.
            await site.WaitForAsync<System.Text.Json.JsonElement>("ping", null, _ => true);
            // This rig seeds no devices, offers, packages or catalog pages of its own; the devices
            // and offers come from the PC file.
            await using var page = DriverRig.OnService(new SimulatedDriverHost(pcFile), site.Options.PipeName);

            var offered = await page.ScanAsync();
            var result = await page.Batch().RunAsync(offered.Candidates, false, null, CancellationToken.None);
            var rescanned = await page.ScanAsync();

            Assert.Equal("wu:wu-audio-9600", Assert.Single(offered.Candidates).Id);
            Assert.Equal((BatchStop.None, RestorePointStatus.Created, 1), (result.Stop, result.RestorePoint.Status, result.Succeeded));
            // A fresh host read from the same file sees the one restore point the service made.
            Assert.Single(new WmiRestorePointApi(_ => { }, new SimulatedDriverHost(pcFile)).List());
            Assert.Equal("6.0.9600.1", page.Inventory().Entries.Single(entry => entry.Name == Audio).Version);
            // Once the offered version is installed, the rescan finds nothing to offer.
            Assert.Empty(rescanned.Candidates);
        }
        finally
        {
            // Kills the service process and its children, even when an assertion fails.
            service.Kill(entireProcessTree: true);
        }
    }

    private sealed class Collect(List<BatchProgress> steps) : IProgress<BatchProgress>
    {
        public void Report(BatchProgress value)
        {
            // Progress may be reported from other threads, so additions to the shared list are
            // made under a lock.
            lock (steps) steps.Add(value);
        }
    }
}
