/*
 * Runs a two-step update workflow: a check fetches the signed manifest through the transport,
 * verifies it with the verifier and asks the policy whether an update applies, then a prepare step
 * downloads the installer into the staging directory. Each outcome is published as an immutable
 * snapshot that callers read through GetSnapshot. A one-slot semaphore lets only one check or
 * prepare run at a time, while a separate lock guards the snapshot and staged-update fields.
 * Prepare proceeds only after a check has left the state at UpdateAvailable with the verified
 * manifest held in memory. Errors clear that manifest and any staged update, so a fresh check is
 * needed.
 */
using System.IO;
using System.Net.Http;
using Sentinel.App.Localization;
using Sentinel.Core.Updating;

namespace Sentinel.App.Updating;

/// <summary>
/// Settings read once by the SentinelUpdateRuntime constructor, which rejects null or blank strings
/// and empty host lists before building the verifier and transport from them.
/// </summary>
public sealed record SentinelUpdateRuntimeOptions
{
    public SentinelUpdateRuntimeOptions(
        string CurrentVersion,
        Uri ManifestUri,
        string SigningKeyId,
        string SigningPublicKeyPem,
        IReadOnlyCollection<string> AllowedManifestHosts,
        IReadOnlyCollection<string> AllowedInstallerHosts,
        string StagingDirectory)
    {
        this.CurrentVersion = CurrentVersion;
        this.ManifestUri = ManifestUri;
        this.SigningKeyId = SigningKeyId;
        this.SigningPublicKeyPem = SigningPublicKeyPem;
        this.AllowedManifestHosts = AllowedManifestHosts;
        this.AllowedInstallerHosts = AllowedInstallerHosts;
        this.StagingDirectory = StagingDirectory;
    }

    public string CurrentVersion { get; init; }
    public Uri ManifestUri { get; init; }
    public string SigningKeyId { get; init; }
    public string SigningPublicKeyPem { get; init; }
    /// <summary>
    /// Passed only to the transport, which receives it along with the manifest URI.
    /// </summary>
    public IReadOnlyCollection<string> AllowedManifestHosts { get; init; }
    /// <summary>
    /// Passed to both the verifier and the transport.
    /// </summary>
    public IReadOnlyCollection<string> AllowedInstallerHosts { get; init; }
    public string StagingDirectory { get; init; }

    public void Deconstruct(
        out string CurrentVersion,
        out Uri ManifestUri,
        out string SigningKeyId,
        out string SigningPublicKeyPem,
        out IReadOnlyCollection<string> AllowedManifestHosts,
        out IReadOnlyCollection<string> AllowedInstallerHosts,
        out string StagingDirectory)
    {
        CurrentVersion = this.CurrentVersion;
        ManifestUri = this.ManifestUri;
        SigningKeyId = this.SigningKeyId;
        SigningPublicKeyPem = this.SigningPublicKeyPem;
        AllowedManifestHosts = this.AllowedManifestHosts;
        AllowedInstallerHosts = this.AllowedInstallerHosts;
        StagingDirectory = this.StagingDirectory;
    }
}

/// <summary>
/// Immutable view of the workflow; the runtime replaces it as a whole, often with a `with` copy, so
/// a reader holding an older instance never sees it change underneath.
/// </summary>
public sealed record SentinelUpdateRuntimeSnapshot
{
    public SentinelUpdateRuntimeSnapshot(
        SentinelUpdateRuntimeState State,
        string CurrentVersion,
        string? AvailableVersion,
        bool Mandatory,
        string? PreparedInstallerPath,
        string StatusMessage,
        DateTimeOffset? LastCheckedAtUtc)
    {
        this.State = State;
        this.CurrentVersion = CurrentVersion;
        this.AvailableVersion = AvailableVersion;
        this.Mandatory = Mandatory;
        this.PreparedInstallerPath = PreparedInstallerPath;
        this.StatusMessage = StatusMessage;
        this.LastCheckedAtUtc = LastCheckedAtUtc;
    }

    public SentinelUpdateRuntimeState State { get; init; }
    public string CurrentVersion { get; init; }
    public string? AvailableVersion { get; init; }
    public bool Mandatory { get; init; }
    public string? PreparedInstallerPath { get; init; }
    public string StatusMessage { get; init; }
    public DateTimeOffset? LastCheckedAtUtc { get; init; }

