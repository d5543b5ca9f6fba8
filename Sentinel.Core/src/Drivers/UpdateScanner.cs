namespace Sentinel.Core.Drivers;

/// <summary>
/// Looks for newer drivers in every source, in order: Windows Update, NVIDIA, AMD (AMD boards
/// only), the Microsoft Update Catalog for the devices nobody covered yet, and winget's driver
/// packages. A source that fails or times out is reported and the others still run; the user's
/// cancellation ends the whole scan.
/// </summary>
public sealed class UpdateScanner(
    IDriverUpdateSource updates,
    NvidiaDriverSource nvidia,
    AmdChipsetSource amd,
    WmiBoardReader board,
    MicrosoftCatalogClient catalog,
    WingetUpdateSource winget)
{
    private const int CatalogParallelism = 4;

    public async Task<UpdateScan> ScanAsync(DriverInventorySnapshot snapshot, IReadOnlySet<string> excluded, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var entries = snapshot.Entries.Where(entry => !excluded.Contains(DriverExclusionStore.KeyOf(entry))).ToArray();
        var candidates = new List<UpdateCandidate>();
        var reports = new List<SourceReport>();
        var searched = new HashSet<string>();
        var upToDate = new HashSet<string>();

        var sources = new (CandidateSource Source, Func<Task<SourceScan?>> Scan)[]
        {
            (CandidateSource.WindowsUpdate, () => updates.ScanAsync(entries, cancellationToken)),
            (CandidateSource.Nvidia, () => nvidia.ScanAsync(entries, cancellationToken)),
            (CandidateSource.Amd, () => board.Read().IsAmd ? amd.ScanAsync(entries, cancellationToken) : Task.FromResult<SourceScan?>(null)),
            (CandidateSource.Catalog, () => ScanCatalogAsync(entries.Where(entry => !candidates.Any(candidate => candidate.CoveredEntryKeys.Contains(DriverExclusionStore.KeyOf(entry)))).ToArray(), cancellationToken)),
            (CandidateSource.Winget, () => winget.ScanAsync(entries, cancellationToken)),
        };
        foreach (var (source, scan) in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (await scan().ConfigureAwait(false) is not { } found)
                {
                    reports.Add(new SourceReport(source, SourceStatus.NotApplicable, 0, 0));
                    continue;
                }

                candidates.AddRange(found.Candidates);
                searched.UnionWith(found.SearchedEntryKeys);
                upToDate.UnionWith(found.UpToDateEntryKeys);
                reports.Add(new SourceReport(source, SourceStatus.Completed, found.Candidates.Count, found.UpToDateEntryKeys.Count));
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                reports.Add(new SourceReport(source, SourceStatus.Cancelled, 0, 0));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                reports.Add(new SourceReport(source, SourceStatus.Failed, 0, 0, exception.GetBaseException().Message));
            }
        }

        upToDate.ExceptWith(candidates.SelectMany(candidate => candidate.CoveredEntryKeys));
        return new UpdateScan(candidates, reports, DateTime.UtcNow, searched, upToDate);
    }

    /// <summary>
    /// One catalog search per device by its hardware id (without the revision): the newest driver
    /// update newer than the installed version is offered; the same version found confirms it current.
    /// </summary>
    private async Task<SourceScan?> ScanCatalogAsync(IReadOnlyList<DriverEntry> entries, CancellationToken cancellationToken)
    {
        var searchable = entries.Where(entry => entry.HardwareIds.Count > 0).ToArray();
        if (searchable.Length == 0) return null;
        var candidates = new List<UpdateCandidate>();
        var current = new List<string>();
        await Parallel.ForEachAsync(searchable, new ParallelOptions { MaxDegreeOfParallelism = CatalogParallelism, CancellationToken = cancellationToken }, async (entry, token) =>
        {
            var query = entry.HardwareIds[0].Split("&REV_", StringSplitOptions.None)[0];
            var drivers = (await catalog.SearchAsync(query, token).ConfigureAwait(false))
                .Where(update => update.Classification.StartsWith("Driver", StringComparison.OrdinalIgnoreCase) && DottedVersion.TryParse(update.Version, out _))
                .ToArray();
            var newest = drivers.Where(update => DottedVersion.IsNewer(update.Version, entry.Version))
                .MaxBy(update => DottedVersion.TryParse(update.Version, out var version) ? version : null);
            var key = DriverExclusionStore.KeyOf(entry);
            lock (candidates)
            {
                if (newest is not null)
                    candidates.Add(new UpdateCandidate("catalog:" + newest.UpdateId, newest.Title, newest.Title.Split(" - ")[0].Trim(), CandidateSource.Catalog,
                        entry.Version, newest.Version, newest.LastUpdated, newest.SizeBytes, newest.UpdateId, false, [key]));
                else if (drivers.Any(update => DottedVersion.AreEqual(update.Version, entry.Version)))
                    current.Add(key);
            }
        }).ConfigureAwait(false);
        return new SourceScan(candidates, searchable.Select(DriverExclusionStore.KeyOf).ToArray(), current);
    }
}

/// <summary>winget's upgradable driver packages (WingetDriverPackages), and their installed versions.</summary>
public sealed class WingetUpdateSource(SystemWingetClient client) : IDriverUpdateSource
{
    public async Task<SourceScan?> ScanAsync(IReadOnlyList<DriverEntry> entries, CancellationToken cancellationToken)
    {
        var upgrades = await client.ListUpgradesAsync(cancellationToken).ConfigureAwait(false);
        return new SourceScan(
            upgrades.Where(upgrade => WingetDriverPackages.IsDriverPackage(upgrade.Id))
                .Select(upgrade => new UpdateCandidate("winget:" + upgrade.Id, upgrade.Name, upgrade.Publisher, CandidateSource.Winget,
                    upgrade.InstalledVersion, upgrade.AvailableVersion, null, 0, upgrade.Id, false, []))
                .ToArray(),
            [],
            []);
    }

    public Task<string?> ReadInstalledVersionAsync(string packageId, CancellationToken cancellationToken) =>
        client.GetInstalledVersionAsync(packageId, cancellationToken);

    public Task<int> UpgradeAsync(string packageId, CancellationToken cancellationToken) => client.UpgradeAsync(packageId, cancellationToken);
}
