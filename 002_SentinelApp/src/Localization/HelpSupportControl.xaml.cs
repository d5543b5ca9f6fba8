/*
 * Code-behind for a help panel whose button opens the help address; if the launch fails, it shows
 * a localized error instead of throwing.
 */
using System.Diagnostics;

namespace Sentinel.App.Localization;

public partial class HelpSupportControl
{
    public const string HelpUrl = "https://vendor.example/software/help";
    public HelpSupportControl()
    {
        InitializeComponent();
    }

    private void Open_Click(object sender, System.Windows.RoutedEventArgs args)
    {
        try
        {
            // UseShellExecute hands the address to the system's default handler rather than trying
            // to run it as an executable.
            Process.Start(new ProcessStartInfo(HelpUrl) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            ErrorText.Text = LocalizationService.Current.Get("Help.OpenError");
        }
    }
}
