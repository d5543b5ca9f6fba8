using Sentinel.Core.Models;

namespace Sentinel.Core.Alerts;

/// <summary>
/// Compares each reading with its thresholds. An alert stays active, under one id, while its
/// reading stays above the warning level, and ends when the reading drops back.
/// </summary>
public sealed class AlertEvaluator
{
    private readonly AlertThresholds _thresholds;
    private readonly Dictionary<string, SentinelAlert> _active = new(StringComparer.Ordinal);

    public AlertEvaluator(AlertThresholds thresholds)
    {
        _thresholds = thresholds ?? throw new ArgumentNullException(nameof(thresholds));
    }

    public IReadOnlyList<SentinelAlert> Active => _active.Values.OrderByDescending(alert => alert.Severity).ThenBy(alert => alert.FirstObserved).ToArray();

    /// <summary>Marks the active alert with the given id acknowledged; it stays so while it lasts. Null when none is active under that id.</summary>
    public SentinelAlert? Acknowledge(string id)
    {
        foreach (var (key, alert) in _active)
        {
            if (alert.Id != id) continue;
            return _active[key] = alert with { IsAcknowledged = true };
        }

        return null;
    }

    /// <summary>Updates the active alerts from a reading and returns the alerts raised, changed or ended by it.</summary>
    public IReadOnlyList<SentinelAlert> Evaluate(SystemSnapshot system, DateTime nowUtc)
    {
        var changed = new List<SentinelAlert>();
        Check("cpu-temperature", "CPU", system.CpuTemperatureC, _thresholds.CpuTemperatureWarningC, _thresholds.CpuTemperatureCriticalC, "°C",
            "Température CPU élevée", "Vérifier le refroidissement du processeur et la poussière des ventilateurs.");
        Check("gpu-temperature", "GPU", system.GpuTemperatureC, _thresholds.GpuTemperatureWarningC, _thresholds.GpuTemperatureCriticalC, "°C",
            "Température GPU élevée", "Vérifier le flux d'air du boîtier et la courbe des ventilateurs de la carte graphique.");
        Check("cpu-load", "CPU", system.CpuLoadPercent, _thresholds.CpuLoadWarningPercent, null, "%",
            "Charge CPU saturée", "Identifier le processus le plus gourmand dans la liste des processus.");
        Check("memory-load", "Mémoire", system.MemoryLoadPercent, _thresholds.MemoryLoadWarningPercent, null, "%",
            "Mémoire presque saturée", "Fermer les applications inutilisées.");
        return changed;

        void Check(string key, string source, double? value, double warning, double? critical, string unit, string message, string action)
        {
            _active.TryGetValue(key, out var current);
            if (value is not double reading || reading < warning)
            {
                if (current is null) return;
                _active.Remove(key);
                changed.Add(current with { LastObserved = nowUtc });
                return;
            }

            var severity = reading >= critical ? AlertSeverity.Critical : AlertSeverity.Warning;
            var alert = (current ?? new SentinelAlert
            {
                Id = $"{key}-{nowUtc.Ticks}",
                Source = source,
                RecommendedAction = action,
                Unit = unit,
                FirstObserved = nowUtc
            }) with
            {
                Message = message,
                Severity = severity,
                Value = reading,
                Threshold = severity == AlertSeverity.Critical ? critical : warning,
                LastObserved = nowUtc
            };
            _active[key] = alert;
            if (current is null || current.Severity != severity) changed.Add(alert);
        }
    }
}
