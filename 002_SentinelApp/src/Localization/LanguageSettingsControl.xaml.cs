/*
 * Settings panel for switching language. The selector lists available languages and, once loaded,
 * selects the active one, falling back to "en" when the active one is not listed. A change is
 * applied at once through the injected LocalizationService, and the status text reports success or
 * a save error. LanguageOption is the record behind each entry, and its Available flag decides
 * whether a language is offered.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Sentinel.App.Localization;

public partial class LanguageSettingsControl : UserControl
{
    private readonly LocalizationService _localization;
    public LanguageSettingsControl() : this(LocalizationService.Current) { }
    public LanguageSettingsControl(LocalizationService localization)
    {
        _localization = localization;
        InitializeComponent();
        // Seules les langues traduites/complètes sont proposées dans le sélecteur.
        LanguageChoice.ItemsSource = LocalizationService.Languages.Where(l => l.Available).ToArray();
        // Selecting on Loaded raises SelectionChanged. When the active language is listed, that
        // handler returns early because the codes match. When "en" is used as the fallback, it
        // differs from ActiveLanguage and is applied and saved.
        Loaded += (_, _) => LanguageChoice.SelectedValue = LocalizationService.Languages.Any(l => l.Available && l.Code == _localization.ActiveLanguage) ? _localization.ActiveLanguage : "en";
    }

    private void LanguageChoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The ordinal comparison stops a reselection of the current language from triggering
        // another save.
        if (LanguageChoice.SelectedValue is not string code || string.Equals(code, _localization.ActiveLanguage, StringComparison.Ordinal)) return;
        // Changing the selection applies it directly through the same path as the Apply button.
        Apply_Click(sender, e);
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (LanguageChoice.SelectedValue is not string code) return;
        try { _localization.SelectLanguage(code); StatusText.Text = _localization.Get("Language.Saved"); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { StatusText.Text = _localization.Get("Language.SaveError"); }
    }
}
public sealed record LanguageOption(string Code, string NativeName, bool Available);
