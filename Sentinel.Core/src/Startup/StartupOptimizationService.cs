/*
 * Sorts enabled start-up entries into protected, recommended and review groups, turns them into
 * disable options, totals the start-up cost Windows measured, and keeps a JSON record of the
 * entries Sentinel disabled so they can be restored. Assess drives both Analyze and
 * GetDisableOptions, and IsProtected is also the protection test used by the admin policy and by
 * the repair and removal services. The history service runs every read-modify-write of its file
 * under one lock object and writes the whole list back each time, so calls on one instance from
 * several threads do not interleave.
 */
using System.Text.Json;

namespace Sentinel.Core.Startup;

/// <summary>
/// The order of the members matters: GetDisableOptions sorts by this enum, so Recommended options
/// come before Review ones.
/// </summary>
public enum StartupOptimizationCategory
{
    Recommended,
    Review,
    Protected
}

/// <summary>
/// ReasonKey is set only for high-impact and review assessments; protected and missing-program ones
/// carry only the French Reason.
/// </summary>
public sealed record StartupOptimizationAssessment(StartupItem Item, StartupOptimizationCategory Category, string Reason, string? ReasonKey = null);

/// <summary>
/// PreSelected is true for Recommended assessments; ViaService comes from
/// StartupAdminPolicy.NeedsService and tells whether the change must go through the Sentinel
/// service.
/// </summary>
public sealed record StartupDisableOption(StartupItem Item, StartupOptimizationAssessment Assessment, bool PreSelected, bool ViaService);

public sealed record StartupCostEstimate(double CpuMilliseconds, long DiskBytes, int MeasuredCount, int TotalCount);

/// <summary>
/// Sorts the enabled entries: Windows, security and Sentinel entries are protected; an entry whose
/// program is gone or that Windows measured as heavy is recommended for disabling; the rest is for
/// the user to review. Scheduled tasks are left to the user and never offered.
/// </summary>
public sealed class StartupOptimizationService
{
    /// <summary>
    /// A case-insensitive substring match of any marker in the entry name or command line makes it
    /// protected; the last marker is the tray's own Run value name, so Sentinel never offers to
    /// disable its own start-up.
    /// </summary>
    private static readonly string[] ProtectedMarkers =
        ["SecurityHealth", "Windows Defender", "MsMpEng", "ctfmon", "EldeVo", SentinelProductNames.TrayRunValueName];

    /// <summary>
    /// Entries whose IsEnabled is false or null (state not known) are dropped before assessment.
    /// </summary>
    public IReadOnlyList<StartupOptimizationAssessment> Analyze(IEnumerable<StartupItem> items) =>
        items.Where(item => item.IsEnabled == true).Select(Assess).ToArray();

    /// <summary>
    /// Category sorts first and impact only orders entries within a category, highest first: a
    /// Recommended entry with Low impact comes before a Review entry with Critical impact.
    /// </summary>
    public IReadOnlyList<StartupDisableOption> GetDisableOptions(IEnumerable<StartupItem> items) =>
        Analyze(items)
            .Where(assessment => assessment.Category != StartupOptimizationCategory.Protected && assessment.Item.Source != StartupItemSource.ScheduledTask)
            .OrderBy(assessment => assessment.Category)
            .ThenByDescending(assessment => assessment.Item.ImpactLevel)
            .Select(assessment => new StartupDisableOption(assessment.Item, assessment,
                assessment.Category == StartupOptimizationCategory.Recommended, StartupAdminPolicy.NeedsService(assessment.Item)))
            .ToArray();

    /// <summary>The start-up cost Windows measured for the entries; those never measured count only in TotalCount.</summary>
    public static StartupCostEstimate EstimateCost(IEnumerable<StartupItem> items)
    {
        var all = items.ToArray();
        // An entry counts as measured when either figure is present, and the missing one adds 0: A
        // (1200 ms, no disk), B (nothing), C (no cpu, 4096 bytes) give 1200 ms, 4096 bytes,
        // MeasuredCount 2, TotalCount 3.
        var measured = all.Where(item => item.ImpactCpuMilliseconds is not null || item.ImpactDiskBytes is not null).ToArray();
        return new StartupCostEstimate(
            measured.Sum(item => item.ImpactCpuMilliseconds ?? 0),
            measured.Sum(item => item.ImpactDiskBytes ?? 0),
            measured.Length,
            all.Length);
    }

    public static bool IsProtected(StartupItem item)
    {
        if (ProtectedMarkers.Any(marker => item.Name.Contains(marker, StringComparison.OrdinalIgnoreCase)
                                           || item.Command?.Contains(marker, StringComparison.OrdinalIgnoreCase) == true))
            return true;
        // GetFolderPath returns an empty string when the folder is unknown; without the length
        // check the prefix would be a bare separator. The appended separator keeps a path such as
        // C:\WindowsTools\x.exe from matching C:\Windows.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return windows.Length > 0 && item.ExecutablePath?.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) == true;
    }

