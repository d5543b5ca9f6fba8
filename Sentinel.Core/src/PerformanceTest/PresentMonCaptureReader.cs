using System.Globalization;
using System.Text;

namespace Sentinel.Core.PerformanceTest;

/// <summary>What the frame-capture engine is asked to record, and where it writes its CSV.</summary>
public sealed record PresentMonCaptureRequest(string ProcessName, int? ProcessId, string OutputFile);

/// <summary>
/// Reads a PresentMon capture (CSV, one row per present, columns named in its header:
/// Application, ProcessID, MsBetweenPresents…) into the frame times of one process. Each call
/// returns the frames written since the last one, so a capture can be read while it grows.
/// </summary>
public sealed class PresentMonCaptureReader(string path, string? application, int? processId)
{
    private long _position;
    private byte[] _pending = [];
    private int _applicationColumn = -1;
    private int _processColumn = -1;
    private int _frameTimeColumn = -1;
    private bool _headerRead;

    public static IReadOnlyList<double> ReadAll(string path, string? application, int? processId) =>
        new PresentMonCaptureReader(path, application, processId).ReadNew();

    public IReadOnlyList<double> ReadNew()
    {
        var frames = new List<double>();
        if (!File.Exists(path)) return frames;
        byte[] bytes;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            if (stream.Length <= _position) return frames;
            stream.Position = _position;
            bytes = new byte[stream.Length - _position];
            stream.ReadExactly(bytes);
            _position += bytes.Length;
        }

        // Only whole lines are read; a row still being written waits for the next call.
        var data = _pending.Concat(bytes).ToArray();
        var end = Array.LastIndexOf(data, (byte)'\n') + 1;
        _pending = data[end..];
        foreach (var line in Encoding.UTF8.GetString(data, 0, end).Split('\n'))
        {
            Read(line.TrimEnd('\r'), frames);
        }

        return frames;
    }

    private void Read(string line, List<double> frames)
    {
        if (line.Length == 0) return;
        var fields = line.Split(',');
        if (!_headerRead)
        {
            var names = fields.Select(field => field.Trim()).ToList();
            _applicationColumn = names.FindIndex(name => name.Equals("Application", StringComparison.OrdinalIgnoreCase));
            _processColumn = names.FindIndex(name => name.Equals("ProcessID", StringComparison.OrdinalIgnoreCase));
            _frameTimeColumn = names.FindIndex(name => name.Equals("MsBetweenPresents", StringComparison.OrdinalIgnoreCase));
            if (_frameTimeColumn < 0) throw new InvalidDataException($"{path} is not a PresentMon capture: no MsBetweenPresents column.");
            _headerRead = true;
            return;
        }

        if (fields.Length <= _frameTimeColumn) return;
        if (processId is { } id && _processColumn >= 0)
        {
            if (!int.TryParse(fields[_processColumn], CultureInfo.InvariantCulture, out var rowId) || rowId != id) return;
        }
        else if (application is not null && _applicationColumn >= 0 && !fields[_applicationColumn].Equals(application, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Fields the engine could not measure read "NA"; they are no frame.
        if (double.TryParse(fields[_frameTimeColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out var frameMs) && double.IsFinite(frameMs) && frameMs > 0)
        {
            frames.Add(frameMs);
        }
    }
}
