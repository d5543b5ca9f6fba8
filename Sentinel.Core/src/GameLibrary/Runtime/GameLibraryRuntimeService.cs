/*
 * Each scan holds the single-permit `_scan` semaphore and reads every provider, turning each
 * entry's launcher id into a shared game id through the identity mappings. It then saves those
 * mappings, writes the sorted snapshot to the cache file and publishes it. `GetLibraryAsync` and
 * `RefreshAsync` share `_snapshot` and `_scannedThisRun` under `_sync`. `StopAsync` cancels
 * `_stop`, which is linked into every scan, and then waits for the background refresh.
 */
using Sentinel.Core.GameLibrary.Identity;

namespace Sentinel.Core.GameLibrary.Runtime;

/// <summary>
/// Keeps the installed-games library of the service from its launcher providers. The first request
/// of a service run answers from the saved library at once and refreshes it in the background; with
/// nothing saved it waits for the scan. One scan runs at a time; a failing launcher is logged and skipped.
/// </summary>
public sealed class GameLibraryRuntimeService(
    IReadOnlyList<IGameLibraryProvider> providers,
    GameLibraryCacheStore cache,
    GameIdentityMappingStore identityMappings,
    Action<string> information,
    Action<string, Exception?> error) : IAsyncDisposable
{
    /// <summary>
    /// A second `RefreshAsync` caller waits for the running scan to finish and then runs its own
    /// scan; it does not reuse the first caller's result.
    /// </summary>
    private readonly SemaphoreSlim _scan = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly object _sync = new();
    private GameLibrarySnapshot? _snapshot;
    private Task? _background;
    private bool _scannedThisRun;

    public async Task<GameLibrarySnapshot> GetLibraryAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            // Once a scan has finished in this run, the in-memory snapshot is returned without
            // reading the cache file again.
            if (_scannedThisRun && _snapshot is not null)
            {
                return _snapshot;
            }

            _snapshot ??= cache.Load();
            // `_background` is never reset, so at most one background refresh starts per instance,
            // on the first answer served from the saved file.
            if (_snapshot is not null && _background is null)
            {
                _background = Task.Run(RefreshInBackgroundAsync);
            }

            if (_snapshot is not null)
            {
                return _snapshot;
            }
        }

        // This is reached only with no snapshot at all. The lock is released first because `await`
        // cannot run inside `lock`.
        return await RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<GameLibrarySnapshot> RefreshAsync(CancellationToken cancellationToken)
    {
        // Linking the two tokens means that `StopAsync` also stops a scan that a caller started
        // with its own token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
        await _scan.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            var games = new List<InstalledGame>();
            var errors = new List<string>();
            foreach (var provider in providers)
            {
                try
                {
                    foreach (var entry in provider.GetInstalledGames(linked.Token))
                    {
                        var gameId = identityMappings.Resolve(provider.LauncherName, entry.LauncherGameId, entry.Name);
                        games.Add(new InstalledGame(gameId, entry.Name, provider.LauncherName, entry.LauncherGameId, entry.InstallDirectory, entry.ExecutablePath));
                    }
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Cancellation is not caught here, so a cancelled scan saves nothing. Any
                    // other failure becomes an `Errors` entry of the form "LauncherName: message".
                    error($"Bibliothèque de jeux : lecture de {provider.LauncherName} impossible.", exception);
                    errors.Add($"{provider.LauncherName}: {exception.Message}");
                }
            }

            // If every provider fails, the cache is still replaced by a snapshot with no games and
            // one error per launcher.
            identityMappings.Save();
            var snapshot = new GameLibrarySnapshot(
                games.OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase).ToArray(),
                DateTimeOffset.UtcNow,
                errors);
            cache.Save(snapshot);
            // The snapshot and the flag are set together so that `GetLibraryAsync` never sees one
            // without the other.
            lock (_sync)
            {
                _snapshot = snapshot;
                _scannedThisRun = true;
            }

            information($"Bibliothèque de jeux : {games.Count} jeu(x) installé(s), {errors.Count} lanceur(s) en erreur.");
            return snapshot;
        }
        finally
        {
            _scan.Release();
        }
    }

    public async Task StopAsync()
    {
        Task? background;
        lock (_sync)
        {
            _stop.Cancel();
            background = _background;
        }

        try
        {
            // A background task ended by cancellation throws `OperationCanceledException` here,
            // and that exception is ignored.
            if (background is not null) await background.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _stop.Dispose();
        _scan.Dispose();
    }

    private async Task RefreshInBackgroundAsync()
    {
        try
        {
            // `CancellationToken.None` is passed, so only `_stop`, through the linked source, can
            // cancel this refresh.
            await RefreshAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            error("Bibliothèque de jeux : actualisation impossible.", exception);
        }
    }
}
