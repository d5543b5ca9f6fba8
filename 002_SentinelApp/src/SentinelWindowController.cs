using System.Windows;

namespace Sentinel.App;

/// <summary>What the tray, the activation events and a second copy ask of the app's windows.</summary>
public static class SentinelWindowController
{
    /// <summary>
    /// Brings the main window to the front, shown and restored (the dashboard's close button only
    /// hides it); during start-up that is the splash.
    /// </summary>
    public static void ShowDashboard()
    {
        OnDispatcher(application =>
        {
            if (application.MainWindow is not { } window)
            {
                return;
            }

            window.Show();
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            // Toggling Topmost lifts a window another program's focus would keep behind.
            window.Topmost = true;
            window.Topmost = false;
            window.Activate();
        });
    }

    /// <summary>Ends the app: the dashboard's monitoring stops, then the application shuts down.</summary>
    public static void RequestExit()
    {
        OnDispatcher(application =>
        {
            (application.MainWindow as MainWindow)?.StopMonitoringForShutdown();
            application.Shutdown();
        });
    }

    private static void OnDispatcher(Action<Application> action)
    {
        if (Application.Current is not { } application)
        {
            return;
        }

        if (application.Dispatcher.CheckAccess())
        {
            action(application);
        }
        else
        {
            application.Dispatcher.BeginInvoke(() => action(application));
        }
    }
}
