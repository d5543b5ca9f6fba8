using Sentinel.Core.Rgb;

namespace Sentinel.Tests.Rgb;

/// <summary>The app's RGB controller against the engine stand-in: what each job leaves on the devices' LEDs.</summary>
public sealed class RgbControllerTests
{
    private static readonly RgbColor Red = new(255, 0, 0);
    private static readonly RgbColor Blue = new(0, 0, 255);

    [Fact]
    public void Profiles_are_created_renamed_activated_cycled_and_the_startup_one_returns()
    {
        using var rig = new RgbRig();
        Assert.True(rig.Controller.Connect());
        var builtin = rig.Controller.CurrentProfile;
        Assert.Equal(rig.Expected("Strip"), rig.Leds("Strip"));
        Assert.Contains(rig.Leds("Strip"), color => color != RgbColor.Black);

        var comets = rig.Controller.CreateProfile("Comets", copyCurrent: false);
        rig.Controller.SetDevices([new RgbDeviceSetting { Key = rig.Device("Strip").Key, Drive = RgbDriveMode.FullControl, Effect = RgbEffects.CreateDefault("comet") with { Colors = [Blue] } }]);
        Assert.Equal(comets.Id, rig.Controller.CurrentProfile.Id);
        Assert.Equal(rig.Expected("Strip"), rig.Leds("Strip"));
        Assert.Contains(rig.Leds("Strip"), color => color.B > 0 && color.R == 0);

        Assert.True(rig.Controller.RenameProfile(comets.Id, "Blue comets"));
        rig.Controller.CycleProfile(1);
        Assert.Equal(builtin.Id, rig.Controller.CurrentProfile.Id);
        Assert.Equal(rig.Expected("Strip"), rig.Leds("Strip"));
        Assert.True(rig.Controller.ActivateProfile(comets.Id));
        Assert.Equal(rig.Expected("Strip"), rig.Leds("Strip"));

        rig.Controller.UpdateSettings(settings => settings with { StartupProfileId = comets.Id, ActiveProfileId = builtin.Id });
        using var nextSession = rig.NewController();
        nextSession.ActivateStartupProfile();
        Assert.Equal("Blue comets", nextSession.CurrentProfile.Name);
        Assert.Equal([Blue], nextSession.CurrentProfile.FindDevice(rig.Device("Strip").Key)!.Effect.Colors);
        Assert.True(nextSession.DeleteProfile(comets.Id));
        Assert.Equal(builtin.Id, Assert.Single(new RgbSettingsStore(rig.SettingsDirectory).Load().Profiles).Id);
    }

    [Fact]
    public void Device_colours_hardware_mode_master_brightness_and_all_off_reach_the_leds()
    {
        using var rig = new RgbRig();
        Assert.True(rig.Controller.Connect());
        var board = rig.Device("Board");

        rig.Controller.SetDevices(
        [
            new RgbDeviceSetting { Key = rig.Device("Strip").Key, Drive = RgbDriveMode.FullControl, Effect = RgbEffects.CreateDefault("static") with { Colors = [Red] } },
            new RgbDeviceSetting { Key = board.Key, Drive = RgbDriveMode.Hardware, Hardware = new RgbHardwareSetting { ModeIndex = 0, Colors = [Blue] } }
        ]);
        Assert.All(rig.Leds("Strip"), color => Assert.Equal(Red, color));
        Assert.All(rig.Leds("Board"), color => Assert.Equal(Blue, color));
        Assert.Equal(board.LedCount, rig.Leds("Board").Length);

        rig.Controller.SetMasterBrightness(50);
        Assert.All(rig.Leds("Strip"), color => Assert.Equal(new RgbColor(128, 0, 0), color));

        rig.Controller.TurnAllOff();
        Assert.All(rig.Leds("Strip").Concat(rig.Leds("Board")), color => Assert.Equal(RgbColor.Black, color));
        Assert.All(rig.Controller.CurrentProfile.Devices, device => Assert.Equal(RgbDriveMode.Off, device.Drive));
    }

