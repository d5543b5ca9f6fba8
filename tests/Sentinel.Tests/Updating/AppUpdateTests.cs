/*
 * Runs the app-side update classes end to end, with a local HTTP update site and a test ECDSA key
 * set in place of the production site and key. The first test runs the startup coordinator three
 * times as its inputs change: while suspended, with a forged manifest, then with a correctly
 * signed one. A table-style test walks the auto-install policy one condition at a time. The last
 * two tests cover the hand-over to the bootstrapper: the atomic coordinator checks the staged
 * package again and writes a checkpoint before it launches a copy of the bootstrapper, and the
 * recovery service launches the bootstrapper in recovery mode for an unfinished checkpoint. Each
 * test works under its own temporary root, which Dispose deletes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Sentinel.App.Updating;
using Sentinel.Core.GameMode;
using Sentinel.Core.Settings;
using Sentinel.Core.Updating;
using Site = Sentinel.Tests.Updating.SentinelUpdateTransportTests;

namespace Sentinel.Tests.Updating;

/// <summary>The app's update classes (002 Updating/*) on the Core transport, with an update site on 127.0.0.1 and a test signing key.</summary>
public sealed class AppUpdateTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder for staging,
    /// checkpoints and install folders.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("sentinel-app-update-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task The_update_check_waits_out_a_suspension_refuses_a_forged_manifest_then_prepares_the_signed_package()
    {
        // key signs the real manifest, and its public half is configured in the runtime; forger
        // signs the same manifest with a key the runtime does not know.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var site = new Site.UpdateSite();
        using var http = new HttpClient();
        var package = RandomNumberGenerator.GetBytes(50_000);
        site.Files["/sentinel-0.2.0.zip"] = package;
        var manifest = Site.Manifest("0.2.0", site.Url("/sentinel-0.2.0.zip"), package);
        // The production options, pointed at this machine.
        using var runtime = new SentinelUpdateRuntime(http, SentinelUpdateProductionConfig.BuildOptions() with
        {
            ManifestUri = site.Url("/stable-v2.json"),
            SigningKeyId = Site.KeyId,
            SigningPublicKeyPem = key.ExportSubjectPublicKeyInfoPem(),
            AllowedManifestHosts = ["127.0.0.1"],
            AllowedInstallerHosts = ["127.0.0.1"],
            StagingDirectory = Path.Combine(_root, "Staging"),
        });
        // The suspension expires an hour from now, so Read still returns it during the first run.
        var suspensionPath = Path.Combine(_root, "update-suspension.json");
        File.WriteAllText(suspensionPath, JsonSerializer.Serialize(new SentinelUpdateSuspensionState(DateTime.UtcNow.AddHours(1), "rolled back")));
        // The delegate is called on every run, so clearing the file below takes effect at the next
        // RunAsync without building a new coordinator.
        var coordinator = new SentinelStartupUpdateCoordinator(runtime, () => SentinelUpdateSuspensionStore.Read(suspensionPath, DateTime.UtcNow));

        // No manifest is served yet, and any request for it would still be counted, so a zero
        // count shows the suspended run made no request at all.
        var suspended = await coordinator.RunAsync(autoDownloadEnabled: true);
        var requestsWhileSuspended = site.Requests.Count;
        Assert.True(SentinelUpdateSuspensionStore.TryClear(suspensionPath));
        // The same manifest signed by the unknown key, so only the signature check can tell it
        // apart.
        site.Files["/stable-v2.json"] = Site.Sign(forger, manifest);
        var forged = await coordinator.RunAsync(autoDownloadEnabled: true);
        // Calling the runtime directly hits the same refusal and reports no available version.
        var prepareForged = await runtime.PrepareUpdateAsync();
        site.Files["/stable-v2.json"] = Site.Sign(key, manifest);
        var ready = await coordinator.RunAsync(autoDownloadEnabled: true);

        Assert.Equal((SentinelStartupUpdateOutcome.Skipped, 0), (suspended.Outcome, requestsWhileSuspended));
        Assert.Equal(SentinelStartupUpdateOutcome.Error, forged.Outcome);
        Assert.Equal((SentinelUpdateRuntimeState.Error, null), (prepareForged.State, prepareForged.AvailableVersion));
        // Exactly one package request across all three runs: the forged runs never fetched it, and
        // the signed run fetched it once.
        Assert.Equal(1, site.Requests.Count(path => path == "/sentinel-0.2.0.zip"));
        Assert.Equal(SentinelStartupUpdateOutcome.SecureUpdateReady, ready.Outcome);
        // 0.1.41 is the current version that the production config supplies; IsPrepared shows the
        // download was staged and checked.
        Assert.Equal(("0.1.41", "0.2.0", true), (ready.Snapshot.CurrentVersion, ready.Snapshot.AvailableVersion, ready.Snapshot.IsPrepared));
        Assert.Equal(package, File.ReadAllBytes(ready.Snapshot.PreparedInstallerPath!));
        Assert.Equal(ready.Snapshot.PreparedInstallerPath, runtime.GetPreparedUpdate()!.FilePath);
        // A ready state with no operation in progress enables the install action in the UI.
        Assert.True(SentinelUpdateUiPresenter.Resolve(ready.Snapshot.State, operationBusy: false).InstallEnabled);
    }

    [Fact]
    public void A_prepared_update_installs_on_its_own_only_when_no_reason_to_wait_holds()
    {
        var on = new SentinelUserSettings { UpdateAutoInstall = true };
        var prepared = new SentinelUpdateRuntimeSnapshot(SentinelUpdateRuntimeState.ReadyToInstall, "0.1.41", "0.2.0", false, Path.Combine(_root, "p.zip"), "", null);
        var idle = new GameModeSessionStatus();
        var later = TimeSpan.FromMinutes(5);
        // Each call starts from a case that should install now (auto-install on, package ready,
        // idle session, no suspension, five minutes elapsed) and changes one input, so each
        // assertion isolates one reason to wait.
        SentinelAutoInstallVerdict Verdict(SentinelUserSettings settings, SentinelUpdateRuntimeSnapshot? snapshot = null, GameModeSessionStatus? session = null, bool suspended = false, TimeSpan? since = null)
            => SentinelAutoInstallPolicy.Evaluate(settings, snapshot ?? prepared, session ?? idle, suspended, since ?? later);

        // The default settings leave auto-install switched off.
        Assert.Equal(SentinelAutoInstallVerdict.Disabled, Verdict(SentinelUserSettings.Default));
        Assert.Equal(SentinelAutoInstallVerdict.NothingPrepared, Verdict(on, prepared with { State = SentinelUpdateRuntimeState.UpdateAvailable }));
        Assert.Equal(SentinelAutoInstallVerdict.Suspended, Verdict(on, suspended: true));
        // The skipped version equals the prepared 0.2.0, so this update counts as already tried.
        Assert.Equal(SentinelAutoInstallVerdict.AlreadyAttempted, Verdict(on with { UpdateAutoInstallSkippedVersion = "0.2.0" }));
        Assert.Equal(SentinelAutoInstallVerdict.SessionBusy, Verdict(on, session: idle with { Active = true }));
        // Applied tuning alone makes the session busy, even with Active left false.
        Assert.Equal(SentinelAutoInstallVerdict.SessionBusy, Verdict(on, session: idle with { Tuning = new() { Applied = true } }));
        // 30 seconds is too soon while five minutes is not, so the quiet-start threshold lies
        // between the two.
        Assert.Equal(SentinelAutoInstallVerdict.WaitForQuietStart, Verdict(on, since: TimeSpan.FromSeconds(30)));
        Assert.Equal(SentinelAutoInstallVerdict.InstallNow, Verdict(on));
        // A session that could not be read does not hold the install back here.
        Assert.Equal(SentinelAutoInstallVerdict.InstallNow, SentinelAutoInstallPolicy.Evaluate(on, prepared, null, false, later));
    }

    [Fact]
    public async Task Installing_checks_the_package_again_writes_the_checkpoint_and_starts_a_copy_of_the_bootstrapper()
    {
        var (bootstrapper, checkpointPath) = Bootstrapper();
        var staging = Path.Combine(_root, "Updates", "Staging");
        var package = Path.Combine(Directory.CreateDirectory(Path.Combine(staging, "0.2.0")).FullName, "sentinel-0.2.0.zip");
        var bytes = RandomNumberGenerator.GetBytes(4096);
        // The expected hash is lower-case hex of the good bytes, and the expected size is their
        // real length of 4096.
        var prepared = new SentinelStagedUpdate(package, Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length, false);
        var launcher = new BootstrapperLauncher();
        var coordinator = new SentinelAtomicUpdateCoordinator(staging, launcher, bootstrapper, Path.Combine(_root, "App"), Path.Combine(_root, "Service"), checkpointPath);

        // Flips the lowest bit of the last byte: the length stays the same and the hash changes,
        // so only a new hash check can catch it.
        File.WriteAllBytes(package, [.. bytes[..^1], (byte)(bytes[^1] ^ 1)]);
        var changed = await coordinator.LaunchAtomicUpdateAsync(prepared, "0.2.0", "0.2.0", userConfirmed: true);
        // A refused launch must leave no checkpoint behind.
        var checkpointAfterRefusal = File.Exists(checkpointPath);
        File.WriteAllBytes(package, bytes);
        var started = await coordinator.LaunchAtomicUpdateAsync(prepared, "0.2.0", "0.2.0", userConfirmed: true);

        Assert.Equal((false, false), (changed.Started, checkpointAfterRefusal));
        Assert.True(started.Started, started.Error);
        // Exactly one launch, so the refused attempt never reached the launcher.
        var (copy, checkpointArgument, recover) = Assert.Single(launcher.Launches);
        Assert.Equal((checkpointPath, false), (checkpointArgument, recover));
        // The launched exe is a copy under the Updates folder, not the original inside the app
        // install folder.
        Assert.StartsWith(Path.Combine(_root, "Updates", "Bootstrapper"), copy);
        Assert.Equal("bootstrapper", File.ReadAllText(copy));
        Assert.True(SentinelUpdateCheckpointStore.TryLoad(checkpointPath, out var checkpoint));
        // Status Pending: the checkpoint is written before the bootstrapper has done any work.
        Assert.Equal((package, prepared.Sha256, 4096L, "0.2.0", Path.Combine(_root, "App"), SentinelUpdateCheckpointStatus.Pending),
            (checkpoint!.PackagePath, checkpoint.PackageSha256, checkpoint.PackageSizeBytes, checkpoint.TargetAppVersion, checkpoint.AppInstallDir, checkpoint.Status));
    }

    [Fact]
    public async Task An_update_cut_short_is_resumed_by_the_bootstrapper_at_the_next_start()
    {
        var (bootstrapper, checkpointPath) = Bootstrapper();
        // AppInstalled marks a transaction that stopped part way, which the recovery service hands
        // to the bootstrapper in recovery mode.
        SentinelUpdateCheckpointStore.Save(checkpointPath, new SentinelUpdateCheckpoint("u1", DateTimeOffset.UtcNow, "0.1.41", "0.2.0", "0.2.0", "p.zip", "00", 1,
            "app", "service", "EldeVoSentinel", "EldeVo Sentinel.exe", "app-backup", "service-backup") { Status = SentinelUpdateCheckpointStatus.AppInstalled });
        // The bootstrapper, in recovery, puts the previous version back and records it.
        var launcher = new BootstrapperLauncher(path =>
        {
            // This runs inside Launch, so the checkpoint is already rolled back, with its error,
            // before the recovery service reads it again.
            SentinelUpdateCheckpointStore.TryLoad(path, out var checkpoint);
            SentinelUpdateCheckpointStore.Save(path, checkpoint! with { Status = SentinelUpdateCheckpointStatus.RolledBack, Error = "service did not start" });
        });
        var recovery = new SentinelUpdateRecoveryService(launcher, bootstrapper, checkpointPath, Path.Combine(_root, "Updates"));

        var resumed = await recovery.CheckAndRecoverAsync();
        // The second check finds a rolled-back checkpoint and launches nothing, as the single
        // launch below confirms.
        var nextStart = await recovery.CheckAndRecoverAsync();

        Assert.Equal((SentinelUpdateRecoveryOutcome.RolledBack, "service did not start"), (resumed.Outcome, resumed.Detail));
        Assert.True(Assert.Single(launcher.Launches).Recover);
        Assert.Equal(SentinelUpdateRecoveryOutcome.NoActionNeeded, nextStart.Outcome);
    }

    /// <summary>
    /// Writes a small text file where the bootstrapper exe is expected, so a copy can be compared
    /// by content; the checkpoint path is only returned, not created.
    /// </summary>
    private (string Bootstrapper, string CheckpointPath) Bootstrapper()
    {
        var bootstrapper = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "App", "UpdateBootstrapper")).FullName, "Sentinel.UpdateBootstrapper.exe");
        File.WriteAllText(bootstrapper, "bootstrapper");
        return (bootstrapper, Path.Combine(_root, "Updates", "update-checkpoint.json"));
    }

    /// <summary>Records each start of the bootstrapper instead of running a process; <paramref name="run"/> does the bootstrapper's part on the checkpoint.</summary>
    private sealed class BootstrapperLauncher(Action<string>? run = null) : ISentinelUpdateBootstrapperLauncher
    {
        /// <summary>
        /// The exe path, the checkpoint path and the recovery flag of each launch, in order.
        /// </summary>
        public List<(string Exe, string Checkpoint, bool Recover)> Launches { get; } = [];

        public bool Launch(string bootstrapperExePath, string checkpointPath, bool recover = false)
        {
            Launches.Add((bootstrapperExePath, checkpointPath, recover));
            // Invoked synchronously, so any change to the checkpoint is on disk before Launch
            // returns true.
            run?.Invoke(checkpointPath);
            return true;
        }
    }
}
