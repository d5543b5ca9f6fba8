// Stand-in for starting the PresentMon frame-capture engine (EldeVo.Sentinel.FrameCapture.exe), which is not shipped here.
namespace Sentinel.Core.PerformanceTest;

public sealed class PresentMonProcessLauncher;
