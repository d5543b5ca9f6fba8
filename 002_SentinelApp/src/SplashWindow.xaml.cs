using System.Windows;
using Sentinel.App.Localization;

namespace Sentinel.App;

/// <summary>
/// Pure loading screen shown while <see cref="MainWindow"/> boots. The number shown is an estimate
/// of the engine's work, never a real percentage.
/// </summary>
public partial class SplashWindow : Window
{
    /// <summary>Width of the track behind the loading bar, in device-independent pixels.</summary>
    private const double ProgressTrackWidth = 360;

    /// <summary>
    /// Starts at 0 % with the default step label, so the window never shows empty text before the
    /// first update.
    /// </summary>
    public SplashWindow()
    {
        InitializeComponent();
        SetProgress(0, LocalizationService.Current.Get("UI.SplashWindow.Initialisation.de.Sentinel"));
    }

    /// <summary>Labels what is being loaded next; an empty value shows the default label.</summary>
    public void SetMode(string mode)
    {
        ModeText.Text = string.IsNullOrWhiteSpace(mode)
            ? LocalizationService.Current.Get("UI.SplashWindow.PREPARATION.DU.SYSTEME")
            : mode.Trim();
    }

    /// <summary>Names the step in progress, without moving the bar.</summary>
    public void SetMessage(string message)
    {
        StatusText.Text = string.IsNullOrWhiteSpace(message)
            ? LocalizationService.Current.Get("UI.SplashWindow.Initialisation.de.Sentinel")
            : message.Trim();
    }

    /// <param name="percent">Clamped to 0..100.</param>
    public void SetProgress(int percent, string message)
    {
        // Out-of-range input is pinned; for example 150 fills the full 360-pixel track and shows
        // "100 %".
        var clamped = Math.Clamp(percent, 0, 100);
        SetMessage(message);
        PercentText.Text = string.Concat(clamped, " %");
        // Example: 45 % gives 360 × 45 / 100 = 162 pixels of bar.
        LoadingBar.Width = ProgressTrackWidth * clamped / 100d;
    }
}
