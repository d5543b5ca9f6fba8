/*
 * Measures and deletes the contents of each category's folder. MaintenanceService and
 * MaintenanceCleaner both resolve folders through a MaintenanceLocations (the default one when
 * none is given), and both walk them with FileDeletion.Walk. A file qualifies only when its last
 * write is at or before now minus the minimum age. The measure pass only reads; the clean pass
 * deletes qualifying files first, then goes back through the folders it found and removes those
 * left empty and old enough.
 */
namespace Sentinel.Core.Maintenance;

/// <summary>
/// Measures what the simple cleaning would free: the files of each category's folder, optionally
/// only those untouched for a minimum age. Reads only, never deletes.
/// </summary>
public sealed class MaintenanceService
{
    public MaintenanceService(MaintenanceLocations? locations = null)
    {
        Locations = locations ?? MaintenanceLocations.Default;
    }

    public MaintenanceLocations Locations { get; }

    public MaintenanceScanResult Analyze() => Analyze(Enum.GetValues<MaintenanceCategory>(), TimeSpan.Zero);

    public MaintenanceScanResult Analyze(IEnumerable<MaintenanceCategory> categories, TimeSpan minimumAge)
    {
        // Example: a seven-day minimum age at 12:00 UTC gives a cutoff of 12:00 seven days
        // earlier; a zero age admits everything written up to the start of the scan.
        var cutoff = DateTime.UtcNow - minimumAge;
        // Distinct keeps a repeated category from being measured twice and counted twice in the
        // totals.
        var targets = categories.Distinct().Select(category => Measure(category, cutoff)).ToList();
        return new MaintenanceScanResult(targets, DateTime.Now);
    }

    private MaintenanceTargetSnapshot Measure(MaintenanceCategory category, DateTime cutoffUtc)
    {
        var name = MaintenanceLocations.DisplayName(category);
        var location = Locations.Get(category);
        if (string.IsNullOrWhiteSpace(location))
        {
            // A category with no folder is unavailable and reports CanClean false, which also
            // makes the result's IsComplete false.
            return new MaintenanceTargetSnapshot(category, name, string.Empty, 0, 0, CanClean: false, IsAvailable: false);
        }

        if (!Directory.Exists(location))
        {
            // A folder that does not exist yet has nothing to free but still counts as readable
            // and complete.
            return new MaintenanceTargetSnapshot(category, name, location, 0, 0, CanClean: true, IsAvailable: true);
        }

        var readable = true;
        try
        {
            // Reading only the first entry tests whether the folder opens. A failure marks
            // CanClean false, but the walk still runs and counts the same failure as an error.
            _ = Directory.EnumerateFileSystemEntries(location).FirstOrDefault();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            readable = false;
        }

        long bytes = 0;
        var files = 0;
        var errors = 0;
        // No directory list is needed for measuring; each unreadable subfolder adds one error.
        foreach (var file in FileDeletion.Walk(location, null, (_, _) => errors++))
        {
            try
            {
                // A file newer than the cutoff is neither counted nor sized.
                if (file.LastWriteTimeUtc > cutoffUtc)
                {
                    continue;
                }

                bytes += file.Length;
                files++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                errors++;
            }
        }

        return new MaintenanceTargetSnapshot(category, name, location, bytes, files, readable, IsAvailable: true, errors);
    }
}

/// <summary>
/// Deletes the files of the chosen categories (optionally only those older than a minimum age),
/// then the folders left empty. A file in use or refused by the system is left and reported; the
/// category folder itself stays.
/// </summary>
public sealed class MaintenanceCleaner
{
    public MaintenanceCleaner(MaintenanceLocations? locations = null)
    {
        Locations = locations ?? MaintenanceLocations.Default;
    }

    public MaintenanceLocations Locations { get; }

    public MaintenanceCleanResult Execute(IEnumerable<MaintenanceCategory> categories, TimeSpan minimumAge = default)
    {
        var cutoff = DateTime.UtcNow - minimumAge;
        var errors = new List<MaintenanceCleanError>();
        var deletedFiles = 0;
        var deletedDirectories = 0;
        long reclaimed = 0;

        // Walk failures and delete failures share this sink, which sorts each exception into in
        // use, protected or unexpected.
        void Fail(string location, Exception exception) =>
            errors.Add(new MaintenanceCleanError(FileDeletion.Classify(exception), location, exception.Message));

        foreach (var category in categories.Distinct())
        {
            var root = Locations.Get(category);
            // A missing folder is skipped without an error.
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                continue;
            }

            var directories = new List<DirectoryInfo>();
            foreach (var file in FileDeletion.Walk(root, directories, Fail))
            {
                try
                {
                    if (file.LastWriteTimeUtc > cutoff)
                    {
                        continue;
                    }

                    // The size is read before the delete because it cannot be read afterwards.
                    var size = file.Length;
                    // The exclusive open inside DeleteFile throws when another program holds the
                    // file, and that error is recorded as in use. A file already gone returns
                    // normally and is counted as deleted.
                    FileDeletion.DeleteFile(file.FullName);
                    deletedFiles++;
                    reclaimed += size;
                }
                catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
                {
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    Fail(file.FullName, exception);
                }
            }

            // Found parents first, so the reverse order empties children before their parents.
            for (var index = directories.Count - 1; index >= 0; index--)
            {
                var directory = directories[index];
                // A folder that vanished first is ignored.
                try
                {
                    // Only an empty folder created at or before the cutoff goes, so a fresh empty
                    // folder stays. The root is never in this list and always remains.
                    if (directory.CreationTimeUtc <= cutoff && !directory.EnumerateFileSystemInfos().Any())
                    {
                        directory.Delete();
                        deletedDirectories++;
                    }
                }
                catch (Exception exception) when (exception is DirectoryNotFoundException)
                {
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    Fail(directory.FullName, exception);
                }
            }
        }

        return new MaintenanceCleanResult(deletedFiles, deletedDirectories, reclaimed, errors);
    }
}
