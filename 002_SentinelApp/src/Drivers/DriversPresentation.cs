using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sentinel.App.Localization;
using Sentinel.Core.Drivers;

namespace Sentinel.App.Drivers;

/// <summary>Sentence building for the drivers page. No WPF, no IO, deliberately: every branch of it runs in tests.</summary>
public static class DriversPresentation
{
    /// <summary>
    /// Indexed by the category's integer value, so this order must match the enum's declaration
    /// order one for one. A category added to the enum without a key here makes Describe throw an
    /// index-out-of-range error for any row in that category.
    /// </summary>
    private static readonly string[] CategoryKeys = new[]
    {
        "UI.Drivers.Category.Graphics", "UI.Drivers.Category.Chipset", "UI.Drivers.Category.Network", "UI.Drivers.Category.Audio",
        "UI.Drivers.Category.Storage", "UI.Drivers.Category.Bluetooth", "UI.Drivers.Category.Peripheral", "UI.Drivers.Category.Printer",
        "UI.Drivers.Category.Other",
    };

    /// <summary>Refusal reasons the engine writes as codes, in prose.</summary>
    private static readonly Dictionary<string, string> ReasonKeys = new(System.StringComparer.Ordinal)
    {
        ["game-running"] = "UI.Drivers.Reason.GameRunning",
        ["disk-space"] = "UI.Drivers.Reason.DiskSpace",
        ["unsupported"] = "UI.Drivers.Reason.Unsupported",
        ["version-changed"] = "UI.Drivers.Reason.VersionChanged",
        ["signature-invalid"] = "UI.Drivers.Reason.SignatureInvalid",
        ["publisher-mismatch"] = "UI.Drivers.Reason.PublisherMismatch",
        ["size-mismatch"] = "UI.Drivers.Reason.SizeMismatch",
        ["uac-refused"] = "UI.Drivers.Reason.UacRefused",
        ["service-unavailable"] = "UI.Drivers.Reason.ServiceUnavailable",
        ["busy"] = "UI.Drivers.Reason.Busy",
        ["not-found"] = "UI.Drivers.Reason.NotFound",
        ["restore-point-disabled"] = "UI.Drivers.Reason.RestorePointDisabled",
        ["restore-point-not-listed"] = "UI.Drivers.Reason.RestorePointNotListed",
        ["restore-point-busy"] = "UI.Drivers.Reason.RestorePointBusy",
        ["mismatch"] = "UI.Drivers.Reason.Mismatch",
        ["no-fallback"] = "UI.Drivers.Reason.NoFallback",
        ["class-not-allowed"] = "UI.Drivers.Reason.ClassNotAllowed",
        ["still-present"] = "UI.Drivers.Reason.StillPresent",
        ["timed-out"] = "UI.Drivers.Reason.TimedOut",
        ["failed"] = "UI.Drivers.Reason.Failed",
        ["unavailable"] = "UI.Drivers.Reason.Unavailable",
        ["download-failed"] = "UI.Drivers.Reason.DownloadFailed",
        ["hash-mismatch"] = "UI.Drivers.Reason.HashMismatch",
        ["extract-failed"] = "UI.Drivers.Reason.ExtractFailed",
        ["no-driver-files"] = "UI.Drivers.Reason.NoDriverFiles",
        ["not-applicable"] = "UI.Drivers.Reason.NotApplicable",
        ["not-better-match"] = "UI.Drivers.Reason.NotBetterMatch",
        ["winget-installer-failed"] = "UI.Drivers.Reason.WingetInstallerFailed",
        ["not-rollbackable"] = "UI.Drivers.Reason.NotRollbackable",
        ["already-rolled-back"] = "UI.Drivers.Reason.AlreadyRolledBack",
        ["nothing-available"] = "UI.Drivers.Reason.NothingAvailable",
    };

    /// <summary>The publisher a downloaded package's signature must carry, where one is known.</summary>
    private static readonly Dictionary<CandidateSource, string> RequiredPublishers = new()
    {
        [CandidateSource.Nvidia] = "NVIDIA Corporation",
        [CandidateSource.Amd] = "Advanced Micro Devices",
    };

    /// <summary>Below this many months a driver's age is told in months, from here on in years.</summary>
    private const int MonthsShownUntil = 24;

    public static DriversView Describe(
        DriverInventorySnapshot snapshot, DriversCheckContext context, LocalizationService loc, CultureInfo culture)
    {
        // All four inputs are required. The checks fail at the entry point rather than deep inside
        // a LINQ lambda.
        System.ArgumentNullException.ThrowIfNull(snapshot);
        System.ArgumentNullException.ThrowIfNull(context);
        System.ArgumentNullException.ThrowIfNull(loc);
        System.ArgumentNullException.ThrowIfNull(culture);

        var devices = snapshot.Entries.Sum(entry => entry.DeviceCount);
        var old = snapshot.Entries.Count(entry => entry.AgeBand == DriverAgeBand.Old);
        // An empty inventory gets its own sentence instead of "0 drivers, 0 devices".
        var summary = snapshot.Entries.Count == 0
            ? loc.Get("UI.Drivers.Summary.None")
            : loc.Format("UI.Drivers.Summary", snapshot.Entries.Count, devices, old);

        // The not-listed line appears only when at least one driver was left out of the grid.
        string? notListed = snapshot.MicrosoftDriverCount + snapshot.UnidentifiedDriverCount > 0
            ? loc.Format("UI.Drivers.NotListed", snapshot.MicrosoftDriverCount, snapshot.UnidentifiedDriverCount)
            : null;

        // Groups come out in enum order, not localized-name order, so the page layout is the same
        // in every language.
        var groups = snapshot.Entries
            .GroupBy(entry => entry.Category)
            .OrderBy(group => (int)group.Key)
            .Select(group => new DriverGroupView(
                group.Key,
                loc.Get(CategoryKeys[(int)group.Key]),
                group.Select(entry => DescribeRow(entry, context, loc, culture)).ToArray()))
            .ToArray();

        return new DriversView(summary, loc.Get("UI.Drivers.Caveat"), notListed, groups);
    }

