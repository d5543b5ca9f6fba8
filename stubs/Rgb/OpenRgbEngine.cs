// Stand-in for the bundled OpenRGB engine process (EldeVo.Sentinel.Lighting.exe) and the host that stops and restarts the vendor RGB programs.
namespace Sentinel.Core.Rgb;

public sealed class OpenRgbEngine(string? executablePath = null, string? configDirectory = null)
{
    public string? ExecutablePath { get; } = executablePath;
    public string? ConfigDirectory { get; } = configDirectory;
}

public sealed class RgbConflictHost;
