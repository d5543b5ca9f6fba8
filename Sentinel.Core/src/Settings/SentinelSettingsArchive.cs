using System.IO.Compression;
using System.Text.Json;

namespace Sentinel.Core.Settings;

/// <summary>
/// Where the user's settings files live: the user settings, the language choice and the scheduled
/// cleaning plan, all in the user's data folder.
/// </summary>
public sealed record SentinelSettingsLayout(string DataDirectory)
{
    public static IReadOnlyList<string> FileNames { get; } = ["settings.json", "language.json", "scheduled-cleaning.json"];

    public string PendingImportDirectory => Path.Combine(DataDirectory, "PendingImport");

    public string BackupDirectory => Path.Combine(DataDirectory, "SettingsBackups");

    public static SentinelSettingsLayout Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EldeVo", "Sentinel"));
}

/// <summary>ErrorCode names the UI.Settings.Archive.Error.* text: io, invalid or empty.</summary>
public sealed record SentinelSettingsArchiveResult(bool Success, IReadOnlyList<string> Files, string? ErrorCode)
{
    public static SentinelSettingsArchiveResult Failed(string errorCode) => new(false, [], errorCode);
}

public sealed record SentinelSettingsArchiveManifest(string Format, int FormatVersion, string AppVersion, DateTime CreatedAtUtc, IReadOnlyList<string> Files);

/// <summary>
/// Exports the settings files into a zip (a manifest plus the files) and imports one: an import is
/// checked whole, staged beside the settings, and applied at the next start before anything reads them.
/// </summary>
public static class SentinelSettingsArchive
{
    private const string ManifestEntry = "sentinel-settings.json";
    private const string FilesFolder = "settings/";
    private const string Format = "EldeVo.Sentinel.Settings";
    private const long MaximumFileBytes = 1024 * 1024;

    public static SentinelSettingsArchiveResult Export(SentinelSettingsLayout layout, string archivePath, string appVersion, DateTime utcNow)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var files = SentinelSettingsLayout.FileNames.Where(name => File.Exists(Path.Combine(layout.DataDirectory, name))).ToArray();
        if (files.Length == 0)
        {
            return SentinelSettingsArchiveResult.Failed("empty");
        }

        var temporaryPath = archivePath + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(archivePath))!);
            using (var archive = ZipFile.Open(temporaryPath, ZipArchiveMode.Create))
            {
                foreach (var name in files)
                {
                    archive.CreateEntryFromFile(Path.Combine(layout.DataDirectory, name), FilesFolder + name);
                }

                using var manifest = archive.CreateEntry(ManifestEntry).Open();
                JsonSerializer.Serialize(manifest, new SentinelSettingsArchiveManifest(Format, 1, appVersion, utcNow, files));
            }

            File.Move(temporaryPath, archivePath, overwrite: true);
            return new SentinelSettingsArchiveResult(true, files, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            File.Delete(temporaryPath);
            return SentinelSettingsArchiveResult.Failed("io");
        }
    }

    /// <summary>
    /// Checks the archive: a Sentinel manifest, only known settings files, each present, small and
    /// valid JSON. The contents are returned only when all of it holds.
    /// </summary>
    public static (SentinelSettingsArchiveResult, IReadOnlyDictionary<string, byte[]>) Read(string archivePath)
    {
        var contents = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        try
        {
            using var archive = ZipFile.OpenRead(archivePath);
            var manifest = ReadJson<SentinelSettingsArchiveManifest>(archive.GetEntry(ManifestEntry));
            if (manifest is not { Format: Format, FormatVersion: 1, Files.Count: > 0 }
                || manifest.Files.Any(name => !SentinelSettingsLayout.FileNames.Contains(name))
                || manifest.Files.Distinct().Count() != manifest.Files.Count)
            {
                return (SentinelSettingsArchiveResult.Failed("invalid"), contents);
            }

            foreach (var name in manifest.Files)
            {
                var bytes = ReadBytes(archive.GetEntry(FilesFolder + name));
                if (bytes is null)
                {
                    return (SentinelSettingsArchiveResult.Failed("invalid"), new Dictionary<string, byte[]>());
                }

                using (JsonDocument.Parse(bytes))
                {
                }

                contents[name] = bytes;
            }

            return (new SentinelSettingsArchiveResult(true, manifest.Files, null), contents);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException)
        {
            return (SentinelSettingsArchiveResult.Failed("invalid"), new Dictionary<string, byte[]>());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return (SentinelSettingsArchiveResult.Failed("io"), new Dictionary<string, byte[]>());
        }
    }

    /// <summary>Puts the archive's files in the pending-import folder (replacing an earlier pending import).</summary>
    public static SentinelSettingsArchiveResult StageImport(SentinelSettingsLayout layout, string archivePath)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var (result, contents) = Read(archivePath);
        if (!result.Success)
        {
            return result;
        }

        try
        {
            if (Directory.Exists(layout.PendingImportDirectory))
            {
                Directory.Delete(layout.PendingImportDirectory, recursive: true);
            }

            Directory.CreateDirectory(layout.PendingImportDirectory);
            foreach (var (name, bytes) in contents)
            {
                File.WriteAllBytes(Path.Combine(layout.PendingImportDirectory, name), bytes);
            }

            return result;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return SentinelSettingsArchiveResult.Failed("io");
        }
    }

    /// <summary>
    /// Replaces the settings files with a staged import, then removes it. Called at start-up before
    /// the settings are read; returns the files applied.
    /// </summary>
    public static IReadOnlyList<string> ApplyStagedImport(SentinelSettingsLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var applied = new List<string>();
        if (!Directory.Exists(layout.PendingImportDirectory))
        {
            return applied;
        }

        try
        {
            foreach (var name in SentinelSettingsLayout.FileNames)
            {
                var staged = Path.Combine(layout.PendingImportDirectory, name);
                if (File.Exists(staged))
                {
                    File.Move(staged, Path.Combine(layout.DataDirectory, name), overwrite: true);
                    applied.Add(name);
                }
            }

            Directory.Delete(layout.PendingImportDirectory, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // What is left stays staged and is applied at the next start.
        }

        return applied;
    }

    /// <summary>A copy of the settings taken before an update installs, in the backup folder.</summary>
    public static SentinelSettingsArchiveResult BackupBeforeUpdate(SentinelSettingsLayout layout, string appVersion, DateTime utcNow)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var name = $"settings-before-update-{appVersion}-{utcNow:yyyyMMdd-HHmmss}.zip";
        return Export(layout, Path.Combine(layout.BackupDirectory, string.Concat(name.Split(Path.GetInvalidFileNameChars()))), appVersion, utcNow);
    }

    private static T? ReadJson<T>(ZipArchiveEntry? entry)
        => ReadBytes(entry) is { } bytes ? JsonSerializer.Deserialize<T>(bytes) : default;

    private static byte[]? ReadBytes(ZipArchiveEntry? entry)
    {
        if (entry is null || entry.Length > MaximumFileBytes)
        {
            return null;
        }

        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
