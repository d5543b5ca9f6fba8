/*
 * Stores the cleaning schedule and its run history, and runs the cleaner on request. The store
 * maps one JSON file to a ScheduledCleaningFile and back. The service caches that file in memory
 * after the first Get and guards the cache and every write with one lock. An interlocked flag lets
 * only one RunAsync proceed at a time. Save validates the settings and stamps when the schedule
 * was switched on; RunAsync cleans the chosen categories on the thread pool, then puts its record
 * at the front of the history, which never holds more than MaxHistory entries.
 */
using System.Text.Json;
using Sentinel.Core.Maintenance;

namespace Sentinel.Core.ScheduledCleaning;

/// <summary>
/// Keeps the schedule settings and run history in one JSON file (per user by default). A missing or
/// unreadable file reads as the default settings and no history.
/// </summary>
public sealed class ScheduledCleaningStore
{
    /// <summary>
    /// Indentation only shapes what Save writes; Load reads the file the same way whether it is
    /// indented or not.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public ScheduledCleaningStore(string? path = null)
    {
        // A null path falls back to the per-user file under local application data.
        Path = path ?? DefaultPath;
    }

    public static string DefaultPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EldeVo", "Sentinel", "scheduled-cleaning.json");

    public string Path { get; }

    public ScheduledCleaningFile Load()
    {
        try
        {
            // A file holding a JSON null gives a null record, and a missing property gives a null
            // member; both fall back to defaults on the next line, so Load never returns null
            // settings or history.
            var stored = JsonSerializer.Deserialize<StoredFile>(File.ReadAllText(Path), Options);
            return new ScheduledCleaningFile(stored?.Settings ?? new CleaningScheduleSettings(), stored?.History ?? []);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing file (FileNotFoundException is an IOException), a denied file and
            // malformed JSON all land here; any other exception still propagates.
            return new ScheduledCleaningFile(new CleaningScheduleSettings(), []);
        }
    }

    public void Save(ScheduledCleaningFile file)
    {
        // Write failures are not caught here; both callers catch the IO and access errors
        // themselves.
        AtomicFile.WriteAllText(Path, JsonSerializer.Serialize(new StoredFile(file.Settings, file.History.ToList()), Options));
    }

    private sealed record StoredFile(CleaningScheduleSettings? Settings, List<ScheduledCleaningRunRecord>? History);
}

/// <summary>
/// The scheduled cleaning engine: settings, preview, and one run at a time of the maintenance
/// cleaner on the chosen categories, keeping files younger than the minimum age. Whether a run is
/// allowed (licence, schedule, safety) is decided by the caller through <see cref="ScheduledCleaningPolicy"/>.
/// </summary>
public sealed class ScheduledCleaningService
{
    private readonly ScheduledCleaningStore _store;
    private readonly MaintenanceService _maintenance;
    private readonly MaintenanceCleaner _cleaner;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Guards _file and every store write; the run flag is kept apart, so a long clean never holds
    /// this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first Get and never reset, so the disk is read at most once per service;
    /// after that the in-memory copy is what callers see.
    /// </summary>
    private ScheduledCleaningFile? _file;
    /// <summary>
    /// 0 when idle and 1 while a run holds it; it is changed only through Interlocked and Volatile,
    /// so IsRunning can read it without the lock.
    /// </summary>
    private int _running;

