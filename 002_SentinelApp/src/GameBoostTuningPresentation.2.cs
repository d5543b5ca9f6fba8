using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.App;

/// <summary>
/// Formats the offsets of a per-game GPU tuning definition.
/// Zeros are treated as unavailable so ordinary games never show fake empty values.
/// </summary>
public static class GameBoostTuningPresentation
{
    /// <summary>
    /// Zero counts as no value, so a 0 MHz offset is hidden the same way as a missing one; negative
    /// offsets still show.
    /// </summary>
    private static bool HasRealValue(double? value)
        => value.HasValue && value.Value != 0;

    public static bool HasAnyValidatedValue(GpuTuningDefinition? tuning)
        => HasRealValue(tuning?.CoreClockOffsetMhz)
        || HasRealValue(tuning?.MemoryClockOffsetMhz);

    /// <summary>
    /// Returns an empty string when neither offset is non-zero, and one line per non-zero offset
    /// otherwise, core before memory, joined by "\n".
    /// </summary>
    public static string FormatLines(GpuTuningDefinition? tuning)
    {
        var lines = new List<string>();

        if (HasRealValue(tuning?.CoreClockOffsetMhz))
        {
            lines.Add(Sentinel.App.Localization.LocalizationService.Current.Format("UI.GameBoostTuningPresentation.GPU.Core.0.0.0.0.MHz", new object[]{tuning!.CoreClockOffsetMhz}));
        }

        if (HasRealValue(tuning?.MemoryClockOffsetMhz))
        {
            lines.Add(Sentinel.App.Localization.LocalizationService.Current.Format("UI.GameBoostTuningPresentation.Memoire.0.0.0.0.MHz", new object[]{tuning!.MemoryClockOffsetMhz}));
        }

        return string.Join("\n", lines);
    }
}
