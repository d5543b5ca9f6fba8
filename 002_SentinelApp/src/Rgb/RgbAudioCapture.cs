using Sentinel.Core.Rgb;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Threading;

namespace Sentinel.App.Rgb;

/// <summary>
/// This is the audio manager for the rgb tool. It listens to the audio, analyzes,
/// and then selects the colors based on what you're listening to in the audio. It
/// uses whatever you've got set as your default audio output device.
/// </summary>
internal sealed class RgbAudioCapture : IDisposable
{
    /// <summary>
    /// After 160 ms with no packets, the watchdog pushes silence so the analyser keeps receiving
    /// frames when the device delivers nothing.
    /// </summary>
    private static readonly TimeSpan SilenceAfter = TimeSpan.FromMilliseconds(160);
    private static readonly TimeSpan DeviceCheckInterval = TimeSpan.FromSeconds(2);

    private readonly object _gate = new();
    /// <summary>
    /// Zero-filled block pushed on each silent watchdog tick; at 48000 Hz its 480 samples are 10
    /// ms.
    /// </summary>
    private readonly float[] _silence = new float[480];
    private WasapiLoopbackCapture? _capture;
    private MMDeviceEnumerator? _enumerator;
    private RgbAudioAnalyzer? _analyzer;
    private Timer? _watchdog;
    private string? _deviceId;
    /// <summary>
    /// OnData writes this outside _gate, so every read and write goes through Interlocked.
    /// </summary>
    private long _lastDataTicks;
    private DateTime _lastDeviceCheckUtc = DateTime.MinValue;
    private bool _wanted;
    private bool _disposed;

    public bool IsRunning
    {
        get
        {
            lock (_gate) return _capture is not null;
        }
    }

    public RgbAudioFrame? Current
    {
        get
        {
            // Null whenever capture is stopped, so callers never see a frame from a stopped
            // session.
            lock (_gate) return _capture is null ? null : _analyzer?.Current;
        }
    }

    /// <summary>
    /// Tells it whether it should be using the tool or not (that is to say t
    /// here's a profile set that uses the tool, and the parent switch is on,
    /// and that profile is active.) if true, it starts the capture, if false
    /// it stops it.
    /// </summary>
    public void SetWanted(bool wanted)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _wanted = wanted;
            if (!wanted)
            {
                StopLocked();
                return;
            }