    public ScheduledCleaningService(ScheduledCleaningStore store, MaintenanceService maintenance, Func<DateTime>? utcNow = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _maintenance = maintenance ?? throw new ArgumentNullException(nameof(maintenance));
        _cleaner = new MaintenanceCleaner(maintenance.Locations);
        // Every stamp, whether the enabled-since time or a run's start and finish, comes from this
        // clock, which callers can replace.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public bool IsRunning => Volatile.Read(ref _running) != 0;

    public ScheduledCleaningFile Get()
    {
        lock (_gate)
        {
            // Monitor locks are re-entrant, so Save and RunAsync can call Get while they already
            // hold _gate.
            return _file ??= _store.Load();
        }
    }

    public ScheduledCleaningSaveResult Save(CleaningScheduleSettings settings)
    {
        // Validation runs before taking the lock, so an invalid setting never touches the cache or
        // the file.
        var error = ScheduledCleaningRules.Validate(settings);
        if (error is not null)
        {
            return new ScheduledCleaningSaveResult(false, error);
        }

        lock (_gate)
        {
            var current = Get();
            // Whatever EnabledSinceUtc the caller passed is replaced. Switching off gives null,
            // switching on stamps now, and staying on keeps the earlier stamp. For example, a
            // schedule switched on Monday and saved again on Wednesday with a new time keeps
            // Monday, so the slots after Monday stay owed.
            DateTime? enabledSince = !settings.Enabled ? null
                : current.Settings.Enabled ? current.Settings.EnabledSinceUtc ?? _utcNow()
                : _utcNow();
            var updated = current with { Settings = settings with { EnabledSinceUtc = enabledSince } };
            try
            {
                // The file is written before the cache changes, so a failed write leaves memory
                // with the previous settings, matching the disk.
                _store.Save(updated);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new ScheduledCleaningSaveResult(false, "write");
            }

            _file = updated;
            return new ScheduledCleaningSaveResult(true, null);
        }
    }

    /// <summary>What a run with these settings would delete now; reads only.</summary>
    public MaintenanceScanResult Preview(CleaningScheduleSettings settings) =>
        _maintenance.Analyze(settings.Categories(), TimeSpan.FromDays(settings.MinimumAgeDays));

    public async Task<ScheduledCleaningRunResult> RunAsync(CleaningRunTrigger trigger)
    {
        // Only the caller that turns 0 into 1 goes on; any concurrent call returns at once with
        // "already-running" and no record, and leaves the flag alone.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            return new ScheduledCleaningRunResult(false, "already-running", null);
        }

        try
        {
            // The settings are read once, so a Save made during the run changes neither what this
            // run cleans nor what it records.
            var settings = Get().Settings;
            var categories = settings.Categories();
            if (categories.Count == 0)
            {
                return new ScheduledCleaningRunResult(false, "no-category", null);
            }

            var started = _utcNow();
            ScheduledCleaningRunRecord record;
            try
            {
                // The synchronous cleaner runs on the thread pool; MinimumAgeDays 7 becomes a
                // seven-day TimeSpan, and files younger than that are kept.
                var result = await Task.Run(() => _cleaner.Execute(categories, TimeSpan.FromDays(settings.MinimumAgeDays)));
                // Any hard error makes the run Partial; files in use and expected skips are only
                // counted.
                record = new ScheduledCleaningRunRecord
                {
                    Outcome = result.HardErrorCount > 0 ? CleaningRunOutcome.Partial : CleaningRunOutcome.Completed,
                    DeletedFiles = result.DeletedFiles,
                    DeletedDirectories = result.DeletedDirectories,
                    ReclaimedBytes = result.ReclaimedBytes,
                    InUseCount = result.InUseCount,
                    SkippedCount = result.ExpectedSkipCount,
                    ErrorCount = result.HardErrorCount
                };
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Only these exception types become a Failed record; any other leaves RunAsync
                // with no record, and the finally still clears the flag.
                record = new ScheduledCleaningRunRecord { Outcome = CleaningRunOutcome.Failed, Error = exception.Message };
            }

            // The stamps are added after both branches, so a Failed record also carries its times,
            // trigger, categories and age.
            record = record with
            {
                StartedUtc = started,
                FinishedUtc = _utcNow(),
                Trigger = trigger,
                Categories = categories,
                MinimumAgeDays = settings.MinimumAgeDays
            };
            lock (_gate)
            {
                var current = Get();
                // Newest first: the record is put at the front and only the first 20 are kept, so
                // the oldest of 21 is dropped.
                var updated = current with { History = current.History.Prepend(record).Take(ScheduledCleaningRules.MaxHistory).ToList() };
                // Here the cache is updated before the write, unlike Save, so a run whose write
                // fails still appears in the history.
                _file = updated;
                try
                {
                    _store.Save(updated);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // The run is still shown for this session; the next save writes it.
                }
            }

            return new ScheduledCleaningRunResult(true, null, record);
        }
        finally
        {
            // Cleared on every exit, early returns and exceptions included, so no failure can
            // block later runs.
            Volatile.Write(ref _running, 0);
        }
    }
}
