/*
 * Shows a modal message box in one of two modes: info, with a single close button, or confirm,
 * with a cancel button and an accented primary button. The static helpers build the window with
 * its owner set and block on ShowDialog. ShowConfirm then reads Confirmed, which only the primary
 * button sets.
 */
using System.Windows;
using System.Windows.Media;

namespace Sentinel.App;

public partial class UpdaterActionDialog : Window
{
    /// <summary>
    /// Used only to restyle the primary button in confirm mode.
    /// </summary>
    private static readonly Brush AccentBackground = new SolidColorBrush(Color.FromRgb(0x3A, 0x18, 0x23));
    private static readonly Brush AccentForeground = new SolidColorBrush(Color.FromRgb(0xFF, 0xB1, 0xCD));
    private static readonly Brush AccentBorder = new SolidColorBrush(Color.FromRgb(0x7A, 0x2D, 0x4D));

    /// <summary>
    /// Starts false, so closing by cancel or the window frame reports false.
    /// </summary>
    public bool Confirmed { get; private set; }

    private UpdaterActionDialog(string title, string message, string? detail, bool isConfirm, string primaryText, string? cancelText)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;

        // Detail stays hidden when null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            DetailText.Text = detail;
            DetailText.Visibility = Visibility.Visible;
        }

        PrimaryButton.Content = primaryText;

        // Info mode keeps the cancel button hidden and the primary button in its default style.
        if (isConfirm)
        {
            CancelButton.Content = cancelText;
            CancelButton.Visibility = Visibility.Visible;
            PrimaryButton.Background = AccentBackground;
            PrimaryButton.Foreground = AccentForeground;
            PrimaryButton.BorderBrush = AccentBorder;
        }
    }

    public static void ShowInfo(Window owner, string title, string message, string closeText, string? detail = null)
    {
        var dlg = new UpdaterActionDialog(title, message, detail, false, closeText, null) { Owner = owner };
        dlg.ShowDialog();
    }

    public static bool ShowConfirm(Window owner, string title, string message, string cancelText, string confirmText, string? detail = null)
    {
        var dlg = new UpdaterActionDialog(title, message, detail, true, confirmText, cancelText) { Owner = owner };
        dlg.ShowDialog();
        return dlg.Confirmed;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        // Set before Close so ShowConfirm sees it once ShowDialog returns.
        Confirmed = true;
        Close();
    }
}
