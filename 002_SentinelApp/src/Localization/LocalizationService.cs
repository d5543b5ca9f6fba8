/*
 * Loads per-language string tables embedded in the assembly, stores the chosen language in a JSON
 * file, and looks up keys with an English fallback. Translate works backwards from text that is
 * already rendered in French: it finds the key by exact match or by a placeholder template, then
 * renders that key in the active language. LocalizationViewUpdater watches loaded WPF elements and
 * remembers their untranslated strings. It rewrites them through Translate each time the shared
 * Current instance raises "Item[]". LocExtension and the converter connect XAML bindings to that
 * same instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Sentinel.App.Localization;

public sealed class LocalizationService : INotifyPropertyChanged
{
    /// <summary>
    /// Normalize checks codes against this list only, so a code missing from it becomes "en".
    /// </summary>
    public static IReadOnlyList<LanguageOption> Languages { get; } =
        Array.AsReadOnly((new[]{new LanguageOption("fr","Français",true),new LanguageOption("en","English",true),new LanguageOption("es","Español",true),new LanguageOption("de","Deutsch",true),new LanguageOption("it","Italiano",true),new LanguageOption("pt","Português",true),new LanguageOption("ru","Русский",true),new LanguageOption("ja","日本語",true),new LanguageOption("zh-CN","简体中文",true)}));
    // Declared after Languages: static fields initialise in order, and the constructor reads Languages.
    public static LocalizationService Current { get; } = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EldeVo", "Sentinel", "language.json"));
    private readonly string _path;
    /// <summary>
    /// Lookups by code ignore case; a language whose embedded resource is missing has no entry at
    /// all.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _resources = new(StringComparer.OrdinalIgnoreCase);
    public string ActiveLanguage { get; private set; } = "en";
    /// <summary>
    /// Stays true until a preference file gives a non-blank language or SelectLanguage runs.
    /// </summary>
    public bool NeedsSelection { get; private set; } = true;

    public LocalizationService(string preferencePath)
    {
        _path = Path.GetFullPath(preferencePath);
        foreach (var code in Languages.Select(language => language.Code))
        {
            using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream($"Sentinel.Localization.{code}.json");
            // A JSON "null" document gives an empty table instead of a null entry.
            if (stream is not null) _resources[code] = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
        }
        try
        {
            // A missing, unreadable or malformed file leaves the defaults "en" and NeedsSelection
            // true. A stored code that is not in the list becomes "en" but still clears
            // NeedsSelection.
            var preference = JsonSerializer.Deserialize<LanguagePreference>(File.ReadAllText(_path, System.Text.Encoding.UTF8));
            if (!string.IsNullOrWhiteSpace(preference?.Language)) { ActiveLanguage = Normalize(preference.Language); NeedsSelection = false; }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// WPF bindings with the path "[key]" resolve through this indexer.
    /// </summary>
    public string this[string key] => Get(key);
    public string Get(string key) => GetForLanguage(key, ActiveLanguage);
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the result is true when the active table or the English
    /// table has the key.
    /// </summary>
    public bool Contains(string key) => !string.IsNullOrWhiteSpace(key) && (_resources.TryGetValue(Normalize(ActiveLanguage), out var active) && active.ContainsKey(key) || _resources.TryGetValue("en", out var fallback) && fallback.ContainsKey(key));
    /// <summary>
    /// Resolution order is: a blank key gives "[missing-key]", then the requested language, then
    /// English, then the key in brackets (key "X" found nowhere gives "[X]").
    /// </summary>
    public string GetForLanguage(string key, string language)
    {
        if (string.IsNullOrWhiteSpace(key)) return "[missing-key]";
        if (_resources.TryGetValue(Normalize(language), out var localized) && localized.TryGetValue(key, out var value)) return value;
        if (_resources.TryGetValue("en", out var fallback) && fallback.TryGetValue(key, out value)) return value;
        return $"[{key}]";
    }
    /// <summary>
    /// Numbers and dates follow the active language's culture; string.Format throws if the text
    /// refers to more arguments than were passed.
    /// </summary>
    public string Format(string key, params object[] arguments) => string.Format(CultureInfo.GetCultureInfo(ActiveLanguage), Get(key), arguments);
    /// <summary>
    /// The lock guards both the cache and the lazily built index, since Translate can be called
    /// from any thread.
    /// </summary>
    private readonly object _translateGate = new();
    /// <summary>
    /// Only results from templates are cached, keyed by language and source text.
    /// </summary>
    private readonly Dictionary<(string Language, string Text), string> _translatedText = new();

    public string Translate(string text)
    {
        // Null and empty text come back unchanged without taking the lock.
        if (string.IsNullOrEmpty(text)) return text;
        lock (_translateGate) return TranslateLocked(text);
    }

    private string TranslateLocked(string text)
    {
        if (_translatedText.TryGetValue((ActiveLanguage, text), out var cached)) return cached;
        EnsureTextIndex();
        // An exact French string with no placeholders maps straight to its key; this path is not
        // cached.
        if (_textKeys!.TryGetValue(text, out var key)) return Get(key);
        // Templates are sorted by longest literal prefix first, so the most specific candidate is
        // tried first.
        foreach (var template in _templates!)
        {
            if (template.Prefix.Length == 0 || !text.StartsWith(template.Prefix, StringComparison.Ordinal)) continue;
            var match = template.Pattern.Match(text); if (!match.Success) continue;
            var localized = Get(template.Key);
            // Each placeholder in the target text takes the capture for the same French
            // placeholder number; numbers absent from the French template stay as literal tokens.
            // For example, French "Fichier {0} copié en {1} s" against "Fichier a.txt copié en 3
            // s" captures "a.txt" and "3", which turns "Copied {0} in {1} s" into "Copied a.txt in
            // 3 s".
            localized = Regex.Replace(localized, @"\{(\d+)(?:,[^{}:]+)?(?::[^{}]*)?\}", token =>
            {
                var index = int.Parse(token.Groups[1].Value, CultureInfo.InvariantCulture);
                // If the French text repeats a number, IndexOf picks its first capture group.
                var group = Array.IndexOf(template.Indexes, index);
                return group >= 0 ? match.Groups[group + 1].Value : token.Value;
            });
            // Short-lived rendered text can be unbounded, while message/template
            // identity remains fixed. Keep frequently updated views responsive.
            if (_translatedText.Count > 2048) _translatedText.Clear();
            _translatedText[(ActiveLanguage, text)] = localized;
            return localized;
        }
        // Text that matches nothing is returned as is and is not cached.
        return text;
    }

    private Dictionary<string, string>? _textKeys;
    private List<(string Prefix, Regex Pattern, string Key, int[] Indexes)>? _templates;
    /// <summary>
    /// The index is built once, and always from the French table whatever the active language is.
    /// Without a French table both collections stay empty and Translate returns its input.
    /// </summary>
    private void EnsureTextIndex()
    {
        if (_textKeys is not null) return;
        _textKeys = new Dictionary<string, string>(StringComparer.Ordinal);
        _templates = new();
        if (!_resources.TryGetValue("fr", out var source)) return;
        foreach (var item in source)
        {
            // Empty values are skipped so they cannot map every empty string to a key.
            if (string.IsNullOrEmpty(item.Value)) continue;
            var placeholders = Regex.Matches(item.Value, @"\{(\d+)(?:,[^{}:]+)?(?::[^{}]*)?\}");
            // With duplicate French values, TryAdd keeps the key enumerated first.
            if (placeholders.Count == 0) _textKeys.TryAdd(item.Value, item.Key);
            else if (placeholders[0].Index != 0)
            {
                // \A and \z make the pattern match the whole text. Each lazy (.*?) captures one
                // placeholder, and Singleline lets captures span newlines.
                var pattern = new System.Text.StringBuilder("\\A");
                var indexes = new List<int>(); var start = 0;
                foreach (Match match in placeholders)
                {
                    pattern.Append(Regex.Escape(item.Value[start..match.Index])).Append("(.*?)");
                    indexes.Add(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
                    start = match.Index + match.Length;
                }
                pattern.Append(Regex.Escape(item.Value[start..])).Append(@"\z");
                // A pattern the Regex constructor rejects is dropped instead of failing the whole
                // index.
                try { _templates.Add((item.Value[..placeholders[0].Index], new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking), item.Key, indexes.ToArray())); }
                catch (Exception exception) when (exception is ArgumentException or NotSupportedException) { }
            }
        }
        _templates.Sort((a, b) => b.Prefix.Length.CompareTo(a.Prefix.Length));
    }
    /// <summary>
    /// Changes and announces the language without persisting it or clearing NeedsSelection.
    /// </summary>
    public void PreviewLanguage(string code) { ActiveLanguage = Normalize(code); NotifyLanguageChanged(); }
    public void SelectLanguage(string code)
    {
        var value = Normalize(code);
        // The temporary file is written in the target's directory so the Move replaces the
        // preference file whole, overwriting any earlier one.
        var directory = Path.GetDirectoryName(_path)!; Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory, $".language-{Guid.NewGuid():N}.tmp");
        // If writing or moving throws, the exception propagates after the temporary file is
        // removed, and the active language stays unchanged.
        try { File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new LanguagePreference(value)), new System.Text.UTF8Encoding(false)); File.Move(temporaryPath, _path, true); }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
        ActiveLanguage = value; NeedsSelection = false; PropertyChanged?.Invoke(this, new(nameof(NeedsSelection))); NotifyLanguageChanged();
    }
    /// <summary>
    /// "Item[]" is the name WPF listens for to refresh indexer bindings such as those made by
    /// LocExtension.
    /// </summary>
    private void NotifyLanguageChanged() { PropertyChanged?.Invoke(this, new(nameof(ActiveLanguage))); PropertyChanged?.Invoke(this, new("Item[]")); }
    /// <summary>
    /// Trims and ignores case, then returns the list's spelling: " ZH-cn " gives "zh-CN", and null,
    /// blank or unknown codes give "en".
    /// </summary>
    private static string Normalize(string? code) => Languages.FirstOrDefault(l => string.Equals(l.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase))?.Code ?? "en";
    /// <summary>
    /// Serialized as {"Language":"fr"}.
    /// </summary>
    private sealed record LanguagePreference(string Language);
}

/// <summary>
/// Elements that loaded before Initialize registered its handler are never tracked.
/// </summary>
internal static class LocalizationViewUpdater
{
    /// <summary>
    /// The table keeps each ElementState alive exactly as long as its element, without keeping the
    /// element alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, ElementState> States = new();
    /// <summary>
    /// Weak references let language changes reach every state without holding detached ones.
    /// </summary>
    private static readonly List<WeakReference<ElementState>> Live = new();
    private static bool _initialized;

    public static void Initialize()
    {
        // A second call does nothing, so handlers are never registered twice.
        if (_initialized) return;
        _initialized = true;
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
            Attach((FrameworkElement)sender)));
        LocalizationService.Current.PropertyChanged += (_, args) =>
        {
            // NotifyLanguageChanged raises "Item[]" on every preview or selection; other property
            // names are ignored.
            if (args.PropertyName != "Item[]") return;
            // A copy is iterated, so states added to Live during refreshes do not disturb the
            // loop.
            foreach (var reference in Live.ToArray())
                if (reference.TryGetTarget(out var state)) state.Refresh();
            // Unloaded states stay listed until collected; their Refresh does nothing because
            // Detach emptied their sources.
            Live.RemoveAll(reference => !reference.TryGetTarget(out var _));
        };
    }

    private static void Attach(FrameworkElement element)
    {
        // An element is attached once per load; Unloaded removes it so a later load attaches it
        // again.
        if (States.TryGetValue(element, out _)) return;
        var properties = new List<DependencyProperty>();
        if (element is System.Windows.Controls.TextBlock) properties.Add(System.Windows.Controls.TextBlock.TextProperty);
        // Windows and headered controls are ContentControls too, so they also get Content tracked.
        if (element is System.Windows.Controls.ContentControl) properties.Add(System.Windows.Controls.ContentControl.ContentProperty);
        if (element is System.Windows.Controls.HeaderedContentControl) properties.Add(System.Windows.Controls.HeaderedContentControl.HeaderProperty);
        if (element is Window) properties.Add(Window.TitleProperty);
        // A tooltip is tracked only when it is a plain string at attach time.
        if (element.ToolTip is string) properties.Add(FrameworkElement.ToolTipProperty);
        if (properties.Count == 0) return;
        var state = new ElementState(element, properties);
        States.Add(element, state); Live.Add(new WeakReference<ElementState>(state));
        element.Unloaded += Unloaded; state.Refresh();
    }

    private static void Unloaded(object sender, RoutedEventArgs args)
    {
        var element = (FrameworkElement)sender;
        if (States.TryGetValue(element, out var state)) state.Detach();
        States.Remove(element);
        element.Unloaded -= Unloaded;
    }

    private sealed class ElementState
    {
        private readonly FrameworkElement _element; private readonly Dictionary<DependencyProperty, string> _sources = new();
        private readonly List<(System.ComponentModel.DependencyPropertyDescriptor Descriptor, EventHandler Handler)> _handlers = new();
        /// <summary>
        /// Setting a translated value fires the change handler; this flag stops the handler from
        /// storing that translation as the new source.
        /// </summary>
        private bool _updating;
        public ElementState(FrameworkElement element, IEnumerable<DependencyProperty> properties)
        {
            _element = element;
            foreach (var property in properties)
            {
                // Non-string values are not recorded but are still watched, so a later string
                // assignment is picked up.
                if (element.GetValue(property) is string source) _sources[property] = source;
                var descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(property, element.GetType());
                // A change from outside replaces the stored source, or drops it for non-string
                // values, and then retranslates.
                EventHandler handler = (_, _) => { if (_updating) return; if (element.GetValue(property) is string current) _sources[property] = current; else _sources.Remove(property); Refresh(); };
                descriptor.AddValueChanged(element, handler);
                _handlers.Add((descriptor, handler));
            }
        }

        public void Refresh()
        {
            if (_updating) return; _updating = true;
            // SetCurrentValue changes the shown value while leaving any binding or local value
            // source on the property in place.
            try { foreach (var item in _sources) _element.SetCurrentValue(item.Key, LocalizationService.Current.Translate(item.Value)); }
            finally { _updating = false; }
        }

        public void Detach()
        {
            foreach (var item in _handlers) item.Descriptor.RemoveValueChanged(_element, item.Handler);
            _handlers.Clear();
            // The source text is put back so a later Loaded attaches from the original text.
            foreach (var item in _sources) _element.SetCurrentValue(item.Key, item.Value);
            _sources.Clear();
        }
    }
}

/// <summary>
/// <c>{ui:Loc Key=…}</c> in XAML: the text of a key, following the active language.
/// </summary>
public sealed class LocExtension : MarkupExtension
{
    public LocExtension() { }
    public LocExtension(string key) { Key = key; }
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Binds the indexer path "[Key]" on Current one way, so the text updates when "Item[]" is
    /// raised. An empty Key resolves to "[missing-key]".
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => new Binding($"[{Key}]")
    {
        Source = LocalizationService.Current, Mode = BindingMode.OneWay
    }.ProvideValue(serviceProvider);
}

/// <summary>
/// <c>Converter={x:Static LocalizationExtension.Converter}</c> in XAML: the converter parameter is
/// the key; while the tables lack it, the bound source text (the French original) is shown through
/// <see cref="LocalizationService.Translate"/>.
/// </summary>
public static class LocalizationExtension
{
    /// <summary>
    /// One stateless instance is shared by all bindings.
    /// </summary>
    public static IValueConverter Converter { get; } = new KeyConverter();

    private sealed class KeyConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var localization = LocalizationService.Current;
            // A key found in the active or English table wins. Otherwise string values go through
            // Translate and other values pass through untouched.
            return parameter is string key && localization.Contains(key)
                ? localization.Get(key)
                : value is string text ? localization.Translate(text) : value;
        }

        /// <summary>
        /// One way only: edits are never written back to the source.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            Binding.DoNothing;
    }
}
