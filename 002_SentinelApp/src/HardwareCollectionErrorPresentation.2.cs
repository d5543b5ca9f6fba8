/*
 * Turns the name of a failed hardware collector into a localized "temporarily unavailable" message
 * for the UI by looking up a fixed resource key in the current LocalizationService, so internal
 * component names are never shown to the user.
 */
using Sentinel.App.Localization;

namespace Sentinel.App;

/// <summary>
/// Converts internal hardware collector failures into friendly messages for the UI.
/// </summary>
public static class HardwareCollectionErrorPresentation
{
    /// <summary>
    /// Matching is exact and case-sensitive on five known names. Any other value, including null or
    /// a different casing such as "systemmonitor", falls to the discard arm and gets the generic
    /// message.
    /// </summary>
    public static string FriendlyMessage(string component)
        => component switch
        {
            "SystemMonitor"  => Sentinel.App.Localization.LocalizationService.Current.Get("UI.HardwareCollectionErrorPresentation.Mesure.materielle.temporairement.indisponible"),
            "ProcessMonitor" => Sentinel.App.Localization.LocalizationService.Current.Get("UI.HardwareCollectionErrorPresentation.Surveillance.des.processus.temporairement.indisponible"),
            "StorageMonitor" => Sentinel.App.Localization.LocalizationService.Current.Get("UI.HardwareCollectionErrorPresentation.Surveillance.du.stockage.temporairement.indisponible"),
            "StartupMonitor" => Sentinel.App.Localization.LocalizationService.Current.Get("UI.HardwareCollectionErrorPresentation.Analyse.du.demarrage.temporairement.indisponible"),
            "HistoryStore"   => Sentinel.App.Localization.LocalizationService.Current.Get("UI.HardwareCollectionErrorPresentation.Enregistrement.de.l.historique.temporairement.indisponible"),
            _                => Sentinel.App.Localization.LocalizationService.Current.Get("UI.HardwareCollectionErrorPresentation.Une.fonction.de.surveillance.est.temporairement.indisponib")
        };
}
