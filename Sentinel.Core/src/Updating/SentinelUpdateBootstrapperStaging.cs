namespace Sentinel.Core.Updating;

/// <summary>Starts the update bootstrapper on a checkpoint; <paramref name="recover"/> resumes an interrupted one.</summary>
public interface ISentinelUpdateBootstrapperLauncher
{
    bool Launch(string bootstrapperExePath, string checkpointPath, bool recover = false);
}

/// <summary>
/// The bootstrapper replaces the app folder it ships in, so it runs from a copy of its folder
/// under the updates root: one fresh folder per launch, older copies removed when they are free.
/// </summary>
public static class SentinelUpdateBootstrapperStaging
{
    public static string StageForLaunch(string bootstrapperExePath, string updatesRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bootstrapperExePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(updatesRoot);
        var exePath = Path.GetFullPath(bootstrapperExePath);
        var sourceDirectory = Path.GetDirectoryName(exePath)!;
        var stagingRoot = Path.Combine(Path.GetFullPath(updatesRoot), "Bootstrapper");
        RemoveOldCopies(stagingRoot);

        var target = Path.Combine(stagingRoot, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        foreach (var directory in Directory.EnumerateDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(sourceDirectory, directory)));
        }

        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(target, Path.GetRelativePath(sourceDirectory, file)), overwrite: true);
        }

        return Path.Combine(target, Path.GetFileName(exePath));
    }

    /// <summary>A copy still running (a bootstrapper mid-update) is locked and stays.</summary>
    private static void RemoveOldCopies(string stagingRoot)
    {
        if (!Directory.Exists(stagingRoot))
        {
            return;
        }

        foreach (var directory in Directory.EnumerateDirectories(stagingRoot))
        {
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
