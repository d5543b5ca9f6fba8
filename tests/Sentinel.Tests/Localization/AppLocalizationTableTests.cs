/*
 * Checks localization tables against sources and against each other. Comment-stripped .cs and
 * .xaml files of the built app project are scanned with regexes for key strings, and each key is
 * checked with the app's LocalizationService. Three other projects are scanned for Tray, Updater
 * and StreamDeck keys, which are checked against the core auxiliary table. Every language table is
 * compared with its English table for keys and placeholders. Other tests check how French service
 * texts translate and how format keys render. The app project is found by walking up from the test
 * binaries to the folder holding Sentinel.slnx.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Sentinel.App.Localization;

namespace Sentinel.Tests.Localization;

/// <summary>The app's English table, embedded as Sentinel.Localization.en.json and read by its LocalizationService, against the built app sources.</summary>
public sealed class AppLocalizationTableTests
{
    // Files whose helpers (Key, K, L, LF) put a prefix in front of a literal suffix.
    private static readonly Dictionary<string, string> Prefixes = new()
    {
        ["HealthReportPresentation.cs"] = "UI.Health.", ["HealthChartModel.cs"] = "UI.Health.", ["HealthReportHtml.cs"] = "UI.Health.",
        ["CrashJournalPresentation.cs"] = "UI.CrashJournal.", ["VentilateursPageControl.xaml.cs"] = "UI.VentilateursPageControl.",
        ["ScheduledCleaningPresentation.cs"] = "UI.ScheduledCleaning.", ["ScheduledCleaningPageControl.xaml.cs"] = "UI.ScheduledCleaning.",
    };

    /// <summary>
    /// A quoted string starting with one of five roots and a dot, with no quote, whitespace or
    /// brace inside. It must end in a letter, digit, underscore, ')' or '-', so a prefix being
    /// built such as "UI.Health." is not taken as a key.
    /// </summary>
    private static readonly Regex LiteralKey = new("\"((?:UI|Language|Help|Cleaning|GameBoost)\\.[^\"\\s{}]*[A-Za-z0-9_)\\-])\"");
    /// <summary>
    /// The first string argument of a call named Key, K, L or LF, starting with an upper-case
    /// letter; the same ending rule applies.
    /// </summary>
    private static readonly Regex PrefixedKey = new("\\b(?:Key|K|L|LF)\\(\"([A-Z][^\"\\s{}]*[A-Za-z0-9_)\\-])\"");
    /// <summary>
    /// Group 1 takes the key of a Loc markup extension, with or without Key=; group 2 takes a
    /// single-quoted ConverterParameter.
    /// </summary>
    private static readonly Regex XamlKey = new("Loc (?:Key=)?([\\w.]+)|ConverterParameter='([^']+)'");
    /// <summary>
    /// Removes block comments and lines that are wholly // comments; a // comment after code on the
    /// same line is kept.
    /// </summary>
    private static readonly Regex Comment = new(@"^\s*//[^\n]*|/\*[\s\S]*?\*/", RegexOptions.Multiline);

    /// <summary>
    /// Stops at the first ancestor holding Sentinel.slnx and returns its 002_SentinelApp folder.
    /// </summary>
    private static string AppProject()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "Sentinel.slnx")))
        {
            directory = directory.Parent;
        }

        return Path.Combine(directory.FullName, "002_SentinelApp");
    }

    /// <summary>The app's own localizer, reading its embedded tables; no language was chosen, so English.</summary>
    private static LocalizationService Localizer() => new(Path.Combine(Path.GetTempPath(), "sentinel-no-language-" + Guid.NewGuid().ToString("N"), "language.json"));

    /// <summary>
    /// Read straight from the resource, so the format test covers every English key whatever the
    /// localizer exposes.
    /// </summary>
    private static Dictionary<string, string> EmbeddedTable()
    {
        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream("Sentinel.Localization.en.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    /// <summary>The files the app's csproj removes from the build and does not include again.</summary>
    private static HashSet<string> LeftOut(string project)
    {
        // Remove values are taken only from Compile and Page items, while Include values come from
        // any element; a file removed and included again still counts as built.
        var items = XDocument.Load(Path.Combine(project, "Sentinel.App.csproj")).Descendants().ToArray();
        var included = items.Select(item => (string?)item.Attribute("Include")).OfType<string>();
        return items.Where(item => item.Name.LocalName is "Compile" or "Page").Select(item => (string?)item.Attribute("Remove")).OfType<string>()
            .Except(included).ToHashSet();
    }

    [Fact]
    public void Every_literal_key_of_the_built_app_is_in_the_table()
    {
        var project = AppProject();
        var localizer = Localizer();
        var leftOut = LeftOut(project);
        var missing = new SortedSet<string>(StringComparer.Ordinal);
        // Relative paths are normalized to forward slashes before the bin/, obj/ and csproj
        // comparisons, then made absolute again for reading.
        var files = Directory.EnumerateFiles(project, "*.*", SearchOption.AllDirectories)
            .Where(path => path.EndsWith(".cs", StringComparison.Ordinal) || path.EndsWith(".xaml", StringComparison.Ordinal))
            .Select(path => Path.GetRelativePath(project, path).Replace('\\', '/'))
            .Where(path => !path.StartsWith("bin/", StringComparison.Ordinal) && !path.StartsWith("obj/", StringComparison.Ordinal) && !leftOut.Contains(path))
            .Select(path => Path.Combine(project, path))
            .ToArray();
        // Sanity checks that the scan finds the main window and that the csproj exclusion of
        // MainWindow.9.xaml.cs takes effect.
        Assert.Contains(files, path => path.EndsWith("MainWindow.xaml.cs", StringComparison.Ordinal));
        Assert.DoesNotContain(files, path => path.EndsWith("MainWindow.9.xaml.cs", StringComparison.Ordinal));
        foreach (var path in files)
        {
            // Comments are stripped first so keys mentioned only in comments are not required.
            var text = Comment.Replace(File.ReadAllText(path), string.Empty);
            var keys = path.EndsWith(".xaml", StringComparison.Ordinal)
                ? XamlKey.Matches(text).Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value)
                : LiteralKey.Matches(text).Select(match => match.Groups[1].Value);
            // In a listed file, a suffix call such as K("Range") in HealthReportPresentation.cs is
            // also checked as "UI.Health.Range".
            if (Prefixes.TryGetValue(Path.GetFileName(path), out var prefix))
            {
                // A helper given a whole key ("UI.…") is the plain lookup, already read above.
                keys = keys.Concat(PrefixedKey.Matches(text).Select(match => match.Groups[1].Value)
                    .Where(key => !LiteralKey.IsMatch('"' + key + '"')).Select(key => prefix + key));
            }

            // Missing keys from all files are collected in ordinal order so one failure lists them
            // all.
            missing.UnionWith(keys.Where(key => !localizer.Contains(key)));
        }

        Assert.Empty(missing);
    }

    [Fact]
    public void Every_key_of_the_plugin_tray_and_bootstrapper_is_in_the_core_table()
    {
        // The parent of the app project is the solution folder holding the three other projects.
        var root = Path.GetDirectoryName(AppProject())!;
        var localizer = new Sentinel.Core.Localization.SentinelAuxLocalization("en");
        var keys = new[] { "001_SentinelStreamDeck", "004_SentinelTray", "005_SentinelUpdateBootstrapper" }
            .SelectMany(part => Directory.EnumerateFiles(Path.Combine(root, part, "src"), "*.cs", SearchOption.AllDirectories))
            .SelectMany(path => Regex.Matches(Comment.Replace(File.ReadAllText(path), string.Empty), "\"((?:Tray|Updater|StreamDeck)\\.[\\w.]+)\"").Select(match => match.Groups[1].Value))
            .ToHashSet();

        Assert.Contains("Tray.Error.Refused", keys);
        // A lookup that comes back as the key in square brackets is treated as missing from the
        // core table.
        Assert.DoesNotContain(keys, key => localizer.Get(key) == $"[{key}]");
    }

    /// <summary>
    /// Matches {index}, an optional ",alignment" and an optional ":format"; for example
    /// "{0:HH:mm:ss}" is one placeholder with index 0.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)(?:,[^{}:]+)?(?::[^{}]*)?\}");

    /// <summary>Each embedded table of the assembly (resource name, keys and values) against its English table.</summary>
    private static void AssertTablesMatchEnglish(System.Reflection.Assembly assembly, string prefix, IEnumerable<string> languages)
    {
        Dictionary<string, string> Read(string name)
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        }

        // Sorting lets a translation reorder placeholders, but each must appear the same number of
        // times as in English.
        string Placeholders(string text) => string.Join(' ', Placeholder.Matches(text).Select(match => match.Value).Order(StringComparer.Ordinal));
        var english = Read(prefix + "en.json");
        var tables = assembly.GetManifestResourceNames().Where(name => name.StartsWith(prefix, StringComparison.Ordinal) && name != prefix + "en.json").ToArray();
        // Every language offered has its table, under the resource name its localizer asks for.
        Assert.Equal(languages.Where(code => code != "en").Select(code => prefix + code + ".json").Order(StringComparer.Ordinal), tables.Order(StringComparer.Ordinal));
        foreach (var name in tables)
        {
            var table = Read(name);
            Assert.Equal(english.Keys.Order(StringComparer.Ordinal), table.Keys.Order(StringComparer.Ordinal));
            Assert.All(english, entry => Assert.True(Placeholders(entry.Value) == Placeholders(table[entry.Key]), $"{name}: {entry.Key}"));
            // Every text is a valid format string (a stray brace would throw where the app formats it).
            Assert.All(table.Values, text => string.Format(text, Enumerable.Repeat<object>("x", 12).ToArray()));
        }
    }

    [Fact]
    public void Every_table_has_the_keys_and_placeholders_of_its_english_table()
    {
        // Run for both the app's tables and the core auxiliary tables, each with its own resource
        // prefix and language list.
        AssertTablesMatchEnglish(typeof(LocalizationService).Assembly, "Sentinel.Localization.", LocalizationService.Languages.Select(language => language.Code));
        AssertTablesMatchEnglish(typeof(Sentinel.Core.Localization.SentinelAuxLocalization).Assembly, "Sentinel.Core.Localization.", Sentinel.Core.Localization.SentinelAuxLocalization.Languages);
    }

    [Fact]
    public void With_english_active_the_french_texts_the_service_sends_are_shown_in_english()
    {
        var localizer = Localizer();
        // A CPU at 96 °C with default thresholds raises exactly one alert, whose message and
        // action are translated below.
        var alert = Assert.Single(new Sentinel.Core.Alerts.AlertEvaluator(new Sentinel.Core.Alerts.AlertThresholds())
            .Evaluate(new Sentinel.Core.Models.SystemSnapshot { CpuTemperatureC = 96 }, DateTime.UtcNow));

        Assert.Equal("High CPU temperature", localizer.Translate(alert.Message));
        Assert.Equal("Check the processor cooling and the dust in the fans.", localizer.Translate(alert.RecommendedAction));
        // A text the service fills in goes through the French table's template.
        Assert.Equal("Alert history unavailable: disk full", localizer.Translate("Historique des alertes indisponible : disk full"));
    }

    [Fact]
    public void A_format_key_renders_its_arguments_and_every_text_is_a_valid_format()
    {
        var localizer = Localizer();

        Assert.Equal("en", localizer.ActiveLanguage);
        // The key's format string renders the DateTime argument as HH:mm:ss.
        Assert.Equal("Saved 14:05:09", localizer.Format("UI.MainWindow.Enregistre.0.HH.mm.ss", new DateTime(2026, 5, 3, 14, 5, 9)));
        Assert.Equal("Last 30 days · 4/3/2026 – 5/3/2026", localizer.Format("UI.Health.Range", 30, "4/3/2026", "5/3/2026"));
        var arguments = Enumerable.Repeat<object>("x", 12).ToArray();
        // Every English key must format without throwing when given twelve arguments.
        Assert.All(EmbeddedTable().Keys, key => localizer.Format(key, arguments));
    }
}
