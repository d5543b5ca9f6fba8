/*
 * RunAsync moves the scan to a thread-pool thread, and Run builds the result in a fixed order.
 * During the file walk, claimed temp items are added directly while large-file and old-file
 * candidates are held aside. The duplicate search then decides which held candidates remain, and
 * at the end folder items are pruned against the duplicate locations and against each other.
 * Progress goes through a local function throttled to one update per 200 ms, except at phase
 * changes. Pruning and totals run after the try block, so a cancelled scan is trimmed and totalled
 * like a finished one.
 */
using System.Diagnostics;
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Services;

/// <summary>
/// Runs a deep scan of the chosen volumes: one walk of the files (temporary files, caches and logs
/// first; the rest feeds the duplicate search, the large-file check and the old-file checks), then
/// the duplicate search, the recycle bin, the Windows leftovers and the application leftovers. A
/// file is offered once: the first category that claims it wins, a copy of a duplicate group is
/// only a duplicate, and a file inside a folder offered whole is not offered again. Cancelling
/// returns what was found so far.
/// </summary>
public sealed class DeepScanCoordinator : IDeepScanCoordinator
{
    private static readonly TimeSpan ReportEvery = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan OldDownloadAge = TimeSpan.FromDays(90);
    private static readonly TimeSpan OldFileAge = TimeSpan.FromDays(730);
    /// <summary>
    /// Files under 1 MiB are never offered as old files.
    /// </summary>
    private const long OldFileMinimumBytes = 1024 * 1024;

    private readonly FileEnumerationService _files;
    private readonly Func<DuplicateDetectionService> _duplicates;
    private readonly LargeFileAnalysisService _largeFiles;
    private readonly Func<TempCacheAnalysisService> _tempCache;
    private readonly AppResidueAnalysisService _appResidue;
    private readonly RecycleBinAnalysisService _recycleBin;
    private readonly WindowsLeftoversAnalysisService _windowsLeftovers;
    private readonly IRiskClassificationService _risk;
    private readonly ISystemProtectionPolicy _policy;

    public DeepScanCoordinator(
        FileEnumerationService files,
        Func<DuplicateDetectionService> duplicates,
        LargeFileAnalysisService largeFiles,
        Func<TempCacheAnalysisService> tempCache,
        AppResidueAnalysisService appResidue,
        RecycleBinAnalysisService recycleBin,
        WindowsLeftoversAnalysisService windowsLeftovers,
        IRiskClassificationService risk,
        ISystemProtectionPolicy policy)
    {
        _files = files;
        _duplicates = duplicates;
        _largeFiles = largeFiles;
        _tempCache = tempCache;
        _appResidue = appResidue;
        _recycleBin = recycleBin;
        _windowsLeftovers = windowsLeftovers;
        _risk = risk;
        _policy = policy;
    }

    public Task<DeepScanSummary> RunAsync(DeepScanOptions options, IProgress<DeepScanProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        // With CancellationToken.None the task itself is not cancelled before it starts;
        // cancellation reaches Run, which catches it and returns partial results.
        return Task.Run(() => Run(options, progress, cancellationToken), CancellationToken.None);
    }

