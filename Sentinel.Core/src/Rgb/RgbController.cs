/*
 * Keeps the lighting settings and the listed devices under one lock, renders each device's frame
 * with RgbEffects and sends it through the backend. Connect lists the devices, settles the profile
 * for a running game, sends a full frame and starts a background loop that checks the game and
 * pushes changed frames at the settings' frame rate until it is cancelled or the state leaves
 * Connected. Every settings edit goes through Mutate, which saves, re-picks the profile in effect
 * and pushes. An IOException from the backend goes to Lost, which disconnects and stops the loop
 * until Connect is called again.
 */
using System.Diagnostics;

namespace Sentinel.Core.Rgb;

/// <summary>
/// Drives the RGB devices from the profiles: keeps the settings, renders each device's frame from
/// its effect and the time, sends the frames that changed to the engine at the chosen frame rate,
/// and switches to a game's profile while that game runs.
/// </summary>
public sealed class RgbController : IDisposable
{
    /// <summary>
    /// Guards the settings, device list, state, current profile id, game key and not-responding
    /// set; most backend calls are made outside it so readers are not blocked while the engine
    /// answers.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Lets only one Push run at a time, so the loop and an edit cannot interleave sends; _sent is
    /// touched only inside Push and so only under this lock.
    /// </summary>
    private readonly object _pushGate = new();
    private readonly OpenRgbBackend _backend;
    private readonly RgbSettingsStore _store;
    private readonly Func<RgbSensors> _sensors;
    private readonly Func<bool> _gameActive;
    private readonly bool _animate;
    private readonly Func<double> _clock;
    private readonly Func<(string? Executable, string? Name)> _game;
    /// <summary>
    /// The last value the backend accepted per device key: the hardware setting object or the
    /// rendered RgbColor array. Push compares against it to skip resending.
    /// </summary>
    private readonly Dictionary<string, object> _sent = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys whose last send returned false; a later successful send or the device vanishing from
    /// the list removes the key.
    /// </summary>
    private readonly HashSet<string> _notResponding = new(StringComparer.OrdinalIgnoreCase);
    private RgbSettings _settings;
    /// <summary>
    /// Each device with its position in the backend's list, which is the index passed to SetMode,
    /// SetLeds and ResizeZone. The list is replaced as a whole on reload, never edited, so Push can
    /// keep a snapshot of the reference.
    /// </summary>
    private List<(RgbDeviceInfo Info, int Index)> _devices = [];
    /// <summary>
    /// Can differ from ActiveProfileId while a game has switched the lighting to its own profile.
    /// </summary>
    private Guid _currentId;
    /// <summary>
    /// Lowercased executable file name of the running game, an empty string when a game runs with
    /// no executable known, null when none runs.
    /// </summary>
    private string? _gameKey;
    private RgbConnectionState _state;
    private bool _detecting;
    /// <summary>
    /// Set after the first successful Connect and never cleared.
    /// </summary>
    private bool _wantsConnection;
    private CancellationTokenSource? _loop;
    private bool _disposed;

    /// <param name="animate">Run the frame loop (game check and frames at the frame rate) while connected.</param>
    /// <param name="clock">Seconds for the effects' time; null for a stopwatch.</param>
    /// <param name="game">The running game's executable and display name, read while <paramref name="gameActive"/> is true.</param>
    public RgbController(
        OpenRgbBackend backend,
        RgbSettingsStore store,
        Func<RgbSensors> sensors,
        Func<bool> gameActive,
        bool animate = true,
        Func<double>? clock = null,
        Func<(string? Executable, string? Name)>? game = null)
    {
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _sensors = sensors ?? throw new ArgumentNullException(nameof(sensors));
        _gameActive = gameActive ?? throw new ArgumentNullException(nameof(gameActive));
        _animate = animate;
        // The stopwatch starts here, so the default clock counts seconds since the controller was
        // built.
        var watch = Stopwatch.StartNew();
        _clock = clock ?? (() => watch.Elapsed.TotalSeconds);
        _game = game ?? (() => (null, null));
        _settings = store.Load();
        _currentId = _settings.ActiveProfileId;
    }

    public event EventHandler? Changed;

    public RgbConnectionState State => Read(() => _state);

    public bool IsDetecting => Read(() => _detecting);

