// Stand-in for the Windows stability sources of the Performance Lab (display-driver resets and WHEA errors in the event log): no event log here, so it reports the driver resets of the simulated GPU.
using Sentinel.Core.Hardware;

namespace Sentinel.Core.PerformanceLab;

public sealed class WindowsPerformanceLabStabilitySource
{
    public IReadOnlyList<PerformanceLabStabilityEvent> GetEventsSince(DateTime sinceUtc) =>
        SimulatedGpu.DriverResetsSince(sinceUtc)
            .Select(at => new PerformanceLabStabilityEvent(at, "Réinitialisation du pilote graphique (TDR)"))
            .ToArray();
}
