/*
 * Keeps one profile per game in a JSON file and runs at most one game session at a time. Start
 * ends any earlier session, builds a Session from the stored profile and, unless automation is
 * off, applies the profile's choices: game priority, fan boost and hardware tuning. SetAutomation,
 * SetActiveProfile and SuspendTuningForUpdate later turn those choices on or off. End undoes them
 * and stores a report built from the runtime's latest snapshot and its monitoring samples. Every
 * public method locks _sync before touching _session or _lastReport. The IPC handler maps three
 * command strings onto these methods.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Sentinel.Core.Ipc;
using Sentinel.Core.Licensing;
using Sentinel.Core.Processes;
using Sentinel.Core.Runtime;

namespace Sentinel.Core.GameMode;

/// <summary>Each game's profile, by executable name (GameMode/game-profiles.json); an unknown game gets every choice on.</summary>
public sealed class GameModeGameProfileStore(string path)
{
    /// <summary>
    /// Used as given, so a relative path resolves against the current directory on each read and
    /// write.
    /// </summary>
    public string Path { get; } = path;

    /// <summary>
    /// Reads the whole file on every call; a missing file, invalid JSON or an unknown key all yield
    /// a new profile with its default values.
    /// </summary>
    public GameModeGameProfile Get(string executableName) => Load().GetValueOrDefault(Key(executableName)) ?? new();

    public void Save(string executableName, GameModeGameProfile profile)
    {
        // Read-modify-write of the whole map; if the file held invalid JSON, Load gives an empty
        // map, so the written file then holds only this entry.
        var profiles = Load();
        profiles[Key(executableName)] = profile;
        // GetFullPath comes first because a bare file name has an empty directory part, and
        // CreateDirectory rejects an empty string.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        File.WriteAllText(Path, JsonSerializer.Serialize(profiles));
    }

    private Dictionary<string, GameModeGameProfile> Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null and becomes an empty map;
            // only JsonException is caught, so I/O errors reach the caller.
            return File.Exists(Path) ? JsonSerializer.Deserialize<Dictionary<string, GameModeGameProfile>>(File.ReadAllText(Path)) ?? [] : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Trims and lowercases the name, so " Game.EXE " and "game.exe" share the key "game.exe".
    /// </summary>
    private static string Key(string executableName) => executableName.Trim().ToLowerInvariant();
}

/// <summary>
/// The first two flags always overwrite the profile; a null fan or tuning flag keeps the profile's
/// current value.
/// </summary>
public sealed record GameModeProfileUpdate(bool OptimizeGamePriority, bool TrackHeavyBackgroundProcesses, bool? ApplyFanBoost, bool? ApplyHardwareTuning);

/// <summary>
/// Runs the session of the game the user session reports: raises the game's priority, lists the
/// heavy background processes, starts the fan boost and applies the GameBoost tuning, each as the
/// game's profile says and the licence allows, and undoes them all when the game ends. With
/// automatic game mode off, a game is only watched.
/// </summary>
public sealed class GameModeSessionManager(
    SentinelRuntimeCoordinator runtime,
    GameBoostTuningSessionEngine tuning,
    GameModeGameProfileStore profiles,
    FanGameBoostService? fans,
    Func<SentinelFeature, bool> isLicensed)
{
    /// <summary>
    /// Passed to both tuning.Apply and tuning.Restore, so the restore targets the settings applied
    /// under this owner.
    /// </summary>
    public const string TuningOwner = "game-session";
    private const double HeavyCpuPercent = 10;
    /// <summary>
    /// The L suffix keeps the product in long; 2 * 1024 * 1024 * 1024 = 2,147,483,648 does not fit
    /// in an int.
    /// </summary>
    private const long HeavyWorkingSetBytes = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// 20 MiB per second, 20,971,520 bytes, stored as a double for comparison with the disk rate.
    /// </summary>
    private const double HeavyDiskBytesPerSecond = 20 * 1024 * 1024;
    /// <summary>
    /// Caps the heavy-process list in each metrics snapshot at ten entries.
    /// </summary>
    private const int HeavyProcessesListed = 10;

    /// <summary>
    /// Guards _session and _lastReport; the helpers named *Locked expect the caller to hold it
    /// already.
    /// </summary>
    private readonly object _sync = new();
    private Session? _session;
    /// <summary>
    /// Survives the end of its session and is included in every status until another session ends.
    /// </summary>
    private GameModeSessionReport? _lastReport;

    /// <summary>True while a watched game runs with its priority raised.</summary>
    public bool SystemOptimizationApplied
    {
        get
        {
            // True only when a session exists, automation has not suspended it and the last
            // priority change left Optimized set.
            lock (_sync) return _session is { Suspended: false, Priority.Optimized: true };
        }
    }

    /// <summary>Starts the session of a newly reported game; the same game again changes nothing.</summary>
    public GameModeSessionStatus Start(DetectedGameSessionResult game, bool automationEnabled, bool autoActivatedGameMode)
    {
        ArgumentNullException.ThrowIfNull(game);
        // The executable name is the profile key, and OpenGame uses it to check that the process
        // id still names the game.
        var executable = game.ExecutableName ?? throw new ArgumentException("Un jeu doit nommer son exécutable.", nameof(game));
        lock (_sync)
        {
            // Same game means an equal ProcessId (two nulls count as equal) and the same
            // executable ignoring case; the status is returned unchanged and the new automation
            // flags are ignored.
            if (_session is { } running && running.Game.ProcessId == game.ProcessId
                && string.Equals(running.Game.ExecutableName, executable, StringComparison.OrdinalIgnoreCase))
            {
                return StatusLocked();
            }

            // A different game first ends the running session, restoring its changes and storing
            // its report in _lastReport.
            EndLocked();
            var session = new Session(game, profiles.Get(executable), DateTime.UtcNow)
            {
                Suspended = !automationEnabled,
                AutoActivated = autoActivatedGameMode
            };
            // Records the current priority even when the session is suspended; a missing or reused
            // process id leaves ActivePriority null.
            using (var process = OpenGame(session))
            {
                session.Priority = new GameModePriorityStatus { ActivePriority = process is null ? null : PriorityOf(process) };
            }

            _session = session;
            // A suspended session is only watched: nothing is applied until SetAutomation(true).
            if (!session.Suspended) ApplyLocked(session);
            return StatusLocked();
        }
    }

    /// <summary>Undoes what the session applied and keeps its report; null when no game ran.</summary>
    public GameModeSessionReport? End()
    {
        lock (_sync) return EndLocked();
    }

    /// <summary>Automatic game mode turned on applies the running game's profile; turned off, undoes it.</summary>
    public GameModeSessionStatus SetAutomation(bool enabled, bool autoActivatedGameMode)
    {
        lock (_sync)
        {
            // Acts only when the state flips: Suspended equal to enabled means the session is in
            // the opposite state. A call that matches the current state changes nothing, not even
            // AutoActivated.
            if (_session is { } session && session.Suspended == enabled)
            {
                session.Suspended = !enabled;
                session.AutoActivated = autoActivatedGameMode;
                // Turning automation off undoes priority, fans and tuning, but the session stays
                // so metrics and the report still cover the game.
                if (enabled) ApplyLocked(session);
                else RestoreLocked(session);
            }

            return StatusLocked();
        }
    }

    /// <summary>Changes the running game's profile, keeps it for the game's next sessions and applies it; null without a game.</summary>
    public GameModeSessionStatus? SetActiveProfile(GameModeProfileUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);
        lock (_sync)
        {
            // No running game gives null; the IPC handler turns this into a no_active_session
            // failure.
            if (_session is not { } session) return null;
            session.Profile = session.Profile with
            {
                OptimizeGamePriority = update.OptimizeGamePriority,
                TrackHeavyBackgroundProcesses = update.TrackHeavyBackgroundProcesses,
                ApplyFanBoost = update.ApplyFanBoost ?? session.Profile.ApplyFanBoost,
                ApplyHardwareTuning = update.ApplyHardwareTuning ?? session.Profile.ApplyHardwareTuning
            };
            // Saved even while the session is suspended; Start has already rejected a null
            // executable name.
            profiles.Save(session.Game.ExecutableName!, session.Profile);
            // ApplyLocked compares the new profile with what is in place, so only the changed
            // choices act.
            if (!session.Suspended) ApplyLocked(session);
            return StatusLocked();
        }
    }

    /// <summary>
    /// Restores the hardware tuning before an update installs: the running session's (not applied
    /// again until the game ends) or one an earlier session left in the journal.
    /// </summary>
    public GameModeSessionStatus SuspendTuningForUpdate()
    {
        lock (_sync)
        {
            if (_session is { } session)
            {
                // Stays set for the rest of this session, so ApplyLocked will not reapply tuning
                // even if the profile changes; a new session starts without it.
                session.TuningSuspendedForUpdate = true;
                if (session.TuningHeld) RestoreTuning(session);
            }
            else if (tuning.HasPendingState
                && tuning.RecoverPendingState().Status == GameBoostTuningRecoveryStatus.Recovered
                && _lastReport is { Tuning.Restored: false } report)
            {
                // Reached only when a journal entry is pending and its recovery succeeds; the last
                // report then records the restore it had missed.
                _lastReport = report with { Tuning = report.Tuning with { RestoreAttempted = true, Restored = true } };
            }

            return StatusLocked();
        }
    }

    public GameModeSessionStatus GetStatus()
    {
        lock (_sync) return StatusLocked();
    }

    /// <summary>
    /// Without a session, a pending tuning journal is shown as requested and applied, with the
    /// journal path, so clients see a restore still owed.
    /// </summary>
    private GameModeSessionStatus StatusLocked()
    {
        var snapshot = tuning.Profiles.GetGameBoostProfile()?.Gpu;
        if (_session is not { } session)
        {
            return new GameModeSessionStatus
            {
                Tuning = tuning.HasPendingState
                    ? new GameModeTuningStatus { Requested = true, Applied = true, Provider = tuning.Provider.Name, Reason = "Un réglage matériel attend sa restauration : " + tuning.Journal.Path }
                    : new GameModeTuningStatus(),
                GpuTuningSnapshot = snapshot,
                LastReport = _lastReport
            };
        }

        // Current is recomputed from the runtime's latest snapshot on each call.
        return new GameModeSessionStatus
        {
            Active = true,
            AutomationSuspended = session.Suspended,
            AutoActivatedGameMode = session.AutoActivated,
            ProcessId = session.Game.ProcessId,
            ExecutableName = session.Game.ExecutableName,
            DisplayName = session.Game.DisplayName,
            StartedAtUtc = session.StartedAtUtc,
            Profile = session.Profile,
            GamePriority = session.Priority,
            FanBoostApplied = session.FanBoostApplied,
            Tuning = session.Tuning,
            Current = Metrics(session),
            GpuTuningSnapshot = snapshot,
            LastReport = _lastReport
        };
    }

    /// <summary>
    /// End metrics and the priority status are taken before RestoreLocked, so the report holds the
    /// priority both before and after the restore.
    /// </summary>
    private GameModeSessionReport? EndLocked()
    {
        if (_session is not { } session) return null;
        var endedAt = DateTime.UtcNow;
        var end = Metrics(session);
        var before = session.Priority;
        RestoreLocked(session);
        // Message joins the non-blank priority, fan and tuning reasons with spaces;
        // FanBoostAllowed and HardwareTuningAllowed copy the profile, not what was actually
        // applied.
        var report = new GameModeSessionReport
        {
            ExecutableName = session.Game.ExecutableName!,
            DisplayName = session.Game.DisplayName ?? session.Game.ExecutableName!,
            StartedAtUtc = session.StartedAtUtc,
            EndedAtUtc = endedAt,
            AutoActivatedGameMode = session.AutoActivated,
            FanBoostAllowed = session.Profile.ApplyFanBoost,
            HardwareTuningAllowed = session.Profile.ApplyHardwareTuning,
            GamePriorityBeforeRestore = before,
            GamePriorityAfterRestore = session.Priority,
            Tuning = session.Tuning,
            Telemetry = Telemetry(session, endedAt),
            End = end,
            Message = string.Join(" ", new[] { session.Priority.Reason, session.FanReason, session.Tuning.Reason }.Where(part => !string.IsNullOrWhiteSpace(part)))
        };
        _lastReport = report;
        // Cleared only after the report is stored, so a later Start compares against no session.
        _session = null;
        return report;
    }

    /// <summary>
    /// Turns each of the three features on when the profile wants it and it is off, and off in the
    /// opposite case, leaving it alone otherwise. A tuning attempt that did not apply leaves
    /// TuningHeld false, so the next call tries again unless the update suspension is set.
    /// </summary>
    private void ApplyLocked(Session session)
    {
        var profile = session.Profile;
        if (profile.OptimizeGamePriority && !session.Priority.Optimized) RaisePriority(session);
        else if (!profile.OptimizeGamePriority && session.Priority.Optimized) RestorePriority(session);

        if (profile.ApplyFanBoost && !session.FanBoostApplied) StartFanBoost(session);
        else if (!profile.ApplyFanBoost && session.FanBoostApplied) StopFanBoost(session);

        if (profile.ApplyHardwareTuning && !session.TuningHeld && !session.TuningSuspendedForUpdate) ApplyTuning(session);
        else if (!profile.ApplyHardwareTuning && session.TuningHeld) RestoreTuning(session);
    }

    /// <summary>
    /// RestorePriority always runs because it marks a priority it never raised as restored; fans
    /// and tuning are undone only when active.
    /// </summary>
    private void RestoreLocked(Session session)
    {
        RestorePriority(session);
        if (session.FanBoostApplied) StopFanBoost(session);
        if (session.TuningHeld) RestoreTuning(session);
    }

    /// <summary>
    /// Raises the game to High unless it is already RealTime, then rereads the class. For example,
    /// Normal becomes High, with Optimized true and the reason "Normal → High".
    /// </summary>
    private static void RaisePriority(Session session)
    {
        try
        {
            // A missing game becomes an InvalidOperationException, which the catch below records
            // as an unchanged priority.
            using var process = OpenGame(session) ?? throw new InvalidOperationException("Le processus du jeu est introuvable.");
            var original = process.PriorityClass;
            if (original != ProcessPriorityClass.RealTime) process.PriorityClass = ProcessPriorityClass.High;
            // Refresh drops cached process data so the next read shows the class the OS actually
            // holds.
            process.Refresh();
            var active = process.PriorityClass;
            var optimized = active is ProcessPriorityClass.High or ProcessPriorityClass.RealTime;
            session.Priority = new GameModePriorityStatus
            {
                OriginalPriority = original.ToString(),
                ActivePriority = active.ToString(),
                Optimized = optimized,
                Reason = optimized ? $"Priorité du jeu : {original} → {active}." : $"Priorité du jeu restée {active}."
            };
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            // Keeps the earlier original and active values and only clears Optimized and records
            // why.
            session.Priority = session.Priority with { Optimized = false, Reason = "Priorité du jeu inchangée : " + exception.Message };
        }
    }

    /// <summary>Puts the game's priority back; a game that has ended took its priority with it.</summary>
    private static void RestorePriority(Session session)
    {
        var status = session.Priority;
        // With nothing raised, or an original class that does not parse (null after a failed
        // raise), there is nothing to put back, so the status is simply marked restored.
        if (!status.Optimized || !Enum.TryParse<ProcessPriorityClass>(status.OriginalPriority, out var original))
        {
            session.Priority = status with { Restored = true };
            return;
        }

        try
        {
            using var process = OpenGame(session);
            if (process is null)
            {
                session.Priority = status with { ActivePriority = null, Optimized = false, Restored = true, Reason = "Jeu fermé : rien à rétablir." };
                return;
            }

            // Puts back the class read before the raise; a RealTime game was left as it was and is
            // set to RealTime again.
            process.PriorityClass = original;
            process.Refresh();
            var active = process.PriorityClass;
            // Restored only when the reread class equals the original; otherwise the reason asks
            // for a check and shows both values.
            session.Priority = status with
            {
                ActivePriority = active.ToString(),
                Optimized = false,
                Restored = active == original,
                Reason = active == original ? $"Priorité du jeu rétablie : {active}." : $"Priorité du jeu à vérifier : {active} au lieu de {original}."
            };
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            session.Priority = status with { Restored = false, Reason = "Priorité du jeu à vérifier : " + exception.Message };
        }
    }

    private void StartFanBoost(Session session)
    {
        // Without a fan service or the licence, FanBoostApplied stays false and only the reason is
        // recorded.
        if (fans is null || !isLicensed(SentinelFeature.FanGameBoost))
        {
            session.FanReason = fans is null ? "Ventilateurs non pilotables." : "Boost ventilateurs réservé à Sentinel Pro.";
            return;
        }

        // Channels are captured before the boost starts. Each name prefers the custom name, and
        // the names are kept so a later successful restore can list them in the telemetry.
        var capture = fans.DetectAndCapture();
        var boost = fans.StartGameBoost();
        session.FanBoostApplied = boost.Success;
        session.FanNames = capture.Channels.Select(channel => string.IsNullOrWhiteSpace(channel.CustomName) ? channel.Name : channel.CustomName).ToArray();
        session.FanReason = boost.Success ? $"Boost ventilateurs sur {capture.Channels.Count} canal(aux)." : $"{boost.Reason} {boost.Error}".Trim();
    }

    private void StopFanBoost(Session session)
    {
        // Called only while FanBoostApplied is true, which StartFanBoost sets only after a
        // non-null fans was used.
        var restore = fans!.Restore();
        session.FanBoostApplied = false;
        // RestoredFans is filled only on a successful restore; Telemetry reports it, and a
        // non-empty list alone keeps the telemetry from being null.
        if (restore.Success) session.RestoredFans = session.FanNames;
        session.FanReason = restore.Success ? restore.Reason : $"{restore.Reason} {restore.Error}".Trim();
    }

    private void ApplyTuning(Session session)
    {
        // No validated GameBoost profile yields an empty target map, so tuning is not even
        // requested.
        var targets = tuning.Profiles.GetGameBoostProfile()?.ToSettings() ?? new Dictionary<GameBoostTuningSetting, double>();
        if (targets.Count == 0)
        {
            session.Tuning = new GameModeTuningStatus { Reason = "Aucun profil GameBoost validé." };
            return;
        }

        // The licence is checked after the profile, so without a profile the reason names the
        // missing profile even for an unlicensed user.
        if (!isLicensed(SentinelFeature.GpuMaximumBoost))
        {
            session.Tuning = new GameModeTuningStatus { Requested = true, Reason = "GameBoost matériel réservé à Sentinel Pro." };
            return;
        }

        var result = tuning.Apply(TuningOwner, targets);
        // TuningHeld becomes true when the result reports Applied, which later makes RestoreLocked
        // and SuspendTuningForUpdate restore it.
        session.Tuning = new GameModeTuningStatus { Requested = true, Applied = result.Applied, Provider = tuning.Provider.Name, Reason = result.Reason };
    }

    private void RestoreTuning(Session session)
    {
        var result = tuning.Restore(TuningOwner);
        // Keeps Requested, Applied and Provider from the apply step so the report shows both
        // stages.
        session.Tuning = session.Tuning with { RestoreAttempted = true, Restored = result.Restored, Reason = result.Reason };
    }

    private GameModeSessionMetrics? Metrics(Session session)
    {
        // No snapshot collected yet means no metrics at all.
        if (runtime.GetLastSnapshot() is not { } snapshot) return null;
        var game = snapshot.Processes.FirstOrDefault(process => process.ProcessId == session.Game.ProcessId);
        // Skips process id 0 and the game itself, ranks by CPU and then by working set, treating
        // missing readings as 0, and keeps the top ten.
        var heavy = session.Profile.TrackHeavyBackgroundProcesses
            ? snapshot.Processes
                .Where(process => process.ProcessId != 0 && process.ProcessId != session.Game.ProcessId && IsHeavy(process))
                .OrderByDescending(process => process.CpuPercent ?? 0)
                .ThenByDescending(process => process.WorkingSetBytes ?? 0)
                .Take(HeavyProcessesListed)
                .Select(process => new GameModeBackgroundProcess
                {
                    ProcessId = process.ProcessId,
                    Name = process.Name,
                    CpuPercent = process.CpuPercent,
                    WorkingSetBytes = process.WorkingSetBytes,
                    DiskBytesPerSecond = process.DiskBytesPerSecond
                })
                .ToArray()
            : [];
        return new GameModeSessionMetrics
        {
            TimestampUtc = snapshot.Timestamp,
            CpuLoadPercent = snapshot.System?.CpuLoadPercent,
            GpuLoadPercent = snapshot.System?.GpuLoadPercent,
            MemoryLoadPercent = snapshot.System?.MemoryLoadPercent,
            GameCpuPercent = game?.CpuPercent,
            GameWorkingSetBytes = game?.WorkingSetBytes,
            HeavyBackgroundProcesses = heavy
        };
    }

    /// <summary>
    /// Any one threshold is enough; a null reading compares as false, so it never makes a process
    /// heavy.
    /// </summary>
    private static bool IsHeavy(ProcessSnapshot process) =>
        process.CpuPercent >= HeavyCpuPercent || process.WorkingSetBytes >= HeavyWorkingSetBytes || process.DiskBytesPerSecond >= HeavyDiskBytesPerSecond;

    /// <summary>Averages and peaks of the monitoring samples taken during the session.</summary>
    private GameModeSessionTelemetry? Telemetry(Session session, DateTime endedAt)
    {
        // Samples from the session start, capped at 100,000, then cut at the end time.
        var samples = runtime.GetMonitoringSamples(session.StartedAtUtc, 100_000).Where(sample => sample.Timestamp <= endedAt).ToArray();
        if (samples.Length == 0 && session.RestoredFans.Count == 0) return null;
        GameModeMetricSummary? Summary(Func<Monitoring.MonitoringSample, double?> reading)
        {
            // Null readings are dropped per metric; CPU temperatures of 60, 70 and null give an
            // average of 65 and a peak of 70.
            var values = samples.Select(reading).OfType<double>().ToArray();
            return values.Length == 0 ? null : new GameModeMetricSummary(values.Average(), values.Max());
        }

        return new GameModeSessionTelemetry
        {
            CpuTemperatureC = Summary(sample => sample.CpuTemperatureC),
            GpuTemperatureC = Summary(sample => sample.GpuTemperatureC),
            CpuLoadPercent = Summary(sample => sample.CpuLoadPercent),
            GpuLoadPercent = Summary(sample => sample.GpuLoadPercent),
            CpuFrequencyMhz = Summary(sample => sample.CpuFrequencyMhz),
            RestoredFans = session.RestoredFans
        };
    }

    /// <summary>The game's process, if the reported id still names it (an id may be reused once the game ends).</summary>
    private static Process? OpenGame(Session session)
    {
        // A game reported without a process id cannot be opened.
        if (session.Game.ProcessId is not int processId) return null;
        try
        {
            var process = Process.GetProcessById(processId);
            // ProcessName has no extension, so "Game.exe" is compared as "Game" with case ignored;
            // on a mismatch the handle is disposed and null is returned.
            if (string.Equals(process.ProcessName, System.IO.Path.GetFileNameWithoutExtension(session.Game.ExecutableName), StringComparison.OrdinalIgnoreCase)) return process;
            process.Dispose();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
        }

        return null;
    }

    /// <summary>
    /// Reading the class can fail, for example when access is denied, and then the priority is left
    /// unknown.
    /// </summary>
    private static string? PriorityOf(Process process)
    {
        try
        {
            return process.PriorityClass.ToString();
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Mutable per-game state; the manager changes it only while holding _sync.
    /// </summary>
    private sealed class Session(DetectedGameSessionResult game, GameModeGameProfile profile, DateTime startedAtUtc)
    {
        public DetectedGameSessionResult Game { get; } = game;
        public DateTime StartedAtUtc { get; } = startedAtUtc;
        public GameModeGameProfile Profile { get; set; } = profile;
        public bool Suspended { get; set; }
        public bool AutoActivated { get; set; }
        public bool TuningSuspendedForUpdate { get; set; }
        public GameModePriorityStatus Priority { get; set; } = new();
        public GameModeTuningStatus Tuning { get; set; } = new();
        /// <summary>
        /// True from a successful apply until a restore succeeds; a failed restore keeps it true,
        /// so the next RestoreLocked tries again.
        /// </summary>
        public bool TuningHeld => Tuning.Applied && !Tuning.Restored;
        public bool FanBoostApplied { get; set; }
        public IReadOnlyList<string> FanNames { get; set; } = [];
        public IReadOnlyList<string> RestoredFans { get; set; } = [];
        public string? FanReason { get; set; }
    }
}

/// <summary>
/// Command names the IPC handler registers; a client must send exactly these strings.
/// </summary>
public static class GameModeSessionCommands
{
    public const string Get = "game-session.get";
    public const string SetProfile = "game-session.set-profile";
    public const string SuspendTuningForUpdate = "game-session.suspend-tuning-for-update";
}

public sealed class GameModeSessionIpcHandler : SentinelIpcCommandHandler
{
    public GameModeSessionIpcHandler(GameModeSessionManager manager)
    {
        Manager = manager;
        On(GameModeSessionCommands.Get, _ => IpcResponse.Ok(Manager.GetStatus()));
        // A missing or unreadable payload fails as invalid_payload before the manager is called;
        // no running game fails as no_active_session.
        On(GameModeSessionCommands.SetProfile, request => request.ReadPayload<GameModeProfileUpdate>() is not { } update
            ? IpcResponse.Fail("invalid_payload", "Le profil est requis.")
            : Manager.SetActiveProfile(update) is { } status
                ? IpcResponse.Ok(status)
                : IpcResponse.Fail("no_active_session", "Aucun jeu détecté : aucun profil à modifier."));
        // Always answers Ok with the status, whether or not any tuning needed restoring.
        On(GameModeSessionCommands.SuspendTuningForUpdate, _ => IpcResponse.Ok(Manager.SuspendTuningForUpdate()));
    }

    public GameModeSessionManager Manager { get; }
}
