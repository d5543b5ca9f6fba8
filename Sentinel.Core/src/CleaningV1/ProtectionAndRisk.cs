/*
 * Path rules shared by the cleaning services. CleaningPaths normalises and compares paths with the
 * platform's case rules, SystemProtectionPolicy decides which paths may never be deleted or
 * scanned, and RiskClassificationService rates each found item. The two work in sequence: anything
 * the policy protects is HighRisk before the category is looked at. The policy builds its
 * protected list once in its constructor, from the running machine's special folders.
 */
using Sentinel.Core.CleaningV1.Abstractions;
using Sentinel.Core.CleaningV1.Models;

namespace Sentinel.Core.CleaningV1.Services;

internal static class CleaningPaths
{
    /// <summary>
    /// Windows paths compare case-insensitively and other paths case-sensitively; every helper here
    /// uses this.
    /// </summary>
    public static StringComparison Comparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Resolves to a full path and trims a trailing separator, except on a bare root, where the
    /// separator is part of the root: "C:\Temp\" becomes "C:\Temp" while "C:\" stays as it is.
    /// </summary>
    public static string Normalize(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        return full.Length > (root?.Length ?? 0) ? Path.TrimEndingDirectorySeparator(full) : full;
    }

    /// <summary>True when path is root or lies inside it.</summary>
    public static bool IsUnder(string path, string root)
    {
        path = Normalize(path);
        root = Normalize(root);
        if (path.Equals(root, Comparison)) return true;
        // The added separator keeps siblings apart: C:\Data2 starts with the same letters as
        // C:\Data but is not under it. A root such as C:\ already ends in a separator and is used
        // as it is.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, Comparison);
    }

    public static bool IsUnderAny(string path, IEnumerable<string> roots) => roots.Any(root => IsUnder(path, root));

    /// <summary>
    /// Empty pieces from leading or doubled separators are dropped, so "\a\\b" gives a and b.
    /// </summary>
    public static string[] Segments(string path) =>
        path.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);

    public static string UserFolder(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);

    /// <summary>Per-user and machine application data (AppData and ProgramData on Windows).</summary>
    public static IReadOnlyList<string> ApplicationDataRoots() => new[]
        {
            UserFolder(Environment.SpecialFolder.LocalApplicationData),
            UserFolder(Environment.SpecialFolder.ApplicationData),
            OperatingSystem.IsWindows() ? UserFolder(Environment.SpecialFolder.CommonApplicationData) : string.Empty
        }
        .Where(path => !string.IsNullOrEmpty(path))
        .ToList();
}

/// <summary>
/// The system places the deep clean never deletes from: the Windows folder (except its temporary
/// and update-download folders), the program folders, boot and paging files and volume metadata on
/// Windows; the system trees elsewhere; and Sentinel's own folder.
/// </summary>
public sealed class SystemProtectionPolicy : ISystemProtectionPolicy
{
    private static readonly string[] RootFiles = ["pagefile.sys", "hiberfil.sys", "swapfile.sys", "bootmgr", "BOOTNXT", "DumpStack.log.tmp"];
    private static readonly string[] RootFolders = ["System Volume Information", "Recovery", "Boot", "EFI"];
    private static readonly string[] ScanExcludedRootFolders = ["$Recycle.Bin", "Windows.old", "$Windows.~BT", "$Windows.~WS"];
    private static readonly string[] UnixSystemTrees = ["/proc", "/sys", "/dev", "/run", "/boot", "/etc", "/usr", "/bin", "/sbin", "/lib", "/lib32", "/lib64", "/snap", "/var/lib", "/System", "/Library"];

    /// <summary>
    /// Trees whose whole content is protected, filled only by the constructor.
    /// </summary>
    private readonly List<string> _protectedTrees = [];

    /// <summary>
    /// Only ProgramData\Microsoft is protected, not the rest of ProgramData. Temp and the
    /// update-download folder under Windows are opened back up through AllowedSubtrees. The base
    /// directory is added on every platform, and empty entries from special folders this system
    /// lacks are removed last.
    /// </summary>
    public SystemProtectionPolicy()
    {
        if (OperatingSystem.IsWindows())
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            _protectedTrees.Add(windows);
            _protectedTrees.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            _protectedTrees.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            _protectedTrees.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft"));
            AllowedSubtrees = [Path.Combine(windows, "Temp"), Path.Combine(windows, "SoftwareDistribution", "Download")];
        }
        else
        {
            _protectedTrees.AddRange(UnixSystemTrees);
            AllowedSubtrees = [];
        }

