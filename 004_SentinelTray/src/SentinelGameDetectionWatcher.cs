using System.Diagnostics;
using Sentinel.Core.GameLibrary;

namespace Sentinel.Tray;

/// <summary>
/// Tells the service which game runs in the user's session, since the service runs in session 0
/// and cannot see it. A game is a running process whose executable is one the service's game
/// library lists: the same file name, and the same path when the library knows it (a process
/// whose path cannot be read is then not taken); a game the library knows no executable for is
/// not detected. Only changes are reported: a new game, or the end of the reported one.
/// </summary>
internal sealed class SentinelGameDetectionWatcher
{
    private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan LibraryLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(3);

    private readonly SentinelTrayServiceClient _client;
    private IReadOnlyList<InstalledGame> _games = [];
    private DateTime _gamesReadUtc = DateTime.MinValue;
    private ReportedGame? _reported;
    private CancellationTokenSource? _stop;
    private Task? _loop;

    public SentinelGameDetectionWatcher(SentinelTrayServiceClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public void Start()
    {
        if (_loop is not null)
        {
            return;
        }

        _stop = new CancellationTokenSource();
        var token = _stop.Token;
        _loop = Task.Run(() => RunAsync(token));
    }

    /// <summary>Ends the scans, then reports the end of the reported game, so the service does not keep it running.</summary>
    public void Stop()
    {
        _stop?.Cancel();
        var loop = _loop ?? Task.CompletedTask;
        try
        {
            Task.Run(async () =>
            {
                await loop.ConfigureAwait(false);
                await ReportEndAsync().ConfigureAwait(false);
            }).Wait(StopTimeout);
        }
        catch (AggregateException exception) when (exception.InnerException is SentinelTrayServiceException)
        {
            // The service is away: it ends the game itself when it stops.
        }

        _loop = null;
        _stop?.Dispose();
        _stop = null;
    }

    /// <summary>One pass: reads the library when it is older than its lifetime, finds a running game, reports a change.</summary>
    public async Task ScanOnceAsync()
    {
        if (DateTime.UtcNow - _gamesReadUtc > LibraryLifetime)
        {
            _games = (await _client.GetGameLibraryAsync().ConfigureAwait(false)).Games;
            _gamesReadUtc = DateTime.UtcNow;
        }

        var running = FindRunningGame(_games);
        if (running is null)
        {
            await ReportEndAsync().ConfigureAwait(false);
            return;
        }

        if (_reported?.ProcessId == running.ProcessId)
        {
            return;
        }

        await _client.ReportDetectedGameAsync(true, running.ProcessId, running.ExecutableName, running.DisplayName).ConfigureAwait(false);
        _reported = running;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(ScanInterval);
        try
        {
            do
            {
                try
                {
                    await ScanOnceAsync().ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is SentinelTrayServiceException or InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // The service is away or a process list failed: the next pass tries again.
                }
            }
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ReportEndAsync()
    {
        if (_reported is not { } ended)
        {
            return;
        }

        await _client.ReportDetectedGameAsync(false, ended.ProcessId, ended.ExecutableName, ended.DisplayName).ConfigureAwait(false);
        _reported = null;
    }

    private static ReportedGame? FindRunningGame(IReadOnlyList<InstalledGame> games)
    {
        var byName = new Dictionary<string, List<(InstalledGame Game, string? Path)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var game in games)
        {
            if (string.IsNullOrWhiteSpace(game.ExecutablePath))
            {
                continue;
            }

            // A relative executable lies in the install directory.
            var path = Path.IsPathRooted(game.ExecutablePath) ? game.ExecutablePath
                : string.IsNullOrWhiteSpace(game.InstallDirectory) ? null
                : Path.Combine(game.InstallDirectory, game.ExecutablePath);
            var name = Path.GetFileNameWithoutExtension(game.ExecutablePath);
            if (!byName.TryGetValue(name, out var candidates))
            {
                byName[name] = candidates = [];
            }

            candidates.Add((game, path));
        }

        if (byName.Count == 0)
        {
            return null;
        }

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (!byName.TryGetValue(process.ProcessName, out var candidates))
                {
                    continue;
                }

                var processPath = ExecutablePathOf(process);
                foreach (var (game, path) in candidates)
                {
                    if (path is null || (processPath is not null && string.Equals(Path.GetFullPath(path), processPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        return new ReportedGame(process.Id, Path.GetFileName(game.ExecutablePath!), game.Name);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>Null when the process cannot be read (it ended, or runs under another account or elevated).</summary>
    private static string? ExecutablePathOf(Process process)
    {
        try
        {
            return process.MainModule?.FileName;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }

    private sealed record ReportedGame(int ProcessId, string ExecutableName, string DisplayName);
}
