/*
 * Maps a hardware collector's component name to a localized, user-facing message saying that part
 * of monitoring is unavailable.
 */
using Sentinel.App.Localization;

namespace Sentinel.App;

/// <summary>
/// Traduit les composants de collecte hardware en messages stables pour les
/// dashboards d'etat.
/// </summary>
public static class HardwareCollectionErrorPresentation
{
    /// <summary>
    /// Matching is exact and case-sensitive on the five listed names. Any other value falls through
    /// to the generic message, so an unlisted component still gets readable text.
    /// </summary>
    public static string FriendlyMessage(string component) => component switch
    {
        "SystemMonitor" => LocalizationService.Current.Get("UI.HardwareCollectionErrorPresentation.Mesure.materielle.temporairement.indisponible"),
        "ProcessMonitor" => LocalizationService.Current.Get("UI.HardwareCollectionErrorPresentation.Surveillance.des.processus.temporairement.indisponible"),
        "StorageMonitor" => LocalizationService.Current.Get("UI.HardwareCollectionErrorPresentation.Surveillance.du.stockage.temporairement.indisponible"),
        "StartupMonitor" => LocalizationService.Current.Get("UI.HardwareCollectionErrorPresentation.Analyse.du.demarrage.temporairement.indisponible"),
        "HistoryStore" => LocalizationService.Current.Get("UI.HardwareCollectionErrorPresentation.Enregistrement.de.l.historique.temporairement.indisponible"),
        _ => LocalizationService.Current.Get("UI.HardwareCollectionErrorPresentation.Une.fonction.de.surveillance.est.temporairement.indisponib"),
    };
}
