/*
 * A modal text prompt: Ask opens it over the owner and focuses and selects the initial text. It
 * returns the trimmed input only when OK set DialogResult and the text is not blank; otherwise it
 * returns null.
 */
using System.Windows;

namespace Sentinel.App.Rgb;

public partial class RgbPromptDialog : Window
{
    private RgbPromptDialog(string prompt, string? initial)
    {
        InitializeComponent();
        PromptText.Text = prompt;
        InputBox.Text = initial ?? "";
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    public static string? Ask(Window owner, string prompt, string? initial)
    {
        var window = new RgbPromptDialog(prompt, initial) { Owner = owner };
        return window.ShowDialog() == true && !string.IsNullOrWhiteSpace(window.InputBox.Text)
            ? window.InputBox.Text.Trim() : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