    public static DriverRowView DescribeRow(DriverEntry entry, DriversCheckContext context, LocalizationService loc, CultureInfo culture)
    {
        // The same key is used for the exclusion set, the scan's covered, searched and up-to-date
        // sets, and the Ignore/Unignore actions. They only line up because every lookup goes
        // through KeyOf.
        var key = DriverExclusionStore.KeyOf(entry);
        var version = entry.Version.Length > 0 ? entry.Version : loc.Get("UI.Drivers.VersionUnknown");
        var date = entry.Date is { } stamp ? stamp.ToString("d", culture) : loc.Get("UI.Drivers.DateUnknown");
        // An excluded row never looks for candidates, so an ignored device can neither offer an
        // install nor read as up to date.
        var excluded = context.Excluded.Contains(key);
        var candidates = !excluded && context.Scan is { } scanned
            ? scanned.Candidates.Where(candidate => candidate.CoveredEntryKeys.Contains(key)).ToArray()
            : System.Array.Empty<UpdateCandidate>();
        // A device counts as confirmed current only when it is not excluded, has no candidate, and
        // the last scan listed it as up to date. No scan means null, which fails the == true test.
        var confirmedCurrent = !excluded && candidates.Length == 0 && context.Scan?.UpToDateEntryKeys.Contains(key) == true;

        (string? badge, DriverBadgeTone tone) = (excluded, candidates.Length, entry.AgeBand, confirmedCurrent) switch
        {
            (true, _, _, _) => (loc.Get("UI.Drivers.Badge.Ignored"), DriverBadgeTone.Ignored),
            (_, > 0, _, _) => (loc.Get("UI.Drivers.Badge.Offer"), DriverBadgeTone.UpdateAvailable),
            (_, _, _, true) => (loc.Get("UI.Drivers.Badge.UpToDate"), DriverBadgeTone.UpToDate),
            (_, _, DriverAgeBand.Old, _) => (loc.Get("UI.Drivers.Badge.Old"), DriverBadgeTone.Old),
            (_, _, DriverAgeBand.Recent, _) => (loc.Get("UI.Drivers.Badge.Recent"), DriverBadgeTone.Recent),
            _ => ((string?)null, DriverBadgeTone.None),
        };

        var candidateLines = candidates.Select(candidate => DescribeCandidateLine(candidate, loc, culture)).ToList();

        // An excluded row offers only Unignore. Any other row offers Ignore, after Install when
        // there is one.
        var actions = new List<DriverRowActionView>();
        if (excluded)
        {
            actions.Add(new(DriverRowAction.Unignore, loc.Get("UI.Drivers.Action.Unignore"), key));
        }
        else
        {
            // Only the first matching candidate becomes the row's Install button, so the order of
            // scan.Candidates decides which offer that is.
            if (candidates.Length > 0)
            {
                // The first offer is the row's button; the confirmation names it: versions,
                // size, and the signature that will gate it. The Candidates section under the grid
                // lists everything else found for the same devices.
                actions.Add(new(DriverRowAction.Install, loc.Get("UI.Drivers.Candidates.Install"), candidates[0].Id));
            }

            actions.Add(new(DriverRowAction.Ignore, loc.Get("UI.Drivers.Action.Ignore"), key));
        }

        // The note only speaks when no badge already explains the row. It appears only on old
        // drivers after a scan: "nothing newer" if a source searched this device, "not compared"
        // if none did.
        var note = excluded || candidates.Length > 0 || confirmedCurrent
            ? null
            : context.Scan is { } scan && entry.AgeBand == DriverAgeBand.Old
                ? loc.Get(scan.SearchedEntryKeys.Contains(key) ? "UI.Drivers.Row.NothingNewer" : "UI.Drivers.Row.NotCompared")
                : null;

        return new DriverRowView(
            key,
            entry.Name,
            entry.Vendor.Length > 0 ? entry.Vendor : loc.Get("UI.Drivers.VendorUnknown"),
            loc.Format("UI.Drivers.Detail", version, date),
            DescribeAge(entry.AgeMonths, loc),
            entry.AgeBand,
            entry.DeviceCount > 1 ? loc.Format("UI.Drivers.Count", entry.DeviceCount) : null,
            badge,
            tone,
            candidateLines,
            actions,
            note);
    }

