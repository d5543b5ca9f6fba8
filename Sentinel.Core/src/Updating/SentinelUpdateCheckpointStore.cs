namespace Sentinel.Core.Updating;

/// <summary>Where the update checkpoint the app writes and the bootstrapper reads is kept.</summary>
public static class SentinelUpdateCheckpointStore
{
    public static string GetDefaultCheckpointPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EldeVo", "Sentinel", "Updates", "update-checkpoint.json");
}
