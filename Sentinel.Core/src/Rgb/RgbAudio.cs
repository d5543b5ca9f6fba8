namespace Sentinel.Core.Rgb;

public enum RgbAudioSource
{
    Level,
    Bass,
    Mid,
    Treble
}

public enum RgbSensorSource
{
    Cpu,
    Gpu,
    CpuLoad,
    GpuLoad,
    Memory
}

/// <summary>The sound being played, each part from 0 to 1.</summary>
public sealed record RgbAudioFrame(double Level, double Bass, double Mid, double Treble)
{
    public static RgbAudioFrame Silent { get; } = new(0, 0, 0, 0);

    /// <summary>A made-up beat derived from the time, so audio previews move without sound.</summary>
    public static RgbAudioFrame Synthetic(double seconds)
    {
        var beat = Math.Pow(Math.Max(0, Math.Cos(Math.PI * 2 * seconds)), 4);
        var bass = 0.2 + 0.8 * beat;
        var mid = 0.4 + 0.3 * Math.Sin(2 * Math.PI * 0.7 * seconds);
        var treble = 0.3 + 0.3 * Math.Sin(2 * Math.PI * 1.3 * seconds + 1);
        return new RgbAudioFrame((bass + mid + treble) / 3, bass, mid, treble);
    }

    public double Band(RgbAudioSource source) => source switch
    {
        RgbAudioSource.Bass => Bass,
        RgbAudioSource.Mid => Mid,
        RgbAudioSource.Treble => Treble,
        _ => Level
    };
}

/// <summary>What the sensor- and audio-driven effects read; a missing reading is null.</summary>
public record struct RgbSensors(
    double? CpuTemperature,
    double? GpuTemperature,
    double? CpuLoad,
    double? GpuLoad,
    double? MemoryLoad,
    RgbAudioFrame? Audio)
{
    public readonly double? Read(RgbSensorSource source) => source switch
    {
        RgbSensorSource.Cpu => CpuTemperature,
        RgbSensorSource.Gpu => GpuTemperature,
        RgbSensorSource.CpuLoad => CpuLoad,
        RgbSensorSource.GpuLoad => GpuLoad,
        _ => MemoryLoad
    };
}

/// <summary>
/// Turns mono samples into a level and three bands (bass below about 250 Hz, treble above about
/// 4 kHz): one-pole filters split the signal, each block's RMS is scaled to 0..1 and the values
/// fall back slowly so the lights do not flicker.
/// </summary>
public sealed class RgbAudioAnalyzer
{
    private const double Gain = 2.5;
    private const double FallPerSecond = 2.5;
    private readonly int _sampleRate;
    private readonly double _bassCoefficient;
    private readonly double _trebleCoefficient;
    private double _low;
    private double _lowMid;
    private RgbAudioFrame _current = RgbAudioFrame.Silent;

    public RgbAudioAnalyzer(int sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        _sampleRate = sampleRate;
        _bassCoefficient = 1 - Math.Exp(-2 * Math.PI * 250 / sampleRate);
        _trebleCoefficient = 1 - Math.Exp(-2 * Math.PI * 4000 / sampleRate);
    }

    public RgbAudioFrame Current => Volatile.Read(ref _current);

    public void Push(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty)
        {
            return;
        }

        double level = 0, bass = 0, mid = 0, treble = 0;
        foreach (var sample in samples)
        {
            _low += _bassCoefficient * (sample - _low);
            _lowMid += _trebleCoefficient * (sample - _lowMid);
            level += sample * sample;
            bass += _low * _low;
            mid += (_lowMid - _low) * (_lowMid - _low);
            treble += (sample - _lowMid) * (sample - _lowMid);
        }

        var previous = Current;
        var fall = FallPerSecond * samples.Length / _sampleRate;
        Volatile.Write(ref _current, new RgbAudioFrame(
            Follow(previous.Level, level, samples.Length, fall),
            Follow(previous.Bass, bass, samples.Length, fall),
            Follow(previous.Mid, mid, samples.Length, fall),
            Follow(previous.Treble, treble, samples.Length, fall)));
    }

    /// <summary>Rises at once to a louder block, falls back at a limited pace.</summary>
    private static double Follow(double previous, double sumOfSquares, int count, double fall) =>
        Math.Max(Math.Clamp(Math.Sqrt(sumOfSquares / count) * Gain, 0, 1), Math.Max(0, previous - fall));
}
