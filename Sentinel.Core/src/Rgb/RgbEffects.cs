/*
 * Describes the available effects, builds their default settings and renders one frame from an
 * effect's settings, the time and the sensor and audio readings. Render computes each LED from its
 * position along the strip and a time phase scaled by speed, then applies the effect's own
 * brightness; the controller applies the profile's master brightness on top.
 */
namespace Sentinel.Core.Rgb;

public enum RgbDirection
{
    Forward,
    Reverse,
    Bounce
}

public enum RgbEffectCategory
{
    Basic,
    Animated,
    Sensor,
    Audio
}

/// <summary>What an effect uses, so the editor shows only its settings.</summary>
public sealed record RgbEffectDescriptor(
    string Id,
    RgbEffectCategory Category,
    bool UsesColors,
    int MinColors,
    int MaxColors,
    bool UsesSpeed,
    bool UsesDirection,
    bool UsesSize,
    bool AudioDriven,
    bool SensorDriven,
    bool PerLedColors);

/// <summary>One effect with its settings; speed, brightness, size and sensitivity run from 0 to 100.</summary>
public sealed record RgbEffectSettings
{
    public string EffectId { get; init; } = "off";
    public IReadOnlyList<RgbColor> Colors { get; init; } = [];
    public int Speed { get; init; } = 50;
    public int Brightness { get; init; } = 100;
    public int Size { get; init; } = 50;
    public int Sensitivity { get; init; } = 50;
    public RgbAudioSource AudioSource { get; init; }
    public RgbDirection Direction { get; init; }
    public RgbSensorSource Sensor { get; init; }
    public double SensorMin { get; init; } = 30;
    public double SensorMax { get; init; } = 90;

    /// <summary>The painted colour of each LED (the "custom" effect).</summary>
    public IReadOnlyList<RgbColor>? LedColors { get; init; }
}

/// <summary>The effect catalogue and the renderer: a frame is computed from the settings, the time and the sensors.</summary>
public static class RgbEffects
{
    private static readonly RgbColor Pink = new(255, 46, 136);
    private static readonly RgbColor Cyan = new(0, 200, 255);

    /// <summary>
    /// The first entry, "off", is what Describe returns for any unknown id.
    /// </summary>
    public static IReadOnlyList<RgbEffectDescriptor> All { get; } =
    [
        new("off", RgbEffectCategory.Basic, false, 0, 0, false, false, false, false, false, false),
        new("static", RgbEffectCategory.Basic, true, 1, 8, false, false, false, false, false, false),
        new("custom", RgbEffectCategory.Basic, false, 0, 0, false, false, false, false, false, true),
        new("breathing", RgbEffectCategory.Animated, true, 1, 4, true, false, false, false, false, false),
        new("rainbow-wave", RgbEffectCategory.Animated, false, 0, 0, true, true, true, false, false, false),
        new("comet", RgbEffectCategory.Animated, true, 1, 4, true, true, true, false, false, false),
        new("sensor-color", RgbEffectCategory.Sensor, true, 2, 4, false, false, false, false, true, false),
        new("audio-vu", RgbEffectCategory.Audio, true, 1, 4, false, true, false, true, false, false),
        new("audio-spectrum", RgbEffectCategory.Audio, true, 2, 4, false, true, false, true, false, false),
        new("audio-bass", RgbEffectCategory.Audio, true, 1, 4, false, false, false, true, false, false)
    ];

    /// <summary>The descriptor of an effect; an unknown id reads as "off".</summary>
    public static RgbEffectDescriptor Describe(string? id) =>
        All.FirstOrDefault(effect => string.Equals(effect.Id, id, StringComparison.Ordinal)) ?? All[0];

    public static RgbEffectSettings CreateDefault(string id)
    {
        var descriptor = Describe(id);
        // The sensor and VU effects get a three-colour gradient from low to high; other effects
        // get pink and cyan when they need two colours, pink when they need one.
        IReadOnlyList<RgbColor> colors = descriptor.Id switch
        {
            "sensor-color" => [new RgbColor(0, 110, 255), new RgbColor(255, 200, 0), new RgbColor(255, 20, 20)],
            "audio-vu" => [new RgbColor(0, 220, 80), new RgbColor(255, 200, 0), new RgbColor(255, 20, 20)],
            _ when descriptor.MinColors >= 2 => [Pink, Cyan],
            _ when descriptor.UsesColors => [Pink],
            _ => []
        };
        return new RgbEffectSettings
        {
            EffectId = descriptor.Id,
            Colors = colors,
            AudioSource = descriptor.Id == "audio-bass" ? RgbAudioSource.Bass : RgbAudioSource.Level
        };
    }

    /// <summary>Whether the effect lets the user pick the audio band it follows (the bass pulse always follows the bass).</summary>
    public static bool UsesAudioSource(string id) => id == "audio-vu";