    public RgbSettings Settings => Read(() => _settings);

    public IReadOnlyList<RgbGameEntry> Games => Settings.Games;

    /// <summary>The profile in effect: the game's while one switched it, else the one the user activated.</summary>
    public RgbProfile CurrentProfile => Read(() => _settings.FindProfile(_currentId) ?? _settings.Profiles[0]);

    /// <summary>
    /// Returns a copy whose IsControllable reflects the not-responding set at the moment of
    /// reading.
    /// </summary>
    public IReadOnlyList<RgbDeviceInfo> Devices => Read(() => _devices
        .Select(device => device.Info with { IsControllable = !_notResponding.Contains(device.Info.Key) })
        .ToArray());

    public IReadOnlyList<string> NotRespondingDeviceKeys => Read(() => _notResponding.ToArray());

    /// <summary>Whether a lost engine should be reconnected: once connected this session, or when the lighting applies at start.</summary>
    public bool WantsConnection => Read(() => !_disposed && (_wantsConnection || _settings.ApplyOnStartup));

    public bool ShouldConnectAtStartup => Read(() => !_disposed && _settings.ApplyOnStartup);

    /// <summary>Whether an audio effect lights a device now, so the sound must be captured.</summary>
    public bool NeedsAudio => Read(() => _state == RgbConnectionState.Connected
        && (_settings.FindProfile(_currentId)?.Devices ?? []).Any(setting => setting.Drive == RgbDriveMode.FullControl
            && RgbEffects.Describe(setting.Effect.EffectId).AudioDriven
            && _devices.Any(device => string.Equals(device.Info.Key, setting.Key, StringComparison.OrdinalIgnoreCase))));

    /// <summary>The frame a device shows under its setting; black unless Sentinel drives it frame by frame.</summary>
    public static RgbColor[] RenderDeviceFrame(RgbDeviceInfo device, RgbDeviceSetting setting, int masterBrightness, double time, RgbSensors sensors)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(setting);
        if (setting.Drive != RgbDriveMode.FullControl || device.IsUnsupported)
        {
            return new RgbColor[device.LedCount];
        }

        var frame = RgbEffects.Render(setting.Effect, device.LedCount, time, sensors);
        // The effect's own brightness was already applied inside Render, so the two multiply:
        // effect brightness 80 and master 50 scale the colours by 0.8 and then by 0.5.
        var master = Math.Clamp(masterBrightness, 0, 100) / 100.0;
        for (var i = 0; i < frame.Length; i++)
        {
            frame[i] = frame[i].Scale(master);
        }

