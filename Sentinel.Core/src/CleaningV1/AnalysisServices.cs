/*
 * Turns a folder walk into cleanup candidates. FileEnumerationService yields each non-system,
 * unprotected file as a ScannedFile, updating a ScanCounters that progress reports read; the other
 * services each take those ScannedFiles. LargeFileAnalysisService and TempCacheAnalysisService
 * judge one file at a time and return a CleanupItem or null. DuplicateDetectionService only
 * collects files through Add and groups them in FindGroups, so every file must be added before
 * FindGroups runs. All items are built by ItemIds, which numbers them from one process-wide
 * counter and asks the risk service for their level.
 */
using System.Security.Cryptography;
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Services;

/// <summary>One file met by the scan.</summary>
public sealed record ScannedFile(string Path, long SizeBytes, DateTime CreationUtc, DateTime LastWriteUtc, DateTime LastAccessUtc);

/// <summary>Running totals of a scan, read by the progress reports.</summary>
public sealed class ScanCounters
{
    /// <summary>
    /// Directories counts every folder popped, readable or not; Errors counts folders, entries and
    /// files that threw an I/O or access error.
    /// </summary>
    public long Files;
    public long Directories;
    public int Errors;
    public string? CurrentPath;
}

/// <summary>
/// Walks the chosen roots without following links or junctions, leaving out protected places and
/// those the dedicated analyses cover (recycle bin, Windows leftovers); folders that cannot be read
/// are counted as errors and skipped.
/// </summary>
public sealed class FileEnumerationService
{
    private readonly ISystemProtectionPolicy _policy;

    public FileEnumerationService(ISystemProtectionPolicy policy)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    public IEnumerable<ScannedFile> Enumerate(IReadOnlyList<string> rootPaths, ScanCounters counters, CancellationToken cancellationToken)
    {
        var roots = rootPaths.Where(Directory.Exists).Select(CleaningPaths.Normalize).Distinct().ToList();
        // A root lying under another root is dropped so its files are not yielded twice: given
        // C:\Data and C:\Data\Photos, only C:\Data is walked.
        roots = roots.Where(root => !roots.Any(other => other != root && CleaningPaths.IsUnder(root, other))).ToList();
        var pending = new Stack<DirectoryInfo>(roots.Select(root => new DirectoryInfo(root)));
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = pending.Pop();
            counters.Directories++;
            counters.CurrentPath = directory.FullName;
            List<FileSystemInfo> entries;
            try
            {
                // The listing is read whole so an access error surfaces here, where the whole
                // folder counts as one error and is skipped.
                entries = directory.EnumerateFileSystemInfos().ToList();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                counters.Errors++;
                continue;
            }

            foreach (var entry in entries)
            {
                ScannedFile? found = null;
                try
                {
                    var attributes = entry.Attributes;
                    // Links and junctions are skipped whether they point at a file or a folder, so
                    // the walk never follows one.
                    if (attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        continue;
                    }

                    if (entry is DirectoryInfo child)
                    {
                        if (!_policy.IsExcludedFromScan(child.FullName))
                        {
                            pending.Push(child);
                        }
                        else
                        {
                            // An excluded folder is not walked, but allowed subtrees that exist
                            // beneath it are pushed directly, so the Windows temporary folder is
                            // still reached when its parent is excluded.
                            foreach (var allowed in _policy.AllowedSubtrees.Where(allowed => Directory.Exists(allowed) && CleaningPaths.IsUnder(allowed, child.FullName)))
                            {
                                pending.Push(new DirectoryInfo(allowed));
                            }
                        }
                    }
                    else if (entry is FileInfo file && !attributes.HasFlag(FileAttributes.System) && !_policy.IsProtected(file.FullName))
                    {
                        found = new ScannedFile(file.FullName, file.Length, file.CreationTimeUtc, file.LastWriteTimeUtc, file.LastAccessTimeUtc);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    counters.Errors++;
                }

                // The yield sits after the try because C# does not allow yield return inside a try
                // block that has a catch clause.
                if (found is not null)
                {
                    counters.Files++;
                    yield return found;
                }
            }
        }
    }
}

/// <summary>
/// Finds files with the same content: same size first, then the same hash of the first 64 KB, then
/// the same SHA-256 of the whole file. The copy kept by default is the oldest one (then the
/// shortest path). Files under 4 KB are not considered. One instance serves one scan.
/// </summary>
public sealed class DuplicateDetectionService
{
    public const long MinimumSizeBytes = 4096;
    private const int HeadBytes = 64 * 1024;
    private readonly Dictionary<long, List<ScannedFile>> _bySize = [];
    /// <summary>
    /// One 1 MiB read buffer reused by every hash, so one instance must not hash two files at once.
    /// </summary>
    private readonly byte[] _buffer = new byte[1 << 20];

