using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sentinel.Core.Updating;

namespace Sentinel.Tests.Updating;

public sealed class SentinelUpdateTransportTests : IDisposable
{
    /// <summary>
    /// internal so that AppUpdateTests signs under the same key id its runtime is configured with.
    /// </summary>
    internal const string KeyId = "test-update-key";
    private static readonly string[] ThisMachine = ["127.0.0.1"];

    private readonly string _staging = Directory.CreateTempSubdirectory("sentinel-staging-").FullName;
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly UpdateSite _site = new();
    private readonly HttpClient _http = new();

    public void Dispose()
    {
        _http.Dispose();
        _site.Dispose();
        _key.Dispose();
        Directory.Delete(_staging, recursive: true);
    }

    [Fact]
    public async Task Update_check_then_download_stages_the_package_the_signed_manifest_names()
    {
        var package = RandomNumberGenerator.GetBytes(300_000);
        _site.Files["/packages/sentinel-0.2.0.zip"] = package;
        _site.Files["/stable-v2.json"] = Sign(_key, Manifest("0.2.0", _site.Url("/packages/sentinel-0.2.0.zip"), package));
        var transport = Transport();

        var verified = await transport.FetchAndVerifyManifestAsync(Verifier(), DateTimeOffset.UtcNow, default);

        Assert.True(verified.CryptographicallyValid && verified.ManifestValid, verified.Error);
        Assert.True(SentinelUpdatePolicy.Evaluate("0.1.41", verified.Manifest!).IsUpdateAvailable);
        Assert.Equal(SentinelUpdateDecisionKind.UpToDate, SentinelUpdatePolicy.Evaluate("0.2.0.0", verified.Manifest!).Kind);
        Assert.Equal(SentinelUpdateDecisionKind.InvalidCurrentVersion, SentinelUpdatePolicy.Evaluate("dev", verified.Manifest!).Kind);

        var phases = new List<SentinelDownloadPhase>();
        var staged = await transport.DownloadInstallerToStagingAsync(verified, _staging, default, new Recorder(progress => phases.Add(progress.Phase)));

        Assert.Equal(package, File.ReadAllBytes(staged.FilePath));
        // The staged path is the staging folder, then the manifest version, then the file name
        // from the package URL.
        Assert.Equal(Path.Combine(_staging, "0.2.0", "sentinel-0.2.0.zip"), staged.FilePath);
        Assert.Equal(package.LongLength, staged.SizeBytes);
        Assert.True(await SentinelUpdateFileVerifier.VerifySha256Async(staged.FilePath, staged.Sha256));
        // Distinct reduces the many reports to the phases seen, in first-seen order: downloading,
        // then verifying.
        Assert.Equal([SentinelDownloadPhase.Downloading, SentinelDownloadPhase.Verifying], phases.Distinct());
        Assert.False(staged.ReusedExistingFile);

        // A second call with the same verified manifest reuses the staged file, and the request
        // count shows nothing was fetched again.
        var again = await transport.DownloadInstallerToStagingAsync(verified, _staging, default);
        Assert.True(again.ReusedExistingFile);
        Assert.Equal(1, _site.Requests.Count(path => path == "/packages/sentinel-0.2.0.zip"));
    }

