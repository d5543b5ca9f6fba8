// Stand-in for starting the PresentMon frame-capture engine (EldeVo.Sentinel.FrameCapture.exe), which is not shipped here:
// it writes the capture the engine would, in PresentMon's CSV layout, with simulated frames of the named process while it runs.
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Sentinel.Core.PerformanceTest;

public sealed class PresentMonProcessLauncher
{
    public PresentMonProcess Start(string engineExecutable, PresentMonCaptureRequest request) => new(request);
}

/// <summary>
/// One running capture. Frames come at a rate drawn for this capture (60 to 165 FPS), each within
/// about 6 % of it, with a rare hitch, and are appended as their present time passes, only while a
/// process of the requested name (and id, when one is given) runs.
/// </summary>
public sealed class PresentMonProcess : IDisposable
{
    private const string Header = "Application,ProcessID,SwapChainAddress,PresentRuntime,SyncInterval,PresentFlags,AllowsTearing,PresentMode,CPUStartTime,MsBetweenPresents,MsBetweenDisplayChange,MsInPresentAPI,MsUntilDisplayed";
    private readonly PresentMonCaptureRequest _request;
    private readonly Random _random = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly double _frameMs;
    private readonly Timer _timer;
    private readonly object _sync = new();
    private double _presentedMs;
    private double _nextFrameMs;
    private bool _stopped;

    internal PresentMonProcess(PresentMonCaptureRequest request)
    {
        _request = request;
        _frameMs = 1000.0 / _random.Next(60, 166);
        _nextFrameMs = NextFrame();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(request.OutputFile))!);
        File.WriteAllText(request.OutputFile, Header + "\n");
        _timer = new Timer(_ => Write(), null, 100, 100);
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (_stopped) return;
            WriteLocked();
            _stopped = true;
        }

        _timer.Dispose();
    }

    public void Dispose() => Stop();

    private void Write()
    {
        lock (_sync)
        {
            if (!_stopped) WriteLocked();
        }
    }

    private void WriteLocked()
    {
        var rows = new StringBuilder();
        var now = _clock.Elapsed.TotalMilliseconds;
        if (!TargetRuns())
        {
            _presentedMs = now;
            return;
        }

        while (_presentedMs + _nextFrameMs <= now)
        {
            var frame = _nextFrameMs;
            _presentedMs += frame;
            rows.Append(CultureInfo.InvariantCulture,
                $"{_request.ProcessName},{_request.ProcessId ?? 0},0x000001F4A2C3D000,DXGI,0,0,1,Hardware: Independent Flip,{_presentedMs:0.0000},{frame:0.0000},{frame:0.0000},0.1500,{frame * 0.8:0.0000}\n");
            _nextFrameMs = NextFrame();
        }

        if (rows.Length > 0) File.AppendAllText(_request.OutputFile, rows.ToString());
    }

    private bool TargetRuns()
    {
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_request.ProcessName));
        try
        {
            return processes.Any(process => _request.ProcessId is not { } id || process.Id == id);
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    private double NextFrame()
    {
        var hitch = _random.NextDouble() < 0.003 ? 3 + _random.NextDouble() * 3 : 1;
        return _frameMs * hitch * (1 + (_random.NextDouble() - 0.5) * 0.12);
    }
}
