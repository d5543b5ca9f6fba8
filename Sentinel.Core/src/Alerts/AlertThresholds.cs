namespace Sentinel.Core.Alerts;

/// <summary>The readings at which the service raises an alert (°C and %).</summary>
public sealed record AlertThresholds
{
    public double CpuTemperatureWarningC { get; init; } = 85;
    public double CpuTemperatureCriticalC { get; init; } = 95;
    public double GpuTemperatureWarningC { get; init; } = 83;
    public double GpuTemperatureCriticalC { get; init; } = 90;
    public double CpuLoadWarningPercent { get; init; } = 95;
    public double MemoryLoadWarningPercent { get; init; } = 90;

    /// <summary>Throws when a threshold is not a finite number or a warning lies above its critical level.</summary>
    public AlertThresholds Validate()
    {
        double[] all = [CpuTemperatureWarningC, CpuTemperatureCriticalC, GpuTemperatureWarningC, GpuTemperatureCriticalC, CpuLoadWarningPercent, MemoryLoadWarningPercent];
        if (all.Any(value => !double.IsFinite(value) || value <= 0))
        {
            throw new InvalidDataException("Les seuils d'alerte doivent être des nombres strictement positifs.");
        }

        if (CpuTemperatureWarningC > CpuTemperatureCriticalC || GpuTemperatureWarningC > GpuTemperatureCriticalC)
        {
            throw new InvalidDataException("Un seuil d'avertissement dépasse son seuil critique.");
        }

        return this;
    }
}
