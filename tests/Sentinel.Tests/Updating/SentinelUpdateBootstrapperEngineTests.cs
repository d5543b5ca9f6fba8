/*
 * Runs the update bootstrapper engine against a real file layout in a temporary folder, with test
 * doubles for the service controller, the process launcher and progress reporting. Prepare
 * installs version 1 of an app folder and a service folder, zips version 2 as the package and
 * saves a checkpoint; Interrupted builds on it to leave a transaction stopped at a given status.
 * RunAsync tests cover a full install and the rollbacks that failures at different stages trigger,
 * and RecoverAsync tests cover finishing or undoing a transaction that was cut off. Each test
 * reads the outcome back from the saved checkpoint, the files on disk and the doubles' call logs.
 * The doubles are fields, so the engine and the assertions see the same service state.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Sentinel.App.Updating;
using Sentinel.Core.GameMode;
using Sentinel.Core.Ipc;
using Sentinel.Core.Settings;
using Sentinel.Core.Updating;

namespace Sentinel.Tests.Updating;

public sealed class SentinelUpdateBootstrapperEngineTests : IDisposable
{
    private const string AppExe = "EldeVo Sentinel.exe";
    private const string ServiceExe = "EldeVo.Sentinel.Service.exe";

    private readonly string _root = Directory.CreateTempSubdirectory("sentinel-update-").FullName;
    /// <summary>
    /// A fresh instance per test, so each starts with the service running and an empty call log.
    /// </summary>
    private readonly FakeServices _services = new();
    private readonly FakeLauncher _launcher = new();
    private readonly StageRecorder _progress = new();
    /// <summary>
    /// The engine gets this unique pipe name; only the full-install test runs a server on it, and
    /// that server answers ping with a running service loop.
    /// </summary>
    private readonly string _pipe = TestPipe.NewName();

    private string AppDir => Path.Combine(_root, "App");
    private string ServiceDir => Path.Combine(_root, "Service");
    private string CheckpointPath => Path.Combine(_root, "update-checkpoint.json");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Update_replaces_the_files_restarts_the_service_and_relaunches_the_app()
    {
        var checkpoint = Prepare();
        await using var service = await TestPipe.StartAsync(_pipe, request => request.Command == "ping"
            ? IpcResponse.Ok(new { ServiceLoop = new { IsRunning = true } })
            : IpcResponse.Fail("unknown_command", request.Command));

        var result = await NewEngine().RunAsync(checkpoint, CheckpointPath, relaunchApp: true, progress: _progress);

        Assert.True(result.Success, result.Error);
        Assert.Equal("app 2", File.ReadAllText(Path.Combine(AppDir, AppExe)));
        Assert.Equal("lib 2", File.ReadAllText(Path.Combine(AppDir, "lib", "new.dll")));
        // old.dll is gone, so the package content replaces the app folder and is not merged into
        // it.
        Assert.False(File.Exists(Path.Combine(AppDir, "old.dll")));
        Assert.Equal("service 2", File.ReadAllText(Path.Combine(ServiceDir, ServiceExe)));
        // One stop before the files change and one start after them.
        Assert.Equal(["stop", "start"], _services.Calls);
        Assert.Equal([Path.Combine(AppDir, AppExe)], _launcher.Started);
        Assert.Equal(SentinelUpdateCheckpointStatus.Succeeded, LoadStatus());
        Assert.True(LoadStatus().IsTerminal());
        // A successful update writes no suspension.
        Assert.Null(ReadSuspension());
        // The full stage sequence in order; StageRecorder keeps every report, so a skipped or
        // repeated stage fails here.
        Assert.Equal(
            [
                SentinelUpdateBootstrapperStage.Preparing, SentinelUpdateBootstrapperStage.StoppingService,
                SentinelUpdateBootstrapperStage.Backup, SentinelUpdateBootstrapperStage.InstallingApp,
                SentinelUpdateBootstrapperStage.InstallingService, SentinelUpdateBootstrapperStage.Verifying,
                SentinelUpdateBootstrapperStage.StartingService, SentinelUpdateBootstrapperStage.HealthCheck,
                SentinelUpdateBootstrapperStage.RelaunchingApp, SentinelUpdateBootstrapperStage.Completed
            ],
            _progress.Stages);
    }

    [Fact]
    public async Task A_failing_step_after_the_install_restores_the_previous_version()
    {
        var checkpoint = Prepare();
        // The first start throws and clears the flag, so the rollback's own start of the restored
        // service succeeds.
        _services.FailNextStart = true;

        var result = await NewEngine().RunAsync(checkpoint, CheckpointPath, relaunchApp: true, progress: _progress);

        Assert.False(result.Success);
        Assert.Equal(SentinelUpdateCheckpointStatus.RolledBack, result.FinalStatus);
        // The error names the stage that failed.
        Assert.Contains("StartingService", result.Error);
        AssertPreviousVersionInstalled();
        // The stop, the failed start of the new service, then the start of the restored one.
        Assert.Equal(["stop", "start", "start"], _services.Calls);
        Assert.True(_services.Running);
        // With relaunchApp true, the app is relaunched even after the rollback.
        Assert.Single(_launcher.Started);
        Assert.Equal(SentinelUpdateCheckpointStatus.RolledBack, LoadStatus());
        Assert.Equal(
            [SentinelUpdateBootstrapperStage.RollingBack, SentinelUpdateBootstrapperStage.RolledBack],
            _progress.Stages[^2..]);
        // The rollback pauses automatic updates, so the app does not install the same update again at its next start.
        var suspension = ReadSuspension();
        // The suspension's reason is the rollback's error text.
        Assert.Equal(result.Error, suspension?.Reason);
        var prepared = new SentinelUpdateRuntimeSnapshot(SentinelUpdateRuntimeState.ReadyToInstall, "0.1.41", "2.0.0", false, checkpoint.PackagePath, "", null);
        Assert.Equal(
            SentinelAutoInstallVerdict.Suspended,
            SentinelAutoInstallPolicy.Evaluate(new SentinelUserSettings { UpdateAutoInstall = true }, prepared, new GameModeSessionStatus(), suspension is not null, TimeSpan.FromMinutes(5)));
    }

    [Fact]
    public async Task A_service_that_stops_right_after_its_start_is_rolled_back()
    {
        var checkpoint = Prepare();
        // Start succeeds but leaves the service stopped, so only the check after the start can see
        // the failure.
        _services.StopsAfterStart = true;

        // relaunchApp is false, so the empty launcher log shows no relaunch after the rollback.
        var result = await NewEngine().RunAsync(checkpoint, CheckpointPath, relaunchApp: false, progress: _progress);

        Assert.Equal(SentinelUpdateCheckpointStatus.RolledBack, result.FinalStatus);
        Assert.Contains("HealthCheck", result.Error);
        AssertPreviousVersionInstalled();
        Assert.Empty(_launcher.Started);
    }

    [Fact]
    public async Task A_package_changed_since_it_was_verified_touches_nothing()
    {
        // Replaces the recorded hash with one that does not match the package.
        var checkpoint = Prepare() with { PackageSha256 = new string('0', 64) };

        var result = await NewEngine().RunAsync(checkpoint, CheckpointPath, relaunchApp: false, progress: _progress);

        Assert.Equal(SentinelUpdateCheckpointStatus.RolledBack, result.FinalStatus);
        Assert.Contains("SHA-256", result.Error);
        // No service call at all: the hash is checked before the service is stopped, yet the final
        // status is still RolledBack.
        Assert.Empty(_services.Calls);
        AssertPreviousVersionInstalled();
    }

    [Fact]
    public async Task Recovery_rolls_back_an_update_interrupted_during_the_install()
    {
        // AppInstalled: backup taken, app half replaced, service stopped.
        var checkpoint = Interrupted(SentinelUpdateCheckpointStatus.AppInstalled);

        var result = await NewEngine().RecoverAsync(checkpoint, CheckpointPath, progress: _progress);

        Assert.Equal(SentinelUpdateCheckpointStatus.RolledBack, result.FinalStatus);
        AssertPreviousVersionInstalled();
        // Only a start: the service was already stopped, so the rollback restores files and starts
        // the old service.
        Assert.Equal(["start"], _services.Calls);
        Assert.Empty(_launcher.Started);
        Assert.Equal(SentinelUpdateCheckpointStatus.RolledBack, LoadStatus());
    }

    [Fact]
    public async Task Recovery_completes_an_update_whose_service_already_answered()
    {
        // HealthChecked: the new service already passed its check, so recovery finishes the update
        // instead of undoing it.
        var checkpoint = Interrupted(SentinelUpdateCheckpointStatus.HealthChecked);

        var result = await NewEngine().RecoverAsync(checkpoint, CheckpointPath, progress: _progress);

        Assert.True(result.Success);
        // The half-written app file stays as it is, so recovery from this status does not
        // reinstall from the package.
        Assert.Equal("app partial", File.ReadAllText(Path.Combine(AppDir, AppExe)));
        // No service call, because Interrupted left the service marked running.
        Assert.Empty(_services.Calls);
        Assert.Equal(SentinelUpdateCheckpointStatus.Succeeded, LoadStatus());
    }

    [Fact]
    public async Task Recovery_without_the_backup_reports_a_failed_rollback()
    {
        var checkpoint = Interrupted(SentinelUpdateCheckpointStatus.ServiceInstalled);
        // Without the app backup, the rollback has nothing to restore from.
        Directory.Delete(checkpoint.AppBackupDir, recursive: true);

        var result = await NewEngine().RecoverAsync(checkpoint, CheckpointPath, progress: _progress);

        Assert.Equal(SentinelUpdateCheckpointStatus.RollbackFailed, result.FinalStatus);
        Assert.Equal(SentinelUpdateCheckpointStatus.RollbackFailed, LoadStatus());
        // The last stage reported is Failed.
        Assert.Equal(SentinelUpdateBootstrapperStage.Failed, _progress.Stages[^1]);
    }

    [Fact]
    public void A_missing_or_corrupt_checkpoint_does_not_load()
    {
        Assert.False(SentinelUpdateCheckpointStore.TryLoad(CheckpointPath, out var missing));
        Assert.Null(missing);

        // Truncated JSON fails to parse; TryLoad returns false with a null checkpoint instead of
        // throwing.
        File.WriteAllText(CheckpointPath, "{\"UpdateId\": \"abc\", \"Status\": ");
        Assert.False(SentinelUpdateCheckpointStore.TryLoad(CheckpointPath, out var corrupt));
        Assert.Null(corrupt);

        // Valid JSON that deserializes to null is refused too.
        File.WriteAllText(CheckpointPath, "null");
        Assert.False(SentinelUpdateCheckpointStore.TryLoad(CheckpointPath, out _));
    }

    /// <summary>
    /// A new engine on each call, sharing the fixture's doubles and pipe.
    /// </summary>
    private SentinelUpdateBootstrapperEngine NewEngine() => new(_services, _launcher, pipeName: _pipe);

    /// <summary>
    /// The engine is never given this path; the tests expect the suspension file in the root,
    /// beside the checkpoint.
    /// </summary>
    private SentinelUpdateSuspensionState? ReadSuspension()
        => SentinelUpdateSuspensionStore.Read(Path.Combine(_root, "update-suspension.json"), DateTime.UtcNow);

    private SentinelUpdateCheckpointStatus LoadStatus()
    {
        // Fails the test when the checkpoint cannot be read, so callers only get a status read
        // from a valid file.
        Assert.True(SentinelUpdateCheckpointStore.TryLoad(CheckpointPath, out var checkpoint));
        return checkpoint!.Status;
    }

    /// <summary>Version 1 installed, version 2 staged as the package, and the app's checkpoint saved.</summary>
    private SentinelUpdateCheckpoint Prepare()
    {
        Write(Path.Combine(AppDir, AppExe), "app 1");
        Write(Path.Combine(AppDir, "old.dll"), "old");
        Write(Path.Combine(ServiceDir, ServiceExe), "service 1");

        var packagePath = Path.Combine(_root, "Staging", "sentinel-2.0.0.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(packagePath)!);
        using (var archive = ZipFile.Open(packagePath, ZipArchiveMode.Create))
        {
            // Entries under App/ and Service/ map to the two install folders, as the assertions
            // after the install show.
            foreach (var (name, content) in new[] { ("App/" + AppExe, "app 2"), ("App/lib/new.dll", "lib 2"), ("Service/" + ServiceExe, "service 2") })
            {
                // Disposing the writer closes the entry before the next CreateEntry; in Create
                // mode, ZipArchive allows only one open entry at a time.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(content);
            }
        }

        // Convert.ToHexString gives upper-case hex, so the successful runs also show that the
        // engine's hash check accepts upper case. The backup folders are named from the update id
        // and are not created here.
        var checkpoint = new SentinelUpdateCheckpoint(
            UpdateId: "0123abcd",
            CreatedAtUtc: DateTimeOffset.UtcNow,
            SourceVersion: "0.1.41",
            TargetAppVersion: "2.0.0",
            TargetServiceVersion: "2.0.0",
            PackagePath: packagePath,
            PackageSha256: Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(packagePath))),
            PackageSizeBytes: new FileInfo(packagePath).Length,
            AppInstallDir: AppDir,
            ServiceInstallDir: ServiceDir,
            ServiceName: "EldeVoSentinel",
            AppProcessName: AppExe,
            AppBackupDir: Path.Combine(_root, "Backups", "0123abcd-app"),
            ServiceBackupDir: Path.Combine(_root, "Backups", "0123abcd-service"));
        SentinelUpdateCheckpointStore.Save(CheckpointPath, checkpoint);
        return checkpoint;
    }

    /// <summary>A transaction cut off after <paramref name="status"/>: backup taken, app half replaced, service stopped.</summary>
    private SentinelUpdateCheckpoint Interrupted(SentinelUpdateCheckpointStatus status)
    {
        // Reuses Prepare's layout and package, then overwrites the saved checkpoint with the given
        // status.
        var checkpoint = Prepare() with { Status = status };
        Write(Path.Combine(checkpoint.AppBackupDir, AppExe), "app 1");
        Write(Path.Combine(checkpoint.AppBackupDir, "old.dll"), "old");
        Write(Path.Combine(checkpoint.ServiceBackupDir, ServiceExe), "service 1");
        // Leaves the app half replaced (old file removed, exe overwritten, new lib added), while
        // the service folder still holds version 1.
        File.Delete(Path.Combine(AppDir, "old.dll"));
        Write(Path.Combine(AppDir, AppExe), "app partial");
        Write(Path.Combine(AppDir, "lib", "new.dll"), "lib 2");
        // Compares statuses by enum order: ServiceStarted and later mean a running service, and
        // earlier statuses mean a stopped one.
        _services.Running = status >= SentinelUpdateCheckpointStatus.ServiceStarted;
        SentinelUpdateCheckpointStore.Save(CheckpointPath, checkpoint);
        return checkpoint;
    }

    private void AssertPreviousVersionInstalled()
    {
        Assert.Equal("app 1", File.ReadAllText(Path.Combine(AppDir, AppExe)));
        Assert.Equal("old", File.ReadAllText(Path.Combine(AppDir, "old.dll")));
        // lib only came with version 2, so a rollback must also delete what the update added, not
        // only restore the old files.
        Assert.False(Directory.Exists(Path.Combine(AppDir, "lib")));
        Assert.Equal("service 1", File.ReadAllText(Path.Combine(ServiceDir, ServiceExe)));
    }

    private static void Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    private sealed class FakeServices : ISentinelUpdateServiceController
    {
        public List<string> Calls { get; } = [];
        public bool Running { get; set; } = true;
        public bool FailNextStart { get; set; }
        public bool StopsAfterStart { get; set; }

        public bool IsRunning(string serviceName) => Running;

        /// <summary>
        /// Ignores the timeout; a stop always succeeds.
        /// </summary>
        public void Stop(string serviceName, TimeSpan timeout)
        {
            Calls.Add("stop");
            Running = false;
        }

        public void Start(string serviceName, TimeSpan timeout)
        {
            Calls.Add("start");
            // A single failure: the flag is cleared before the throw, so the next start works.
            if (FailNextStart)
            {
                FailNextStart = false;
                throw new InvalidOperationException("The service did not start in time.");
            }

            // StopsAfterStart also applies to one start only.
            Running = !StopsAfterStart;
            StopsAfterStart = false;
        }
    }

    private sealed class FakeLauncher : ISentinelUpdateProcessLauncher
    {
        public List<string> Started { get; } = [];

        /// <summary>
        /// Records the path and reports success without starting any process.
        /// </summary>
        public bool TryStart(string exePath)
        {
            Started.Add(exePath);
            return true;
        }
    }

    private sealed class StageRecorder : IProgress<SentinelUpdateBootstrapperProgress>
    {
        public List<SentinelUpdateBootstrapperStage> Stages { get; } = [];

        /// <summary>
        /// Report is called directly, not through Progress&lt;T&gt;, so stages are recorded on the
        /// caller's thread in the order they were reported.
        /// </summary>
        public void Report(SentinelUpdateBootstrapperProgress value) => Stages.Add(value.Stage);
    }
}
