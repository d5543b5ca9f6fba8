/*
 * Language picker window that lists only available languages and starts with none selected. It
 * previews each choice as the selection changes. Continue saves the choice and closes the dialog
 * with DialogResult true. If saving fails, the window stays open and shows a localized error.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Sentinel.App.Localization;

public partial class LanguageSelectionWindow : Window
{
    public LanguageSelectionWindow()
    {
        InitializeComponent();
        LanguageChoice.ItemsSource = LocalizationService.Languages.Where(language => language.Available).ToArray();
        // Starting with no selection forces an explicit choice. Continue stays disabled until
        // SelectionChanged sees a non-blank code.
        LanguageChoice.SelectedIndex = -1;
        ContinueButton.IsEnabled = false;
    }

    private void LanguageChoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ContinueButton.IsEnabled = LanguageChoice.SelectedValue is string code && !string.IsNullOrWhiteSpace(code);
        ErrorText.Text = string.Empty;
        if (LanguageChoice.SelectedValue is string previewCode && !string.IsNullOrWhiteSpace(previewCode))
        {
            LocalizationService.Current.PreviewLanguage(previewCode);
        }
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (LanguageChoice.SelectedValue is not string code || string.IsNullOrWhiteSpace(code)) return;
        try
        {
            LocalizationService.Current.SelectLanguage(code);
            // DialogResult is set only after SelectLanguage returns, so a caller of ShowDialog
            // gets true only when the choice was saved.
            DialogResult = true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ErrorText.Text = LocalizationService.Current.Get("Language.SaveError");
        }
    }
}
