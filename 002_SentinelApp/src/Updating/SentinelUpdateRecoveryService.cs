using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Sentinel.Core.Updating;
using Sentinel.App.Localization;

namespace Sentinel.App.Updating;

/// <summary>What the start-up recovery check did.</summary>
public enum SentinelUpdateRecoveryOutcome
{
    NoActionNeeded,
    Completed,
    RolledBack,
    RecoveryFailed
}

/// <summary>
/// Résultat de la vérification de reprise au démarrage de l'App.
/// </summary>
/// <param name="Outcome">Issue de la reprise.</param>
/// <param name="Detail">Détail technique (présent ou absent) pour les logs app.</param>
public sealed record SentinelUpdateRecoveryResult(
    SentinelUpdateRecoveryOutcome Outcome,
    string? Detail);

/// <summary>
/// Vérifie au démarrage de l'App s'il y a un checkpoint de mise à jour
/// non-terminal, auquel cas le bootstrapper est relancé en mode recovery.
/// Contrat :
///   - Si absent → NoActionNeeded ;
///   - Si présent et non terminal → relance le bootstrapper en recovery, attend max 60 s ;
///   - Valide Succeeded ou RolledBack à l'arrivée d'un terminal ;
///   - Retourne RecoveryFailed si le bootstrapper ne termine pas à temps.
/// </summary>
public sealed class SentinelUpdateRecoveryService
{
    private readonly ISentinelUpdateBootstrapperLauncher _launcher;
    private readonly string _bootstrapperExePath;
    private readonly string _checkpointPath;
    private readonly string _updatesRoot;

    public SentinelUpdateRecoveryService(
        ISentinelUpdateBootstrapperLauncher launcher,
        string? bootstrapperExePath = null,
        string? checkpointPath = null,
        string? updatesRoot = null)
    {
        ArgumentNullException.ThrowIfNull(launcher);

        _launcher = launcher;
        _bootstrapperExePath = bootstrapperExePath
                               ?? SentinelUpdateProductionConfig.GetBootstrapperExePath();
        _checkpointPath = checkpointPath
                          ?? SentinelUpdateCheckpointStore.GetDefaultCheckpointPath();
        // The default updates root is the parent of the staging folder, and falls back to staging
        // itself if it has no parent.
        _updatesRoot = updatesRoot
                       ?? Path.GetDirectoryName(
                           SentinelUpdateProductionConfig.GetStagingDirectory())
                       ?? SentinelUpdateProductionConfig.GetStagingDirectory();
    }

    /// <summary>
    /// Lance la vérification, attend l'arrivée à un état terminal,
    /// timeout max 60s.
    /// </summary>
    public async Task<SentinelUpdateRecoveryResult> CheckAndRecoverAsync(
        CancellationToken cancellationToken = default)
    {
        // 1. Pas d'action si pas de checkpoint valide ou inconnu.
        if (!SentinelUpdateCheckpointStore.TryLoad(_checkpointPath, out var checkpoint) ||
            checkpoint is null)
        {
            return new SentinelUpdateRecoveryResult(
                SentinelUpdateRecoveryOutcome.NoActionNeeded, null);
        }

        // 2. Déjà terminal : nous ne faisons RIEN.
        if (checkpoint.Status.IsTerminal())
        {
            return new SentinelUpdateRecoveryResult(
                SentinelUpdateRecoveryOutcome.NoActionNeeded, null);
        }

        // 3. Bootstrapper introuvable : reprise impossible.
        if (!File.Exists(_bootstrapperExePath))
        {
            return new SentinelUpdateRecoveryResult(
                SentinelUpdateRecoveryOutcome.RecoveryFailed, LocalizationService.Current.Get("UI.SentinelAtomicUpdateCoordinator.Bootstrapper.introuvable"));
        }

        // 4. Stage du bootstrapper puis lancement en mode recovery.
        string stagedBootstrapper = SentinelUpdateBootstrapperStaging.StageForLaunch(
            _bootstrapperExePath,
            _updatesRoot);

        // The staged copy is launched, not the original under the app folder, with recover set so
        // the bootstrapper resumes from the checkpoint.
        bool launched = _launcher.Launch(stagedBootstrapper, _checkpointPath, recover: true);
        if (!launched)
        {
            return new SentinelUpdateRecoveryResult(
                SentinelUpdateRecoveryOutcome.RecoveryFailed,
                LocalizationService.Current.Get("UI.SentinelUpdateInstallCoordinator.Windows.n.a.pas.demarre.l.installateur"));
        }

        // 5. Attente max 60 s.
        DateTime deadline = DateTime.UtcNow + TimeSpan.FromSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            // The delay comes before the first read, giving the bootstrapper time to start.
            // Cancellation throws out of the loop instead of returning a result.
            await Task.Delay(500, cancellationToken);

            // Le bootstrapper a-t-il atteint un état terminal ?
            if (SentinelUpdateCheckpointStore.TryLoad(_checkpointPath, out var reloaded) &&
                reloaded is not null &&
                reloaded.Status.IsTerminal())
            {
                // Every terminal status except RolledBack is reported as Completed, with the
                // checkpoint's error passed along.
                var outcome = reloaded.Status == SentinelUpdateCheckpointStatus.RolledBack
                    ? SentinelUpdateRecoveryOutcome.RolledBack
                    : SentinelUpdateRecoveryOutcome.Completed;

                return new SentinelUpdateRecoveryResult(outcome, reloaded.Error);
            }
        }

        // 6. Timeout : reprise bloquée.
        return new SentinelUpdateRecoveryResult(
            SentinelUpdateRecoveryOutcome.RecoveryFailed, LocalizationService.Current.Get("UI.SentinelUpdateRecoveryService.Delai.de.reprise.depasse"));
    }
}