    /// <summary>One frame of the effect for a strip of LEDs, at the effect's own brightness.</summary>
    public static RgbColor[] Render(RgbEffectSettings settings, int ledCount, double time, RgbSensors sensors)
    {
        // A negative count gives an empty frame.
        var frame = new RgbColor[Math.Max(0, ledCount)];
        var colors = settings.Colors.Count > 0 ? settings.Colors : [Pink];
        // Speed 0 gives 0.05 cycles per second and 100 gives 1.0; at speed 50 the rate is 0.525,
        // so 10 seconds give phase 5.25.
        var phase = time * (0.05 + Math.Clamp(settings.Speed, 0, 100) / 100.0 * 0.95);
        var audio = sensors.Audio ?? RgbAudioFrame.Silent;
        // Sensitivity maps to a gain from 0.25 to 2.0; 50 gives 1.125.
        var gain = 0.25 + Math.Clamp(settings.Sensitivity, 0, 100) / 100.0 * 1.75;
        var size = Math.Clamp(settings.Size, 0, 100) / 100.0;
        var effect = Describe(settings.EffectId).Id;
        for (var i = 0; i < frame.Length; i++)
        {
            // From 0 at the first LED to 1 at the last; a single LED sits at 0.
            var position = frame.Length <= 1 ? 0 : i / (double)(frame.Length - 1);
            frame[i] = effect switch
            {
                "static" => RgbPalette.Sample(colors, position, false),
                "custom" => settings.LedColors is { } painted && i < painted.Count ? painted[i] : RgbColor.Black,
                "breathing" => colors[(int)Math.Floor(phase) % colors.Count].Scale(0.5 - 0.5 * Math.Cos(2 * Math.PI * phase)),
                "rainbow-wave" => RgbColor.FromHsv(i / (double)frame.Length * (0.25 + size * 2.75) - Signed(settings.Direction, phase), 1, 1),
                "comet" => RgbPalette.Sample(colors, position, false).Scale(Comet(settings.Direction, position, phase, 0.05 + size * 0.5)),
                "sensor-color" => RgbPalette.Sample(colors, SensorFraction(settings, sensors), false),
                "audio-vu" => RgbPalette.Sample(colors, position, false).Scale(
                    Math.Clamp(Clamp01(audio.Band(settings.AudioSource) * gain) * frame.Length - Along(settings.Direction, position) * (frame.Length - 1), 0, 1)),
                "audio-spectrum" => RgbPalette.Sample(colors, position, false).Scale(Clamp01(Spectrum(audio, Along(settings.Direction, position)) * gain)),
                "audio-bass" => RgbPalette.Sample(colors, Clamp01(audio.Bass * gain), false).Scale(Clamp01(audio.Bass * gain)),
                _ => RgbColor.Black
            };
        }

        // The effect's own brightness applies after the effect is computed.
        var brightness = Math.Clamp(settings.Brightness, 0, 100) / 100.0;
        for (var i = 0; i < frame.Length; i++)
        {
            frame[i] = frame[i].Scale(brightness);
        }

        return frame;
    }

    private static double Clamp01(double value) => Math.Clamp(value, 0, 1);

    private static double Signed(RgbDirection direction, double phase) => direction == RgbDirection.Reverse ? -phase : phase;

    /// <summary>Where along the strip a position counts from: reversed, or from the centre outwards for bounce.</summary>
    private static double Along(RgbDirection direction, double position) => direction switch
    {
        RgbDirection.Reverse => 1 - position,
        RgbDirection.Bounce => Math.Abs(position - 0.5) * 2,
        _ => position
    };

    /// <summary>Brightness of a LED behind a travelling head with a fading tail.</summary>
    private static double Comet(RgbDirection direction, double position, double phase, double tail)
    {
        // The head runs once along the strip per phase cycle; under bounce it goes out and back.
        // The tail length runs from 0.05 to 0.55 of the strip with size.
        var cycle = phase - Math.Floor(phase);
        var head = direction switch
        {
            RgbDirection.Reverse => 1 - cycle,
            RgbDirection.Bounce => 1 - Math.Abs(2 * cycle - 1),
            _ => cycle
        };
        var behind = direction switch
        {
            RgbDirection.Reverse => position - head,
            RgbDirection.Bounce => Math.Abs(head - position),
            _ => head - position
        };
        // Brightness falls linearly from 1 at the head to 0 at the tail's end; under bounce the
        // distance is absolute, so the tail lies on both sides.
        return behind < 0 || behind > tail ? 0 : 1 - behind / tail;
    }

    /// <summary>
    /// Interpolates from bass to mid over the first half of the strip and from mid to treble over
    /// the second.
    /// </summary>
    private static double Spectrum(RgbAudioFrame audio, double position) => position < 0.5
        ? audio.Bass + (audio.Mid - audio.Bass) * position * 2
        : audio.Mid + (audio.Treble - audio.Mid) * (position - 0.5) * 2;

    private static double SensorFraction(RgbEffectSettings settings, RgbSensors sensors)
    {
        var reading = sensors.Read(settings.Sensor);
        var span = settings.SensorMax - settings.SensorMin;
        // No reading or a non-positive span gives 0, the first colour; with the defaults 30 to 90,
        // a reading of 60 gives 0.5.
        return reading is not { } value || span <= 0 ? 0 : Clamp01((value - settings.SensorMin) / span);
    }
}