    [Fact]
    public async Task A_manifest_signed_by_another_key_or_naming_another_host_is_refused()
    {
        var package = RandomNumberGenerator.GetBytes(1000);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        _site.Files["/forged.json"] = Sign(otherKey, Manifest("9.0.0", _site.Url("/p.zip"), package));
        // Signed with the right key, but the package URL names a host outside the installer
        // allowlist.
        _site.Files["/elsewhere.json"] = Sign(_key, Manifest("9.0.0", new Uri("https://downloads.invalid/p.zip"), package));

        var forged = await Transport("/forged.json").FetchAndVerifyManifestAsync(Verifier(), DateTimeOffset.UtcNow, default);
        Assert.False(forged.CryptographicallyValid);
        Assert.Null(forged.Manifest);

        var elsewhere = await Transport("/elsewhere.json").FetchAndVerifyManifestAsync(Verifier(), DateTimeOffset.UtcNow, default);
        // The signature is valid, so the refusal comes from the manifest's content, and no
        // manifest is returned.
        Assert.True(elsewhere.CryptographicallyValid);
        Assert.False(elsewhere.ManifestValid);
        Assert.Null(elsewhere.Manifest);

        var requests = _site.Requests.Count;
        var unknownManifestHost = new SentinelUpdateTransport(_http, _site.Url("/forged.json"), ["updates.example"], ThisMachine);
        var refused = await unknownManifestHost.FetchAndVerifyManifestAsync(Verifier(), DateTimeOffset.UtcNow, default);
        Assert.False(refused.ManifestValid);
        Assert.Equal(requests, _site.Requests.Count);
    }

    [Fact]
    public async Task A_package_of_the_wrong_size_or_hash_is_refused_and_nothing_is_staged()
    {
        var package = RandomNumberGenerator.GetBytes(5000);
        _site.Files["/p.zip"] = package;
        // The manifest claims 4000 bytes while the site serves 5000 and the hash covers all 5000,
        // so only the size check can fail.
        _site.Files["/too-big.json"] = Sign(_key, Manifest("0.3.0", _site.Url("/p.zip"), package[..4000], sha256Of: package));
        // The size matches, but the hash covers only the first 4999 bytes, so only the hash check
        // can fail.
        _site.Files["/other-bytes.json"] = Sign(_key, Manifest("0.4.0", _site.Url("/p.zip"), package, sha256Of: package[..4999]));

        foreach (var manifest in new[] { "/too-big.json", "/other-bytes.json" })
        {
            var transport = Transport(manifest);
            var verified = await transport.FetchAndVerifyManifestAsync(Verifier(), DateTimeOffset.UtcNow, default);
            // Both manifests pass validation, so the refusal can only come from the download.
            Assert.True(verified.ManifestValid, verified.Error);
            await Assert.ThrowsAsync<InvalidDataException>(() => transport.DownloadInstallerToStagingAsync(verified, _staging, default));
        }

        // No file is left anywhere under staging, including any partial download.
        Assert.Empty(Directory.EnumerateFiles(_staging, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void Staging_keeps_only_newer_packages_and_backups_go_once_their_update_succeeded()
    {
        // The app prunes against its own version (0.1.41): a checked download of 0.1.56 stays.
        foreach (var version in new[] { "0.1.40", "0.1.41", "0.1.56" })
        {
            Directory.CreateDirectory(Path.Combine(_staging, version));
            File.WriteAllText(Path.Combine(_staging, version, "p.zip"), version);
        }

        // A leftover .partial file in a folder that is otherwise kept.
        File.WriteAllText(Path.Combine(_staging, "0.1.56", "q.zip.partial"), "cut");

        // Returns 3, matching the three files that go: the 0.1.40 package, the 0.1.41 package,
        // which is not newer than the current version, and the partial file.
        Assert.Equal(3, SentinelUpdateRetention.PruneStaging(_staging, Sentinel.App.Updating.SentinelUpdateProductionConfig.CurrentVersion));
        Assert.Equal([Path.Combine(_staging, "0.1.56", "p.zip")], Directory.EnumerateFiles(_staging, "*", SearchOption.AllDirectories));

        var backups = Path.Combine(_staging, "Backups");
        var checkpointPath = Path.Combine(_staging, "update-checkpoint.json");
        var checkpoint = new SentinelUpdateCheckpoint("u1", DateTimeOffset.UtcNow, "0.1.56", "0.2.0", "0.2.0", "p.zip", "00", 1,
            "app", "service", "EldeVoSentinel", "EldeVo Sentinel.exe", Path.Combine(backups, "u1-app"), Path.Combine(backups, "u1-service"));
        Directory.CreateDirectory(checkpoint.AppBackupDir);
        Directory.CreateDirectory(checkpoint.ServiceBackupDir);

        SentinelUpdateCheckpointStore.Save(checkpointPath, checkpoint with { Status = SentinelUpdateCheckpointStatus.RolledBack });
        // Nothing is removed while the checkpoint says RolledBack.
        Assert.Equal(0, SentinelUpdateRetention.PruneBackupsOfSuccessfulUpdate(backups, checkpointPath).RemovedBackups);

        SentinelUpdateCheckpointStore.Save(checkpointPath, checkpoint with { Status = SentinelUpdateCheckpointStatus.Succeeded });
        // Once the checkpoint says Succeeded, both backup folders named in it are deleted.
        Assert.Equal(2, SentinelUpdateRetention.PruneBackupsOfSuccessfulUpdate(backups, checkpointPath).RemovedBackups);
        Assert.Empty(Directory.EnumerateDirectories(backups));
    }

    /// <summary>
    /// Accepts only the fixture key under KeyId and only hosts on 127.0.0.1.
    /// </summary>
    private SentinelUpdateManifestVerifier Verifier() => new(KeyId, _key.ExportSubjectPublicKeyInfoPem(), ThisMachine);

    private SentinelUpdateTransport Transport(string manifestPath = "/stable-v2.json")
        => new(_http, _site.Url(manifestPath), ThisMachine, ThisMachine);

    /// <summary>
    /// sha256Of lets the hash describe different bytes from those whose length is recorded, which
    /// is how the size and hash tests build their mismatches.
    /// </summary>
    internal static SentinelUpdateManifest Manifest(string version, Uri package, byte[] bytes, byte[]? sha256Of = null)
        => new(version, false, package.ToString(), Convert.ToHexStringLower(SHA256.HashData(sha256Of ?? bytes)), bytes.LongLength);

    internal static byte[] Sign(ECDsa key, SentinelUpdateManifest manifest)
    {
        // The signature covers these exact UTF-8 bytes, and the envelope carries them
        // base64-encoded beside the key id and the signature.
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest);
        var signed = new SentinelSignedUpdateManifest(KeyId, Convert.ToBase64String(payload), Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256)));
        return JsonSerializer.SerializeToUtf8Bytes(signed);
    }