    public void Add(ScannedFile file)
    {
        if (file.SizeBytes < MinimumSizeBytes) return;
        if (!_bySize.TryGetValue(file.SizeBytes, out var list))
        {
            _bySize[file.SizeBytes] = list = [];
        }

        list.Add(file);
    }

    public IReadOnlyList<DuplicateGroup> FindGroups(IProgress<DeepScanProgress>? progress, ScanCounters counters, CancellationToken cancellationToken)
    {
        // Only sizes shared by two files or more are hashed; total counts their files for the
        // progress percentage.
        var candidates = _bySize.Values.Where(list => list.Count > 1).ToList();
        long total = candidates.Sum(list => list.Count);
        long done = 0;
        var groups = new List<DuplicateGroup>();
        foreach (var sameSize in candidates)
        {
            var byHead = new Dictionary<string, List<ScannedFile>>();
            foreach (var file in sameSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                done++;
                progress?.Report(Progress(file, done, total, null));
                // First pass: SHA-256 of at most the first 64 KB; a file that cannot be read is
                // left out of every group.
                var head = TryHash(file, HeadBytes, null, counters, cancellationToken);
                if (head is null) continue;
                if (!byHead.TryGetValue(head, out var list)) byHead[head] = list = [];
                list.Add(file);
            }

            foreach (var sameHead in byHead.Where(pair => pair.Value.Count > 1))
            {
                // All files here share one size; at 64 KB or less the head hash already covers the
                // whole file, so the head group is final and its key is the full hash.
                if (sameSize[0].SizeBytes <= HeadBytes)
                {
                    groups.Add(ToGroup(sameHead.Key, sameHead.Value));
                    continue;
                }

                var byContent = new Dictionary<string, List<ScannedFile>>();
                foreach (var file in sameHead.Value)
                {
                    // Second pass: full SHA-256, reporting bytes read every 16 MiB; done stays at
                    // the head-pass count, so the percentage does not move during it.
                    var hash = TryHash(file, long.MaxValue, bytes => progress?.Report(Progress(file, done, total, bytes)), counters, cancellationToken);
                    if (hash is null) continue;
                    if (!byContent.TryGetValue(hash, out var list)) byContent[hash] = list = [];
                    list.Add(file);
                }

                // Only content groups of two or more become DuplicateGroups; files with the same
                // head but different content drop out.
                groups.AddRange(byContent.Where(pair => pair.Value.Count > 1).Select(pair => ToGroup(pair.Key, pair.Value)));
            }
        }

        return groups;
    }

    /// <summary>
    /// PercentComplete is done over total, e.g. 3 of 12 files gives 25; the byte fields are set
    /// only during a full-file hash.
    /// </summary>
    private static DeepScanProgress Progress(ScannedFile file, long done, long total, long? bytes) => new()
    {
        CurrentPhase = "Looking for duplicates",
        FilesScanned = done,
        FilesToProcess = total,
        CurrentPath = file.Path,
        CurrentFileBytesProcessed = bytes,
        CurrentFileTotalBytes = bytes is null ? null : file.SizeBytes,
        PercentComplete = total == 0 ? 100 : done * 100d / total
    };

    private static DuplicateGroup ToGroup(string hash, List<ScannedFile> files)
    {
        // Creation time decides, then path length, then ordinal path, so equal times still give
        // one fixed order and one fixed first file.
        var ordered = files.OrderBy(file => file.CreationUtc).ThenBy(file => file.Path.Length).ThenBy(file => file.Path, StringComparer.Ordinal).ToList();
        var size = ordered[0].SizeBytes;
        // The id is the first 16 hex characters of the hash, a hyphen, then the size in bytes.
        return new DuplicateGroup($"{hash[..16]}-{size}", size, hash, ordered.Select(file => file.Path).ToList(), ordered[0].Path);
    }

    /// <summary>
    /// Hashes up to limit bytes, so long.MaxValue means the whole file; the result is upper-case
    /// hex, or null after an I/O or access error counted in counters.
    /// </summary>
    private string? TryHash(ScannedFile file, long limit, Action<long>? onBytes, ScanCounters counters, CancellationToken cancellationToken)
    {
        try
        {
            using var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long read = 0;
            long lastReport = 0;
            while (read < limit)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var count = stream.Read(_buffer, 0, (int)Math.Min(_buffer.Length, limit - read));
                if (count == 0) break;
                hash.AppendData(_buffer, 0, count);
                read += count;
                // 16 << 20 is 16 MiB, so a 100 MiB file read in full 1 MiB chunks reports six
                // times: at 16, 32, 48, 64, 80 and 96 MiB.
                if (onBytes is not null && read - lastReport >= 16 << 20)
                {
                    onBytes(read);
                    lastReport = read;
                }
            }

            return Convert.ToHexString(hash.GetHashAndReset());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            counters.Errors++;
            return null;
        }
    }
}

