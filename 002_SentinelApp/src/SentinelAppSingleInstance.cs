using System.Windows;
using System.Windows.Threading;
using Sentinel.Core;

namespace Sentinel.App;

/// <summary>
/// One app per session: the first copy holds the mutex for its lifetime and listens on the named
/// activation events the Stream Deck plug-in and a second copy set (DESIGN.md §3): Show, one
/// Navigate.&lt;page&gt; per page ("History" and every AppPage name), and the two RGB profile steps.
/// Named events exist on Windows only; elsewhere the listener and the signal do nothing.
/// </summary>
public static class SentinelAppSingleInstance
{
    /// <summary>The plug-in's running check holds the mutex for an instant; a starting copy waits that out.</summary>
    private static readonly TimeSpan AcquireWait = TimeSpan.FromMilliseconds(500);

    private static readonly List<(EventWaitHandle Signal, RegisteredWaitHandle Registration)> Listeners = [];

    // Kept in a field so the mutex lives, and stays held, as long as the app.
    private static Mutex? _mutex;

    public static bool TryAcquire()
    {
        var mutex = new Mutex(true, SentinelProductNames.AppMutexName, out var createdNew);
        if (!createdNew)
        {
            try
            {
                if (!mutex.WaitOne(AcquireWait))
                {
                    mutex.Dispose();
                    return false;
                }
            }
            catch (AbandonedMutexException)
            {
                // The previous copy ended without releasing it; this one holds it now.
            }
        }

        _mutex = mutex;
        return true;
    }

    /// <summary>Asks the running copy to show its window; nothing happens while it is not listening yet.</summary>
    public static void SignalExisting()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var signal = EventWaitHandle.OpenExisting(SentinelProductNames.AppEventPrefix + SentinelProductNames.ShowCommand);
            signal.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
        }
    }

    /// <summary>Each signal runs on the WPF dispatcher. The page and RGB commands reach the dashboard once it exists.</summary>
    public static void StartActivationListener(Action showDashboard)
    {
        ArgumentNullException.ThrowIfNull(showDashboard);
        if (!OperatingSystem.IsWindows() || Listeners.Count > 0)
        {
            return;
        }

        var dispatcher = Application.Current.Dispatcher;
        Listen(dispatcher, SentinelProductNames.ShowCommand, showDashboard);
        foreach (var page in Enum.GetNames<MainWindow.AppPage>().Prepend("History"))
        {
            Listen(dispatcher, SentinelProductNames.NavigateCommand(page), () =>
            {
                showDashboard();
                if (Dashboard() is { } dashboard)
                {
                    _ = dashboard.NavigateFromStreamDeckAsync(page);
                }
            });
        }

        Listen(dispatcher, SentinelProductNames.RgbProfileNextCommand, () => Dashboard()?.CycleRgbProfileFromStreamDeck(+1));
        Listen(dispatcher, SentinelProductNames.RgbProfilePreviousCommand, () => Dashboard()?.CycleRgbProfileFromStreamDeck(-1));
    }

    public static void StopActivationListener()
    {
        foreach (var (signal, registration) in Listeners)
        {
            registration.Unregister(null);
            signal.Dispose();
        }

        Listeners.Clear();
    }

    /// <summary>Null while the splash is still the main window.</summary>
    private static MainWindow? Dashboard() => Application.Current?.MainWindow as MainWindow;

    private static void Listen(Dispatcher dispatcher, string command, Action action)
    {
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, SentinelProductNames.AppEventPrefix + command);
        var registration = ThreadPool.RegisterWaitForSingleObject(signal, (_, _) => dispatcher.BeginInvoke(action), null, Timeout.Infinite, executeOnlyOnce: false);
        Listeners.Add((signal, registration));
    }
}
