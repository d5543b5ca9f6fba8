/*
 * Tests the crash journal on shutdown events read from JSON files in a folder named by an
 * environment variable, with monitoring samples from a SentinelHistoryStore. The first test writes
 * both before the host starts and reads through SentinelCrashJournalClient. The second runs
 * CrashJournalService.Scan directly on two records from one event file, and the third calls
 * Classify and BugCheckCatalog.Describe alone. The tests that set the variable clear it in
 * finally, so later tests read no events from it.
 */
using System.Text.Json;
using Sentinel.Core.CrashJournal;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Services;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.CrashJournal;

/// <summary>The unexpected-shutdown journal through the real host and the app's client, with the event-log stand-in.</summary>
public sealed class CrashJournalTests
{
    [Fact]
    public async Task A_recorded_shutdown_is_listed_with_the_readings_before_it_then_deleted_for_good()
    {
        await using var site = new ServiceTestSite();
        // Within the margin a later scan reads again, so only the remembered deletion keeps the entry away.
        var restart = DateTime.UtcNow.AddMinutes(-30);
        var windowsLastAlive = restart.AddMinutes(-10);
        // Sentinel heard nothing for the last five minutes before Windows last saw the PC alive: a freeze.
        var lastSample = windowsLastAlive.AddMinutes(-5);
        new SentinelHistoryStore(Path.Combine(site.DataDirectory, "sentinel-history.db")).AddSamples(
            [.. Enumerable.Range(0, 20).Select(step => new MonitoringSample
            {
                Timestamp = lastSample.AddSeconds(-30 * (19 - step)),
                CpuTemperatureC = 60 + step,
                GpuTemperatureC = 50,
                CpuLoadPercent = 40
            })]);
        var events = Directory.CreateDirectory(Path.Combine(site.Root, "events")).FullName;
        File.WriteAllText(Path.Combine(events, "session.json"), JsonSerializer.Serialize(new[]
        {
            new ShutdownEvent(ShutdownEventKind.Whea, lastSample.AddMinutes(-1), Detail: "WHEA-Logger 19"),
            new ShutdownEvent(ShutdownEventKind.UnexpectedShutdown, restart, LastAliveUtc: windowsLastAlive)
        }));
        Environment.SetEnvironmentVariable(WindowsEventLogShutdownSource.FolderVariable, events);
        try
        {
            await site.StartHostAsync();
            var client = new SentinelCrashJournalClient(site.Options.PipeName);

            // Before any rescan the journal is empty and its last scan time is DateTime.MinValue.
            var beforeScan = await client.GetAsync(rescan: false);
            var scanned = await client.GetAsync(rescan: true);
            var entry = Assert.Single(scanned.Entries);
            var afterDelete = await client.DeleteAsync(entry.Record.Id);
            var rescanned = await client.GetAsync(rescan: true);

            Assert.Empty(beforeScan.Entries);
            Assert.Equal(DateTime.MinValue, beforeScan.LastScanUtc);
            Assert.True(scanned.LastScanUtc > restart);
            Assert.Equal(UnexpectedShutdownKind.Freeze, entry.Record.Kind);
            // Worked: windowsLastAlive minus lastSample is 5 minutes, or 300 seconds of silence,
            // and the entry is classified as a freeze.
            Assert.Equal(300, entry.Record.SilenceSeconds!.Value, 3);
            Assert.Equal(windowsLastAlive, entry.Record.LastAliveUtc);
            Assert.Equal(lastSample, entry.Record.Telemetry!.LastSampleUtc);
            Assert.Equal(79, entry.Record.Telemetry.CpuTemperatureC);
            Assert.Equal(79, entry.Record.Telemetry.MaxCpuTemperatureC);
            Assert.Equal(CrashSignalKind.Whea, Assert.Single(entry.Record.Signals).Kind);
            Assert.Equal([CrashHint.HardwareErrorReported, CrashHint.MeasurementDidNotDecide], CrashHints.For(entry.Record));
            // No licence ships, so the analysis stays locked.
            Assert.True(entry.AnalysisLocked);
            Assert.Empty(afterDelete.Entries);
            // The rescan reads the same events again, yet the entry stays deleted.
            Assert.Empty(rescanned.Entries);
        }
        finally
        {
            Environment.SetEnvironmentVariable(WindowsEventLogShutdownSource.FolderVariable, null);
        }
    }