/// <summary>Files of 1 GB or more, for the user to review.</summary>
public sealed class LargeFileAnalysisService
{
    public const long ThresholdBytes = 1L << 30;
    private readonly IRiskClassificationService _risk;

    public LargeFileAnalysisService(IRiskClassificationService risk)
    {
        _risk = risk ?? throw new ArgumentNullException(nameof(risk));
    }

    public CleanupItem? Analyze(ScannedFile file) =>
        file.SizeBytes < ThresholdBytes ? null : ItemIds.For(file, ScanCategory.LargeFiles, _risk, "Large file (1 GB or more)");
}

/// <summary>
/// Temporary files (inside the temporary folders, or named as such), cache folders and logs kept by
/// applications. The temporary folders are the user's and Windows' unless given.
/// </summary>
public sealed class TempCacheAnalysisService
{
    private static readonly string[] TemporaryExtensions = [".tmp", ".temp"];
    private static readonly string[] LogExtensions = [".log", ".etl"];
    private static readonly string[] CacheFolders = ["cache", "caches", "cache2", "inetcache", "code cache", "cache_data", "cachestorage"];
    private readonly ISystemProtectionPolicy _policy;
    private readonly IRiskClassificationService _risk;
    private readonly IReadOnlyList<string> _temporaryRoots;
    private readonly IReadOnlyList<string> _applicationData = CleaningPaths.ApplicationDataRoots();

    public TempCacheAnalysisService(ISystemProtectionPolicy policy, IRiskClassificationService risk, IReadOnlyList<string>? temporaryRoots = null)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _risk = risk ?? throw new ArgumentNullException(nameof(risk));
        // Null takes DefaultTemporaryRoots; an empty list turns the temporary-folder test off,
        // leaving only names and extensions.
        _temporaryRoots = temporaryRoots ?? DefaultTemporaryRoots();
    }

    /// <summary>
    /// Always the process's temporary path; on Windows also the Windows Temp folder and the local
    /// application data Temp folder.
    /// </summary>
    public static IReadOnlyList<string> DefaultTemporaryRoots()
    {
        var roots = new List<string> { Path.GetTempPath() };
        if (OperatingSystem.IsWindows())
        {
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"));
        }

        return roots;
    }

    public CleanupItem? Analyze(ScannedFile file)
    {
        if (_policy.IsProtected(file.Path)) return null;
        var name = Path.GetFileName(file.Path);
        var extension = Path.GetExtension(name);
        ScanCategory? category = null;
        string reason = string.Empty;
        // Checks run in order and the first match wins: temporary, then cache, then logs; a .log
        // inside a temporary folder is therefore a temporary file.
        var temporaryRoot = _temporaryRoots.FirstOrDefault(root => CleaningPaths.IsUnder(file.Path, root));
        if (temporaryRoot is not null || TemporaryExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) || name.StartsWith("~$", StringComparison.Ordinal))
        {
            category = ScanCategory.TemporaryFiles;
            reason = temporaryRoot is not null ? "In the temporary folder " + temporaryRoot : "Temporary file";
        }
        else if (CleaningPaths.Segments(Path.GetDirectoryName(file.Path) ?? string.Empty).FirstOrDefault(IsCacheFolder) is { } cacheFolder)
        {
            category = ScanCategory.Cache;
            reason = "Application cache (" + cacheFolder + ")";
        }
        else if (LogExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) && CleaningPaths.IsUnderAny(file.Path, _applicationData))
        {
            category = ScanCategory.Logs;
            reason = "Application log";
        }

        return category is null ? null : ItemIds.For(file, category.Value, _risk, reason);
    }

    /// <summary>
    /// Matches listed names or any segment ending in cache, e.g. GPUCache or ShaderCache; the first
    /// matching segment of the path names the reason.
    /// </summary>
    private static bool IsCacheFolder(string segment) =>
        CacheFolders.Contains(segment, StringComparer.OrdinalIgnoreCase) || segment.EndsWith("cache", StringComparison.OrdinalIgnoreCase);
}

internal static class ItemIds
{
    /// <summary>
    /// Shared by the whole process; ids keep rising across scans and are never reused while it
    /// runs.
    /// </summary>
    private static long _next;

    /// <summary>
    /// Interlocked.Increment keeps ids unique when several analyses run at once, giving item-1,
    /// item-2 and so on.
    /// </summary>
    public static string Next() => "item-" + Interlocked.Increment(ref _next).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static CleanupItem For(ScannedFile file, ScanCategory category, IRiskClassificationService risk, string reason) => new()
    {
        Id = Next(),
        Path = file.Path,
        Category = category,
        Risk = risk.Classify(file.Path, category, file.LastWriteUtc),
        SizeBytes = file.SizeBytes,
        LastWriteUtc = file.LastWriteUtc,
        DetectionReason = reason
    };
}
