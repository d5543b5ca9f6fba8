/*
 * Repairs or deletes start-up entries whose program is missing and reports one outcome per item.
 * Both services read the entry again from its location by name before acting, so they work on the
 * current command line rather than the one held in the StartupItem, and both leave entries that
 * need the service or are protected. Repair rewrites the command through IStartupLocation.Write
 * with the newest executable of the same file name it finds. Removal calls Remove only when the
 * program is confirmed missing. Each report counts the outcomes and builds a message with a
 * summary line above one bullet per item.
 */
namespace Sentinel.Core.Startup;

public enum StartupRepairStatus
{
    Repaired,
    NoCandidate,
    NotMissing,
    Failed
}

public sealed record StartupRepairResult(StartupItem Item, StartupRepairStatus Status, string? NewPath, string Message);

public sealed record StartupRepairReport(IReadOnlyList<StartupRepairResult> Results)
{
    public int RepairedCount => Results.Count(result => result.Status == StartupRepairStatus.Repaired);
    /// <summary>
    /// NotMissing counts in neither total: Repaired, NotMissing, NoCandidate and Failed give
    /// RepairedCount 1 and RemainingCount 2.
    /// </summary>
    public int RemainingCount => Results.Count(result => result.Status is StartupRepairStatus.NoCandidate or StartupRepairStatus.Failed);

    /// <summary>
    /// The summary is prepended with its own line break, which leaves a blank line before the
    /// bullets.
    /// </summary>
    public string BuildUserMessage() => string.Join(Environment.NewLine,
        Results.Select(result => "• " + result.Item.Name + " : " + result.Message)
            .Prepend($"{RepairedCount} entrée(s) réparée(s), {RemainingCount} sans solution." + Environment.NewLine));
}

/// <summary>
/// Points an entry whose program has moved at its new place: the program's file name is looked
/// for beside the missing folder (an update that changed the version folder) and in the install
/// folders; the newest match wins and only the executable of the command line changes.
/// One result per item, in the order given.
/// </summary>
public sealed class StartupRepairService(StartupSources? sources = null, IReadOnlyList<string>? searchRoots = null)
{
    /// <summary>
    /// Limits how many folder levels below each search root are enumerated.
    /// </summary>
    private const int SearchDepth = 3;
    private readonly StartupSources _sources = sources ?? StartupSources.Default;

    /// <summary>
    /// These roots are used only when null is passed; an empty list leaves only the folder nearest
    /// the missing path to search.
    /// </summary>
    private readonly IReadOnlyList<string> _searchRoots = searchRoots ??
    [
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
    ];

    public StartupRepairReport RepairMissingPaths(IReadOnlyList<StartupItem> items) => new(items.Select(Repair).ToArray());

    private StartupRepairResult Repair(StartupItem item)
    {
        var location = _sources.Find(item);
        // The first entry whose name matches case-insensitively is the one repaired.
        var entry = location?.ReadEntries().FirstOrDefault(candidate => string.Equals(candidate.Name, item.Name, StringComparison.OrdinalIgnoreCase));
        if (location is null || entry is null)
            return new(item, StartupRepairStatus.Failed, null, "l'entrée n'existe plus.");
        if (StartupAdminPolicy.NeedsService(item) || StartupOptimizationService.IsProtected(item))
            return new(item, StartupRepairStatus.Failed, null, "entrée réservée à l'administrateur ou protégée.");
        var (path, arguments) = StartupCommand.Split(entry.Command);
        // A quoted command with no closing quote, or a bare program name, gives no rooted path to
        // search around.
        if (path is null || !Path.IsPathRooted(path))
            return new(item, StartupRepairStatus.Failed, null, "la commande ne donne pas de chemin complet.");
        if (File.Exists(path))
            return new(item, StartupRepairStatus.NotMissing, path, "le programme est présent.");
        if (FindCandidate(path) is not { } found)
            return new(item, StartupRepairStatus.NoCandidate, null, $"aucun {Path.GetFileName(path)} retrouvé sur ce PC.");

        // Arguments are kept and the new path is always quoted: C:\App\1.2\app.exe --tray, with
        // the program now in C:\App\1.3, becomes "C:\App\1.3\app.exe" --tray. Split has already
        // expanded environment variables, so the written command holds the expanded text.
        location.Write(entry with { Command = "\"" + found + "\"" + (arguments.Length > 0 ? " " + arguments : string.Empty) });
        return new(item, StartupRepairStatus.Repaired, found, "chemin mis à jour vers " + found + ".");
    }

    private string? FindCandidate(string missingPath)
    {
        var fileName = Path.GetFileName(missingPath);
        // Walks up to the nearest folder that still exists: if C:\App\1.2 is gone, the search
        // starts in C:\App and can find C:\App\1.3\app.exe.
        var nearest = Path.GetDirectoryName(missingPath);
        while (nearest is not null && !Directory.Exists(nearest)) nearest = Path.GetDirectoryName(nearest);
        var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = SearchDepth, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
        // Drive roots are filtered out, so if the walk-up reached C:\ no whole drive is scanned;
        // duplicates of the nearest folder and a default root are searched once, and the most
        // recently written match wins.
        return _searchRoots.Prepend(nearest)
            .Where(root => !string.IsNullOrEmpty(root) && Directory.Exists(root) && Path.GetPathRoot(root) != root)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(root => Directory.EnumerateFiles(root!, fileName, options))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }
}

public sealed record StartupRemovalResult(StartupItem Item, bool Removed, string Message);

public sealed record StartupRemovalReport(IReadOnlyList<StartupRemovalResult> Results)
{
    public int RemovedCount => Results.Count(result => result.Removed);
    public int RemainingCount => Results.Count - RemovedCount;

    public string BuildUserMessage() => string.Join(Environment.NewLine,
        Results.Select(result => "• " + result.Item.Name + " : " + result.Message)
            .Prepend($"{RemovedCount} entrée(s) obsolète(s) supprimée(s), {RemainingCount} conservée(s)." + Environment.NewLine));
}

/// <summary>
/// Deletes start-up entries whose program no longer exists. An entry whose program is back, a
/// protected entry and one reserved for the service are kept.
/// </summary>
public sealed class StartupRemovalService(StartupSources? sources = null)
{
    private readonly StartupSources _sources = sources ?? StartupSources.Default;

    /// <summary>
    /// One result per item, in the order given.
    /// </summary>
    public StartupRemovalReport RemoveEntries(IReadOnlyList<StartupItem> items) => new(items.Select(Remove).ToArray());

    private StartupRemovalResult Remove(StartupItem item)
    {
        // This check comes before the lookup, so a protected or service-reserved entry is kept
        // even when it no longer exists.
        if (StartupAdminPolicy.NeedsService(item) || StartupOptimizationService.IsProtected(item))
            return new(item, false, "entrée réservée à l'administrateur ou protégée, conservée.");
        var location = _sources.Find(item);
        var entry = location?.ReadEntries().FirstOrDefault(candidate => string.Equals(candidate.Name, item.Name, StringComparison.OrdinalIgnoreCase));
        if (location is null || entry is null)
            return new(item, false, "l'entrée n'existe déjà plus.");
        // Exists gives null for an empty command or a bare name not found on the PATH, and that
        // keeps the entry; only a rooted path confirmed absent is deleted.
        if (StartupCommand.Exists(StartupCommand.Split(entry.Command).Path) != false)
            return new(item, false, "le programme est de nouveau présent, entrée conservée.");
        return location.Remove(entry.Name)
            ? new(item, true, "entrée supprimée.")
            : new(item, false, "l'entrée n'a pas pu être supprimée.");
    }
}