        return frame;
    }

    /// <summary>Connects to the engine, lists the devices and lights them; false when the engine does not answer.</summary>
    public bool Connect()
    {
        lock (_gate)
        {
            // Already connected counts as success; after Dispose it reports false.
            if (_disposed || _state == RgbConnectionState.Connected)
            {
                return !_disposed;
            }

            // Connecting is published under the lock, then the backend is called outside it since
            // connecting may block.
            _state = RgbConnectionState.Connecting;
        }

        RaiseChanged();
        // Devices are listed only after the engine answers; a failed listing has already called
        // Lost.
        var connected = _backend.Connect() && TryLoadDevices();
        lock (_gate)
        {
            // If Dispose ran while connecting, the state stays Disconnected even on success.
            _state = connected && !_disposed ? RgbConnectionState.Connected : RgbConnectionState.Disconnected;
            // OR-assignment, so a failed attempt never clears an earlier successful one.
            _wantsConnection |= connected;
        }

        if (connected)
        {
            // The game is evaluated first so the very first frame comes from the game's profile;
            // fresh clears the send cache so every device gets a value.
            EvaluateGame();
            Push(fresh: true);
            StartLoop();
        }

        RaiseChanged();
        return connected;
    }

    public void RefreshDevices()
    {
        if (State != RgbConnectionState.Connected)
        {
            return;
        }

        if (TryLoadDevices())
        {
            Push(fresh: true);
        }

        RaiseChanged();
    }

    /// <summary>Creates a profile (a copy of the current one, or every device on the default effect) and activates it.</summary>
    public RgbProfile CreateProfile(string name, bool copyCurrent)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The lambda runs synchronously inside Mutate and never returns null, so created is always
        // assigned before it is returned.
        RgbProfile created = null!;
        Mutate(settings =>
        {
            // A copy keeps the source's device settings and master brightness with a new id and
            // trimmed name; a new profile gets default settings for the currently listed devices
            // only.
            created = copyCurrent
                ? (settings.FindProfile(_currentId) ?? settings.Profiles[0]) with { Id = Guid.NewGuid(), Name = name.Trim() }
                : new RgbProfile { Name = name.Trim(), Devices = _devices.Select(device => DefaultSetting(device.Info)).ToArray() };
            _currentId = created.Id;
            return settings with { Profiles = [.. settings.Profiles, created], ActiveProfileId = created.Id };
        });
        return created;
    }

    /// <summary>
    /// False for a blank name or an unknown id.
    /// </summary>
    public bool RenameProfile(Guid id, string name) =>
        !string.IsNullOrWhiteSpace(name) && Mutate(settings => settings.FindProfile(id) is { } profile
            ? settings with { Profiles = settings.Profiles.Select(candidate => candidate == profile ? profile with { Name = name.Trim() } : candidate).ToArray() }
            : null);

    /// <summary>Deletes a profile; the last one stays.</summary>
    public bool DeleteProfile(Guid id) =>
        Mutate(settings => settings.Profiles.Count > 1 && settings.FindProfile(id) is not null
            ? settings with { Profiles = settings.Profiles.Where(profile => profile.Id != id).ToArray() }
            : null);

    public bool ActivateProfile(Guid id) =>
        Mutate(settings =>
        {
            if (settings.FindProfile(id) is null)
            {
                return null;
            }

            // Sets both the profile in effect and the stored active one, even while a game runs;
            // the game's profile returns only when the game changes.
            _currentId = id;
            return settings with { ActiveProfileId = id };
        });

    /// <summary>Activates the profile <paramref name="step"/> places further in the list, wrapping around.</summary>
    public void CycleProfile(int step)
    {
        var profiles = Settings.Profiles;
        var index = profiles.ToList().FindIndex(profile => profile.Id == CurrentProfile.Id);
        // The second modulo keeps the index non-negative: with 3 profiles, the current one at
        // index 0 and step -1, (0 - 1) % 3 is -1, plus 3 is 2, so the last profile is activated.
        ActivateProfile(profiles[((index + step) % profiles.Count + profiles.Count) % profiles.Count].Id);
    }

    public void ActivateStartupProfile()
    {
        if (Settings.StartupProfileId is { } id)
        {
            ActivateProfile(id);
        }
    }

    /// <summary>Under the game-profile policy, creates the game profile when none is set.</summary>
    public void ApplyGameDefaults(string defaultProfileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultProfileName);
        Mutate(settings =>
        {
            // Runs only under the profile policy when no game profile is set; the new profile
            // becomes the game profile but is not activated.
            if (settings.GamePolicy != RgbGamePolicy.Profile || settings.GameProfileId is not null)
            {
                return null;
            }

            var profile = new RgbProfile { Name = defaultProfileName, Devices = _devices.Select(device => DefaultSetting(device.Info)).ToArray() };
            return settings with { Profiles = [.. settings.Profiles, profile], GameProfileId = profile.Id };
        });
    }

    /// <summary>Stores the devices' settings in the current profile and lights them.</summary>
    public void SetDevices(IEnumerable<RgbDeviceSetting> devices)
    {
        // Materialised once so the filter and the Concat read the same changes.
        var changes = devices.ToArray();
        EditCurrent(profile => profile with
        {
            Devices = profile.Devices.Where(existing => !changes.Any(change => string.Equals(change.Key, existing.Key, StringComparison.OrdinalIgnoreCase)))
                .Concat(changes).ToArray()
        });
    }

    public void SetMasterBrightness(int percent) => EditCurrent(profile => profile with { MasterBrightness = Math.Clamp(percent, 0, 100) });

    /// <summary>Switches every device of the current profile off.</summary>
    public void TurnAllOff() => EditCurrent(profile => profile with
    {
        Devices = profile.Devices.Select(device => device with { Drive = RgbDriveMode.Off })
            .Concat(_devices.Where(device => profile.FindDevice(device.Info.Key) is null)
                .Select(device => DefaultSetting(device.Info) with { Drive = RgbDriveMode.Off }))
            .ToArray()
    });

    /// <summary>Resizes a resizable zone within its bounds; false when refused.</summary>
    public bool ResizeZone(string key, int zone, int count)
    {
        // With no match the default tuple has a null Info, which the next check refuses.
        var device = Read(() => _devices.FirstOrDefault(candidate => string.Equals(candidate.Info.Key, key, StringComparison.OrdinalIgnoreCase)));
        // The zone index must be in range, the zone resizable and the count within
        // MinLeds..MaxLeds inclusive.
        if (device.Info is null || zone < 0 || zone >= device.Info.Zones.Count
            || device.Info.Zones[zone] is not { Resizable: true } target || count < target.MinLeds || count > target.MaxLeds)
        {
            return false;
        }

        bool resized;
        try
        {
            // An IOException means the engine is gone; a false return only means the resize was
            // refused.
            resized = _backend.ResizeZone(device.Index, zone, count);
        }
        catch (IOException)
        {
            Lost();
            return false;
        }

        // The device list is reloaded so the new LED counts take effect before a full push.
        if (resized && TryLoadDevices())
        {
            Push(fresh: true);
        }

        RaiseChanged();
        return resized;
    }

    public void UpdateSettings(Func<RgbSettings, RgbSettings> update)
    {
        ArgumentNullException.ThrowIfNull(update);
        // followGame is set because the update may change the games or the game policy.
        Mutate(update, followGame: true);
    }

    /// <summary>Gives a known game its own profile (null: the policy decides); false for an unknown game or profile.</summary>
    public bool SetGameProfile(string key, Guid? profileId) =>
        Mutate(settings => settings.Games.Any(game => game.Key == key) && (profileId is null || settings.FindProfile(profileId) is not null)
            ? settings with { Games = settings.Games.Select(game => game.Key == key ? game with { ProfileId = profileId } : game).ToArray() }
            : null, followGame: true);

    public bool RemoveGame(string key) =>
        Mutate(settings => settings.Games.Any(game => game.Key == key)
            ? settings with { Games = settings.Games.Where(game => game.Key != key).ToArray() }
            : null, followGame: true);

    /// <summary>"NotResponding", "Unsupported" or null.</summary>
    public string? DeviceProblem(string key) => Read(() =>
        _notResponding.Contains(key) ? "NotResponding"
        : _devices.Any(device => string.Equals(device.Info.Key, key, StringComparison.OrdinalIgnoreCase) && device.Info.IsUnsupported) ? "Unsupported"
        : null);

    public void Dispose()
    {
        // A second call returns at once; setting Disconnected also ends the frame loop's while
        // condition.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _state = RgbConnectionState.Disconnected;
            _loop?.Cancel();
        }

        _backend.Dispose();
    }

    private T Read<T>(Func<T> read)
    {
        lock (_gate)
        {
            return read();
        }
    }

    /// <summary>
    /// Raised on the calling thread, which may be the loop's background thread; every caller raises
    /// it outside _gate.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>Applies a change to the settings (null: refused), saves, settles the profile in effect, lights the devices.</summary>
    /// <param name="followGame">The change may concern games: a running game's profile is chosen again.</param>
    private bool Mutate(Func<RgbSettings, RgbSettings?> change, bool followGame = false)
    {
        lock (_gate)
        {
            // The change runs under _gate, so the lambdas may read _currentId and _devices
            // directly and set _currentId.
            if (change(_settings) is not { } next)
            {
                return false;
            }

            _settings = next.Normalize();
            _store.Save(_settings);
            // The profile in effect is chosen again when it was deleted, or when a game runs and
            // the change may concern games; with no game it falls back to ActiveProfileId.
            if (_settings.FindProfile(_currentId) is null || (followGame && _gameKey is not null))
            {
                _currentId = ProfileForGame(_gameKey) ?? _settings.ActiveProfileId;
            }
        }

        // Pushed outside _gate and not fresh, so only devices whose value changed are resent.
        Push(fresh: false);
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Edits the profile in effect, which is the game's profile while one is switched in, not
    /// necessarily the user's active one.
    /// </summary>
    private void EditCurrent(Func<RgbProfile, RgbProfile> edit) =>
        Mutate(settings => settings with
        {
            Profiles = settings.Profiles.Select(profile => profile.Id == _currentId ? edit(profile) : profile).ToArray()
        });

    /// <summary>The profile a running game switches to: its own, else the game profile under that policy; null leaves the user's profile.</summary>
    private Guid? ProfileForGame(string? key)
    {
        if (key is null)
        {
            return null;
        }

        // A game's own profile wins over the policy's shared game profile.
        if (_settings.Games.FirstOrDefault(game => game.Key == key)?.ProfileId is { } own)
        {
            return own;
        }

        return _settings.GamePolicy == RgbGamePolicy.Profile ? _settings.GameProfileId : null;
    }

    private static RgbDeviceSetting DefaultSetting(RgbDeviceInfo device) => new()
    {
        Key = device.Key,
        Drive = device.SupportsDirectControl ? RgbDriveMode.FullControl : device.Modes.Count > 0 ? RgbDriveMode.Hardware : RgbDriveMode.Off
    };

    /// <summary>Lists the devices; a device no profile knows yet gets the default effect in every profile.</summary>
    private bool TryLoadDevices()
    {
        lock (_gate)
        {
            _detecting = true;
        }

        RaiseChanged();
        try
        {
            var listed = _backend.ListDevices();
            var devices = new List<(RgbDeviceInfo, int)>();
            for (var index = 0; index < listed.Count; index++)
            {
                var device = listed[index];
                // Counts earlier devices with the same name and location, so three identical
                // devices get "Name@Location", "...#2" and "...#3"; keys therefore depend on the
                // engine's listing order.
                var twin = listed.Take(index).Count(other => other.Name == device.Name && other.Location == device.Location);
                devices.Add((new RgbDeviceInfo
                {
                    Key = $"{device.Name}@{device.Location}" + (twin > 0 ? $"#{twin + 1}" : string.Empty),
                    Name = device.Name,
                    Kind = device.Kind,
                    Zones = device.Zones.ToArray(),
                    Modes = device.Modes.ToArray(),
                    SupportsDirectControl = device.Direct
                }, index));
            }

            lock (_gate)
            {
                _devices = devices;
                // Drops not-responding keys of devices that are no longer listed.
                _notResponding.RemoveWhere(key => !devices.Any(device => device.Item1.Key == key));
                _detecting = false;
                var listedDevices = devices.Select(device => device.Item1);
                // Every profile gains a default setting for each newly seen device, and the result
                // is saved.
                _settings = _settings with
                {
                    Profiles = _settings.Profiles.Select(profile => profile with
                    {
                        Devices = profile.Devices.Concat(listedDevices.Where(device => profile.FindDevice(device.Key) is null).Select(DefaultSetting)).ToArray()
                    }).ToArray()
                };
                _store.Save(_settings);
            }

            return true;
        }
        catch (IOException)
        {
            lock (_gate)
            {
                _detecting = false;
            }

            Lost();
            return false;
        }
    }

    /// <summary>Sends each device what its setting shows now; only what changed since the last send unless fresh.</summary>
    private void Push(bool fresh)
    {
        lock (_pushGate)
        {
            List<(RgbDeviceInfo Info, int Index)> devices;
            RgbProfile profile;
            // Only the references are snapshotted under _gate; rendering and sending run outside
            // it.
            lock (_gate)
            {
                if (_state != RgbConnectionState.Connected)
                {
                    return;
                }

                devices = _devices;
                profile = _settings.FindProfile(_currentId) ?? _settings.Profiles[0];
            }

            if (fresh)
            {
                _sent.Clear();
            }

            // One clock and sensor reading serve every device, so the devices animate in step.
            var time = _clock();
            var sensors = _sensors();
            var failed = new List<string>();
            var answered = new List<string>();
            try
            {
                foreach (var (device, index) in devices.Where(device => !device.Info.IsUnsupported))
                {
                    // A device the profile lacks gets a setting with only its key.
                    var setting = profile.FindDevice(device.Key) ?? new RgbDeviceSetting { Key = device.Key };
                    object shown;
                    bool sent;
                    // Hardware mode applies only when the device has modes; otherwise a
                    // direct-control device is rendered. The mode index is clamped: 7 on a device
                    // with 3 modes becomes 2.
                    if (setting.Drive == RgbDriveMode.Hardware && device.Modes.Count > 0)
                    {
                        shown = setting.Hardware;
                        // An unchanged value counts as sent without calling the backend.
                        sent = _sent.TryGetValue(device.Key, out var last) && Equals(last, shown)
                            || _backend.SetMode(index, Math.Clamp(setting.Hardware.ModeIndex, 0, device.Modes.Count - 1), setting.Hardware.Colors);
                    }
                    else if (device.SupportsDirectControl)
                    {
                        var frame = RenderDeviceFrame(device, setting, profile.MasterBrightness, time, sensors);
                        shown = frame;
                        // Frames are compared element by element against the last accepted array.
                        sent = _sent.TryGetValue(device.Key, out var last) && last is RgbColor[] previous && previous.AsSpan().SequenceEqual(frame)
                            || _backend.SetLeds(index, frame);
                    }
                    else
                    {
                        // A device with neither hardware modes in use nor direct control is left
                        // as it is.
                        continue;
                    }

                    if (sent)
                    {
                        _sent[device.Key] = shown;
                        answered.Add(device.Key);
                    }
                    else
                    {
                        // Removing the cache entry makes the next push retry this device.
                        _sent.Remove(device.Key);
                        failed.Add(device.Key);
                    }
                }
            }
            catch (IOException)
            {
                // The remaining devices are skipped; the loop stops through Lost.
                Lost();
                return;
            }

            bool changed;
            lock (_gate)
            {
                // Add and Remove act as predicates that change the set and count real changes; the
                // sum is used so both sides always run.
                changed = failed.Count(_notResponding.Add) + answered.Count(_notResponding.Remove) > 0;
            }

            if (changed)
            {
                RaiseChanged();
            }
        }
    }

    /// <summary>Follows the game: records a new one, switches to or back from its profile.</summary>
    private void EvaluateGame()
    {
        string? key = null;
        string? name = null;
        if (_gameActive())
        {
            var (executable, display) = _game();
            // The last path segment lowercased: "C:\Games\Foo.EXE" gives "foo.exe" and, without a
            // display name, the name "foo".
            key = string.IsNullOrWhiteSpace(executable) ? string.Empty : executable.Trim().Split('\\', '/')[^1].ToLowerInvariant();
            name = string.IsNullOrWhiteSpace(display) ? Path.GetFileNameWithoutExtension(key) : display;
        }

        var changed = false;
        lock (_gate)
        {
            // A new executable is recorded once; an empty key is not recorded but still counts as
            // a running game below.
            if (!string.IsNullOrEmpty(key) && _settings.Games.All(game => game.Key != key))
            {
                _settings = _settings with { Games = [.. _settings.Games, new RgbGameEntry { Key = key, Name = name! }] };
                _store.Save(_settings);
                changed = true;
            }

            // Acts only when the game starts, stops or changes, so a profile the user picks while
            // the same game runs is kept.
            if (key != _gameKey)
            {
                _gameKey = key;
                var next = ProfileForGame(key) ?? _settings.ActiveProfileId;
                changed |= next != _currentId;
                _currentId = next;
            }
        }

        if (changed)
        {
            RaiseChanged();
        }
    }

    private void StartLoop()
    {
        if (!_animate)
        {
            return;
        }

        CancellationToken token;
        lock (_gate)
        {
            // Any earlier loop is cancelled first so only one loop runs.
            _loop?.Cancel();
            _loop = new CancellationTokenSource();
            token = _loop.Token;
        }

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested && State == RgbConnectionState.Connected)
            {
                try
                {
                    EvaluateGame();
                    Push(fresh: false);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // A failing sensor or game callback skips one frame; the next one tries again.
                }

                try
                {
                    // The frame rate is read every iteration, so a change applies from the next
                    // frame; 30 gives 1000 / 30 = 33 ms by integer division.
                    await Task.Delay(1000 / Settings.FrameRate, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }, token);
    }

    /// <summary>The engine went away: disconnected until the next Connect.</summary>
    private void Lost()
    {
        lock (_gate)
        {
            _state = RgbConnectionState.Disconnected;
            // _wantsConnection is left as it is, so WantsConnection still asks for a reconnect.
            _loop?.Cancel();
        }

        _backend.Disconnect();
        RaiseChanged();
    }
}