    [Fact]
    public void A_stop_code_and_the_signals_of_one_session_stay_with_the_shutdown_that_ended_it()
    {
        // A fresh temp folder holds the history, events and journal, and is deleted in finally.
        var root = Directory.CreateTempSubdirectory("sentinel-crash-").FullName;
        var crash = DateTime.UtcNow.AddHours(-2);
        // The user pressed the power button 6.5 minutes after the restart that followed a 0xD1 crash.
        var powerOff = crash.AddMinutes(6.5);
        var history = new SentinelHistoryStore(Path.Combine(root, "history.db"));
        // Samples run from 1 to 10 minutes before the crash, none after it, so only the first
        // record gets telemetry.
        history.AddSamples([.. Enumerable.Range(1, 10).Select(minutes => new MonitoringSample { Timestamp = crash.AddMinutes(-minutes), CpuTemperatureC = 70 })]);
        var events = Directory.CreateDirectory(Path.Combine(root, "events")).FullName;
        File.WriteAllText(Path.Combine(events, "log.json"), JsonSerializer.Serialize(new[]
        {
            new ShutdownEvent(ShutdownEventKind.Whea, crash.AddMinutes(-5), Detail: "WHEA-Logger 19"),
            new ShutdownEvent(ShutdownEventKind.UnexpectedShutdown, crash, LastAliveUtc: crash.AddMinutes(-1)),
            new ShutdownEvent(ShutdownEventKind.BugCheck, crash.AddSeconds(20), BugCheckCode: 0xD1, DumpPath: @"C:\Windows\MEMORY.DMP"),
            new ShutdownEvent(ShutdownEventKind.UnexpectedShutdown, powerOff, LastAliveUtc: powerOff.AddSeconds(-30), PowerButtonPressed: true)
        }));
        Environment.SetEnvironmentVariable(WindowsEventLogShutdownSource.FolderVariable, events);
        try
        {
            var journal = new CrashJournalService(Path.Combine(root, "journal.json"), new WindowsEventLogShutdownSource(), history);

            journal.Scan();

            var records = journal.Get().Records;
            var stopped = records.Single(record => record.RestartUtc == crash);
            var pressed = records.Single(record => record.RestartUtc == powerOff);
            Assert.Equal((UnexpectedShutdownKind.Crash, 0xD1u), (stopped.Kind, stopped.BugCheckCode));
            Assert.Single(stopped.Signals);
            Assert.NotNull(stopped.Telemetry);
            // The later record takes no stop code, dump path, signals or telemetry from the
            // earlier session.
            Assert.Equal((UnexpectedShutdownKind.ForcedPowerOff, 0u, null), (pressed.Kind, pressed.BugCheckCode, pressed.DumpPath));
            Assert.Empty(pressed.Signals);
            Assert.Null(pressed.Telemetry);
        }
        finally
        {
            Environment.SetEnvironmentVariable(WindowsEventLogShutdownSource.FolderVariable, null);
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void A_shutdown_is_classified_by_its_stop_code_power_button_silence_and_downtime()
    {
        // The silence threshold in seconds, tried at the limit and one second under it.
        var silent = CrashJournalService.FreezeSilence.TotalSeconds;
        var hour = TimeSpan.FromHours(1);

        // Arguments follow the test name: stop code, power-button flag, silence in seconds and
        // downtime; a nonzero stop code gives Crash even with the button pressed.
        Assert.Equal(UnexpectedShutdownKind.Crash, CrashJournalService.Classify(0x124, true, silent, hour));
        // With no stop code, a button press after silence reaching the threshold is a hang, and
        // one second short it is a forced power-off.
        Assert.Equal(UnexpectedShutdownKind.Hang, CrashJournalService.Classify(0, true, silent, hour));
        Assert.Equal(UnexpectedShutdownKind.ForcedPowerOff, CrashJournalService.Classify(0, true, silent - 1, hour));
        // Without the button, the same silence over a 30-second downtime is a freeze.
        Assert.Equal(UnexpectedShutdownKind.Freeze, CrashJournalService.Classify(0, false, silent, TimeSpan.FromSeconds(30)));
        // With no silence, a downtime equal to QuickRestart reads as a forced restart, while an
        // hour or an unknown downtime reads as power loss.
        Assert.Equal(UnexpectedShutdownKind.ForcedRestart, CrashJournalService.Classify(0, false, null, CrashJournalService.QuickRestart));
        Assert.Equal(UnexpectedShutdownKind.PowerLoss, CrashJournalService.Classify(0, false, null, hour));
        Assert.Equal(UnexpectedShutdownKind.PowerLoss, CrashJournalService.Classify(0, false, null, null));
        // Code 0 has no description, while an uncatalogued code gets the Unknown category rather
        // than null.
        Assert.Null(BugCheckCatalog.Describe(0));
        Assert.Equal(BugCheckCategory.Hardware, BugCheckCatalog.Describe(0x124)!.Category);
        Assert.Equal(BugCheckCategory.Unknown, BugCheckCatalog.Describe(0x4242)!.Category);
    }
}