    /// <summary>
    /// Months are whole numbers, and years come from integer division. Example: 23 gives "23
    /// months", 24 gives 2 years, and 35 still gives 2 years. Zero and negative ages read as "now".
    /// </summary>
    public static string DescribeAge(int? months, LocalizationService loc) => months switch
    {
        null => loc.Get("UI.Drivers.Age.Unknown"),
        < 1 => loc.Get("UI.Drivers.Age.Now"),
        1 => loc.Get("UI.Drivers.Age.OneMonth"),
        < MonthsShownUntil => loc.Format("UI.Drivers.Age.Months", months.Value),
        _ => loc.Format("UI.Drivers.Age.Years", months.Value / 12),
    };

    /// <summary>
    /// A source's name as put to the user: "Your Windows drivers" never said where work
    /// found a thing, and a "New for your GPU" card with no vendor named is a card nobody
    /// installs from. One mapping, so the summary count, each source's line and each card all
    /// agree on the name.
    /// </summary>
    public static string SourceName(CandidateSource source, LocalizationService loc) => source switch
    {
        CandidateSource.WindowsUpdate => loc.Get("UI.Drivers.Source.WindowsUpdate"),
        CandidateSource.Nvidia => loc.Get("UI.Drivers.Source.Nvidia"),
        CandidateSource.Amd => loc.Get("UI.Drivers.Source.Amd"),
        CandidateSource.Catalog => loc.Get("UI.Drivers.Source.Catalog"),
        _ => loc.Get("UI.Drivers.Source.Winget"),
    };

    /// <summary>
    /// A candidate as one line, for an aftercare device's list: its vendor, release and
    /// size have the same worth offline, so the scan-time fields are enough — nothing is
    /// re-derived from the downloaded file.
    /// </summary>
    public static string DescribeCandidateLine(UpdateCandidate candidate, LocalizationService loc, CultureInfo culture)
    {
        var meta = CandidateMeta(candidate, loc, culture, withVendor: false);
        // The title stands alone when there is no metadata.
        return meta.Length == 0 ? candidate.Title : candidate.Title + " — " + meta;
    }

