namespace Sentinel.App;

/// <summary>
/// A null Maximum leaves the upper bound open, unlike Minimum, which is always set.
/// </summary>
public sealed record MonitoringChartScale(
    double Minimum,
    double? Maximum,
    MonitoringChartValueFormat Format);

/// <summary>Which scale a series is drawn against: the left (primary) or the right (secondary) one.</summary>
public enum MonitoringChartAxis { Primary, Secondary }

/// <summary>How a scale labels its values.</summary>
public enum MonitoringChartValueFormat { Percent, Megahertz, DataRate, Gigabytes }
