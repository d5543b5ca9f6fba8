namespace Sentinel.Core.GameMode;

/// <summary>The collection cadence outside and inside game mode, as the service settings give it.</summary>
public sealed record GameModeOptions
{
    public TimeSpan NormalCollectionInterval { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan NormalHistoryFlushInterval { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>In game mode, processes and history samples are collected at this slower pace.</summary>
    public TimeSpan GameModeCollectionInterval { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan GameModeHistoryFlushInterval { get; init; } = TimeSpan.FromSeconds(300);

    /// <summary>In game mode, temperatures (and their alerts) are still read at this pace.</summary>
    public TimeSpan CriticalTemperatureCollectionInterval { get; init; } = TimeSpan.FromSeconds(2);
}
