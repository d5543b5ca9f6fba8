/*
 * Finds deletable leftovers on Windows and turns each into a CleanupItem: recycle-bin entries and
 * upgrade folders of each scanned whole volume, update downloads on the system volume, and AppData
 * or ProgramData folders that no installed program claims. Each analyzer returns an empty list off
 * Windows, picks candidate paths and passes each to FolderSize.Item, which measures the total
 * bytes and newest write time and draws a fresh id. VolumeRoots lets only roots that are whole
 * volumes bring volume-wide places, so scanning a single folder yields none of them. IO and access
 * errors skip the entry at hand instead of ending the scan.
 */
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;
using Sentinel.Core.Maintenance;

namespace Sentinel.Core.CleaningV1.Services;

internal static class FolderSize
{
    /// <summary>
    /// A file gives its own length and write time. A directory gives the summed lengths of the
    /// entries Walk yields and the latest write time among them and the directory itself; for
    /// example, entries of 100 and 300 bytes give 400.
    /// </summary>
    public static (long Bytes, DateTime NewestWriteUtc) Measure(string path, CancellationToken cancellationToken)
    {
        if (File.Exists(path))
        {
            var file = new FileInfo(path);
            return (file.Length, file.LastWriteTimeUtc);
        }

        long bytes = 0;
        // The directory's own time is the starting value, so an empty directory still reports a
        // write time.
        var newest = Directory.GetLastWriteTimeUtc(path);
        foreach (var file in FileDeletion.Walk(path, null, (_, _) => { }, cancellationToken))
        {
            try
            {
                // Reading an entry can throw if it vanished or is locked; the catch keeps the
                // running total of what could be read and moves on.
                bytes += file.Length;
                if (file.LastWriteTimeUtc > newest) newest = file.LastWriteTimeUtc;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        return (bytes, newest);
    }

    /// <summary>
    /// IsDirectory is checked separately from Measure, so a path that vanishes between the two
    /// calls is reported as a file. Every call draws a new id from ItemIds.
    /// </summary>
    public static CleanupItem Item(string path, ScanCategory category, RiskLevel risk, string reason, CancellationToken cancellationToken)
    {
        var (bytes, newest) = Measure(path, cancellationToken);
        return new CleanupItem
        {
            Id = ItemIds.Next(),
            Path = path,
            Category = category,
            Risk = risk,
            SizeBytes = bytes,
            IsDirectory = Directory.Exists(path),
            LastWriteUtc = newest,
            DetectionReason = reason
        };
    }

    /// <summary>The scanned roots that are whole volumes: a folder scanned alone brings no volume-wide place.</summary>
    public static IEnumerable<string> VolumeRoots(IEnumerable<string> rootPaths) => rootPaths
        .Select(Path.GetFullPath)
        .Where(path => string.Equals(path, Path.GetPathRoot(path), StringComparison.OrdinalIgnoreCase))
        .Distinct(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// The Windows recycle bin of each scanned volume: every deleted entry ($R…) the user can read,
/// with its original path from the matching $I record. Nothing off Windows.
/// </summary>
public sealed class RecycleBinAnalysisService
{
    public IReadOnlyList<CleanupItem> Analyze(IReadOnlyList<string> rootPaths, CancellationToken cancellationToken)
    {
        var items = new List<CleanupItem>();
        if (!OperatingSystem.IsWindows()) return items;
        foreach (var volume in FolderSize.VolumeRoots(rootPaths))
        {
            var bin = Path.Combine(volume, "$Recycle.Bin");
            if (!Directory.Exists(bin)) continue;
            // A subfolder whose listing throws an access error adds nothing, so the bins of other
            // users that cannot be read are passed over.
            foreach (var entry in SafeEntries(bin).SelectMany(SafeEntries))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = Path.GetFileName(entry);
                if (!name.StartsWith("$R", StringComparison.OrdinalIgnoreCase)) continue;
                var original = ReadOriginalPath(Path.Combine(Path.GetDirectoryName(entry)!, "$I" + name[2..]));
                items.Add(FolderSize.Item(entry, ScanCategory.RecycleBin, RiskLevel.Safe,
                    original is null ? "In the recycle bin" : "In the recycle bin (was " + original + ")", cancellationToken));
            }
        }

        return items;
    }

    /// <summary>The companion $I record of a $R entry, deleted with it.</summary>
    public static string? CompanionRecord(string path)
    {
        // Only a $R name whose grandparent folder is $Recycle.Bin qualifies. For
        // D:\$Recycle.Bin\sub\$Rab.txt the result is D:\$Recycle.Bin\sub\$Iab.txt; for any other
        // path it is null.
        var name = Path.GetFileName(path);
        var parent = Path.GetDirectoryName(path);
        var bin = parent is null ? null : Path.GetFileName(Path.GetDirectoryName(parent));
        return name.StartsWith("$R", StringComparison.OrdinalIgnoreCase) && string.Equals(bin, "$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(parent!, "$I" + name[2..])
            : null;
    }

    /// <summary>
    /// ToList reads the listing eagerly, so access errors are raised inside the try. A lazy
    /// enumeration would throw later, outside the catch.
    /// </summary>
    private static IEnumerable<string> SafeEntries(string directory)
    {
        try
        {
            return Directory.EnumerateFileSystemEntries(directory).ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>$I layout: version (8 bytes), size (8), deletion time (8), then the path (version 2: length-prefixed; version 1: 260 UTF-16 chars).</summary>
    private static string? ReadOriginalPath(string record)
    {
        try
        {
            var bytes = File.ReadAllBytes(record);
            // Records shorter than 28 bytes yield null for either version.
            if (bytes.Length < 28) return null;
            var version = BitConverter.ToInt64(bytes, 0);
            // Version 2 reads the character count at offset 24 and decodes twice that many bytes
            // from offset 28, capped at what the file holds; a count of 10 decodes 20 bytes.
            // Version 1 decodes everything after the 24-byte header, and the NUL padding of that
            // fixed field is trimmed afterwards.
            var text = version >= 2
                ? Encoding.Unicode.GetString(bytes, 28, Math.Min(BitConverter.ToInt32(bytes, 24) * 2, bytes.Length - 28))
                : Encoding.Unicode.GetString(bytes, 24, bytes.Length - 24);
            return text.TrimEnd('\0');
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A negative count makes GetString throw an ArgumentException, so a damaged record
            // gives null and the entry is still listed, without its original path.
            return null;
        }
    }
}

/// <summary>
/// What Windows leaves after upgrades and updates: Windows.old and the $Windows.~BT/~WS setup
/// folders of each scanned volume, and the downloaded update packages on the system volume.
/// Nothing off Windows.
/// </summary>
public sealed class WindowsLeftoversAnalysisService
{
    private static readonly string[] UpgradeFolders = ["Windows.old", "$Windows.~BT", "$Windows.~WS"];

    /// <summary>
    /// Windows.old is rated ToReview and the two setup folders Safe. The update-download folder is
    /// found from the Windows folder and listed entry by entry as Safe items.
    /// </summary>
    public IReadOnlyList<CleanupItem> Analyze(IReadOnlyList<string> rootPaths, CancellationToken cancellationToken)
    {
        var items = new List<CleanupItem>();
        if (!OperatingSystem.IsWindows()) return items;
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        foreach (var volume in FolderSize.VolumeRoots(rootPaths))
        {
            foreach (var folder in UpgradeFolders.Select(name => Path.Combine(volume, name)).Where(Directory.Exists))
            {
                var risk = folder.EndsWith("Windows.old", StringComparison.OrdinalIgnoreCase) ? RiskLevel.ToReview : RiskLevel.Safe;
                items.Add(FolderSize.Item(folder, ScanCategory.WindowsLeftovers, risk, "Left by a Windows upgrade", cancellationToken));
            }

            var downloads = Path.Combine(windows, "SoftwareDistribution", "Download");
            // The volume is compared with the path root of the Windows folder, so the downloads
            // are added once, in the pass over the system volume.
            if (!string.Equals(Path.GetPathRoot(windows), volume, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(downloads)) continue;
            try
            {
                // An IO or access error while listing drops the downloads not yet reached but
                // keeps the items already added.
                foreach (var entry in Directory.EnumerateFileSystemEntries(downloads))
                {
                    items.Add(FolderSize.Item(entry, ScanCategory.WindowsLeftovers, RiskLevel.Safe, "Downloaded Windows Update package", cancellationToken));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        return items;
    }
}

/// <summary>
/// Folders that uninstalled applications left in AppData and ProgramData (Windows): named after no
/// installed program (program folders and the uninstall registry) and untouched for 180 days.
/// Nothing off Windows.
/// </summary>
public sealed class AppResidueAnalysisService
{
    private static readonly TimeSpan MinimumAge = TimeSpan.FromDays(180);
    private static readonly string[] SystemFolders = ["Microsoft", "Packages", "Temp", "Programs", "Comms", "ConnectedDevicesPlatform", "CrashDumps", "D3DSCache", "Publishers", "Package Cache", "Windows", "EldeVo", "USOPrivate", "USOShared", "ssh", "regid.1991-06.com.microsoft"];
    private readonly ISystemProtectionPolicy _policy;

    public AppResidueAnalysisService(ISystemProtectionPolicy policy)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    /// <summary>
    /// Only application-data roots inside a scanned root are searched, and only their direct
    /// subfolders. Each folder is dropped as soon as one filter rejects it: short key,
    /// SystemFolders, the policy, an installed-name match, a reparse point, then age.
    /// </summary>
    public IReadOnlyList<CleanupItem> Analyze(IReadOnlyList<string> rootPaths, CancellationToken cancellationToken)
    {
        var items = new List<CleanupItem>();
        if (!OperatingSystem.IsWindows()) return items;
        var parents = CleaningPaths.ApplicationDataRoots().Where(parent => Directory.Exists(parent) && CleaningPaths.IsUnderAny(parent, rootPaths)).ToList();
        if (parents.Count == 0) return items;
        // InstalledNames is read only after at least one data root is found, because it walks the
        // program folders and the registry.
        var installed = InstalledNames();
        foreach (var folder in parents.SelectMany(parent => Directory.EnumerateDirectories(parent)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = Path.GetFileName(folder);
            var key = Key(name);
            if (key.Length < 3 || SystemFolders.Contains(name, StringComparer.OrdinalIgnoreCase) || _policy.IsProtected(folder)) continue;
            // Matching is substring containment in either direction on the normalised keys. Folder
            // "Sample App" has the key "sampleapp", which matches the installed key
            // "sampleapppro", and the key "sampleapppro" would also match an installed
            // "sampleapp".
            if (installed.Any(installedName => installedName.Contains(key, StringComparison.Ordinal) || key.Contains(installedName, StringComparison.Ordinal))) continue;
            try
            {
                // A reparse point is skipped, so its target is never measured or offered for
                // deletion.
                if (new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                var item = FolderSize.Item(folder, ScanCategory.AppResidue, RiskLevel.ToReview, "No installed program matches this folder", cancellationToken);
                // Age counts from the newest write anywhere inside the folder, so one recently
                // touched file keeps the whole folder out. A folder last written 179 days ago is
                // not listed; one written 180 days ago is.
                if (DateTime.UtcNow - item.LastWriteUtc >= MinimumAge) items.Add(item);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        return items;
    }

    /// <summary>
    /// Keeps letters and digits and lowercases them invariantly: "My App-2" becomes "myapp2".
    /// </summary>
    private static string Key(string name) => new(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    [SupportedOSPlatform("windows")]
    private static List<string> InstalledNames()
    {
        var names = new List<string>();
        foreach (var programs in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
                 }.Where(Directory.Exists))
        {
            names.AddRange(Directory.EnumerateDirectories(programs).Select(Path.GetFileName).OfType<string>());
        }

        const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        foreach (var (hive, path) in new[] { (Registry.LocalMachine, uninstall), (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"), (Registry.CurrentUser, uninstall) })
        {
            // A missing uninstall key gives null and adds nothing. Missing or non-string values
            // are removed by OfType.
            using var root = hive.OpenSubKey(path);
            foreach (var subKey in root?.GetSubKeyNames() ?? [])
            {
                using var entry = root!.OpenSubKey(subKey);
                names.AddRange(new[] { entry?.GetValue("DisplayName") as string, entry?.GetValue("Publisher") as string }.OfType<string>());
            }
        }

        return names.Select(Key).Where(key => key.Length >= 3).Distinct().ToList();
    }
}
