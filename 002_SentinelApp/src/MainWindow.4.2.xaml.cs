/*
 * Fills the main window's Stream Deck integration panel and its GameMode page from snapshots
 * returned by the controllers, and handles the navigation, toggle, profile and auto-calibration
 * buttons that change them. The GameMode handlers share the _gameModeBusy flag as a single gate,
 * so only one controller call sequence runs at a time. Results are cached in the _lastGameMode*
 * and _lastFanModeStatus fields before or while being rendered, and later clicks read the cached
 * session profile to decide which flag to flip. RenderGameModeSession always ends by calling
 * RenderGameBoostSessionState, which also reads the cached fan status stored by the last refresh.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Sentinel.App.Branding;
using Sentinel.App.Configuration;
using Sentinel.App.Documents;
using Sentinel.App.Localization;
using Sentinel.Core.Assets;
using Sentinel.Core.Games;
using Sentinel.Core.Integrations;
using Sentinel.Core.Ipc;
using Sentinel.Core.Services;
using Sentinel.Core.Fans;
using Sentinel.Core.GameMode;
using Sentinel.Core.Interface;
using Sentinel.Core.Licensing;
using Sentinel.Core.Networking;
using Sentinel.Core.Process;
using Sentinel.Core.Sensors;
using Sentinel.Core.Updates;
using Sentinel.Core.Uninstall;
using Sentinel.Tray;
using Forms = System.Windows.Forms;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfColorDialog = System.Windows.Forms.ColorDialog;
using WpfImage = System.Windows.Controls.Image;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfSize = System.Windows.Size;
using WpfUriKind = System.Windows.UriKind;
using WpfVisibility = System.Windows.Visibility;
using WpfWindow = System.Windows.Window;

namespace Sentinel.App;

public partial class MainWindow : WpfWindow
{
    /// <summary>
    /// Projects one integration snapshot onto the panel. No controller is called here, so the
    /// method can run again whenever a fresh snapshot arrives. The license check is evaluated once
    /// and drives both the open button and which summary branch wins.
    /// </summary>
    private void RenderStreamDeckIntegration(StreamDeckIntegrationSnapshot snapshot)
    {
        var integrationsAccessible = _licenseRuntime.CanUse(SentinelFeature.StreamDeckControl);
        // Running takes precedence over installed, giving three states. An installed but closed
        // application shows the installed text, and anything not installed shows the absent text.
        StreamDeckAppStateText.Text = snapshot.ApplicationRunning
            ? LocalizationService.Current.Get("UI.MainWindow.EN.COURS")
            : snapshot.ApplicationInstalled
                ? LocalizationService.Current.Get("UI.MainWindow.INSTALLE")
                : LocalizationService.Current.Get("UI.MainWindow.ABSENT");
        // The same RGB triple 109,215,168 marks every positive state in this file (running, plugin
        // installed, IPC connected, GameBoost active). 245,196,81 marks the missing or
        // not-installed states.
        StreamDeckAppStateText.Foreground = snapshot.ApplicationRunning
            ? CreateBrush(WpfColor.FromRgb(109, 215, 168))
            : snapshot.ApplicationInstalled
                ? CreateBrush(WpfColor.FromRgb(135, 202, 255))
                : CreateBrush(WpfColor.FromRgb(245, 196, 81));
        StreamDeckAppDetailText.Text = snapshot.ApplicationRunning
            ? LocalizationService.Current.Get("UI.MainWindow.L.application.Stream.Deck.est.actuellement.ouverte")
            : snapshot.ApplicationInstalled
                ? LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.est.installe.mais.n.est.pas.ouvert")
                : LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.n.a.pas.ete.detecte");
        // A blank or whitespace-only path is treated like no path and replaced by the localized
        // unresolved text.
        StreamDeckPathText.Text = string.IsNullOrWhiteSpace(snapshot.ApplicationPath)
            ? LocalizationService.Current.Get("UI.MainWindow.Chemin.non.resolu")
            : snapshot.ApplicationPath;
        // The button needs both the license and an installed application. When unlicensed, its
        // caption changes to the Pro-required text even if Stream Deck is installed, so the user
        // sees why it is disabled.
        OpenStreamDeckButton.IsEnabled = integrationsAccessible && snapshot.ApplicationInstalled;
        OpenStreamDeckButton.Content = integrationsAccessible
            ? LocalizationService.Current.Get("UI.MainWindow.Ouvrir.Stream.Deck")
            : LocalizationService.Current.Get("UI.MainWindow.Sentinel.Pro.requis");

        StreamDeckPluginStateText.Text = snapshot.PluginInstalled
            ? LocalizationService.Current.Get("UI.MainWindow.INSTALLE")
            : LocalizationService.Current.Get("UI.MainWindow.NON.INSTALLE");
        StreamDeckPluginStateText.Foreground = snapshot.PluginInstalled
            ? CreateBrush(WpfColor.FromRgb(109, 215, 168))
            : CreateBrush(WpfColor.FromRgb(245, 196, 81));
        // When the plugin is installed but reports no version, the format argument falls back to
        // "?" so the formatted line still renders.
        StreamDeckPluginDetailText.Text = snapshot.PluginInstalled
            ? LocalizationService.Current.Format("UI.MainWindow.com.eldevo.sentinel.v.0", snapshot.PluginVersion ?? "?")
            : LocalizationService.Current.Get("UI.MainWindow.com.eldevo.sentinel.pret.pour.la.creation");
        // The plugin path is shown as given, with no placeholder for an empty value, unlike the
        // application path above.
        StreamDeckPluginPathText.Text = snapshot.PluginPath;

        StreamDeckIpcStateText.Text = snapshot.SentinelIpcAvailable
            ? LocalizationService.Current.Get("UI.MainWindow.CONNECTE")
            : LocalizationService.Current.Get("UI.MainWindow.INDISPONIBLE");
        StreamDeckIpcStateText.Foreground = snapshot.SentinelIpcAvailable
            ? CreateBrush(WpfColor.FromRgb(109, 215, 168))
            : CreateBrush(WpfColor.FromRgb(255, 90, 157));
        // When IPC is down, a non-blank error from the snapshot is shown verbatim. Only a blank
        // error falls back to the generic unreachable text.
        StreamDeckIpcDetailText.Text = snapshot.SentinelIpcAvailable
            ? LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.IPC.local.operationnel")
            : string.IsNullOrWhiteSpace(snapshot.SentinelIpcError)
                ? LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.non.joignable")
                : snapshot.SentinelIpcError;

        IntegrationsLastCheckText.Text = LocalizationService.Current.Format("UI.MainWindow.Verifie.0.HH.mm.ss", snapshot.Timestamp);

        // Summary precedence: the license check comes first, then application plus IPC available,
        // then application missing, and the last branch covers an installed application with IPC
        // unreachable. Example: licensed, installed, IPC down fails the first three tests and
        // lands in the final else.
        if (!integrationsAccessible)
        {
            IntegrationsSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.Sentinel.Pro");
            IntegrationsSummaryText.Text = LocalizationService.Current.Get("UI.MainWindow.La.detection.reste.visible.mais.l.integration.et.les.actio");
        }
        else if (snapshot.ApplicationInstalled && snapshot.SentinelIpcAvailable)
        {
            IntegrationsSummaryTitleText.Text = snapshot.PluginInstalled
                ? LocalizationService.Current.Get("UI.MainWindow.Integration.Stream.Deck.detectee")
                : LocalizationService.Current.Get("UI.MainWindow.Pret.pour.le.plugin.EldeVo.Sentinel");
            IntegrationsSummaryText.Text = snapshot.PluginInstalled
                ? LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.et.le.service.Sentinel.sont.disponibles.Le.plu")
                : LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.est.present.et.Sentinel.repond.correctement.On");
        }
        else if (!snapshot.ApplicationInstalled)
        {
            IntegrationsSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.non.detecte");
            IntegrationsSummaryText.Text = LocalizationService.Current.Get("UI.MainWindow.L.integration.restera.inactive.tant.que.Stream.Deck.n.est");
        }
        else
        {
            IntegrationsSummaryTitleText.Text = LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.non.joignable");
            IntegrationsSummaryText.Text = LocalizationService.Current.Get("UI.MainWindow.Stream.Deck.est.detecte.mais.le.plugin.ne.pourra.pas.lire");
        }
    }

    /// <summary>
    /// Switches the visible page first so the user sees it at once, then forces a data refresh. A
    /// refresh still returns early while another GameMode operation holds _gameModeBusy.
    /// </summary>
    private async void GameModeNavigation_Click(object sender, WpfRoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.GameMode);
        await RefreshGameModePageAsync(force: true);
    }

    private async void VentilateursNavigation_Click(object sender, WpfRoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Ventilateurs);
        await VentilateursPage.RefreshAsync();
    }

    private async void DriversNavigation_Click(object sender, WpfRoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Drivers);
        // The false argument is passed straight to the drivers page refresh. Its meaning lives in
        // that page's code.
        await DriversPage.RefreshAsync(false);
    }

    private async void RgbNavigation_Click(object sender, WpfRoutedEventArgs eventArgs)
    {
        ShowPage(AppPage.Rgb);
        await RgbPage.RefreshAsync();
    }

    /// <summary>
    /// Flips the automation setting through the controller, then re-reads the policy so both panels
    /// reflect the service's answer rather than the local guess.
    /// </summary>
    private async void GameModeToggle_Click(object sender, WpfRoutedEventArgs eventArgs)
    {
        // Returning while busy keeps a second click from starting a parallel controller call. The
        // button is also disabled below, but this guards clicks queued before that.
        if (_gameModeBusy)
        {
            return;
        }

        // With no cached automation the ?? true default makes nextState false, so an unknown state
        // is treated as enabled and the click disables it. Example: Enabled true gives false,
        // Enabled false gives true, and null gives false.
        var nextState = !(_lastGameModeAutomation?.Enabled ?? true);
        _gameModeBusy = true;
        GameModeToggleButton.IsEnabled = false;
        // Shows a transient in-progress caption that matches the requested direction.
        // RenderGameModeAutomation in finally replaces it once a cached state exists.
        GameModeToggleButton.Content = nextState
            ? LocalizationService.Current.Get("UI.MainWindow.Activation")
            : LocalizationService.Current.Get("UI.MainWindow.Desactivation");

        try
        {
            // The returned automation is cached before rendering so later toggles compute
            // nextState from the service's reply.
            var automation = await _gameModeController.SetAutomationAsync(nextState);
            _lastGameModeAutomation = automation;
            RenderGameModeAutomation(automation);

            var policy = await _gameModeController.GetPolicyAsync();
            _lastGameModePolicy = policy;
            RenderGameModePolicy(policy);
        }
        catch (Exception ex)
        {
            // On any failure the service text shows unavailable and the innermost exception
            // message is shown as the sync detail. The cached state is left untouched.
            GameModeServiceText.Text = LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.indisponible");
            GameModeLastSyncText.Text = ex.GetBaseException().Message;
        }
        finally
        {
            // The flag and button are restored on success and failure alike. Re-rendering the
            // cached automation puts back the proper caption that the in-progress text replaced.
            _gameModeBusy = false;
            GameModeToggleButton.IsEnabled = true;
            if (_lastGameModeAutomation is not null)
            {
                RenderGameModeAutomation(_lastGameModeAutomation);
            }
        }
    }

    /// <summary>
    /// Loads policy, automation and session one after another from the GameMode controller, then
    /// fan mode separately. Everything is cached before rendering, because RenderGameModeSession
    /// reads _lastFanModeStatus indirectly.
    /// </summary>
    private async Task RefreshGameModePageAsync(bool force = false)
    {
        // Taken together, the two busy checks make every call return immediately while
        // _gameModeBusy is set, whatever force is.
        if (_gameModeBusy && !force)
        {
            return;
        }

        if (_gameModeBusy && force)
        {
            return;
        }

        _gameModeBusy = true;
        try
        {
            var policy = await _gameModeController.GetPolicyAsync();
            var automation = await _gameModeController.GetAutomationAsync();
            var session = await _gameModeController.GetSessionAsync();
            // The fan call has its own try so a fan controller failure only leaves fanMode null.
            // That null is cached and later rendered as automatic fan management unavailable.
            FanGameBoostModeStatus? fanMode = null;
            try
            {
                fanMode = await _fanController.GetModeAsync();
            }
            catch
            {
                // Fan state must not block GameMode status.
            }
            // All four caches are written before any render call, so the render methods and later
            // click handlers see one consistent set of results.
            _lastFanModeStatus = fanMode;
            _lastGameModePolicy = policy;
            _lastGameModeAutomation = automation;
            _lastGameModeSession = session;
            RenderGameModePolicy(policy);
            RenderGameModeAutomation(automation);
            RenderGameModeSession(session);
        }
        catch (Exception ex)
        {
            GameModeServiceText.Text = LocalizationService.Current.Get("UI.MainWindow.Service.Sentinel.indisponible");
            GameModeLastSyncText.Text = ex.GetBaseException().Message;
            GameModeStateText.Text = "--";
        }
        finally
        {
            _gameModeBusy = false;
        }
    }

    /// <summary>
    /// Renders one session snapshot and caches it, since profile button handlers rely on
    /// _lastGameModeSession. Called by refresh and by profile updates. It always finishes with the
    /// GameBoost, last-session and recap rendering regardless of whether the session is active.
    /// </summary>
    private void RenderGameModeSession(GameModeSessionStatus session)
    {
        _lastGameModeSession = session;

        if (session.Active)
        {
            // For an active session, suspended automation takes precedence and shows the detected
            // text in the 185,189,202 neutral color. Otherwise an auto-activated session shows the
            // literal "AUTO" and a manual one the active text.
            GameModeSessionStateText.Text = session.AutomationSuspended
                ? LocalizationService.Current.Get("UI.MainWindow.DETECTE")
                : session.AutoActivatedGameMode
                    ? "AUTO"
                    : LocalizationService.Current.Get("UI.SentinelLicenseRuntime.ACTIF");
            GameModeSessionStateText.Foreground = session.AutomationSuspended
                ? CreateBrush(WpfColor.FromRgb(185, 189, 202))
                : CreateBrush(WpfColor.FromRgb(109, 215, 168));
            // Name fallback chain: a non-blank display name, then the executable name, then the
            // generic detected-game text when the executable name is null.
            var detectedName = !string.IsNullOrWhiteSpace(session.DisplayName)
                ? session.DisplayName
                : session.ExecutableName ?? LocalizationService.Current.Get("UI.MainWindow.Jeu.detecte");
            GameModeDetectedGameText.Text = detectedName;
            // A blank active priority becomes "--". The chain below compares against that
            // placeholder to pick the pending text instead of formatting an empty priority.
            var priorityLabel = string.IsNullOrWhiteSpace(session.GamePriority.ActivePriority)
                ? "--"
                : session.GamePriority.ActivePriority;
            GameModeGamePriorityText.Visibility = WpfVisibility.Visible;
            GameModeSessionMetricsText.Visibility = WpfVisibility.Visible;
            GameModeProfileActionsPanel.Visibility = WpfVisibility.Visible;
            // Order matters here: suspension wins over optimized, optimized wins over pending, and
            // only a real priority name reaches the formatted line. Example: not suspended, not
            // optimized, priority "High" gives the formatted text with "High".
            GameModeGamePriorityText.Text = session.AutomationSuspended
                ? LocalizationService.Current.Get("UI.MainWindow.Optimisation.du.jeu.suspendue")
                : session.GamePriority.Optimized
                    ? LocalizationService.Current.Get("UI.MainWindow.Priorite.du.jeu.optimisee")
                    : priorityLabel == "--"
                        ? LocalizationService.Current.Get("UI.MainWindow.Priorite.du.jeu.en.attente")
                        : LocalizationService.Current.Format("UI.MainWindow.Priorite.du.jeu.0", priorityLabel);
            GameModeGamePriorityText.Foreground = session.GamePriority.Optimized && !session.AutomationSuspended
                ? CreateBrush(WpfColor.FromRgb(109, 215, 168))
                : CreateBrush(WpfColor.FromRgb(185, 189, 202));
            GameModeSessionMetricsText.Text = FormatGameModeMetrics(session.Current);
            // All four profile buttons depend only on whether the session carries a profile. Their
            // captions are only updated inside the following block, so a session without a profile
            // keeps the previous captions.
            GameModePriorityProfileButton.IsEnabled = session.Profile is not null;
            GameModeBackgroundProfileButton.IsEnabled = session.Profile is not null;
            GameModeFanProfileButton.IsEnabled = session.Profile is not null;
            GameModeTuningProfileButton.IsEnabled = session.Profile is not null;
            if (session.Profile is not null)
            {
                GameModeFanProfileButton.Content = LocalizationService.Current.Get(session.Profile.ApplyFanBoost
                    ? "UI.GameMode.Profile.FanAuto"
                    : "UI.GameMode.Profile.FanOff");
                GameModeTuningProfileButton.Content = LocalizationService.Current.Get(session.Profile.ApplyHardwareTuning
                    ? "UI.GameMode.Profile.TuningAuto"
                    : "UI.GameMode.Profile.TuningOff");
                GameModePriorityProfileButton.Content = session.Profile.OptimizeGamePriority
                    ? LocalizationService.Current.Get("UI.MainWindow.Priorite.jeu.AUTO")
                    : LocalizationService.Current.Get("UI.MainWindow.Priorite.jeu.OFF");
                GameModeBackgroundProfileButton.Content = session.Profile.TrackHeavyBackgroundProcesses
                    ? LocalizationService.Current.Get("UI.MainWindow.Analyse.arriere.plan.ACTIVEE")
                    : LocalizationService.Current.Get("UI.MainWindow.Analyse.arriere.plan.OFF");
            }

            // The heavy-process text is built from the current metrics and the profile, which may
            // be null here.
            GameModeHeavyProcessesText.Text = FormatGameModeHeavyProcesses(session.Current, session.Profile);
        }
        else
        {
            // The inactive branch hides the detail rows and disables the profile buttons. It
            // resets their captions to the AUTO/enabled defaults so no stale profile state is
            // shown.
            GameModeSessionStateText.Text = LocalizationService.Current.Get("UI.MainWindow.EN.ATTENTE");
            GameModeSessionStateText.Foreground = CreateBrush(WpfColor.FromRgb(185, 189, 202));
            GameModeDetectedGameText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucun.jeu.detecte");
            GameModeGamePriorityText.Visibility = WpfVisibility.Collapsed;
            GameModeSessionMetricsText.Visibility = WpfVisibility.Collapsed;
            GameModeProfileActionsPanel.Visibility = WpfVisibility.Collapsed;
            GameModePriorityProfileButton.IsEnabled = false;
            GameModeBackgroundProfileButton.IsEnabled = false;
            GameModeFanProfileButton.IsEnabled = false;
            GameModeTuningProfileButton.IsEnabled = false;
            GameModeFanProfileButton.Content = LocalizationService.Current.Get("UI.GameMode.Profile.FanAuto");
            GameModeTuningProfileButton.Content = LocalizationService.Current.Get("UI.GameMode.Profile.TuningAuto");
            GameModePriorityProfileButton.Content = LocalizationService.Current.Get("UI.MainWindow.Priorite.jeu.AUTO");
            GameModeBackgroundProfileButton.Content = LocalizationService.Current.Get("UI.MainWindow.Analyse.arriere.plan.ACTIVEE");
            GameModeHeavyProcessesText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucune.analyse.active");
        }

        RenderGameBoostSessionState(session);
        GameModeLastSessionText.Text = FormatGameModeLastSession(session.LastReport);
        GameModeRecapCard.SetReport(session.LastReport);
    }

    /// <summary>
    /// Chooses the GameBoost state label and texts, then the fan mode line, from license rights,
    /// the session tuning and the cached fan status.
    /// </summary>
    private void RenderGameBoostSessionState(GameModeSessionStatus session)
    {
        // GameBoost needs either of the two features, while fan control needs both. A license with
        // only GpuTuningWrite still unlocks the GameBoost block.
        var gameBoostAccessible = _licenseRuntime.CanUse(SentinelFeature.GameModeHardwareKit)
            || _licenseRuntime.CanUse(SentinelFeature.GpuTuningWrite);
        var fanControlAccessible = _licenseRuntime.CanUse(SentinelFeature.FanProfile)
            && _licenseRuntime.CanUse(SentinelFeature.FanControl);
        // An active session uses its live tuning. An inactive one prefers the last report's tuning
        // and falls back to session.Tuning when no report exists.
        var tuning = session.Active ? session.Tuning : session.LastReport?.Tuning ?? session.Tuning;
        // active and failed both require an active session and differ only on Applied, and
        // restoreNeeded requires an inactive one, so at most one of the three is true. Example:
        // inactive session, last tuning requested, restore attempted but not restored gives
        // restoreNeeded and the to-check state.
        var active = session.Active && !session.AutomationSuspended && tuning.Requested && tuning.Applied;
        var restoreNeeded = !session.Active && tuning.Requested && tuning.RestoreAttempted && !tuning.Restored;
        var failed = session.Active && !session.AutomationSuspended && tuning.Requested && !tuning.Applied;

        if (!gameBoostAccessible)
        {
            GameModeGameBoostStateText.Text = "PRO";
            GameModeGameBoostStateText.Foreground = CreateBrush(WpfColor.FromRgb(135, 202, 255));
            GameModeTuningProviderText.Text = LocalizationService.Current.Get("UI.MainWindow.GameBoost.materiel.reserve.a.Sentinel.Pro");
            GameModeTuningReasonText.Text = LocalizationService.Current.Get("UI.MainWindow.Le.Mode.Jeu.logiciel.reste.disponible.dans.Sentinel.Free");
        }
        else
        {
            // Ready is shown only when no other state applies, automation is not suspended and the
            // GPU tuning snapshot has at least one validated value to display.
            var tuningValuesAvailable = GameBoostTuningPresentation.HasAnyValidatedValue(session.GpuTuningSnapshot);
            var profileReady = !active && !restoreNeeded && !failed && !session.AutomationSuspended && tuningValuesAvailable;

            if (active)
            {
                GameModeGameBoostStateText.Text = LocalizationService.Current.Get("UI.MainWindow.ACTIVE");
                GameModeGameBoostStateText.Foreground = CreateBrush(WpfColor.FromRgb(109, 215, 168));
            }
            else if (restoreNeeded)
            {
                GameModeGameBoostStateText.Text = LocalizationService.Current.Get("UI.MainWindow.A.VERIFIER");
                GameModeGameBoostStateText.Foreground = CreateBrush(WpfColor.FromRgb(255, 179, 87));
            }
            else if (failed)
            {
                GameModeGameBoostStateText.Text = LocalizationService.Current.Get("UI.MainWindow.INDISPONIBLE");
                GameModeGameBoostStateText.Foreground = CreateBrush(WpfColor.FromRgb(255, 179, 87));
            }
            else if (profileReady)
            {
                GameModeGameBoostStateText.Text = LocalizationService.Current.Get("UI.MainWindow.PRET");
                GameModeGameBoostStateText.Foreground = CreateBrush(WpfColor.FromRgb(135, 202, 255));
            }
            else
            {
                GameModeGameBoostStateText.Text = LocalizationService.Current.Get("UI.MainWindow.DESACTIVE");
                GameModeGameBoostStateText.Foreground = CreateBrush(WpfColor.FromRgb(185, 189, 202));
            }

            // For an active state, the provider line and the reason lines depend on whether
            // validated values exist. With values, the reason shows the formatted tuning lines;
            // without them, a generic applied message is shown.
            GameModeTuningProviderText.Text = active
                ? (tuningValuesAvailable ? LocalizationService.Current.Get("UI.MainWindow.Optimisation.appliquee") : LocalizationService.Current.Get("UI.MainWindow.Profil.GameBoost.actif"))
                : restoreNeeded
                    ? LocalizationService.Current.Get("UI.MainWindow.Verification.requise.avant.la.prochaine.activation")
                    : session.AutomationSuspended
                        ? LocalizationService.Current.Get("UI.MainWindow.GameBoost.suspendu.par.le.Mode.Jeu.automatique")
                        : profileReady
                            ? LocalizationService.Current.Get("UI.MainWindow.Profil.materiel")
                        : LocalizationService.Current.Get("UI.MainWindow.GameBoost.pret.pour.le.prochain.jeu");
            GameModeTuningReasonText.Text = active
                ? (tuningValuesAvailable
                    ? GameBoostTuningPresentation.FormatLines(session.GpuTuningSnapshot)
                    : LocalizationService.Current.Get("UI.MainWindow.Optimisation.materielle.appliquee.et.surveillee"))
                : restoreNeeded
                    ? LocalizationService.Current.Get("UI.MainWindow.La.derniere.restauration.materielle.doit.etre.verifiee")
                : failed
                    ? LocalizationService.Current.Get("UI.MainWindow.GameBoost.n.a.pas.pu.etre.active.pour.cette.session")
                    : profileReady
                        ? GameBoostTuningPresentation.FormatLines(session.GpuTuningSnapshot)
                        : LocalizationService.Current.Get("UI.MainWindow.Aucune.optimisation.materielle.active");
        }

        if (!fanControlAccessible)
        {
            GameModeFanModeText.Text = LocalizationService.Current.Get("UI.MainWindow.Ventilateurs.controle.avance.reserve.a.Sentinel.Pro");
            GameModeFanModeText.Foreground = CreateBrush(WpfColor.FromRgb(135, 202, 255));
        }
        else if (_lastFanModeStatus is { } fanMode)
        {
            GameModeFanModeText.Text = fanMode.GameSessionActive
                ? LocalizationService.Current.Get("UI.MainWindow.Ventilateurs.optimisation.automatique.active")
                : LocalizationService.Current.Get("UI.MainWindow.Ventilateurs.gestion.automatique.prete");
            GameModeFanModeText.Foreground = fanMode.GameSessionActive
                ? CreateBrush(WpfColor.FromRgb(109, 215, 168))
                : CreateBrush(WpfColor.FromRgb(201, 204, 213));
        }
        else
        {
            GameModeFanModeText.Text = LocalizationService.Current.Get("UI.MainWindow.Ventilateurs.gestion.automatique.indisponible");
            GameModeFanModeText.Foreground = CreateBrush(WpfColor.FromRgb(185, 189, 202));
        }
    }

    /// <summary>
    /// Each of the four profile handlers flips exactly one flag and passes the other cached values
    /// back unchanged. Clicks are ignored while busy or when the cached session has no profile.
    /// </summary>
    private async void GameModePriorityProfile_Click(object sender, WpfRoutedEventArgs eventArgs)
    {
        if (_gameModeBusy || _lastGameModeSession?.Profile is null)
        {
            return;
        }

        // The fan boost and hardware tuning arguments are left at their null defaults here. What
        // null means is up to the controller's SetActiveProfileAsync.
        await UpdateActiveGameModeProfileAsync(
            optimizeGamePriority: !_lastGameModeSession.Profile.OptimizeGamePriority,
            trackHeavyBackgroundProcesses: _lastGameModeSession.Profile.TrackHeavyBackgroundProcesses);
    }

    private async void GameModeBackgroundProfile_Click(object sender, WpfRoutedEventArgs eventArgs)
    {
        if (_gameModeBusy || _lastGameModeSession?.Profile is null)
        {
            return;
        }

        await UpdateActiveGameModeProfileAsync(
            optimizeGamePriority: _lastGameModeSession.Profile.OptimizeGamePriority,
            trackHeavyBackgroundProcesses: !_lastGameModeSession.Profile.TrackHeavyBackgroundProcesses);
    }

    private async void GameModeFanProfile_Click(object sender, WpfRoutedEventArgs eventArgs)
    {
        if (_gameModeBusy || _lastGameModeSession?.Profile is null)
        {
            return;
        }

        await UpdateActiveGameModeProfileAsync(
            optimizeGamePriority: _lastGameModeSession.Profile.OptimizeGamePriority,
            trackHeavyBackgroundProcesses: _lastGameModeSession.Profile.TrackHeavyBackgroundProcesses,
            applyFanBoost: !_lastGameModeSession.Profile.ApplyFanBoost);
    }

    private async void GameModeTuningProfile_Click(object sender, WpfRoutedEventArgs eventArgs)
    {
        if (_gameModeBusy || _lastGameModeSession?.Profile is null)
        {
            return;
        }

        await UpdateActiveGameModeProfileAsync(
            optimizeGamePriority: _lastGameModeSession.Profile.OptimizeGamePriority,
            trackHeavyBackgroundProcesses: _lastGameModeSession.Profile.TrackHeavyBackgroundProcesses,
            applyHardwareTuning: !_lastGameModeSession.Profile.ApplyHardwareTuning);
    }

    /// <summary>
    /// Sends the full profile choice to the controller and renders the returned session.
    /// _gameModeBusy is set before the first await, so on the UI thread no other GameMode handler
    /// can pass its busy check in between.
    /// </summary>
    private async Task UpdateActiveGameModeProfileAsync(
        bool optimizeGamePriority,
        bool trackHeavyBackgroundProcesses,
        bool? applyFanBoost = null,
        bool? applyHardwareTuning = null)
    {
        _gameModeBusy = true;
        GameModePriorityProfileButton.IsEnabled = false;
        GameModeBackgroundProfileButton.IsEnabled = false;
        GameModeFanProfileButton.IsEnabled = false;
        GameModeTuningProfileButton.IsEnabled = false;
        try
        {
            var session = await _gameModeController.SetActiveProfileAsync(
                optimizeGamePriority,
                trackHeavyBackgroundProcesses,
                applyFanBoost: applyFanBoost,
                applyHardwareTuning: applyHardwareTuning);
            _lastGameModeSession = session;
            RenderGameModeSession(session);
        }
        catch (Exception ex)
        {
            // A failure is reported in the priority line, made visible because an inactive layout
            // may have collapsed it. The cached session stays as it was.
            GameModeGamePriorityText.Visibility = WpfVisibility.Visible;
            GameModeGamePriorityText.Text = LocalizationService.Current.Format("UI.MainWindow.Modification.indisponible.0", ex.GetBaseException().Message);
            GameModeGamePriorityText.Foreground = CreateBrush(WpfColor.FromRgb(255, 179, 87));
        }
        finally
        {
            _gameModeBusy = false;
            // Buttons are re-enabled from the cached session, not simply set back on. After a
            // failure they follow the last known session, and they stay disabled if that session
            // is inactive or has no profile.
            var canUpdateProfile = _lastGameModeSession?.Active == true
                && _lastGameModeSession.Profile is not null;
            GameModePriorityProfileButton.IsEnabled = canUpdateProfile;
            GameModeBackgroundProfileButton.IsEnabled = canUpdateProfile;
            GameModeFanProfileButton.IsEnabled = canUpdateProfile;
            GameModeTuningProfileButton.IsEnabled = canUpdateProfile;
        }
    }

    /// <summary>
    /// Starts an auto calibration after the user confirms a destructive-style warning. The
    /// _autoCalibrationRunning flag prevents overlapping runs, and finally restores the buttons
    /// even if RunAutoCalibrationAsync throws.
    /// </summary>
    private async void GameModeAutoCalibrationStart_Click(object sender, WpfRoutedEventArgs eventArgs)
    {
        if (_autoCalibrationRunning)
        {
            return;
        }

        // The warning title, body and button captions come from AutoCalibrationPresentation for
        // the language it resolves, not from LocalizationService keys.
        var uiLanguage = AutoCalibrationPresentation.ResolveActiveLanguage();
        if (!await ShowMaintenanceDialogAsync(
            AutoCalibrationPresentation.AutoCalibrationWarningTitle(uiLanguage),
            AutoCalibrationPresentation.AutoCalibrationWarningBody(uiLanguage),
            AutoCalibrationPresentation.AutoCalibrationContinueButtonText(uiLanguage),
            destructive: true,
            symbol: "⚠",
            showCancel: true,
            cancelText: AutoCalibrationPresentation.AutoCalibrationCancelButtonText(uiLanguage)))
        {
            return;
        }

        // Clearing the cancel request and both identifiers before the run keeps a cancel or
        // identifier left over from an earlier calibration from affecting this one.
        _autoCalibrationRunning = true;
        _autoCalibrationCancelRequested = false;
        _autoCalibrationId = null;
        _autoCalibrationBaselineSessionId = null;
        // The reset-profile button is disabled for the whole run alongside start, and only cancel
        // stays usable.
        GameModeAutoCalibrationStartButton.IsEnabled = false;
        GameModeAutoCalibrationCancelButton.IsEnabled = true;
        GameModeResetGameBoostProfileButton.IsEnabled = false;
        GameModeAutoCalibrationResultText.Text = LocalizationService.Current.Get("UI.MainWindow.Aucune.calibration.lancee.pour.l.instant");
        ResetAutoCalibrationProgress();
        // Progress is reset first and then set to 2, so the bar starts slightly above zero as soon
        // as the run begins.
        SetAutoCalibrationProgress(2);
        StartAutoCalibrationElapsedTimer();
        try
        {
            await RunAutoCalibrationAsync();
        }
        finally
        {
            // The identifiers are cleared again after the run, so the cancel path cannot act on a
            // finished calibration.
            _autoCalibrationRunning = false;
            _autoCalibrationId = null;
            _autoCalibrationBaselineSessionId = null;
            GameModeAutoCalibrationStartButton.IsEnabled = true;
            GameModeAutoCalibrationCancelButton.IsEnabled = false;
            GameModeResetGameBoostProfileButton.IsEnabled = true;
        }
    }
}
