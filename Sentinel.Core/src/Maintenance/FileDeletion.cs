namespace Sentinel.Core.Maintenance;

/// <summary>
/// The file-system steps both cleaners share: a walk that never follows links or junctions, and a
/// delete that first takes the file exclusively, so a file another program holds open is left in
/// place rather than forced.
/// </summary>
internal static class FileDeletion
{
    /// <summary>
    /// Files under root (depth first), each directory in <paramref name="directories"/> in the order found
    /// (parents before children). A folder that cannot be read is reported and skipped.
    /// </summary>
    public static IEnumerable<FileInfo> Walk(string root, List<DirectoryInfo>? directories, Action<string, Exception> onError, CancellationToken cancellationToken = default)
    {
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = pending.Pop();
            List<FileSystemInfo> entries;
            try
            {
                entries = directory.EnumerateFileSystemInfos().ToList();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                onError(directory.FullName, exception);
                continue;
            }

            foreach (var entry in entries)
            {
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    continue;
                }

                if (entry is DirectoryInfo child)
                {
                    directories?.Add(child);
                    pending.Push(child);
                }
                else if (entry is FileInfo file)
                {
                    yield return file;
                }
            }
        }
    }

    /// <summary>
    /// Deletes one file unless another program holds it; a file already gone counts as deleted. An
    /// empty entry is not opened first (off Windows a pipe or socket shows as one, and opening a pipe waits for a writer).
    /// </summary>
    public static void DeleteFile(string path)
    {
        try
        {
            if (new FileInfo(path).Length > 0)
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
            }
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return;
        }

        File.Delete(path);
    }

    /// <summary>Deletes a folder bottom up; returns the entries that stayed, with why.</summary>
    public static List<(string Path, Exception Error)> DeleteDirectory(string path)
    {
        var failures = new List<(string, Exception)>();
        var directories = new List<DirectoryInfo>();
        foreach (var file in Walk(path, directories, (location, error) => failures.Add((location, error))))
        {
            try
            {
                DeleteFile(file.FullName);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                failures.Add((file.FullName, exception));
            }
        }

        directories.Reverse();
        directories.Add(new DirectoryInfo(path));
        foreach (var directory in directories)
        {
            try
            {
                if (!directory.EnumerateFileSystemInfos().Any())
                {
                    directory.Delete();
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                failures.Add((directory.FullName, exception));
            }
        }

        return failures;
    }

    public static MaintenanceCleanErrorKind Classify(Exception exception) => exception switch
    {
        UnauthorizedAccessException => MaintenanceCleanErrorKind.Protected,
        IOException io when IsInUse(io) => MaintenanceCleanErrorKind.InUse,
        _ => MaintenanceCleanErrorKind.Unexpected
    };

    /// <summary>A sharing or lock violation (Windows), or the lock refused by another open handle (elsewhere).</summary>
    public static bool IsInUse(IOException exception) => OperatingSystem.IsWindows()
        ? (exception.HResult & 0xFFFF) is 32 or 33
        : exception.HResult is 11 or 35;
}