            // A failed start leaves no watchdog, so nothing retries it until SetWanted(true) is
            // called again.
            if (_capture is null) StartLocked();
        }
    }

    /// <summary>
    /// Disposes the audio capture, stopping it and releasing resources.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;

            _disposed = true;
            _wanted = false;
            StopLocked();
            // The enumerator is reused across restarts and released only here.
            _enumerator?.Dispose();
            _enumerator = null;
        }
    }

	/// <summary>
    /// This is how it sets the audio capture out ready for use and starts the
    /// capture and gets it ready to go with the analysis. Will stop itself if
    /// there's an error somehow, but better it knows first hand rather than
    /// just terminating on it's own.
    /// </summary>
    private void StartLocked()
    {
        try
        {
            _enumerator ??= new MMDeviceEnumerator();
            using MMDevice device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var capture = new WasapiLoopbackCapture(device);
            // Stored so the watchdog can tell when the default output device has changed.
            _deviceId = device.ID;
            _analyzer = new RgbAudioAnalyzer(capture.WaveFormat.SampleRate);
            _lastDataTicks = Environment.TickCount64;
            // Handlers are attached before StartRecording so the first packets reach OnData.
            capture.DataAvailable += OnData;
            capture.RecordingStopped += OnStopped;
            capture.StartRecording();
            _capture = capture;
            // Ticks every 40 ms on a pool thread and takes _gate on each tick.
            _watchdog ??= new Timer(OnWatchdog, null, TimeSpan.FromMilliseconds(40), TimeSpan.FromMilliseconds(40));
        }
        catch (Exception)
        {
            // Clears any partly set state, so IsRunning stays false after a failed start.
            StopLocked();
        }
    }

    /// <summary>
    /// Stops the audio capture entirely, allowing it to be cleaned up.
    /// </summary>
    private void StopLocked()
    {
        _watchdog?.Dispose();
        _watchdog = null;
        StopCaptureLocked();
    }

    /// <summary>
    /// Stops the capture but keeps the watchdog, so it can start the capture again.
    /// </summary>
    private void StopCaptureLocked()
    {
        WasapiLoopbackCapture? capture = _capture;
        _capture = null;
        if (capture is not null)
        {
            // Detaching first keeps the RecordingStopped raised by this deliberate stop away from
            // OnStopped.
            capture.DataAvailable -= OnData;
            capture.RecordingStopped -= OnStopped;
            try { capture.StopRecording(); } catch { }
            capture.Dispose();
        }

        _analyzer = null;
        _deviceId = null;
    }

    /// <summary>
    /// Analyzes the data that's being collected during the sample packets.
    /// </summary>
    private void OnData(object? sender, WaveInEventArgs e)
    {
        RgbAudioAnalyzer? analyzer;
        WaveFormat format;
        // Only the references are read, without _gate, so the capture thread never waits on it while
        // a stop disposes the capture. The fallback format only keeps format non-null.
        analyzer = Volatile.Read(ref _analyzer);
        format = Volatile.Read(ref _capture)?.WaveFormat
            ?? new WaveFormat(48000, 32, 2);

        if (analyzer is null || e.BytesRecorded <= 0) return;

        Interlocked.Exchange(ref _lastDataTicks, Environment.TickCount64);
        float[] mono = ToMono(e.Buffer.AsSpan(0, e.BytesRecorded), format);
        analyzer.Push(mono);
    }

    /// <summary>
    /// Gets to stop the audio capture if it's still wanted.
    /// </summary>
    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        lock (_gate)
        {
            // An unplanned stop clears capture and analyser; the watchdog stays to restart them.
            if (!_disposed && _wanted) StopCaptureLocked();
        }
    }

    /// <summary>
    /// Watches over the capture calls to make sure it stays running when wanted,
    /// makes sure there's no auto-muting, and checks whether the audio device
    /// has changed or not.
    /// </summary>
    private void OnWatchdog(object? state)
    {
        lock (_gate)
        {
            if (_disposed || !_wanted) return;
            if (_capture is null)
            {
                StartLocked();
                return;
            }

            if (Environment.TickCount64 - Interlocked.Read(ref _lastDataTicks) > SilenceAfter.TotalMilliseconds)
                _analyzer?.Push(_silence);

            DateTime now = DateTime.UtcNow;
            // The device lookup runs at most every 2 s; the first tick checks at once because the
            // last check starts at MinValue.
            if (now - _lastDeviceCheckUtc < DeviceCheckInterval) return;

            _lastDeviceCheckUtc = now;
            try
            {
                using MMDevice device = _enumerator!.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                // Restarts on the new default device when the endpoint ID differs.
                if (!string.Equals(device.ID, _deviceId, StringComparison.Ordinal))
                {
                    StopLocked();
                    StartLocked();
                }
            }
            catch
            {
                // A transient device state should not crash the capture.
                StopCaptureLocked();
            }
        }
    }

    /// <summary>
    /// Mixes the captured samples of every channel down to a single mono buffer.
    /// </summary>
    internal static float[] ToMono(ReadOnlySpan<byte> buffer, WaveFormat format)
    {
        // Both are floored at 1 so a zero in the format can't divide by zero. With 32-bit stereo a
        // frame is 8 bytes, so 3840 bytes give 480 frames; a trailing partial frame is dropped.
        int channels = Math.Max(1, format.Channels);
        int bytesPerSample = Math.Max(1, format.BitsPerSample / 8);
        int frames = buffer.Length / (bytesPerSample * channels);
        float[] mono = new float[frames];
        for (int frame = 0; frame < frames; frame++)
        {
            float sum = 0;
            for (int channel = 0; channel < channels; channel++)
            {
                ReadOnlySpan<byte> sample = buffer.Slice((frame * channels + channel) * bytesPerSample, bytesPerSample);
                // 24-bit samples go into the top three bytes of an int, so the sign comes from the
                // top byte and the int.MaxValue scaling matches 32-bit PCM. Any other width adds
                // 0.
                sum += bytesPerSample switch
                {
                    4 when format.Encoding == WaveFormatEncoding.Pcm => System.Runtime.InteropServices.MemoryMarshal.Read<int>(sample) / (float)int.MaxValue,
                    4 => System.Runtime.InteropServices.MemoryMarshal.Read<float>(sample),
                    3 => ((sample[0] << 8) | (sample[1] << 16) | (sample[2] << 24)) / (float)int.MaxValue,
                    2 => System.Runtime.InteropServices.MemoryMarshal.Read<short>(sample) / 32768f,
                    _ => 0
                };
            }

            // Averaging rather than summing keeps mono in the per-channel range.
            mono[frame] = sum / channels;
        }

        return mono;
    }
}
