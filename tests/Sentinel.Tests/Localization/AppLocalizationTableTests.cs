using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sentinel.Tests.Localization;

/// <summary>The app's English table (002_SentinelApp/src/Localization/en.json) against the built app sources.</summary>
public sealed class AppLocalizationTableTests
{
    // The copies DESIGN.md §2 leaves out of the build.
    private static readonly string[] LeftOut =
    [
        "MainWindow.cs", "MainWindow.2.2.xaml.cs", "MainWindow.3.2.xaml.cs", "MainWindow.4.2.xaml.cs", "MainWindow.4.xaml.cs",
        "MainWindow.5.2.xaml.cs", "MainWindow.6.xaml.cs", "MainWindow.7.2.xaml.cs", "MainWindow.8.2.xaml.cs", "MainWindow.9.xaml.cs",
        "MainWindow.10.xaml.cs", "GameBoostTuningPresentation.2.cs", "HardwareCollectionErrorPresentation.2.cs",
        "Rgb/RgbIntegration.2.cs", "Rgb/RgbPageControl.2.xaml", "Rgb/RgbPageControl.2.xaml.cs", "DriversPageControl.xaml.cs",
        "DriversPageControl.2.xaml", "DriversPageServices.cs", "FanChannelMappingDialog.xaml", "FanChannelMappingDialog.xaml.cs",
    ];

    // Files whose helpers (Key, K, L, LF) put a prefix in front of a literal suffix.
    private static readonly Dictionary<string, string> Prefixes = new()
    {
        ["HealthReportPresentation.cs"] = "UI.Health.", ["HealthChartModel.cs"] = "UI.Health.", ["HealthReportHtml.cs"] = "UI.Health.",
        ["CrashJournalPresentation.cs"] = "UI.CrashJournal.", ["VentilateursPageControl.xaml.cs"] = "UI.VentilateursPageControl.",
    };

    private static readonly Regex LiteralKey = new("\"((?:UI|Language|Help|Cleaning|GameBoost)\\.[^\"\\s{}]*[A-Za-z0-9_)\\-])\"");
    private static readonly Regex PrefixedKey = new("\\b(?:Key|K|L|LF)\\(\"([A-Z][^\"\\s{}]*[A-Za-z0-9_)\\-])\"");
    private static readonly Regex XamlKey = new("Loc (?:Key=)?([\\w.]+)|ConverterParameter='([^']+)'");
    private static readonly Regex Comment = new(@"^\s*//[^\n]*|/\*[\s\S]*?\*/", RegexOptions.Multiline);

    private static string AppSource()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "Sentinel.slnx")))
        {
            directory = directory.Parent;
        }

        return Path.Combine(directory.FullName, "002_SentinelApp", "src");
    }

    private static Dictionary<string, string> Table() =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppSource(), "Localization", "en.json")))!;

    [Fact]
    public void Every_literal_key_of_the_built_app_is_in_the_table()
    {
        var source = AppSource();
        var table = Table();
        var missing = new SortedSet<string>(StringComparer.Ordinal);
        var files = Directory.EnumerateFiles(source, "*.*", SearchOption.AllDirectories)
            .Where(path => path.EndsWith(".cs", StringComparison.Ordinal) || path.EndsWith(".xaml", StringComparison.Ordinal))
            .Where(path => !LeftOut.Contains(Path.GetRelativePath(source, path).Replace('\\', '/')));
        foreach (var path in files)
        {
            var text = Comment.Replace(File.ReadAllText(path), string.Empty);
            var keys = path.EndsWith(".xaml", StringComparison.Ordinal)
                ? XamlKey.Matches(text).Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value)
                : LiteralKey.Matches(text).Select(match => match.Groups[1].Value);
            if (Prefixes.TryGetValue(Path.GetFileName(path), out var prefix))
            {
                keys = keys.Concat(PrefixedKey.Matches(text).Select(match => prefix + match.Groups[1].Value));
            }

            missing.UnionWith(keys.Where(key => !table.ContainsKey(key)));
        }

        Assert.Empty(missing);
    }

    [Fact]
    public void The_app_localizer_reads_its_embedded_table() =>
        Assert.Equal(Table()["UI.App.EldeVo.Sentinel"], Sentinel.App.Localization.LocalizationService.Current.Get("UI.App.EldeVo.Sentinel"));

    [Fact]
    public void A_format_key_renders_its_arguments_and_every_text_is_a_valid_format()
    {
        var table = Table();
        var culture = CultureInfo.GetCultureInfo("en");

        Assert.Equal("Saved 14:05:09", string.Format(culture, table["UI.MainWindow.Enregistre.0.HH.mm.ss"], new DateTime(2026, 5, 3, 14, 5, 9)));
        Assert.Equal("Last 30 days · 4/3/2026 – 5/3/2026",
            string.Format(culture, table["UI.Health.Range"], 30, "4/3/2026", "5/3/2026"));
        var arguments = Enumerable.Repeat<object>("x", 12).ToArray();
        Assert.All(table, entry => string.Format(culture, entry.Value, arguments));
    }
}
