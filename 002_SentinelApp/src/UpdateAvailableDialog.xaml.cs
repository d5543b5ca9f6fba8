/*
 * Offers an update and runs the supplied update delegate, showing download progress and switching
 * to an installing view when the delegate reports that installation has started. Two flags drive
 * the buttons: _busy while the delegate runs, and _installing once ReportInstalling is called,
 * after which Later and closing no longer cancel. The attempt the delegate returns picks the final
 * view: Failed shows the message with a retry button, Cancelled returns to the initial buttons,
 * and Started leaves the installing view as it is. Any exception other than cancellation becomes a
 * Failed attempt carrying a localized message.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Sentinel.App.Localization;
using Sentinel.App.Updating;
using Sentinel.Core.Updating;
namespace Sentinel.App;

public partial class UpdateAvailableDialog : Window
{
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(0xff, 0xb1, 0xcd));
    private static readonly Brush NormalBrush = new SolidColorBrush(Color.FromRgb(0xc8, 0xcb, 0xd5));
    /// <summary>
    /// Receives a progress reporter, an installing callback and a cancellation token, and returns
    /// the outcome of the attempt.
    /// </summary>
    private readonly SentinelUpdateDialogAction _runUpdate;
    /// <summary>
    /// Exists only while an update runs, so Cancel calls made at other times do nothing.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private bool _busy;
    private bool _installing;

    public UpdateAvailableDialog(string currentVersion, string? availableVersion, SentinelUpdateDialogAction runUpdate)
    {
        ArgumentNullException.ThrowIfNull(runUpdate);
        InitializeComponent();
        _runUpdate = runUpdate;
        CurrentVersionText.Text = currentVersion;
        NewVersionText.Text = availableVersion ?? string.Empty;
    }

    private void Later_Click(object sender, RoutedEventArgs eventArgs)
    {
        // During download or verification Later acts as Cancel and keeps the dialog open; the
        // resulting Cancelled attempt then restores the initial view.
        if (_busy && !_installing)
        {
            _cancellation?.Cancel();
            return;
        }

        Close();
    }

    private async void Update_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Ignores repeat clicks while an attempt is running.
        if (_busy) { return; }
        _busy = true;
        _installing = false;
        ShowPreparing();

        _cancellation = new CancellationTokenSource();
        // Progress created on the UI thread posts ReportProgress back to that thread, so the
        // handler may touch controls.
        var progress = new Progress<SentinelDownloadProgress>(ReportProgress);
        SentinelUpdateInstallAttempt attempt;
        try
        {
            attempt = await _runUpdate(progress, ReportInstalling, _cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // A thrown cancellation is handled the same as a returned Cancelled result.
            attempt = SentinelUpdateInstallAttempt.Cancelled;
        }
        catch (Exception exception)
        {
            attempt = SentinelUpdateInstallAttempt.Failed(
                LocalizationService.Current.Format("UI.MainWindow.Erreur.inattendue.0", exception.Message));
        }
        finally
        {
            // Clearing the field makes later Later clicks or closings find nothing to cancel.
            _cancellation.Dispose();
            _cancellation = null;
        }

        _busy = false;
        // Only a started install keeps _installing set; otherwise it is reset so the next attempt
        // can be cancelled again.
        if (attempt.Result != SentinelUpdateAttemptResult.Started)
        {
            _installing = false;
        }

        switch (attempt.Result)
        {
            case SentinelUpdateAttemptResult.Failed:
                ShowFailure(attempt.Message);
                break;
            case SentinelUpdateAttemptResult.Cancelled:
                ShowInitial();
                break;
            // The installing view set by ReportInstalling stays, with both buttons disabled.
            case SentinelUpdateAttemptResult.Started:
                break;
        }
    }

    protected override void OnClosing(CancelEventArgs eventArgs)
    {
        // Closing during download cancels the running attempt but the window still closes; once
        // installing, closing does not cancel.
        if (_busy && !_installing)
        {
            _cancellation?.Cancel();
        }

        base.OnClosing(eventArgs);
    }

    private void ShowPreparing()
    {
        ProgressPanel.Visibility = Visibility.Visible;
        UpdateProgressBar.IsIndeterminate = true;
        SetProgressText(string.Empty);
        StatusText.Visibility = Visibility.Collapsed;
        UpdateButton.IsEnabled = false;
        LaterButton.Content = LocalizationService.Current.Get("UI.MainWindow.Annuler");
        LaterButton.IsEnabled = true;
    }

    private void SetProgressText(string text)
    {
        ProgressText.Text = text;
        // An empty text hides the progress line entirely.
        ProgressText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowInitial()
    {
        ProgressPanel.Visibility = Visibility.Collapsed;
        StatusText.Visibility = Visibility.Collapsed;
        UpdateButton.Content = LocalizationService.Current.Get("UI.MainWindow.Mettre.a.jour");
        UpdateButton.IsEnabled = true;
        LaterButton.Content = LocalizationService.Current.Get("UI.MainWindow.Plus.tard");
        LaterButton.IsEnabled = true;
    }

    private void ShowFailure(string? message)
    {
        ProgressPanel.Visibility = Visibility.Collapsed;
        StatusText.Text = string.IsNullOrWhiteSpace(message)
            ? LocalizationService.Current.Get("UI.MainWindow.Erreur.de.mise.a.jour")
            : message;
        StatusText.Foreground = ErrorBrush;
        StatusText.Visibility = Visibility.Visible;
        UpdateButton.Content = LocalizationService.Current.Get("UI.UpdateDialog.Retry");
        UpdateButton.IsEnabled = true;
        LaterButton.Content = LocalizationService.Current.Get("UI.MainWindow.Fermer");
        LaterButton.IsEnabled = true;
    }

    private void ReportInstalling()
    {
        _installing = true;
        UpdateProgressBar.IsIndeterminate = true;
        SetProgressText(string.Empty);
        ProgressPanel.Visibility = Visibility.Visible;
        StatusText.Text = LocalizationService.Current.Get("UI.UpdateDialog.Installing");
        StatusText.Foreground = NormalBrush;
        StatusText.Visibility = Visibility.Visible;
        UpdateButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
    }

    private void ReportProgress(SentinelDownloadProgress progress)
    {
        // Progress posts asynchronously, so reports arriving after the attempt ended or after
        // installing began are ignored rather than overwriting that view.
        if (!_busy || _installing) { return; }

        StatusText.Foreground = NormalBrush;
        StatusText.Visibility = Visibility.Visible;

        // Verification has no byte count, so the bar runs indeterminate with no size text.
        if (progress.Phase == SentinelDownloadPhase.Verifying)
        {
            UpdateProgressBar.IsIndeterminate = true;
            StatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Verification.du.telechargement");
            SetProgressText(string.Empty);
            return;
        }

        StatusText.Text = LocalizationService.Current.Get("UI.MainWindow.Telechargement.en.cours");
        // Made visible directly because the text is assigned below rather than through
        // SetProgressText.
        ProgressText.Visibility = Visibility.Visible;

        // Dividing by 1048576 (1024 × 1024) converts bytes to mebibytes.
        var mebibytes = progress.BytesReceived / 1048576.0;
        if (progress.TotalBytes is { } total && total > 0)
        {
            UpdateProgressBar.IsIndeterminate = false;
            UpdateProgressBar.Minimum = 0;
            UpdateProgressBar.Maximum = total;
            UpdateProgressBar.Value = progress.BytesReceived;
            // For 52428800 of 104857600 bytes: percent is 50 and the sizes read 50.0 and 100.0.
            var percent = (int)Math.Clamp(progress.BytesReceived * 100 / total, 0, 100);
            var totalMebibytes = total / 1048576.0;
            ProgressText.Text = LocalizationService.Current.Format(
                "UI.MainWindow.0.pourcent.1.Mo.2.Mo", percent,
                mebibytes.ToString("0.0", CultureInfo.InvariantCulture),
                totalMebibytes.ToString("0.0", CultureInfo.InvariantCulture));
        }
        else
        {
            // With an unknown or zero total only the amount received so far can be shown.
            UpdateProgressBar.IsIndeterminate = true;
            ProgressText.Text = LocalizationService.Current.Format(
                "UI.MainWindow.0.Mo.telecharges", mebibytes.ToString("0.0", CultureInfo.InvariantCulture));
        }
    }
}