    private static StartupOptimizationAssessment Assess(StartupItem item)
    {
        // Protection is checked first, so a protected entry whose program is missing is still left
        // alone; a missing program then outranks the measured impact.
        if (item.Source == StartupItemSource.WindowsService || IsProtected(item))
            return new(item, StartupOptimizationCategory.Protected, "Composant de Windows, de sécurité ou de Sentinel : laissé actif.");
        if (item.ExecutableExists == false)
            return new(item, StartupOptimizationCategory.Recommended, "Le programme lancé n'existe plus : l'entrée ne sert plus à rien.");
        // High and Critical become Recommended; NotMeasured, Low and Medium go to Review.
        return item.ImpactLevel >= StartupImpactLevel.High
            ? new(item, StartupOptimizationCategory.Recommended, "Démarrage lourd mesuré par Windows.", "UI.Startup.Reason.HighImpact")
            : new(item, StartupOptimizationCategory.Review, "À désactiver seulement si le programme n'est pas utile dès l'ouverture de session.", "UI.Startup.Reason.Review");
    }
}

/// <summary>
/// A null RestoredAtUtc marks an open record: the entry is still counted as disabled by Sentinel.
/// </summary>
public sealed record StartupOptimizationHistoryEntry(string EntryId, string Name, DateTime DisabledAtUtc, DateTime? RestoredAtUtc);

public sealed record StartupRestoreCandidate(StartupItem Item, DateTime DisabledAtUtc);

public sealed record StartupHistoryResult(bool Success, string? Error = null);

/// <summary>
/// The local record of the entries Sentinel disabled (startup-optimization-history.json), so that
/// exactly those can be restored. An entry turned back on outside Sentinel counts as restored.
/// </summary>
public sealed class StartupOptimizationHistoryService
{
    private readonly object _sync = new();

    public StartupOptimizationHistoryService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EldeVo", "Sentinel", "Startup", "startup-optimization-history.json"))
    {
    }

    public StartupOptimizationHistoryService(string historyPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(historyPath);
        // Resolving the full path once keeps a relative path from following later changes of the
        // working directory.
        HistoryPath = Path.GetFullPath(historyPath);
    }

    public string HistoryPath { get; }

    /// <summary>Newest first; an unreadable file reads as an empty history.</summary>
    public IReadOnlyList<StartupOptimizationHistoryEntry> ReadHistory()
    {
        lock (_sync) return Load().OrderByDescending(entry => entry.DisabledAtUtc).ToArray();
    }

    public StartupHistoryResult RecordDisabled(StartupItem item) => Update(entries =>
    {
        // Only one open record per Id is kept; once a record is restored, disabling the entry
        // again adds a new one, so the file keeps each disable and restore cycle.
        if (!entries.Any(entry => entry.EntryId == item.Id && entry.RestoredAtUtc is null))
            entries.Add(new StartupOptimizationHistoryEntry(item.Id, item.Name, DateTime.UtcNow, null));
    });

    /// <summary>
    /// Closes every open record with that Id; an unknown Id still rewrites the file and reports
    /// success.
    /// </summary>
    public StartupHistoryResult MarkRestored(string entryId) => Update(entries => Restore(entries, entry => entry.EntryId == entryId));

    public void Reconcile(IEnumerable<StartupItem> items)
    {
        // Ordinal comparison, matching the == comparison of Ids used by RecordDisabled and
        // MarkRestored.
        var enabled = items.Where(item => item.IsEnabled == true).Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        lock (_sync)
        {
            // Checking first means the file is written only when an open record now belongs to an
            // enabled entry. The lock is reentrant, so Update taking it again is fine; Update's
            // result is dropped here, so a failed write goes unreported.
            if (Load().Any(entry => entry.RestoredAtUtc is null && enabled.Contains(entry.EntryId)))
                Update(entries => Restore(entries, entry => enabled.Contains(entry.EntryId)));
        }
    }

    /// <summary>The entries Sentinel disabled that are still present and still off.</summary>
    public IReadOnlyList<StartupRestoreCandidate> GetRestorable(IEnumerable<StartupItem> items)
    {
        // Grouping keeps the first item of a repeated Id, so ToDictionary does not throw on
        // duplicates.
        var disabled = items.Where(item => item.IsEnabled == false).GroupBy(item => item.Id, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        return ReadHistory()
            .Where(entry => entry.RestoredAtUtc is null && disabled.ContainsKey(entry.EntryId))
            .Select(entry => new StartupRestoreCandidate(disabled[entry.EntryId], entry.DisabledAtUtc))
            .ToArray();
    }

    private static void Restore(List<StartupOptimizationHistoryEntry> entries, Func<StartupOptimizationHistoryEntry, bool> match)
    {
        for (var index = 0; index < entries.Count; index++)
        {
            // Records that are already restored keep their first timestamp.
            if (entries[index].RestoredAtUtc is null && match(entries[index])) entries[index] = entries[index] with { RestoredAtUtc = DateTime.UtcNow };
        }
    }

    private StartupHistoryResult Update(Action<List<StartupOptimizationHistoryEntry>> change)
    {
        lock (_sync)
        {
            try
            {
                var entries = Load();
                change(entries);
                // The whole list is written back even when the change left it as it was.
                AtomicFile.WriteAllText(HistoryPath, JsonSerializer.Serialize(entries));
                return new StartupHistoryResult(true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors become a failed result; any other exception reaches
                // the caller.
                return new StartupHistoryResult(false, exception.Message);
            }
        }
    }

    private List<StartupOptimizationHistoryEntry> Load()
    {
        try
        {
            // A missing file, invalid JSON or a JSON null all give an empty list, and the next
            // Update then writes only its own records over that file.
            return File.Exists(HistoryPath)
                ? JsonSerializer.Deserialize<List<StartupOptimizationHistoryEntry>>(File.ReadAllText(HistoryPath)) ?? []
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }
}