    private sealed class Recorder(Action<SentinelDownloadProgress> record) : IProgress<SentinelDownloadProgress>
    {
        public void Report(SentinelDownloadProgress value) => record(value);
    }

    /// <summary>An update server on 127.0.0.1: serves the bytes put at each path and records the paths asked for.</summary>
    internal sealed class UpdateSite : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly int _port;

        public UpdateSite()
        {
            // Binding port 0 lets the OS pick a free port; the probe reads it and then releases it
            // so that HttpListener can register the prefix on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            // Serves in the background; the constructor returns as soon as the listener has
            // started.
            _ = Task.Run(ServeAsync);
        }

        /// <summary>
        /// Concurrent collections, because the serving loop reads Files and adds to Requests on a
        /// pool thread while the test thread changes and reads them.
        /// </summary>
        public ConcurrentDictionary<string, byte[]> Files { get; } = new();

        public ConcurrentQueue<string> Requests { get; } = new();

        public Uri Url(string path) => new($"http://127.0.0.1:{_port}{path}");

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw one of the exceptions
        /// caught below, which ends the loop.
        /// </summary>
        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            // Handles one request at a time, finishing each response before it waits for the next
            // context.
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
                {
                    return;
                }

                var path = context.Request.Url!.AbsolutePath;
                // Recorded before the lookup, so requests for missing paths are counted too.
                Requests.Enqueue(path);
                var body = Files.TryGetValue(path, out var bytes) ? bytes : Encoding.UTF8.GetBytes("not found");
                // bytes is null exactly when the path was not found, since TryGetValue then leaves
                // the out value at its default.
                context.Response.StatusCode = bytes is null ? 404 : 200;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }
    }
}
