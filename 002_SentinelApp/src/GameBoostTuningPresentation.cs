/*
 * Turns a GPU tuning's core and memory clock offsets into localized display lines, leaving out
 * offsets that are null or zero.
 */
using System.Collections.Generic;
using Sentinel.App.Localization;
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.App;

/// <summary>
/// Presentation d'un tuning GPU deja valide : seuls les decalages non nuls
/// sont affiches.
/// </summary>
public static class GameBoostTuningPresentation
{
    /// <summary>
    /// Null and an exact zero both count as no value.
    /// </summary>
    private static bool HasRealValue(double? value) => value.HasValue && value.Value != 0;

    public static bool HasAnyValidatedValue(GpuTuningDefinition? tuning) =>
        HasRealValue(tuning?.CoreClockOffsetMhz) ||
        HasRealValue(tuning?.MemoryClockOffsetMhz);

    /// <summary>
    /// Returns an empty string when neither offset qualifies; otherwise it returns one or two lines
    /// joined by a newline, with core first.
    /// </summary>
    public static string FormatLines(GpuTuningDefinition? tuning)
    {
        var lines = new List<string>();
        if (HasRealValue(tuning?.CoreClockOffsetMhz))
        {
            // The null-forgiving operator holds because HasRealValue is false whenever tuning is
            // null.
            lines.Add(LocalizationService.Current.Format("UI.GameBoostTuningPresentation.GPU.Core.0.0.0.0.MHz", tuning!.CoreClockOffsetMhz));
        }
        if (HasRealValue(tuning?.MemoryClockOffsetMhz))
        {
            lines.Add(LocalizationService.Current.Format("UI.GameBoostTuningPresentation.Memoire.0.0.0.0.MHz", tuning!.MemoryClockOffsetMhz));
        }
        return string.Join("\n", lines);
    }
}