    private static string CandidateMeta(UpdateCandidate candidate, LocalizationService loc, CultureInfo culture, bool withVendor)
    {
        var parts = new List<string>();
        // The vendor is added only when it is non-empty and differs, ignoring case, from the
        // source's display name. That keeps the source from being named twice on one line.
        if (withVendor && candidate.Vendor.Length > 0 && !candidate.Vendor.Equals(SourceName(candidate.Source, loc), System.StringComparison.OrdinalIgnoreCase))
        {
            // The source's own name (winget's publisher, a catalog vendor) where it says
            // something the source name did not already.
            parts.Add(candidate.Vendor);
        }

        if (candidate.ReleaseDate is { } date)
        {
            parts.Add(date.ToString("d", culture));
        }

        if (candidate.SizeBytes > 0)
        {
            // Binary megabytes with at most one decimal. Example: 157286400 bytes gives "150", and
            // 1572864 gives "1.5". A size of zero or less means the source gave none, so no size
            // part is shown.
            parts.Add(loc.Format("UI.Drivers.Offer.Size", (candidate.SizeBytes / 1048576.0).ToString("0.#", culture)));
        }

        if (candidate.RebootLikely)
        {
            // "After a restart" is a promise about the machine; "likely" is the honest word a
            // source that could not say shipped. The modal repeats the uncertainty.
            parts.Add(loc.Get("UI.Drivers.Candidate.Reboot"));
        }

        // The source name is always the last part, so a line is never empty.
        // DescribeCandidateLine's empty-meta branch therefore cannot be reached through this
        // method.
        parts.Add(SourceName(candidate.Source, loc));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Which provider would install a candidate and what its signature must carry. Shown before
    /// the licence: foreknowledge is what lets the user refuse a 900 MB download.
    /// </summary>
    public static CandidateView DescribeCandidate(UpdateCandidate candidate, LocalizationService loc, CultureInfo culture)
    {
        System.ArgumentNullException.ThrowIfNull(candidate);

        // A versions line is shown only when the available version parses as dotted. With no
        // installed version it reads as a new driver rather than an upgrade from blank.
        string? versions = DottedVersion.TryParse(candidate.AvailableVersion, out _)
            ? string.IsNullOrWhiteSpace(candidate.InstalledVersion)
                ? loc.Format("UI.Drivers.Candidate.VersionsNew", candidate.AvailableVersion)
                : loc.Format("UI.Drivers.Candidate.Versions", candidate.InstalledVersion, candidate.AvailableVersion)
            : null;

        // Interactive winget packages are named after their own vendor, as if they came from the
        // vendor, since they open a vendor installer. Every other winget package is described as a
        // plain winget install.
        var mode = candidate.Source switch
        {
            CandidateSource.WindowsUpdate => loc.Get("UI.Drivers.Candidate.Mode.WindowsUpdate"),
            CandidateSource.Catalog => loc.Get("UI.Drivers.Candidate.Mode.Catalog"),
            CandidateSource.Winget when WingetDriverPackages.IsInteractive(candidate.PackageId) => loc.Format("UI.Drivers.Candidate.Mode.Vendor", candidate.Vendor),
            CandidateSource.Winget => loc.Get("UI.Drivers.Candidate.Mode.Winget"),
            _ => loc.Format("UI.Drivers.Candidate.Mode.Vendor", SourceName(candidate.Source, loc)),
        };

        return new CandidateView(candidate.Id, candidate.Title, versions, CandidateMeta(candidate, loc, culture, withVendor: true), mode);
    }

    /// <summary>
    /// The candidates to put in front of a user: none whose every covered device is excluded —
    /// the per-row button and "Install available drivers" read this one list, never their own
    /// copies. A confirmation's count is the list's count of the same pick.
    /// </summary>
    public static IReadOnlyList<UpdateCandidate> VisibleCandidates(UpdateScan? scan, IReadOnlySet<string> excluded)
    {
        // "All of its devices excluded" is the shared rule of both drivers lists: a candidate
        // that also covers a still-offered device is shown under both.
        return scan is null
            ? System.Array.Empty<UpdateCandidate>()
            : scan.Candidates
                .Where(candidate => candidate.CoveredEntryKeys.Count == 0 || !candidate.CoveredEntryKeys.All(excluded.Contains))
                .ToArray();
    }

    public static DriverScanView DescribeScan(UpdateScan? scan, IReadOnlySet<string> excluded, bool searching, LocalizationService loc, CultureInfo culture)
    {
        System.ArgumentNullException.ThrowIfNull(excluded);
        System.ArgumentNullException.ThrowIfNull(loc);
        System.ArgumentNullException.ThrowIfNull(culture);

        // Searching wins over any previous scan, so stale results are never shown beside the
        // searching message.
        if (searching)
        {
            return new DriverScanView(loc.Get("UI.Drivers.Updates.Searching"), System.Array.Empty<SourceLineView>(), System.Array.Empty<CandidateView>(), string.Empty);
        }

        if (scan is null)
        {
            return new DriverScanView(loc.Get("UI.Drivers.Updates.Idle"), System.Array.Empty<SourceLineView>(), System.Array.Empty<CandidateView>(), string.Empty);
        }

        // Stored as UTC and shown in local time in the UI culture's short date-and-time pattern.
        var when = scan.ScannedAtUtc.ToLocalTime().ToString("g", culture);
        var visible = VisibleCandidates(scan, excluded);
        var lines = new List<SourceLineView>();
        foreach (var report in scan.Reports)
        {
            var name = SourceName(report.Source, loc);
            var line = report.Status switch
            {
                SourceStatus.Failed => loc.Format("UI.Drivers.Scan.Source.Failed", name, string.IsNullOrWhiteSpace(report.Error) ? loc.Get("UI.Drivers.Updates.UnknownError") : report.Error),
                SourceStatus.Cancelled => loc.Format("UI.Drivers.Scan.Source.Cancelled", name),
                SourceStatus.NotApplicable => loc.Format("UI.Drivers.Scan.Source.NotApplicable", name),
                _ when report.Candidates > 0 => loc.Format("UI.Drivers.Scan.Source.Found", name, report.Candidates),
                _ when report.ConfirmedUpToDate > 0 => loc.Format("UI.Drivers.Scan.Source.NoneConfirmed", name, report.ConfirmedUpToDate),
                _ => loc.Format("UI.Drivers.Scan.Source.None", name),
            };
            // The flag marks failed and cancelled sources so they can be styled apart. "Not
            // applicable" and "none found" are not failures.
            lines.Add(new(line, report.Status is SourceStatus.Failed or SourceStatus.Cancelled));
        }

        // Needs at least one report because All over an empty list is true. A scan with no reports
        // then reads as "nothing found" rather than "every source failed".
        var everythingFailed = scan.Reports.Count > 0 && scan.Reports.All(report => report.Status is SourceStatus.Failed or SourceStatus.Cancelled);
        var summary = everythingFailed
            ? loc.Format("UI.Drivers.Updates.Failed", loc.Get("UI.Drivers.Scan.AllSourcesFailed"))
            : visible.Count == 0
                ? loc.Format("UI.Drivers.Scan.None", when)
                : loc.Format("UI.Drivers.Scan.Found", visible.Count, when);

        return new DriverScanView(summary, lines, visible.Select(candidate => DescribeCandidate(candidate, loc, culture)).ToArray(), loc.Get("UI.Drivers.Candidates.NotCovered"));
    }

    public static string DescribePhase(DriverInstallProgress progress, LocalizationService loc)
    {
        System.ArgumentNullException.ThrowIfNull(progress);

        var phase = loc.Get(progress.Phase switch
        {
            DriverInstallPhase.Checking => "UI.Drivers.Phase.Checking",
            DriverInstallPhase.RestorePoint => "UI.Drivers.Phase.RestorePoint",
            DriverInstallPhase.Downloading => "UI.Drivers.Phase.Downloading",
            DriverInstallPhase.Verifying => "UI.Drivers.Phase.Verifying",
            DriverInstallPhase.Installing => "UI.Drivers.Phase.Installing",
            _ => "UI.Drivers.Phase.CheckingResult",
        });

        // The percent only rides along with a phase that has a meter: the objective rule puts
        // "85%" next to "checking the conditions", which says nothing anyone can act on.
        var measurable = progress.Phase is DriverInstallPhase.Downloading or DriverInstallPhase.Installing;
        // A zero percent is left out, so a meter phase reads as the bare phase until progress is
        // first reported.
        return measurable && progress.Percent > 0 ? loc.Format("UI.Drivers.Phase.Percent", phase, progress.Percent) : phase;
    }

    /// <summary>
    /// A refusal or failure code and its detail, in prose. Codes the running build does not
    /// know show their own words over the top of the generic sentence: a box on a newer build
    /// still gets the engine's explanation.
    /// </summary>
    public static string DescribeReason(string? code, string? detail, LocalizationService loc)
    {
        // Codes are matched ordinally and case-sensitively. An unknown code or different casing
        // falls through to the engine's own words below.
        if (!string.IsNullOrWhiteSpace(code) && ReasonKeys.TryGetValue(code, out var key))
        {
            // The under-space reason names what it had against what the installer needed: the
            // user was told only that there was not enough space and left to guess how much
            // would have fixed it.
            if (code == "disk-space" && TryParseDiskSpace(detail, out var freeMb, out var neededMb))
            {
                // Megabytes are rounded to whole numbers for both figures.
                return loc.Format("UI.Drivers.Reason.DiskSpaceDetail", freeMb.ToString("0", CultureInfo.CurrentCulture), neededMb.ToString("0", CultureInfo.CurrentCulture));
            }

            // winget reports a failed installer by its code (`1603`, `0x80070005`…): the code
            // is the whole news it had, and every other reason's detail is an English sentence
            // nobody asked to see.
            if (code == "winget-installer-failed" && !string.IsNullOrWhiteSpace(detail))
            {
                // Only this reason shows its raw detail, the installer's exit code. The other
                // reasons show only their localized sentence.
                return loc.Format("UI.Drivers.Reason.WingetInstallerFailedDetail", detail);
            }

            // Known codes ignore their detail outside the two cases above.
            return loc.Get(key);
        }

        // Unknown code with detail reads as "code (detail)". Detail alone is shown as is. If both
        // are blank, the generic unknown-error sentence is used.
        var words = !string.IsNullOrWhiteSpace(code)
            ? code + (string.IsNullOrWhiteSpace(detail) ? string.Empty : $" ({detail})")
            : detail ?? string.Empty;
        // A blank result is never returned, so the view always has text.
        return string.IsNullOrWhiteSpace(words) ? loc.Get("UI.Drivers.Updates.UnknownError") : words;
    }

    /// <summary>The engine's "free/needed" byte counts, in megabytes.</summary>
    private static bool TryParseDiskSpace(string? detail, out double freeMb, out double neededMb)
    {
        freeMb = neededMb = 0;
        // The engine's detail is the free and needed byte counts, "free/needed". NumberStyles.None
        // rejects signs, spaces and group separators, so anything else returns false and the
        // caller falls back to the plain disk-space sentence. Example: "524288000/1073741824"
        // gives 500 and 1024.
        var parts = (detail ?? string.Empty).Split('/');
        if (parts.Length != 2
            || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var free)
            || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var needed))
        {
            return false;
        }