    /// <summary>
    /// Downloading, Idle, UpToDate and Error all count as no update; an Error snapshot also has
    /// AvailableVersion cleared by SetError.
    /// </summary>
    public bool HasUpdate => State is SentinelUpdateRuntimeState.UpdateAvailable or SentinelUpdateRuntimeState.Preparing or SentinelUpdateRuntimeState.ReadyToInstall;
    /// <summary>
    /// Requires both the ReadyToInstall state and a non-blank path, so a snapshot in that state
    /// with a blank path reports false.
    /// </summary>
    public bool IsPrepared => State == SentinelUpdateRuntimeState.ReadyToInstall && !string.IsNullOrWhiteSpace(PreparedInstallerPath);

    public void Deconstruct(
        out SentinelUpdateRuntimeState State,
        out string CurrentVersion,
        out string? AvailableVersion,
        out bool Mandatory,
        out string? PreparedInstallerPath,
        out string StatusMessage,
        out DateTimeOffset? LastCheckedAtUtc)
    {
        State = this.State;
        CurrentVersion = this.CurrentVersion;
        AvailableVersion = this.AvailableVersion;
        Mandatory = this.Mandatory;
        PreparedInstallerPath = this.PreparedInstallerPath;
        StatusMessage = this.StatusMessage;
        LastCheckedAtUtc = this.LastCheckedAtUtc;
    }
}

public sealed class SentinelUpdateRuntime : IDisposable
{
    private readonly SentinelUpdateRuntimeOptions _options;
    private readonly SentinelUpdateManifestVerifier _verifier;
    private readonly SentinelUpdateTransport _transport;
    /// <summary>
    /// Serializes CheckForUpdatesAsync and PrepareUpdateAsync so that one cannot reset or use the
    /// verified manifest while the other is running.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Held only briefly, for single reads and writes of _snapshot and _preparedUpdate, so
    /// GetSnapshot never waits on a network operation.
    /// </summary>
    private readonly object _sync = new();
    private SentinelUpdateRuntimeSnapshot _snapshot;
    /// <summary>
    /// Set only when a check finds an update, and read only inside the operation gate; it is
    /// cleared when a check starts, when the result is up to date, and by every SetError.
    /// </summary>
    private SentinelUpdateManifestVerificationResult? _verifiedManifest;
    private SentinelStagedUpdate? _preparedUpdate;
    private bool _disposed;

