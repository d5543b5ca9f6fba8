using System.Text.Json;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Drives the fans: the mode the user chose (Auto hands them to the firmware, the presets and the
/// Custom profiles follow a temperature curve with hysteresis and smoothing), the game session's
/// boost with its recovery journal, the named profiles and night schedule, the profile an
/// automation rule forces, and the learning of each fan's maximum speed. Nothing is driven at
/// construction: the start-up reassert, a mode request or a game boost decides.
/// </summary>
public sealed class FanGameBoostService : IDisposable
{
    public const string StateFileName = "fan-state.json";
    public const double HysteresisC = 3;
    /// <summary>The reference temperature used while the runtime has no reading yet; it errs on the cool side.</summary>
    public const double UnknownTemperatureC = 70;
    public static readonly TimeSpan ControlInterval = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan DefaultSpinUpTime = TimeSpan.FromSeconds(4);

    private static readonly IReadOnlyDictionary<FanGameBoostMode, FanCurvePoint[]> Presets = new Dictionary<FanGameBoostMode, FanCurvePoint[]>
    {
        [FanGameBoostMode.Thermal] = [new(30, 25), new(50, 35), new(65, 55), new(75, 80), new(85, 100)],
        [FanGameBoostMode.Silent] = [new(30, 20), new(60, 30), new(75, 45), new(85, 70), new(95, 100)],
        [FanGameBoostMode.Normal] = [new(30, 30), new(60, 45), new(75, 65), new(85, 85), new(95, 100)],
        [FanGameBoostMode.Hard] = [new(30, 45), new(60, 60), new(75, 80), new(85, 100)],
        [FanGameBoostMode.Extreme] = [new(0, 100)]
    };

    /// <summary>The game session's curve: the Hard preset, reached at once.</summary>
    private static readonly FanCurvePoint[] GameBoostCurve = Presets[FanGameBoostMode.Hard];

    private readonly object _sync = new();
    private readonly LibreHardwareMonitorFanControlSource _source;
    private readonly Func<(double? CpuTemperature, double? GpuTemperature)> _temperatures;
    private readonly FanUserMappingStore _mappings;
    private readonly string _statePath;
    private readonly TimeSpan _spinUpTime;
    private readonly HashSet<string> _driven = new(StringComparer.Ordinal);
    private readonly Timer _timer;
    private FanServiceState _state;
    /// <summary>The mode this run drives; null while nothing was applied since start.</summary>
    private FanGameBoostMode? _appliedMode;
    /// <summary>Set when this run started the boost: the mode to return to at its end.</summary>
    private bool _boostStartedHere;
    private FanGameBoostMode? _modeAfterBoost;
    private Guid? _ruleOverride;
    private bool _learning;
    private bool _disposed;

    /// <param name="dataDirectory">Holds the service state and the channel mappings the fans page writes; by default the shared Fans directory.</param>
    /// <param name="spinUpTime">How long a fan is given to reach full speed while its maximum is learned.</param>
    public FanGameBoostService(
        LibreHardwareMonitorFanControlSource source,
        Func<(double? CpuTemperature, double? GpuTemperature)> temperatures,
        string? dataDirectory = null,
        TimeSpan? spinUpTime = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _temperatures = temperatures ?? throw new ArgumentNullException(nameof(temperatures));
        dataDirectory ??= FanUserMappingStore.DefaultDirectory;
        _mappings = new FanUserMappingStore(Path.Combine(dataDirectory, FanUserMappingStore.FileName));
        _statePath = Path.Combine(dataDirectory, StateFileName);
        _spinUpTime = spinUpTime ?? DefaultSpinUpTime;
        _state = LoadState(_statePath);
        _timer = new Timer(_ => OnControlTick(), null, ControlInterval, ControlInterval);
    }

    /// <summary>
    /// Ends a fan boost. When this run started it, the mode in force before comes back; a boost
    /// left by an earlier run that stopped unexpectedly hands the fans to the firmware.
    /// </summary>
    public FanGameBoostRestoreResult Restore()
    {
        lock (_sync)
        {
            if (!_state.GameBoostActive) return new(true, "Aucun GameBoost ventilateurs à restaurer.");
            try
            {
                // The journal is closed first, so the fans below follow the mode and not the boost.
                var saved = TrySave(_state with { GameBoostActive = false }, out var error);
                if (!saved) _state = _state with { GameBoostActive = false };
                string reason;
                if (_boostStartedHere && _modeAfterBoost is { } mode and not FanGameBoostMode.Auto)
                {
                    Apply(mode);
                    reason = $"GameBoost ventilateurs terminé : mode {mode} rétabli.";
                }
                else
                {
                    ReleaseAll();
                    _appliedMode = _boostStartedHere ? _modeAfterBoost : null;
                    reason = _boostStartedHere
                        ? "GameBoost ventilateurs terminé : ventilateurs rendus au pilotage automatique."
                        : "GameBoost ventilateurs interrompu : ventilateurs rendus au pilotage automatique.";
                }

                _boostStartedHere = false;
                return saved ? new(true, reason) : new(false, reason, error);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return new(false, "Restauration des ventilateurs incomplète.", exception.Message);
            }
        }
    }

    /// <summary>Starts the game session's boost; the journal is written before any fan moves.</summary>
    public FanGameBoostModeResult StartGameBoost()
    {
        lock (_sync)
        {
            if (_state.GameBoostActive) return new(true, "GameBoost ventilateurs déjà actif.");
            if (DrivableChannels().Count == 0) return new(false, "Aucun ventilateur pilotable détecté.");
            if (!TrySave(_state with { GameBoostActive = true }, out var error)) return new(false, "GameBoost ventilateurs non enregistré.", error);
            _boostStartedHere = true;
            _modeAfterBoost = _appliedMode;
            return new(true, $"GameBoost ventilateurs appliqué à {Drive(smooth: false)} ventilateur(s).");
        }
    }

    /// <summary>
    /// Runs each drivable fan not yet learned at full speed, keeps the speed it reaches, then puts
    /// it back. During a boost it runs only under the boost contract (the caller accepts full speed).
    /// </summary>
    public FanMaxRpmLearningResult LearnMaxRpm(bool boostContract = false)
    {
        List<(FanControlChannel Channel, double? Duty)> pending;
        lock (_sync)
        {
            if (_learning) return new(false, "Apprentissage déjà en cours.");
            if (_state.GameBoostActive && !boostContract) return new(false, "GameBoost ventilateurs en cours : apprentissage reporté.");
            var drivable = DrivableChannels();
            pending = drivable.Where(channel => !_state.MaxRpm.ContainsKey(channel.Id)).Select(channel => (channel, channel.DutyPercent)).ToList();
            if (pending.Count == 0) return new(false, drivable.Count == 0 ? "Aucun ventilateur pilotable." : "RPM max déjà appris.");
            _learning = true;
            foreach (var (channel, _) in pending) _source.SetDuty(channel.Id, FanCustomCurve.MaximumPercent);
        }

        if (_spinUpTime > TimeSpan.Zero) Thread.Sleep(_spinUpTime);
        lock (_sync)
        {
            try
            {
                var readings = _source.ReadChannels().ToDictionary(channel => channel.Id, StringComparer.Ordinal);
                var learned = new Dictionary<string, double>(_state.MaxRpm, StringComparer.Ordinal);
                var parts = new List<string>();
                foreach (var (channel, duty) in pending)
                {
                    if (readings.TryGetValue(channel.Id, out var reading) && reading.Rpm is { } rpm && rpm > 0)
                    {
                        learned[channel.Id] = rpm;
                        parts.Add($"{channel.Name} {rpm:0} RPM");
                    }

                    if (duty is { } previous) _source.SetDuty(channel.Id, previous);
                    else _source.SetDefault(channel.Id);
                }

                if (parts.Count == 0) return new(false, "Aucun ventilateur n'a tourné à pleine vitesse.");
                return TrySave(_state with { MaxRpm = learned }, out var error)
                    ? new(true, "RPM max appris : " + string.Join(", ", parts) + ".")
                    : new(false, "RPM max non enregistré : " + error);
            }
            finally
            {
                _learning = false;
            }
        }
    }

    /// <summary>Brings back the chosen non-automatic mode after a start; nothing to do for Auto or during a boost.</summary>
    public FanStartupReassertResult ResumeManualModeAfterStartup()
    {
        lock (_sync)
        {
            var mode = _state.PreferredMode;
            if (_state.GameBoostActive || mode == FanGameBoostMode.Auto) return new(false, []);
            var count = Apply(mode);
            return new(count > 0, [count > 0 ? $"Mode {mode} réappliqué à {count} ventilateur(s)." : "Aucun ventilateur pilotable détecté."]);
        }
    }

    /// <summary>Hands every fan to the firmware after a start; the chosen mode becomes Auto.</summary>
    public FanStartupReassertResult ReassertAutomaticAfterStartup()
    {
        lock (_sync)
        {
            if (_state.GameBoostActive) return new(false, ["GameBoost ventilateurs en cours."]);
            var count = Apply(FanGameBoostMode.Auto);
            var details = new List<string> { $"{count} ventilateur(s) rendus au pilotage automatique." };
            if (_state.PreferredMode != FanGameBoostMode.Auto && !TrySave(_state with { PreferredMode = FanGameBoostMode.Auto }, out var error))
            {
                details.Add("Mode non enregistré : " + error);
            }

            return new(count > 0, details);
        }
    }

    public FanGameBoostModeStatus GetModeStatus()
    {
        lock (_sync)
        {
            return new(_state.PreferredMode, _state.GameBoostActive);
        }
    }

    /// <summary>Keeps and applies the chosen mode; during a boost it is kept and applied when the boost ends.</summary>
    public FanGameBoostModeResult SetMode(FanGameBoostMode mode)
    {
        if (!Enum.IsDefined(mode)) return new(false, "Mode de ventilation inconnu.", mode.ToString());
        lock (_sync)
        {
            if (DrivableChannels().Count == 0) return new(false, "Aucun ventilateur pilotable détecté.");
            if (!TrySave(_state with { PreferredMode = mode }, out var error)) return new(false, $"Mode {mode} non enregistré.", error);
            if (_state.GameBoostActive)
            {
                _modeAfterBoost = mode;
                _boostStartedHere = true;
                return new(true, $"Mode {mode} enregistré : appliqué à la fin du GameBoost.");
            }

            var count = Apply(mode);
            return new(true, mode == FanGameBoostMode.Auto
                ? $"{count} ventilateur(s) rendus au pilotage automatique."
                : $"Mode {mode} appliqué à {count} ventilateur(s).");
        }
    }

    public FanGameBoostCaptureResult DetectAndCapture()
    {
        lock (_sync)
        {
            try
            {
                var mappings = _mappings.LoadAll();
                var channels = _source.ReadChannels().Select(channel =>
                {
                    mappings.TryGetValue(channel.Id, out var mapping);
                    return new FanChannelInfo(
                        channel.Id,
                        channel.Name,
                        string.IsNullOrWhiteSpace(mapping?.CustomName) ? null : mapping.CustomName,
                        KindOf(channel, mappings),
                        channel.Rpm,
                        channel.DutyPercent,
                        _state.MaxRpm.TryGetValue(channel.Id, out var maxRpm) ? maxRpm : null);
                }).ToArray();
                return channels.Length == 0
                    ? new(false, "Aucun ventilateur détecté.", channels)
                    : new(true, $"{channels.Length} canal(aux) de ventilation détecté(s).", channels);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return new(false, "Lecture des ventilateurs impossible : " + exception.Message, []);
            }
        }
    }

    public FanCurveProfileSet GetProfileSet()
    {
        lock (_sync)
        {
            return _state.Profiles;
        }
    }

    public FanProfilesStatus GetProfiles()
    {
        lock (_sync)
        {
            return new(_state.Profiles, EffectiveProfile().Id);
        }
    }

    /// <summary>Checks and stores the whole set (curves sorted by temperature); the Custom mode follows it at once.</summary>
    public FanProfilesSaveResult SetProfiles(FanCurveProfileSet? set)
    {
        lock (_sync)
        {
            var code = Normalize(set, out var normalized);
            if (code is not null) return new(false, code, GetProfiles());
            if (!TrySave(_state with { Profiles = normalized! }, out var error)) return new(false, "io", GetProfiles(), error);
            if (_ruleOverride is { } rule && normalized!.Profiles.All(profile => profile.Id != rule)) _ruleOverride = null;
            if (IsCustomModeActive()) Drive(smooth: false);
            return new(true, null, GetProfiles());
        }
    }

    /// <summary>Sets or clears the profile an automation rule forces; an unknown profile is refused.</summary>
    public bool SetRuleProfileOverride(Guid? profileId)
    {
        lock (_sync)
        {
            if (profileId is { } id && _state.Profiles.Profiles.All(profile => profile.Id != id)) return false;
            if (_ruleOverride == profileId) return true;
            _ruleOverride = profileId;
            if (IsCustomModeActive()) Drive(smooth: false);
            return true;
        }
    }

    /// <summary>True while this run drives the fans with the profile curves (not during a boost).</summary>
    public bool IsCustomModeActive()
    {
        lock (_sync)
        {
            return _appliedMode == FanGameBoostMode.Custom && !_state.GameBoostActive;
        }
    }

    /// <summary>Stops the control loop and hands the fans this run drove back to the firmware.</summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _timer.Dispose();
            foreach (var id in _driven.ToArray()) TryRelease(id);
        }
    }

    private void OnControlTick()
    {
        lock (_sync)
        {
            if (_disposed || _learning) return;
            if (!_state.GameBoostActive && _appliedMode is null or FanGameBoostMode.Auto) return;
            try
            {
                Drive(smooth: true);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // The controller may be busy or gone for a moment; the next tick tries again.
            }
        }
    }

    private int Apply(FanGameBoostMode mode)
    {
        _appliedMode = mode;
        return mode == FanGameBoostMode.Auto ? ReleaseAll() : Drive(smooth: false);
    }

    private int ReleaseAll()
    {
        var channels = _source.ReadChannels().Where(channel => channel.Controllable).ToArray();
        foreach (var channel in channels) TryRelease(channel.Id);
        return channels.Length;
    }

    private void TryRelease(string id)
    {
        _source.SetDefault(id);
        _driven.Remove(id);
    }

    /// <summary>Each drivable fan follows its curve at its reference temperature; a mode or profile change (not smooth) goes there at once.</summary>
    private int Drive(bool smooth)
    {
        var (cpu, gpu) = ReadTemperatures();
        var mappings = _mappings.LoadAll();
        var profile = _state.GameBoostActive || _appliedMode != FanGameBoostMode.Custom ? null : EffectiveProfile();
        var smoothing = _state.GameBoostActive ? FanSmoothing.Off : profile?.Smoothing ?? FanSmoothing.Medium;
        var count = 0;
        foreach (var channel in _source.ReadChannels())
        {
            var kind = KindOf(channel, mappings);
            if (!IsDrivable(channel, kind))
            {
                if (_driven.Contains(channel.Id)) TryRelease(channel.Id);
                continue;
            }

            var temperature = kind switch
            {
                FanChannelKind.Gpu => gpu,
                FanChannelKind.Cpu or FanChannelKind.Aio => cpu,
                _ => cpu is null ? gpu : gpu is null ? cpu : Math.Max(cpu.Value, gpu.Value)
            } ?? UnknownTemperatureC;
            var points = CurveFor(kind, profile);
            var target = FanCustomCurve.Interpolate(points, temperature);
            // Between control steps a falling temperature lowers the speed only once it is
            // HysteresisC below the curve, and the speed moves by the smoothing's step at most.
            if (smooth && _driven.Contains(channel.Id) && channel.DutyPercent is { } current)
            {
                if (target < current) target = Math.Min(current, FanCustomCurve.Interpolate(points, temperature + HysteresisC));
                target = current + Math.Clamp(target - current, -MaximumStep(smoothing), MaximumStep(smoothing));
            }

            _source.SetDuty(channel.Id, Math.Round(target, 1));
            _driven.Add(channel.Id);
            count++;
        }

        return count;
    }

    private IReadOnlyList<FanCurvePoint> CurveFor(FanChannelKind kind, FanCurveProfileData? profile)
    {
        if (_state.GameBoostActive) return GameBoostCurve;
        if (profile is null) return Presets.TryGetValue(_appliedMode ?? FanGameBoostMode.Auto, out var preset) ? preset : Presets[FanGameBoostMode.Normal];
        if (!profile.PerRole) return profile.Points;
        return kind switch
        {
            FanChannelKind.Cpu or FanChannelKind.Aio => profile.CpuPoints,
            FanChannelKind.Gpu => profile.GpuPoints,
            _ => profile.CasePoints
        } ?? profile.Points;
    }

    private static double MaximumStep(FanSmoothing smoothing) => smoothing switch
    {
        FanSmoothing.Low => 20,
        FanSmoothing.Medium => 10,
        FanSmoothing.High => 5,
        _ => FanCustomCurve.MaximumPercent
    };

    private (double? Cpu, double? Gpu) ReadTemperatures()
    {
        try
        {
            var (cpu, gpu) = _temperatures();
            return (cpu is > 0 ? cpu : null, gpu is > 0 ? gpu : null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return (null, null);
        }
    }

    /// <summary>Pumps and unused channels stay with the firmware.</summary>
    private static bool IsDrivable(FanControlChannel channel, FanChannelKind kind) =>
        channel.Controllable && kind is not (FanChannelKind.Pump or FanChannelKind.Unused);

    private List<FanControlChannel> DrivableChannels()
    {
        var mappings = _mappings.LoadAll();
        return _source.ReadChannels().Where(channel => IsDrivable(channel, KindOf(channel, mappings))).ToList();
    }

    private static FanChannelKind KindOf(FanControlChannel channel, IReadOnlyDictionary<string, FanUserMappingEntry> mappings)
    {
        if (mappings.TryGetValue(channel.Id, out var mapping) && mapping.RoleOverride is { } role) return role;
        var name = channel.Name;
        if (name.Contains("pump", StringComparison.OrdinalIgnoreCase)) return FanChannelKind.Pump;
        if (channel.IsGpu) return FanChannelKind.Gpu;
        if (name.Contains("CPU", StringComparison.OrdinalIgnoreCase)) return FanChannelKind.Cpu;
        if (name.Contains("System", StringComparison.OrdinalIgnoreCase) || name.Contains("Chassis", StringComparison.OrdinalIgnoreCase)) return FanChannelKind.MotherboardCase;
        return FanChannelKind.Unknown;
    }

    /// <summary>A rule's profile wins, then the night profile inside its hours, then the active one.</summary>
    private FanCurveProfileData EffectiveProfile()
    {
        var set = _state.Profiles;
        FanCurveProfileData? Find(Guid? id) => id is null ? null : set.Profiles.FirstOrDefault(profile => profile.Id == id);
        var night = set.Schedule.Enabled && set.Schedule.Covers(DateTime.Now) ? Find(set.Schedule.ProfileId) : null;
        return Find(_ruleOverride) ?? night ?? Find(set.ActiveProfileId) ?? set.Profiles[0];
    }

    /// <summary>Gives the error code of the first rule the set breaks, or null and the set as stored.</summary>
    private static string? Normalize(FanCurveProfileSet? set, out FanCurveProfileSet? normalized)
    {
        normalized = null;
        if (set?.Profiles is not { Count: >= 1 and <= 8 } profiles || profiles.Any(profile => profile is null)) return "invalid-profile";
        if (profiles.Select(profile => profile.Id).Distinct().Count() != profiles.Count || profiles.Any(profile => profile.Id == Guid.Empty)) return "invalid-profile";
        var names = profiles.Select(profile => profile.Name?.Trim() ?? string.Empty).ToArray();
        if (names.Any(name => name.Length is < 1 or > 40) || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length) return "profile-name";
        var stored = new List<FanCurveProfileData>();
        for (var i = 0; i < profiles.Count; i++)
        {
            var profile = profiles[i];
            var curves = new[] { profile.Points, profile.CpuPoints, profile.GpuPoints, profile.CasePoints };
            if (profile.Points is null || curves.Any(curve => curve is not null && !IsValidCurve(curve)) || !Enum.IsDefined(profile.Smoothing)) return "invalid-number";
            stored.Add(profile with
            {
                Name = names[i],
                Points = Sorted(profile.Points),
                CpuPoints = profile.CpuPoints is null ? null : Sorted(profile.CpuPoints),
                GpuPoints = profile.GpuPoints is null ? null : Sorted(profile.GpuPoints),
                CasePoints = profile.CasePoints is null ? null : Sorted(profile.CasePoints)
            });
        }

        if (stored.All(profile => profile.Id != set.ActiveProfileId)) return "invalid-profile";
        var schedule = set.Schedule ?? FanNightSchedule.Disabled;
        if (schedule.FromMinute is < 0 or > 1439 || schedule.ToMinute is < 0 or > 1439) return "schedule-time";
        var nightKnown = schedule.ProfileId is { } night && stored.Any(profile => profile.Id == night);
        if (schedule.Enabled && !nightKnown) return "invalid-profile";
        normalized = new FanCurveProfileSet(set.ActiveProfileId, stored, nightKnown ? schedule : schedule with { ProfileId = null });
        return null;
    }

    private static bool IsValidCurve(IReadOnlyList<FanCurvePoint> curve) =>
        curve.Count is >= FanCustomCurve.MinimumPoints and <= FanCustomCurve.MaximumPoints
        && curve.All(point => point is not null
            && double.IsFinite(point.TemperatureC) && point.TemperatureC is >= 0 and <= 120
            && double.IsFinite(point.Percent) && point.Percent is >= 0 and <= 100);

    private static FanCurvePoint[] Sorted(IReadOnlyList<FanCurvePoint> curve) => curve.OrderBy(point => point.TemperatureC).ToArray();

    private bool TrySave(FanServiceState state, out string? error)
    {
        try
        {
            FanJsonFile.Write(_statePath, state);
            _state = state;
            error = null;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>A missing or unreadable file, or a stored set that breaks the rules, gives the defaults.</summary>
    private static FanServiceState LoadState(string path)
    {
        var defaults = new FanServiceState(
            FanGameBoostMode.Auto,
            false,
            new Dictionary<string, double>(StringComparer.Ordinal),
            new FanCurveProfileSet(FanCustomCurve.Default.Id, [FanCustomCurve.Default], FanNightSchedule.Disabled));
        try
        {
            if (!File.Exists(path) || JsonSerializer.Deserialize<FanServiceState>(File.ReadAllText(path)) is not { } stored) return defaults;
            return stored with
            {
                PreferredMode = Enum.IsDefined(stored.PreferredMode) ? stored.PreferredMode : FanGameBoostMode.Auto,
                MaxRpm = new Dictionary<string, double>(stored.MaxRpm ?? [], StringComparer.Ordinal),
                Profiles = Normalize(stored.Profiles, out var profiles) is null ? profiles! : defaults.Profiles
            };
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return defaults;
        }
    }

    private sealed record FanServiceState(
        FanGameBoostMode PreferredMode,
        bool GameBoostActive,
        Dictionary<string, double> MaxRpm,
        FanCurveProfileSet Profiles);
}
