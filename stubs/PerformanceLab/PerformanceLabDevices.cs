// Stand-in for the Windows stability sources of the Performance Lab (WHEA and crash events): no event log here.
namespace Sentinel.Core.PerformanceLab;

public sealed class WindowsPerformanceLabStabilitySource;