    public SentinelUpdateRuntime(HttpClient http, SentinelUpdateRuntimeOptions options)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(options);
        ValidateOptions(options);
        _options = options;
        _verifier = new SentinelUpdateManifestVerifier(
            options.SigningKeyId,
            options.SigningPublicKeyPem,
            options.AllowedInstallerHosts);
        _transport = new SentinelUpdateTransport(
            http,
            options.ManifestUri,
            options.AllowedManifestHosts,
            options.AllowedInstallerHosts);
        // The runtime starts Idle with no check time and no available version.
        _snapshot = new SentinelUpdateRuntimeSnapshot(
            SentinelUpdateRuntimeState.Idle,
            options.CurrentVersion,
            AvailableVersion: null,
            Mandatory: false,
            PreparedInstallerPath: null,
            LocalizationService.Current.Get("UI.MainWindow.Aucune.verification.effectuee"),
            LastCheckedAtUtc: null);
    }

    /// <summary>
    /// Returns the shared instance without copying, which is possible because the record's
    /// properties are init-only.
    /// </summary>
    public SentinelUpdateRuntimeSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            return _snapshot;
        }
    }

    public SentinelStagedUpdate? GetPreparedUpdate()
    {
        lock (_sync)
        {
            return _preparedUpdate;
        }
    }

    public async Task<SentinelUpdateRuntimeSnapshot> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // The wait sits outside the try, so a cancellation while waiting throws without running
        // the finally and releasing a slot that was never taken.
        await _operationGate.WaitAsync(cancellationToken);

        try
        {
            // Clears the version, mandatory flag and path so a stale result is not shown during
            // the check; LastCheckedAtUtc keeps the previous check's time.
            SetSnapshot(GetSnapshot() with
            {
                State = SentinelUpdateRuntimeState.Checking,
                AvailableVersion = null,
                Mandatory = false,
                PreparedInstallerPath = null,
                StatusMessage = LocalizationService.Current.Get("UI.SentinelUpdateRuntime.Recherche.d.une.mise.a.jour")
            });
            // Dropping the earlier manifest and staged update here means a later prepare cannot
            // use an old result, even if this check then fails.
            _verifiedManifest = null;
            SetPreparedUpdate(null);

            var verification = await _transport
                .FetchAndVerifyManifestAsync(_verifier, DateTimeOffset.UtcNow, cancellationToken);
            // The manifest is rejected unless the signature is valid, its contents are valid and
            // it is non-null; the transport's error text is used when it has one.
            if (!verification.CryptographicallyValid || !verification.ManifestValid || verification.Manifest is null)
            {
                return SetError(verification.Error ?? LocalizationService.Current.Get("UI.SentinelUpdateRuntime.Le.manifeste.de.mise.a.jour.est.invalide"));
            }

            // The two invalid-version outcomes become errors; any other kind goes on to the
            // IsUpdateAvailable test.
            var decision = SentinelUpdatePolicy.Evaluate(_options.CurrentVersion, verification.Manifest);
            if (decision.Kind == SentinelUpdateDecisionKind.InvalidCurrentVersion)
            {
                return SetError(LocalizationService.Current.Get("UI.SentinelUpdateRuntime.La.version.locale.de.Sentinel.est.invalide"));
            }
            if (decision.Kind == SentinelUpdateDecisionKind.InvalidManifestVersion)
            {
                return SetError(LocalizationService.Current.Get("UI.SentinelUpdateRuntime.La.version.proposee.par.le.manifeste.est.invalide"));
            }

            // This time, taken after the fetch, becomes LastCheckedAtUtc; it is separate from the
            // time given to the verifier.
            var now = DateTimeOffset.UtcNow;
            if (!decision.IsUpdateAvailable)
            {
                _verifiedManifest = null;
                // The snapshot still reports the manifest's version as AvailableVersion, but
                // Mandatory is forced to false.
                return SetSnapshot(new SentinelUpdateRuntimeSnapshot(
                    SentinelUpdateRuntimeState.UpToDate,
                    _options.CurrentVersion,
                    verification.Manifest.Version,
                    Mandatory: false,
                    PreparedInstallerPath: null,
                    LocalizationService.Current.Get("UI.SentinelUpdateRuntime.Sentinel.est.a.jour"),
                    now));
            }

            // Keeping the full verification result is the precondition that PrepareUpdateAsync
            // checks.
            _verifiedManifest = verification;
            return SetSnapshot(new SentinelUpdateRuntimeSnapshot(
                SentinelUpdateRuntimeState.UpdateAvailable,
                _options.CurrentVersion,
                verification.Manifest.Version,
                verification.Manifest.Mandatory,
                PreparedInstallerPath: null,
                verification.Manifest.Mandatory
                    ? LocalizationService.Current.Get("UI.SentinelUpdateRuntime.Une.mise.a.jour.obligatoire.est.disponible")
                    : LocalizationService.Current.Get("UI.SentinelUpdateRuntime.Une.mise.a.jour.est.disponible"),
                now));
        }
        catch (OperationCanceledException)
        {
            // Returns to Idle while keeping the cleared fields from the Checking snapshot, then
            // rethrows so the caller sees the cancellation rather than a snapshot.
            SetSnapshot(GetSnapshot() with
            {
                State = SentinelUpdateRuntimeState.Idle,
                StatusMessage = LocalizationService.Current.Get("UI.SentinelUpdateRuntime.Recherche.de.mise.a.jour.annulee")
            });
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is turned into a returned Error snapshot instead of being thrown,
            // with the exception message placed into the localized text.
            return SetError(LocalizationService.Current.Format("UI.SentinelUpdateRuntime.Echec.de.la.recherche.de.mise.a.jour.0", ex.Message));
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public async Task<SentinelUpdateRuntimeSnapshot> PrepareUpdateAsync(
        CancellationToken cancellationToken = default,
        IProgress<SentinelDownloadProgress>? progress = null)
    {
        ThrowIfDisposed();
        await _operationGate.WaitAsync(cancellationToken);

        try
        {
            var verified = _verifiedManifest;
            var before = GetSnapshot();
            // A second call after ReadyToInstall also lands here because the state no longer
            // matches, and SetError then discards both the manifest and the prepared update.
            if (verified is null || !verified.CryptographicallyValid || !verified.ManifestValid || verified.Manifest is null || before.State != SentinelUpdateRuntimeState.UpdateAvailable)
            {
                return SetError(LocalizationService.Current.Get("UI.SentinelUpdateRuntime.Aucune.mise.a.jour.verifiee.n.est.prete.a.etre.preparee"));
            }

            // Keeps the version, mandatory flag and check time from the UpdateAvailable snapshot
            // while the download runs.
            SetSnapshot(before with
            {
                State = SentinelUpdateRuntimeState.Preparing,
                PreparedInstallerPath = null,
                StatusMessage = LocalizationService.Current.Get("UI.SentinelUpdateRuntime.Preparation.de.la.mise.a.jour")
            });

            var staged = await _transport
                .DownloadInstallerToStagingAsync(verified, _options.StagingDirectory, cancellationToken, progress);
            // The staged update is recorded before the file test; if the file is missing, SetError
            // clears it again.
            SetPreparedUpdate(staged);
            if (!File.Exists(staged.FilePath))
            {
                return SetError(LocalizationService.Current.Get("UI.SentinelUpdateRuntime.Le.fichier.prepare.est.introuvable"));
            }

            // The check time is carried over from the earlier snapshot rather than set to now, and
            // the message differs when the transport reused a file already staged.
            return SetSnapshot(new SentinelUpdateRuntimeSnapshot(
                SentinelUpdateRuntimeState.ReadyToInstall,
                _options.CurrentVersion,
                verified.Manifest.Version,
                verified.Manifest.Mandatory,
                staged.FilePath,
                staged.ReusedExistingFile
                    ? LocalizationService.Current.Get("UI.SentinelUpdateRuntime.Mise.a.jour.deja.preparee.et.verifiee")
                    : LocalizationService.Current.Get("UI.SentinelUpdateRuntime.Mise.a.jour.telechargee.et.verifiee.prete.pour.l.installat"),
                before.LastCheckedAtUtc));
        }
        catch (OperationCanceledException)
        {
            var current = GetSnapshot();
            // Cancellation returns to UpdateAvailable without clearing _verifiedManifest, so
            // prepare can be retried without a new check.
            SetSnapshot(current with
            {
                State = SentinelUpdateRuntimeState.UpdateAvailable,
                PreparedInstallerPath = null,
                StatusMessage = LocalizationService.Current.Get("UI.SentinelUpdateRuntime.Preparation.de.la.mise.a.jour.annulee")
            });
            throw;
        }
        catch (Exception ex)
        {
            // Unlike cancellation, other failures go through SetError, which drops the manifest
            // and forces a new check before another prepare.
            return SetError(LocalizationService.Current.Format("UI.SentinelUpdateRuntime.Echec.de.la.preparation.de.la.mise.a.jour.0", ex.Message));
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Repeated calls do nothing, and later check or prepare calls throw ObjectDisposedException;
    /// the HttpClient passed in is not disposed here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _operationGate.Dispose();
    }

    /// <summary>
    /// Keeps CurrentVersion and LastCheckedAtUtc from the current snapshot but clears every
    /// update-specific field, the verified manifest and the staged update.
    /// </summary>
    private SentinelUpdateRuntimeSnapshot SetError(string message)
    {
        var current = GetSnapshot();
        _verifiedManifest = null;
        SetPreparedUpdate(null);
        return SetSnapshot(current with
        {
            State = SentinelUpdateRuntimeState.Error,
            AvailableVersion = null,
            Mandatory = false,
            PreparedInstallerPath = null,
            StatusMessage = message
        });
    }

    /// <summary>
    /// Returns the stored snapshot so callers can end an operation with `return SetSnapshot(...)`.
    /// </summary>
    private SentinelUpdateRuntimeSnapshot SetSnapshot(SentinelUpdateRuntimeSnapshot snapshot)
    {
        lock (_sync)
        {
            _snapshot = snapshot;
            return _snapshot;
        }
    }

    private void SetPreparedUpdate(SentinelStagedUpdate? preparedUpdate)
    {
        lock (_sync)
        {
            _preparedUpdate = preparedUpdate;
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Strings must be non-blank and the URI and host collections non-null; each host list must
    /// then contain at least one entry, and an empty list throws a localized ArgumentException.
    /// </summary>
    private static void ValidateOptions(SentinelUpdateRuntimeOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(options.CurrentVersion);
        ArgumentNullException.ThrowIfNull(options.ManifestUri);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.SigningKeyId);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.SigningPublicKeyPem);
        ArgumentNullException.ThrowIfNull(options.AllowedManifestHosts);
        ArgumentNullException.ThrowIfNull(options.AllowedInstallerHosts);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.StagingDirectory);
        if (options.AllowedManifestHosts.Count == 0)
        {
            throw new ArgumentException(LocalizationService.Current.Get("UI.SentinelUpdateRuntime.At.least.one.manifest.host.is.required"), nameof(options));
        }
        if (options.AllowedInstallerHosts.Count == 0)
        {
            throw new ArgumentException(LocalizationService.Current.Get("UI.SentinelUpdateRuntime.At.least.one.installer.host.is.required"), nameof(options));
        }
    }
}

/// <summary>Where the check, then prepare, workflow stands.</summary>
public enum SentinelUpdateRuntimeState
{
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    Preparing,
    Downloading,
    ReadyToInstall,
    /// <summary>
    /// Reached only through SetError, which leaves no available version in the snapshot.
    /// </summary>
    Error
}
