using System;
using System.IO;

namespace Sentinel.App.Updating;

/// <summary>
/// Paramètres de mise à jour PRODUCTION.
/// </summary>
public static class SentinelUpdateProductionConfig
{
    /// <summary>Version actuellement embarquée dans l'application.</summary>
    public const string CurrentVersion = "0.1.41";

    /// <summary>
    /// URL du manifeste de mise à jour stable v2, atomique.
    /// </summary>
    public static readonly Uri ManifestUri =
        new("https://updates.example/downloads/sentinel/stable-v2.json");

    /// <summary>
    /// Identifiant de la clé de signature de production.
    /// </summary>
    public const string SigningKeyId = "sentinel-update-prod-2026-01";

    /// <summary>
    /// Clé publique en PEM pour vérifier les signatures du manifeste de prod.
    /// </summary>
    public const string SigningPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEP5s46S49RafG83Dw8bgsTnWqUrJj\n" +
        "2HMDjoB3k/ql85F5ehfuw1HZ4sfSrLNGn4Dur6Au+jTTbXBfZDUcS+BI5Q==\n" +
        "-----END PUBLIC KEY-----\n";

    /// <summary>Hôte autorisé pour le manifeste.</summary>
    public const string ManifestHost = "updates.example";

    /// <summary>Hôte autorisé pour l'installeur.</summary>
    public const string InstallerHost = "updates.example";

    /// <summary>Nom exact du service Windows Sentinel.</summary>
    public const string ServiceName = "EldeVoSentinel";

    /// <summary>Nom du fichier exécutable de l'application WPF (retrouvé dans AppDir).</summary>
    public const string AppExeName = "EldeVo Sentinel.exe";

    /// <summary>Nom du fichier exécutable du service (retrouvé dans ServiceDir).</summary>
    public const string ServiceExeName = "EldeVo.Sentinel.Service.exe";

    /// <summary>Chemin canonique pour le staging des mises à jour (App).</summary>
    public static string GetStagingDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EldeVo", "Sentinel", "Updates", "Staging");

    /// <summary>Construit les options runtime à partir des constantes de prod.</summary>
    public static SentinelUpdateRuntimeOptions BuildOptions()
        => new(
            CurrentVersion: CurrentVersion,
            ManifestUri: ManifestUri,
            SigningKeyId: SigningKeyId,
            SigningPublicKeyPem: SigningPublicKeyPem,
            AllowedManifestHosts: new[] { ManifestHost },
            AllowedInstallerHosts: new[] { InstallerHost },
            StagingDirectory: GetStagingDirectory());

    // ---------------------------------------------------------------
    // ----- Répertoires canoniques et chemins de checkpoint -----
    // ---------------------------------------------------------------

    /// <summary>Dossier canonique de l'App dans Program Files.</summary>
    public static string GetCanonicalAppDir()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "EldeVo", "Sentinel", "App");

    /// <summary>Dossier canonique du Service dans Program Files.</summary>
    public static string GetCanonicalServiceDir()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "EldeVo", "Sentinel", "Service");

    /// <summary>Chemin du bootstrapper, à côté de l'application.</summary>
    public static string GetBootstrapperExePath()
        => Path.Combine(
            AppContext.BaseDirectory,
            "UpdateBootstrapper", "Sentinel.UpdateBootstrapper.exe");

    /// <summary>Dossier de backup pour un checkpoint donné (ProgramData).</summary>
    public static string GetBackupDirectory(string checkpointId)
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EldeVo", "Sentinel", "Updates", "Backups", checkpointId);
}