    private DeepScanSummary Run(DeepScanOptions options, IProgress<DeepScanProgress>? progress, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        // Roots that are not existing folders are dropped without adding to the error count.
        var roots = options.RootPaths.Where(Directory.Exists).ToList();
        var counters = new ScanCounters();
        // The factories are called once per run; the duplicate service gathers files through Add
        // during the walk.
        var tempCache = _tempCache();
        var duplicates = _duplicates();
        var items = new List<CleanupItem>();
        // Large-file and old-file items wait here until the duplicate groups are known, so a file
        // that turns out to be a copy is offered only as a duplicate.
        var laterItems = new List<CleanupItem>();
        // Stays empty if cancellation comes before the duplicate search returns, so the pruning
        // after the try block still works.
        var groups = (IReadOnlyList<DuplicateGroup>)[];
        var profile = CleaningPaths.UserFolder(Environment.SpecialFolder.UserProfile);
        var downloads = Path.Combine(profile, "Downloads");
        var applicationData = CleaningPaths.ApplicationDataRoots();
        // Cutoff is two years before now, measured against each folder's newest write or access
        // time.
        var oldFolders = new OldFolderTracker(profile, DateTime.UtcNow - OldFileAge);
        var cancelled = false;
        var lastReport = TimeSpan.Zero;

        // Updates lastReport through the closure; force skips the 200 ms throttle, so the start of
        // every phase is reported.
        void Report(string phase, bool force)
        {
            if (progress is null || (!force && clock.Elapsed - lastReport < ReportEvery)) return;
            lastReport = clock.Elapsed;
            progress.Report(new DeepScanProgress
            {
                CurrentPhase = phase,
                FilesScanned = counters.Files,
                DirectoriesScanned = counters.Directories,
                ErrorsEncountered = counters.Errors,
                CurrentPath = counters.CurrentPath
            });
        }

        try
        {
            Report("Listing files", true);
            foreach (var file in _files.Enumerate(roots, counters, cancellationToken))
            {
                Report("Listing files", false);
                // A file claimed here goes to no other check, not even the duplicate search.
                if (tempCache.Analyze(file) is { } claimed)
                {
                    items.Add(claimed);
                    continue;
                }

                duplicates.Add(file);
                // Files under application data roots can still be large files and duplicates, but
                // never old files or part of an old folder.
                var inApplicationData = CleaningPaths.IsUnderAny(file.Path, applicationData);

                // A file is either a large file or an old file, never both, and large wins.
                if (_largeFiles.Analyze(file) is { } large)
                {
                    laterItems.Add(large);
                }
                else if (!inApplicationData && OldItem(file, downloads, profile) is { } old)
                {
                    laterItems.Add(old);
                }

                if (!inApplicationData)
                {
                    oldFolders.Add(file);
                }
            }

            Report("Looking for duplicates", true);
            groups = duplicates.FindGroups(progress, counters, cancellationToken);
            // Every copy path, the originals included.
            var inGroups = new HashSet<string>(groups.SelectMany(group => group.Paths), CleanupPlan.PathComparer);
            foreach (var group in groups)
            {
                // The original gets no item; each other copy gets its own item, classified by its
                // path.
                foreach (var path in group.Paths.Where(path => !CleanupPlan.PathComparer.Equals(path, group.OriginalKeptPath)))
                {
                    items.Add(new CleanupItem
                    {
                        Id = ItemIds.Next(),
                        Path = path,
                        Category = ScanCategory.Duplicates,
                        Risk = _risk.Classify(path, ScanCategory.Duplicates),
                        SizeBytes = group.SizeBytes,
                        DetectionReason = "Same content as " + group.OriginalKeptPath
                    });
                }
            }

            // Held items whose path is in any group, original included, are dropped.
            items.AddRange(laterItems.Where(item => !inGroups.Contains(item.Path)));
            // Old folders are not checked against duplicates here; the pruning after the try block
            // removes any that hold a copy.
            items.AddRange(oldFolders.Folders().Select(folder => new CleanupItem
            {
                Id = ItemIds.Next(),
                Path = folder.Path,
                Category = ScanCategory.OldDirectories,
                Risk = _risk.Classify(folder.Path, ScanCategory.OldDirectories, folder.NewestWriteUtc),
                SizeBytes = folder.Bytes,
                IsDirectory = true,
                LastWriteUtc = folder.NewestWriteUtc,
                DetectionReason = "Nothing in this folder changed for two years"
            }));

            Report("Recycle bin", true);
            items.AddRange(_recycleBin.Analyze(roots, cancellationToken));
            Report("Windows leftovers", true);
            items.AddRange(_windowsLeftovers.Analyze(roots, cancellationToken));
            Report("Application leftovers", true);
            // In this method, only application leftovers are filtered by the protection policy.
            items.AddRange(_appResidue.Analyze(roots, cancellationToken).Where(item => !_policy.IsProtected(item.Path)));
        }
        catch (OperationCanceledException)
        {
            // Items added before the throw are kept, and the remaining phases are skipped.
            cancelled = true;
        }

        // A folder holding a copy of a duplicate group is not offered whole, so the kept copy cannot go with it.
        var holdingCopies = new HashSet<string>(groups.SelectMany(group => group.Paths).SelectMany(Ancestors), CleanupPlan.PathComparer);
        items.RemoveAll(item => item.IsDirectory && holdingCopies.Contains(item.Path));
        // The folder items left after that removal.
        var folders = new HashSet<string>(items.Where(item => item.IsDirectory).Select(item => item.Path), CleanupPlan.PathComparer);
        var kept = items.Where(item => !Ancestors(item.Path).Any(folders.Contains)).ToList();
        // Totals use the pruned list, so nested items are not counted twice.
        return new DeepScanSummary
        {
            Items = kept,
            DuplicateGroups = groups,
            SafeToCleanBytes = kept.Where(item => item.Risk == RiskLevel.Safe).Sum(item => item.SizeBytes),
            PotentialToReviewBytes = kept.Where(item => item.Risk == RiskLevel.ToReview).Sum(item => item.SizeBytes),
            FilesScanned = counters.Files,
            DirectoriesScanned = counters.Directories,
            ErrorsEncountered = counters.Errors,
            Duration = clock.Elapsed,
            WasCancelled = cancelled
        };
    }

