/*
 * Exports user and language settings to a zip and imports it into a second layout in two steps.
 * StageImport only parks the files in a pending folder and leaves live settings untouched.
 * ApplyStagedImport then copies them in, removes the pending folder and returns what it applied.
 * Foreign, damaged or missing archives are refused without staging anything, and an export with
 * nothing to save reports "empty".
 */
using System.IO.Compression;
using Sentinel.Core.Settings;

namespace Sentinel.Tests.Settings;

public sealed class SettingsArchiveTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own root, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("sentinel-archive-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Exported_settings_are_imported_on_another_pc_at_its_next_start()
    {
        var source = Layout("source");
        new SentinelUserSettingsService(source.DataDirectory).Save(SentinelUserSettings.Default with { DisplayName = "Ada", StartupPage = "Monitoring" });
        File.WriteAllText(Path.Combine(source.DataDirectory, "language.json"), "{\"Language\":\"en\"}");
        var archivePath = Path.Combine(_root, "export.zip");

        // Files lists the exported entries in order, settings.json before language.json.
        var exported = SentinelSettingsArchive.Export(source, archivePath, "0.1.41", DateTime.UtcNow);
        Assert.True(exported.Success, exported.ErrorCode);
        Assert.Equal(["settings.json", "language.json"], exported.Files);

        var target = Layout("target");
        var settings = new SentinelUserSettingsService(target.DataDirectory);
        settings.Save(SentinelUserSettings.Default with { DisplayName = "Bob" });
        // Staging must not touch the live settings, so the target still reads "Bob" right after.
        var staged = SentinelSettingsArchive.StageImport(target, archivePath);
        Assert.True(staged.Success, staged.ErrorCode);
        Assert.Equal("Bob", settings.Load().DisplayName);

        // Applying returns the copied names; once the pending folder is gone, a second call has
        // nothing to apply and returns an empty list.
        Assert.Equal(["settings.json", "language.json"], SentinelSettingsArchive.ApplyStagedImport(target));
        Assert.Equal(("Ada", "Monitoring"), (settings.Load().DisplayName, settings.Load().StartupPage));
        Assert.Equal("{\"Language\":\"en\"}", File.ReadAllText(Path.Combine(target.DataDirectory, "language.json")));
        Assert.False(Directory.Exists(target.PendingImportDirectory));
        Assert.Empty(SentinelSettingsArchive.ApplyStagedImport(target));
    }

    [Fact]
    public void An_archive_that_is_not_a_sentinel_export_is_refused_whole()
    {
        // The foreign zip has a settings entry in the expected place but was not made by Export,
        // and it is refused as "invalid".
        var foreign = Path.Combine(_root, "foreign.zip");
        using (var archive = ZipFile.Open(foreign, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(archive.CreateEntry("settings/settings.json").Open());
            writer.Write("{}");
        }

        var alien = Path.Combine(_root, "alien.zip");
        var source = Layout("source");
        File.WriteAllText(Path.Combine(source.DataDirectory, "settings.json"), "{}");
        SentinelSettingsArchive.Export(source, alien, "0.1.41", DateTime.UtcNow);
        // The alien zip is a real export whose settings.json is replaced with text that is not
        // JSON; it is still refused as a whole.
        using (var archive = ZipFile.Open(alien, ZipArchiveMode.Update))
        {
            archive.GetEntry("settings/settings.json")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("settings/settings.json").Open());
            writer.Write("not json");
        }

        var target = Layout("target");
        foreach (var path in new[] { foreign, alien, Path.Combine(_root, "missing.zip") })
        {
            var result = SentinelSettingsArchive.StageImport(target, path);
            Assert.False(result.Success);
            // The missing file gives "io", while both malformed archives give "invalid".
            Assert.Equal(path.EndsWith("missing.zip") ? "io" : "invalid", result.ErrorCode);
        }

        Assert.False(Directory.Exists(target.PendingImportDirectory));
        // A layout with no settings files gives the "empty" error code on export.
        Assert.Equal("empty", SentinelSettingsArchive.Export(Layout("blank"), Path.Combine(_root, "blank.zip"), "0.1.41", DateTime.UtcNow).ErrorCode);
    }

    /// <summary>
    /// Each role gets its own subfolder under the test's root.
    /// </summary>
    private SentinelSettingsLayout Layout(string name) => new(Directory.CreateDirectory(Path.Combine(_root, name)).FullName);
}
