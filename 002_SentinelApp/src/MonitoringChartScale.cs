namespace Sentinel.App;

/// <summary>
/// A null Maximum leaves the upper bound open, unlike Minimum, which is always set.
/// </summary>
public sealed record MonitoringChartScale(
    double Minimum,
    double? Maximum,
    MonitoringChartValueFormat Format);