    private static IEnumerable<string> Ancestors(string path)
    {
        // Yields the parent, then the grandparent and so on, up to the root, but not the path
        // itself. For C:\A\B\f.txt it yields C:\A\B, C:\A and C:\.
        for (var folder = Path.GetDirectoryName(path); folder is not null; folder = Path.GetDirectoryName(folder))
        {
            yield return folder;
        }
    }

    private CleanupItem? OldItem(ScannedFile file, string downloads, string profile)
    {
        // Age counts from the later of write and access time, while the Downloads test uses write
        // time alone.
        var age = DateTime.UtcNow - (file.LastWriteUtc > file.LastAccessUtc ? file.LastWriteUtc : file.LastAccessUtc);
        ScanCategory category;
        string reason;
        // Downloads is tested first, so an old file there is an old download at any size. Outside
        // Downloads, an old file needs a non-empty profile, two years since last use and at least
        // 1 MiB.
        if (CleaningPaths.IsUnder(file.Path, downloads) && DateTime.UtcNow - file.LastWriteUtc >= OldDownloadAge)
        {
            category = ScanCategory.OldDownloads;
            reason = "Downloaded more than 90 days ago";
        }
        else if (!string.IsNullOrEmpty(profile) && CleaningPaths.IsUnder(file.Path, profile) && age >= OldFileAge && file.SizeBytes >= OldFileMinimumBytes)
        {
            category = ScanCategory.OldFiles;
            reason = "Not opened or changed for two years";
        }
        else
        {
            return null;
        }

        return ItemIds.For(file, category, _risk, reason);
    }

    /// <summary>
    /// Sums the files of the user's folders into every folder above them (below the profile's own
    /// top folders such as Documents) and yields the largest folders where nothing changed since the cutoff.
    /// </summary>
    private sealed class OldFolderTracker(string profile, DateTime cutoffUtc)
    {
        /// <summary>
        /// For each folder: total bytes of the files below it, and the newest write-or-access time
        /// among them.
        /// </summary>
        private readonly Dictionary<string, (long Bytes, DateTime Newest)> _folders = new(CleanupPlan.PathComparer);

        public void Add(ScannedFile file)
        {
            if (string.IsNullOrEmpty(profile) || !CleaningPaths.IsUnder(file.Path, profile)) return;
            var newest = file.LastWriteUtc > file.LastAccessUtc ? file.LastWriteUtc : file.LastAccessUtc;
            // Walks upward and stops at the first folder that is not deep enough. For
            // profile\Docs\A\B\f, both profile\Docs\A\B and profile\Docs\A get the file's size,
            // but profile\Docs does not.
            for (var folder = Path.GetDirectoryName(file.Path); folder is not null && IsDeepEnough(folder); folder = Path.GetDirectoryName(folder))
            {
                var current = _folders.GetValueOrDefault(folder);
                // A missing entry reads as zero bytes and the default DateTime, so the first file
                // sets the newest time.
                _folders[folder] = (current.Bytes + file.SizeBytes, current.Newest > newest ? current.Newest : newest);
            }
        }

        public IEnumerable<(string Path, long Bytes, DateTime NewestWriteUtc)> Folders()
        {
            // A folder is old when it holds bytes and everything in it is older than the cutoff.
            bool Old(string folder) => _folders.TryGetValue(folder, out var entry) && entry.Newest < cutoffUtc && entry.Bytes > 0;
            // Only the top-most old folder is yielded; one whose parent is also old is skipped,
            // because the parent already covers it.
            return _folders
                .Where(pair => Old(pair.Key) && !(Path.GetDirectoryName(pair.Key) is { } parent && Old(parent)))
                .Select(pair => (pair.Key, pair.Value.Bytes, pair.Value.Newest))
                .ToList();
        }

        /// <summary>
        /// The profile with its trailing separator trimmed and exactly one separator added back, so
        /// it is never doubled.
        /// </summary>
        private readonly string _prefix = Path.TrimEndingDirectorySeparator(profile) + Path.DirectorySeparatorChar;

        /// <summary>At least two levels below the profile, so Documents itself is never offered.</summary>
        private bool IsDeepEnough(string folder) =>
            folder.StartsWith(_prefix, CleaningPaths.Comparison) && folder.AsSpan(_prefix.Length).Contains(Path.DirectorySeparatorChar);
    }
}