        _protectedTrees.Add(AppContext.BaseDirectory);
        _protectedTrees.RemoveAll(string.IsNullOrEmpty);
    }

    public IReadOnlyList<string> AllowedSubtrees { get; }

    /// <summary>
    /// The checks run in a fixed order: blank paths and roots are protected, anything strictly
    /// inside an allowed subtree is open even though the Windows tree contains it, then come the
    /// root-level names on Windows and finally the protected trees.
    /// </summary>
    public bool IsProtected(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return true;
        var full = CleaningPaths.Normalize(path);
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root) || full.Equals(root, CleaningPaths.Comparison)) return true;
        // The allowed folder itself is not opened, only its content. C:\Windows\Temp\x.tmp returns
        // false, while C:\Windows\Temp falls through and is protected as part of C:\Windows.
        if (CleaningPaths.IsUnderAny(full, AllowedSubtrees) && !AllowedSubtrees.Any(allowed => CleaningPaths.Normalize(allowed).Equals(full, CleaningPaths.Comparison)))
        {
            return false;
        }

        if (OperatingSystem.IsWindows())
        {
            var relative = full[root.Length..];
            var first = CleaningPaths.Segments(relative).FirstOrDefault() ?? string.Empty;
            // Only the first segment after the root is compared, so D:\Boot\x is protected while
            // D:\Data\Boot is not.
            if (RootFolders.Contains(first, StringComparer.OrdinalIgnoreCase)) return true;
            // Root files count only directly at the root: C:\pagefile.sys is protected,
            // C:\old\pagefile.sys is not.
            if (!relative.Contains(Path.DirectorySeparatorChar) && RootFiles.Contains(relative, StringComparer.OrdinalIgnoreCase)) return true;
        }

        return CleaningPaths.IsUnderAny(full, _protectedTrees);
    }

    public bool IsExcludedFromScan(string path)
    {
        // An allowed subtree's own folder stays in the scan although IsProtected is true for it;
        // otherwise its open content would never be reached.
        if (IsProtected(path) && !AllowedSubtrees.Any(allowed => CleaningPaths.Normalize(allowed).Equals(CleaningPaths.Normalize(path), CleaningPaths.Comparison)))
        {
            return true;
        }

        var full = CleaningPaths.Normalize(path);
        var root = Path.GetPathRoot(full) ?? string.Empty;
        var first = CleaningPaths.Segments(full[root.Length..]).FirstOrDefault();
        // Upgrade folders and the recycle bin at a volume root are excluded on Windows only; the
        // recycle-bin and Windows-leftovers analyzers list them separately. A bare root has no
        // first segment and is not excluded here.
        return OperatingSystem.IsWindows() && first is not null && ScanExcludedRootFolders.Contains(first, StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>
/// How safe a found item is to delete. Temporary files, caches, logs and the recycle bin are safe
/// unless touched in the last day; system and program files, and duplicates inside application
/// data, are high risk; everything chosen from
/// the user's own data (duplicates, large or old files, leftovers) is for the user to review, except
/// duplicates in the Downloads folder.
/// </summary>
public sealed class RiskClassificationService : IRiskClassificationService
{
    private static readonly string[] ProgramExtensions = [".exe", ".dll", ".sys", ".drv", ".msi", ".ocx", ".cpl", ".so", ".dylib"];
    private readonly ISystemProtectionPolicy _policy;

    public RiskClassificationService(ISystemProtectionPolicy policy)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    public RiskLevel Classify(string path, ScanCategory category, DateTime? lastWriteUtc = null)
    {
        // Protection comes before the category, so even a recycle-bin item in a protected place is
        // HighRisk.
        if (_policy.IsProtected(path)) return RiskLevel.HighRisk;
        // Recency counts only when a write time is given: a log written 2 hours ago is ToReview,
        // one written 3 days ago Safe, and one with no time Safe.
        var recent = lastWriteUtc is { } written && DateTime.UtcNow - written < TimeSpan.FromDays(1);
        switch (category)
        {
            case ScanCategory.TemporaryFiles or ScanCategory.Cache or ScanCategory.Logs:
                return recent ? RiskLevel.ToReview : RiskLevel.Safe;
            case ScanCategory.RecycleBin:
                return RiskLevel.Safe;
            case ScanCategory.WindowsLeftovers:
                // A Windows.old segment anywhere in the path makes the item ToReview, so content
                // deep inside it is rated like the folder itself.
                return CleaningPaths.Segments(path).Contains("Windows.old", StringComparer.OrdinalIgnoreCase) ? RiskLevel.ToReview : RiskLevel.Safe;
        }

        // This check comes before the duplicate rules, so a duplicate setup.msi in Downloads is
        // HighRisk rather than Safe.
        if (ProgramExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)) return RiskLevel.HighRisk;
        if (category == ScanCategory.Duplicates && CleaningPaths.IsUnderAny(path, CleaningPaths.ApplicationDataRoots())) return RiskLevel.HighRisk;
        var downloads = Path.Combine(CleaningPaths.UserFolder(Environment.SpecialFolder.UserProfile), "Downloads");
        return category == ScanCategory.Duplicates && CleaningPaths.IsUnder(path, downloads) ? RiskLevel.Safe : RiskLevel.ToReview;
    }
}