        freeMb = free / 1048576.0;
        neededMb = needed / 1048576.0;
        return true;
    }

    /// <summary>
    /// Statuses other than Created and Skipped return null, so the result carries no restore-point
    /// line at all. A missing name still yields the Created sentence with an empty name.
    /// </summary>
    public static string? DescribeRestorePoint(RestorePointOutcome outcome, LocalizationService loc) => outcome.Status switch
    {
        // The name the user can find in Windows' own restore list: where their button would be.
        // Nothing else in the app has a door back out of a bad install offline.
        RestorePointStatus.Created => loc.Format("UI.Drivers.Result.RestorePoint.Created", outcome.Name ?? string.Empty),
        RestorePointStatus.Skipped => loc.Get("UI.Drivers.Result.RestorePoint.Skipped"),
        _ => null,
    };

    public static OperationResultView DescribeResult(DriverInstallResult result, string deviceName, LocalizationService loc)
    {
        System.ArgumentNullException.ThrowIfNull(result);

        // Computed up front because every status arm carries the restore-point line.
        var restore = DescribeRestorePoint(result.RestorePoint, loc);
        var reason = DescribeReason(result.ReasonCode, result.Detail, loc);

        // Download, verification, launch-refused and launch-failed arms add "nothing installed" as
        // the second line. The other arms leave it empty.
        return result.Status switch
        {
            DriverInstallStatus.Succeeded => new(
                string.IsNullOrWhiteSpace(result.ToVersion)
                    ? loc.Get("UI.Drivers.Result.SucceededNoVersion")
                    : loc.Format("UI.Drivers.Result.Succeeded", deviceName, result.ToVersion),
                null, restore, OperationTone.Success),
            DriverInstallStatus.SucceededRebootRequired => new(loc.Get("UI.Drivers.Result.SucceededReboot"), null, restore, OperationTone.Warning),
            DriverInstallStatus.Cancelled => new(loc.Get("UI.Drivers.Result.Cancelled"), null, restore, OperationTone.Neutral),
            DriverInstallStatus.IncompleteRebootRequired =>
                new(loc.Format("UI.Drivers.Result.Incomplete", result.ToVersion ?? result.FromVersion ?? "?"), null, restore, OperationTone.Warning),
            DriverInstallStatus.Refused => new(loc.Format("UI.Drivers.Result.Refused", reason), null, restore, OperationTone.Warning),
            DriverInstallStatus.SourceFailed => new(loc.Format("UI.Drivers.Result.SourceFailed", reason), null, restore, OperationTone.Error),
            DriverInstallStatus.DownloadFailed => new(loc.Format("UI.Drivers.Result.DownloadFailed", reason), loc.Get("UI.Drivers.Result.NothingInstalled"), restore, OperationTone.Error),
            DriverInstallStatus.VerificationFailed => new(loc.Format("UI.Drivers.Result.VerificationFailed", reason), loc.Get("UI.Drivers.Result.NothingInstalled"), restore, OperationTone.Error),
            DriverInstallStatus.LaunchRefused => new(loc.Get("UI.Drivers.Result.LaunchRefused"), loc.Get("UI.Drivers.Result.NothingInstalled"), restore, OperationTone.Warning),
            DriverInstallStatus.LaunchFailed => new(loc.Format("UI.Drivers.Result.LaunchFailed", reason), loc.Get("UI.Drivers.Result.NothingInstalled"), restore, OperationTone.Error),
            _ => new(loc.Format("UI.Drivers.Result.Failed", reason), null, restore, OperationTone.Error),
        };
    }

    /// <summary>A candidate's size in megabytes for the confirmation, where the source gave one.</summary>
    private static string SizeInMegabytes(long sizeBytes, CultureInfo culture) =>
        sizeBytes <= 0 ? "?" : (sizeBytes / 1048576.0).ToString("0", culture);

    /// <summary>
    /// Only the localization service is checked. A null version becomes an empty string in the
    /// title.
    /// </summary>
    public static ConfirmationView DescribeVendorConfirmation(string deviceName, string version, long sizeBytes, LocalizationService loc, CultureInfo culture)
    {
        System.ArgumentNullException.ThrowIfNull(loc);

        return new ConfirmationView(
            loc.Format("UI.Drivers.Confirm.TitleVendor", deviceName, version ?? string.Empty),
            new[]
            {
                loc.Get("UI.Drivers.Confirm.Step.RestorePoint"),
                loc.Format("UI.Drivers.Confirm.Step.Download", SizeInMegabytes(sizeBytes, culture)),
                loc.Format("UI.Drivers.Confirm.Step.Verify", "NVIDIA Corporation"),
                loc.Get("UI.Drivers.Confirm.Step.Launch"),
                loc.Get("UI.Drivers.Confirm.Step.Result"),
            },
            loc.Get("UI.Drivers.Confirm.Warning"),
            loc.Get("UI.Drivers.Confirm.Install"),
            loc.Get("UI.Drivers.Confirm.Cancel"));
    }

    /// <summary>The confirmation of the scan's own candidate: which provider, versions, size, signature.</summary>
    public static ConfirmationView DescribeCandidateConfirmation(IReadOnlyList<UpdateCandidate> candidates, LocalizationService loc, CultureInfo culture)
    {
        // Both inputs are required. An empty list still builds a confirmation, with a single-item
        // title.
        System.ArgumentNullException.ThrowIfNull(candidates);
        System.ArgumentNullException.ThrowIfNull(loc);

        // A restore point per item, the order the engine will actually run in: the
        // confirmation repeats the promise the engine keeps, never one it does not.
        var batch = candidates.Count > 1;
        // The restore-point step is always first. The batch wording is used from two candidates
        // up.
        var steps = new List<string> { loc.Get(batch ? "UI.Drivers.Confirm.Step.RestorePointBatch" : "UI.Drivers.Confirm.Step.RestorePoint") };
        // The engine's order: the promise the user accepts is the one that is
        // kept.
        var ordered = BatchInstallCoordinator.InOrder(candidates);

        // Named by where each will come from.
        foreach (var provider in ordered
            .Where(candidate => candidate.Source is not (CandidateSource.Nvidia or CandidateSource.Amd))
            .Select(candidate => candidate.Source switch
            {
                CandidateSource.WindowsUpdate => "UI.Drivers.Confirm.Step.WindowsUpdate",
                CandidateSource.Catalog => "UI.Drivers.Confirm.Step.Catalog",
                _ => WingetDriverPackages.IsInteractive(candidate.PackageId) ? "UI.Drivers.Confirm.Step.WingetInteractive" : "UI.Drivers.Confirm.Step.Winget",
            })
            .Distinct())
        {
            steps.Add(loc.Get(provider));
        }

        // Kept in engine order so the vendor steps follow the same sequence as the run.
        var vendor = ordered.Where(candidate => candidate.Source is CandidateSource.Nvidia or CandidateSource.Amd).ToArray();
        if (vendor.Length > 0)
        {
            // Vendor package sizes are summed into one download figure. A sum of zero shows "?".
            steps.Add(loc.Format("UI.Drivers.Confirm.Step.Download", SizeInMegabytes(vendor.Sum(candidate => candidate.SizeBytes), culture)));
            // The indexer throws for a source missing from RequiredPublishers. Only the two vendor
            // sources filtered above reach it, and both are mapped. A new vendor source must be
            // added there too. Distinct shows each publisher once, however many of its packages
            // are queued.
            steps.Add(loc.Format("UI.Drivers.Confirm.Step.Verify", string.Join(" ; ", vendor.Select(candidate => RequiredPublishers[candidate.Source]).Distinct())));
            steps.Add(loc.Get("UI.Drivers.Confirm.Step.Launch"));
        }

        if (batch)
        {
            // The batch-order step appears only when more than one driver is queued.
            steps.Add(loc.Get("UI.Drivers.Confirm.Step.BatchOrder"));
        }

        // The reboot and result steps always close the list, whatever the providers.
        steps.Add(loc.Get("UI.Drivers.Confirm.Step.Reboot"));
        steps.Add(loc.Get("UI.Drivers.Confirm.Step.Result"));

        // Named whenever a vendor window may open: the confirmation is the ONLY warning —
        // the coordinator runs with a window out of sight it takes away, and promising one
        // would be no warning at all ("keep the machine in reach" next to Hide).
        var warning = loc.Get("UI.Drivers.Confirm.Warning");
        // Checked on the full input rather than the ordered list. Either gives the same answer,
        // since ordering keeps the same items.
        if (candidates.Any(candidate => candidate.Source is CandidateSource.Nvidia or CandidateSource.Amd
            || (candidate.Source == CandidateSource.Winget && WingetDriverPackages.IsInteractive(candidate.PackageId))))
        {
            warning += " " + loc.Get("UI.Drivers.Confirm.WarningVendorWindow");
        }

        return new ConfirmationView(
            batch
                ? loc.Format("UI.Drivers.Confirm.TitleBatch", candidates.Count)
                : loc.Format("UI.Drivers.Confirm.TitleCandidate", candidates.Count == 1 ? candidates[0].Title : string.Empty),
            steps,
            warning,
            loc.Get(batch ? "UI.Drivers.Candidates.InstallAllConfirm" : "UI.Drivers.Confirm.Install"),
            loc.Get("UI.Drivers.Confirm.Cancel"),
            ordered.Select(candidate => DescribeCandidateLine(candidate, loc, culture)).ToArray());
    }

    /// <summary>One line per step — the modal names the driver being worked on.</summary>
    public static string DescribeBatchProgress(BatchProgress progress, LocalizationService loc)
    {
        System.ArgumentNullException.ThrowIfNull(progress);
        System.ArgumentNullException.ThrowIfNull(loc);

        // Index is zero-based and shown one-based. Example: Index 1 of Total 3 reads "2 of 3".
        return loc.Format("UI.Drivers.Batch.Progress", progress.Index + 1, progress.Total, progress.Candidate.Title) + " — " + DescribePhase(progress.Step, loc);
    }

    /// <summary>
    /// Every item's line, in the order they ran: the Result modal is the install's
    /// report, and "2 of 3" with nothing else names nothing the user can act on.
    /// </summary>
    public static BatchResultView DescribeBatchResult(BatchResult result, LocalizationService loc)
    {
        System.ArgumentNullException.ThrowIfNull(result);
        System.ArgumentNullException.ThrowIfNull(loc);

        var lines = new List<BatchLineView>();
        foreach (var item in result.Items)
        {
            // A null result means the batch stopped before this item, so it is shown as not
            // started, with neutral tone.
            if (item.Result is null)
            {
                lines.Add(new(loc.Format("UI.Drivers.Batch.NotStarted", item.Candidate.Title), OperationTone.Neutral));
                continue;
            }

            if (item.Result.Status == DriverInstallStatus.Succeeded)
            {
                // Falls back to the version the scan offered when the install reported none.
                lines.Add(new(loc.Format("UI.Drivers.Batch.Item.Succeeded", item.Candidate.Title, item.Result.ToVersion ?? item.Candidate.AvailableVersion), OperationTone.Success));
                continue;
            }

            if (item.Result.Status == DriverInstallStatus.SucceededRebootRequired)
            {
                lines.Add(new(loc.Format("UI.Drivers.Batch.Item.SucceededReboot", item.Candidate.Title), OperationTone.Warning));
                continue;
            }

            // Other outcomes reuse the single-install sentence, prefixed with the item's title so
            // each line names its driver.
            var described = DescribeResult(item.Result, item.Candidate.Title, loc);
            lines.Add(new(item.Candidate.Title + " — " + described.Title, described.Tone));
        }

        // Items that ran, started or not finished.
        var installed = result.Items.Count - result.NotStarted;
        var title = loc.Format("UI.Drivers.Batch.Result.Title", result.Succeeded, result.Items.Count);

        // Success only when every item succeeded and there was at least one. Error only when
        // something ran and nothing succeeded. An empty batch or one where nothing started reads
        // as a warning.
        var tone = result.Succeeded == result.Items.Count && result.Items.Count > 0
            ? OperationTone.Success
            : result.Succeeded == 0 && installed > 0 ? OperationTone.Error : OperationTone.Warning;

        // Only a game or a cancellation gets a stop line. Other stops show none.
        var stop = result.Stop switch
        {
            BatchStop.GameRunning => loc.Get("UI.Drivers.Batch.Stop.GameRunning"),
            BatchStop.Cancelled => loc.Get("UI.Drivers.Batch.Stop.Cancelled"),
            _ => null,
        };

        return new(title, lines, DescribeRestorePoint(result.RestorePoint, loc), stop, tone);
    }

    /// <summary>
    /// What the rollback modal says, version for version: removing takes the vendor's
    /// driver out and puts Microsoft's generic one back; reinstalling the previous version
    /// replaces this one, which is a new restore point, new download and new signature check.
    /// </summary>
    public static ConfirmationView DescribeRollbackConfirmation(RollbackOption option, string deviceName, LocalizationService loc, CultureInfo culture)
    {
        // The option is required. Device name and version may be blank.
        System.ArgumentNullException.ThrowIfNull(option);

        // Removal has just two steps: no download or signature check, because nothing is fetched.
        if (option.Method == RollbackMethod.RemoveCurrent)
        {
            return new ConfirmationView(
                loc.Format("UI.Drivers.Confirm.TitleRemove", deviceName),
                new[] { loc.Get("UI.Drivers.Confirm.Step.Remove"), loc.Get("UI.Drivers.Confirm.Step.Result") },
                loc.Get("UI.Drivers.Confirm.Warning"),
                loc.Get("UI.Drivers.Confirm.Remove"),
                loc.Get("UI.Drivers.Confirm.Cancel"));
        }

        // The reinstall reuses the vendor download steps with size zero, so the download step
        // shows "?". Only the title is replaced, through the record's with-expression.
        var reinstall = DescribeVendorConfirmation(deviceName, option.Version!, 0, loc, culture);
        return reinstall with { Title = loc.Format("UI.Drivers.Confirm.TitleReinstall", deviceName, option.Version ?? string.Empty) };
    }

    public static DriverHistoryRowView DescribeHistoryEntry(DriverHistoryEntry entry, LocalizationService loc, CultureInfo culture)
    {
        System.ArgumentNullException.ThrowIfNull(entry);

        // Any kind not listed, including future ones, is labelled as a rollback.
        var kind = loc.Get(entry.Kind switch
        {
            DriverOperationKind.WindowsUpdate => "UI.Drivers.History.Kind.WindowsUpdate",
            DriverOperationKind.Nvidia => "UI.Drivers.History.Kind.Nvidia",
            DriverOperationKind.Amd => "UI.Drivers.History.Kind.Amd",
            DriverOperationKind.Catalog => "UI.Drivers.History.Kind.Catalog",
            DriverOperationKind.Winget => "UI.Drivers.History.Kind.Winget",
            _ => "UI.Drivers.History.Kind.Rollback",
        });
        // Shown when either side is known, with "?" for the missing side. Example: only a target
        // of 1.2 reads "? → 1.2" in the template's form.
        var versions = !string.IsNullOrWhiteSpace(entry.FromVersion) || !string.IsNullOrWhiteSpace(entry.ToVersion)
            ? " : " + loc.Format("UI.Drivers.History.Versions", entry.FromVersion ?? "?", entry.ToVersion ?? "?")
            : string.Empty;
        // Any outcome not listed falls to Failed with error tone.
        var (outcomeKey, tone) = entry.Outcome switch
        {
            DriverOperationOutcome.Succeeded => ("UI.Drivers.History.Outcome.Succeeded", OperationTone.Success),
            DriverOperationOutcome.SucceededRebootRequired => ("UI.Drivers.History.Outcome.SucceededReboot", OperationTone.Warning),
            DriverOperationOutcome.Cancelled => ("UI.Drivers.History.Outcome.Cancelled", OperationTone.Neutral),
            DriverOperationOutcome.Incomplete => ("UI.Drivers.History.Outcome.Incomplete", OperationTone.Warning),
            DriverOperationOutcome.Refused => ("UI.Drivers.History.Outcome.Refused", OperationTone.Warning),
            _ => ("UI.Drivers.History.Outcome.Failed", OperationTone.Error),
        };
        // Statuses other than these three show no restore-point line.
        var restore = entry.RestorePoint switch
        {
            RestorePointStatus.Created => loc.Get("UI.Drivers.History.RestorePoint.Created"),
            RestorePointStatus.Failed => loc.Get("UI.Drivers.History.RestorePoint.NotCreated"),
            RestorePointStatus.Skipped => loc.Get("UI.Drivers.History.RestorePoint.Skipped"),
            _ => null,
        };

        return new DriverHistoryRowView(
            entry.Id,
            entry.StartedUtc.ToLocalTime().ToString("g", culture) + " — " + kind,
            entry.DeviceName + versions,
            loc.Get(outcomeKey),
            restore,
            entry.RolledBackById is null ? null : loc.Get("UI.Drivers.History.RolledBack"),
            tone);
    }

    public static RollbackView DescribeRollback(RollbackPlan plan, LocalizationService loc)
    {
        System.ArgumentNullException.ThrowIfNull(plan);

        // With no options, the view carries only the plan's reason. A null reason becomes the
        // generic unknown-error sentence.
        if (plan.Options.Count == 0)
        {
            return new RollbackView(System.Array.Empty<RollbackOptionView>(), DescribeReason(plan.NotPossibleReason, null, loc));
        }

        // Each option keeps the value its action needs: the published name for removal, the
        // version for reinstall, the restore point name otherwise.
        return new RollbackView(plan.Options.Select(option => option.Method switch
        {
            RollbackMethod.RemoveCurrent => new RollbackOptionView(option.Method, loc.Get("UI.Drivers.History.Option.Remove"), option.PublishedName),
            RollbackMethod.Reinstall => new RollbackOptionView(option.Method, loc.Format("UI.Drivers.History.Option.Reinstall", option.Version ?? "?"), option.Version),
            _ => new RollbackOptionView(option.Method, loc.Format("UI.Drivers.History.Option.SystemRestore", option.RestorePointName ?? string.Empty), option.RestorePointName),
        }).ToArray(), null);
    }
}