    [Fact]
    public void A_resizable_zone_takes_a_size_within_its_bounds_only()
    {
        using var rig = new RgbRig();
        Assert.True(rig.Controller.Connect());
        var key = rig.Device("Board").Key;

        Assert.True(rig.Controller.ResizeZone(key, 1, 20));
        Assert.Equal(24, rig.Device("Board").LedCount);
        Assert.Equal(rig.Expected("Board"), rig.Leds("Board"));

        Assert.False(rig.Controller.ResizeZone(key, 0, 5));
        Assert.False(rig.Controller.ResizeZone(key, 1, 61));
        Assert.False(rig.Controller.ResizeZone("no such device", 1, 10));
        Assert.Equal(24, rig.Leds("Board").Length);
    }

    [Fact]
    public void A_game_with_its_own_profile_switches_to_it_while_it_runs()
    {
        var running = false;
        using var rig = new RgbRig(animate: true, () => Volatile.Read(ref running), () => ("C:\\Games\\Racer.exe", "Racer"));
        Assert.True(rig.Controller.Connect());
        var builtin = rig.Controller.CurrentProfile;
        var racing = rig.Controller.CreateProfile("Racing", copyCurrent: true);
        rig.Controller.SetDevices([new RgbDeviceSetting { Key = rig.Device("Strip").Key, Drive = RgbDriveMode.FullControl, Effect = RgbEffects.CreateDefault("static") with { Colors = [Blue] } }]);
        Assert.True(rig.Controller.ActivateProfile(builtin.Id));

        Volatile.Write(ref running, true);
        RgbRig.WaitFor(() => rig.Controller.Games.Any(game => game.Key == "racer.exe" && game.Name == "Racer"));
        Assert.Equal(builtin.Id, rig.Controller.CurrentProfile.Id);
        Assert.True(rig.Controller.SetGameProfile("racer.exe", racing.Id));
        Assert.Equal(racing.Id, rig.Controller.CurrentProfile.Id);
        RgbRig.WaitFor(() => rig.Leds("Strip").All(color => color == Blue));

        Volatile.Write(ref running, false);
        RgbRig.WaitFor(() => rig.Controller.CurrentProfile.Id == builtin.Id);
        Assert.False(rig.Controller.SetGameProfile("unknown.exe", racing.Id));
        Assert.False(rig.Controller.SetGameProfile("racer.exe", Guid.NewGuid()));
    }

    [Fact]
    public void An_audio_effect_lights_as_much_of_the_strip_as_the_analysed_sound()
    {
        var analyzer = new RgbAudioAnalyzer(48000);
        analyzer.Push(Enumerable.Range(0, 4800).Select(i => (float)(0.2 * Math.Sin(2 * Math.PI * 60 * i / 48000))).ToArray());
        var sound = analyzer.Current;
        using var rig = new RgbRig { Sensors = new RgbSensors(null, null, null, null, null, sound) };
        Assert.True(rig.Controller.Connect());

        rig.Controller.SetDevices([new RgbDeviceSetting { Key = rig.Device("Strip").Key, Drive = RgbDriveMode.FullControl, Effect = RgbEffects.CreateDefault("audio-vu") }]);
        var lit = rig.Leds("Strip").Count(color => color != RgbColor.Black);

        Assert.True(sound.Bass > sound.Treble && sound.Level > 0.2);
        Assert.True(rig.Controller.NeedsAudio);
        Assert.Equal(rig.Expected("Strip"), rig.Leds("Strip"));
        Assert.InRange(lit, 2, 8);
        for (var i = 0; i < 50; i++)
        {
            analyzer.Push(new float[4800]);
        }

        Assert.Equal(0, analyzer.Current.Level);
    }

    [Fact]
    public void Refusals_last_profile_unknown_profile_blank_name_and_an_engine_that_is_gone()
    {
        using var rig = new RgbRig();
        var only = rig.Controller.CurrentProfile.Id;
        Assert.False(rig.Controller.DeleteProfile(only));
        Assert.False(rig.Controller.ActivateProfile(Guid.NewGuid()));
        Assert.False(rig.Controller.RenameProfile(only, " "));
        using (var nowhere = new RgbController(new OpenRgbBackend("127.0.0.1", RgbRig.FreePort()), new RgbSettingsStore(rig.SettingsDirectory), () => default, () => false, false))
        {
            Assert.False(nowhere.Connect());
            Assert.Equal(RgbConnectionState.Disconnected, nowhere.State);
        }

        Assert.True(rig.Controller.Connect());
        rig.Engine.Dispose();
        rig.Controller.SetMasterBrightness(10);
        Assert.Equal(RgbConnectionState.Disconnected, rig.Controller.State);
        Assert.True(rig.Controller.WantsConnection);
    }
}
