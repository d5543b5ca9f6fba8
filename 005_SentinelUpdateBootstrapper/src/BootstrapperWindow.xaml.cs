/*
 * Shows the progress of one update run and its outcome, with every visible string looked up by key
 * from the localization object passed to the constructor. The caller reports each stage through
 * ReportProgress and then calls one of the closing methods. ShowSuccess closes the window by
 * itself after a short delay. The rollback and error methods reveal the close button and leave the
 * window open. Closing the window, by either route, raises Closed, which Program uses to end the
 * application with its exit code.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Sentinel.Core.Localization;
using Sentinel.Core.Updating;

namespace Sentinel.UpdateBootstrapper;

public partial class BootstrapperWindow : Window
{
    /// <summary>
    /// Delay before the window closes itself after success, so the success text stays readable for
    /// a moment.
    /// </summary>
    private static readonly TimeSpan AutoCloseDelayOnSuccess = TimeSpan.FromSeconds(2.5);

    private readonly SentinelAuxLocalization _text;

    public BootstrapperWindow(string targetVersion, SentinelAuxLocalization text)
    {
        // Checked before InitializeComponent, so the window is never built without a text source.
        _text = text ?? throw new ArgumentNullException(nameof(text));
        InitializeComponent();
        SubtitleText.Text = _text.Format("Updater.Subtitle", targetVersion);
        // The ellipsis appears only in this first text; ReportProgress later replaces it with the
        // plain stage name from DescribeStage.
        StageText.Text = _text.Get("Updater.Stage.Preparing") + "…";
        PercentText.Text = _text.Format("Updater.Percent", 0);
        CloseButton.Content = _text.Get("Updater.Close");
    }

    public void ReportWaitingForAppExit()
    {
        // Fixed at 10 percent. StoppingApp is a listed stage, so the shown text comes from
        // DescribeStage's own entry and not from the message passed here.
        ReportProgress(new SentinelUpdateBootstrapperProgress(
            SentinelUpdateBootstrapperStage.StoppingApp,
            10,
            _text.Get("Updater.Stage.StoppingApp")));
    }

    /// <summary>
    /// Program wraps this method in a Progress&lt;T&gt; created on the UI thread, so engine reports
    /// made on pool threads arrive here on the dispatcher.
    /// </summary>
    public void ReportProgress(SentinelUpdateBootstrapperProgress progress)
    {
        GlobalProgressBar.Value = progress.PercentComplete;
        PercentText.Text = _text.Format("Updater.Percent", progress.PercentComplete);
        StageText.Text = DescribeStage(progress.Stage, progress.Message);

        // Only RollingBack makes the detail line visible. Later stages never hide it again, so it
        // stays visible once shown.
        if (progress.Stage == SentinelUpdateBootstrapperStage.RollingBack)
        {
            DetailText.Visibility = Visibility.Visible;
            DetailText.Text = _text.Get("Updater.RollingBackDetail");
            DetailText.Foreground = new SolidColorBrush(Color.FromRgb(255, 177, 205));
        }
    }

    public void ShowSuccess()
    {
        GlobalProgressBar.Value = 100;
        PercentText.Text = _text.Format("Updater.Percent", 100);
        StageText.Text = _text.Get("Updater.Success.Title");
        DetailText.Visibility = Visibility.Visible;
        DetailText.Foreground = new SolidColorBrush(Color.FromRgb(140, 240, 198));
        DetailText.Text = _text.Get("Updater.Success.Detail");

        // A DispatcherTimer ticks on the UI thread. Stopping it in the first tick makes Close run
        // only once.
        var timer = new DispatcherTimer { Interval = AutoCloseDelayOnSuccess };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Close();
        };
        timer.Start();
    }

    /// <summary>
    /// Failure paths do not close by themselves, so they show the close button. Any non-blank
    /// detail is added after a blank line; a null or whitespace detail adds nothing.
    /// </summary>
    public void ShowRolledBack(string? detail)
    {
        StageText.Text = _text.Get("Updater.RolledBack.Title");
        DetailText.Visibility = Visibility.Visible;
        DetailText.Foreground = new SolidColorBrush(Color.FromRgb(255, 177, 205));
        DetailText.Text = _text.Get("Updater.RolledBack.Detail")
            + (string.IsNullOrWhiteSpace(detail) ? "" : "\n\n" + detail);
        CloseButton.Visibility = Visibility.Visible;
    }

    public void ShowRollbackFailed(string? detail)
    {
        StageText.Text = _text.Get("Updater.RollbackFailed.Title");
        DetailText.Visibility = Visibility.Visible;
        DetailText.Foreground = new SolidColorBrush(Color.FromRgb(255, 177, 205));
        DetailText.Text = _text.Get("Updater.RollbackFailed.Detail")
            + (string.IsNullOrWhiteSpace(detail) ? "" : "\n\n" + detail);
        CloseButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The detail replaces the whole detail line with no localized prefix.
    /// </summary>
    public void ShowUnexpectedError(string detail)
    {
        StageText.Text = _text.Get("Updater.Unexpected.Title");
        DetailText.Visibility = Visibility.Visible;
        DetailText.Foreground = new SolidColorBrush(Color.FromRgb(255, 177, 205));
        DetailText.Text = detail;
        CloseButton.Visibility = Visibility.Visible;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs eventArgs)
    {
        Close();
    }

    /// <summary>
    /// Each listed stage maps to its own localized key, and the incoming message is ignored for
    /// those. The message is returned only for a value outside the list, so the result can be null.
    /// </summary>
    private string? DescribeStage(SentinelUpdateBootstrapperStage stage, string? message)
    {
        return stage switch
        {
            SentinelUpdateBootstrapperStage.Preparing => _text.Get("Updater.Stage.Preparing"),
            SentinelUpdateBootstrapperStage.StoppingApp => _text.Get("Updater.Stage.StoppingApp"),
            SentinelUpdateBootstrapperStage.StoppingService => _text.Get("Updater.Stage.StoppingService"),
            SentinelUpdateBootstrapperStage.Backup => _text.Get("Updater.Stage.Backup"),
            SentinelUpdateBootstrapperStage.InstallingApp => _text.Get("Updater.Stage.InstallingApp"),
            SentinelUpdateBootstrapperStage.InstallingService => _text.Get("Updater.Stage.InstallingService"),
            SentinelUpdateBootstrapperStage.UpdatingStreamDeck => _text.Get("Updater.Stage.UpdatingStreamDeck"),
            SentinelUpdateBootstrapperStage.Verifying => _text.Get("Updater.Stage.Verifying"),
            SentinelUpdateBootstrapperStage.StartingService => _text.Get("Updater.Stage.StartingService"),
            SentinelUpdateBootstrapperStage.HealthCheck => _text.Get("Updater.Stage.HealthCheck"),
            SentinelUpdateBootstrapperStage.RelaunchingApp => _text.Get("Updater.Stage.RelaunchingApp"),
            SentinelUpdateBootstrapperStage.Completed => _text.Get("Updater.Stage.Completed"),
            SentinelUpdateBootstrapperStage.RollingBack => _text.Get("Updater.Stage.RollingBack"),
            SentinelUpdateBootstrapperStage.RolledBack => _text.Get("Updater.Stage.RolledBack"),
            SentinelUpdateBootstrapperStage.Failed => _text.Get("Updater.Stage.Failed"),
            _ => message
        };
    }
}
