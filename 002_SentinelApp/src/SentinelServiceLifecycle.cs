using System.ServiceProcess;
using System.Windows;
using Sentinel.App.Localization;
using Sentinel.Core;
using Sentinel.Core.Ipc;

namespace Sentinel.App;

/// <summary>
/// The app's side of the service's life: at start-up the service must answer "ping" (on Windows a
/// stopped service is started through the service manager first); a complete shutdown, before an
/// update installs, asks the service to stop and then ends the app.
/// </summary>
public static class SentinelServiceLifecycle
{
    private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan AnswerPollInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan StopRequestTimeout = TimeSpan.FromSeconds(5);

    /// <summary>True once the service answers; false when the user declines to retry.</summary>
    public static async Task<bool> EnsureRunningAsync(SplashWindow splash)
    {
        ArgumentNullException.ThrowIfNull(splash);
        while (true)
        {
            splash.SetMode(LocalizationService.Current.Get("UI.ServiceLifecycle.Mode"));
            splash.SetProgress(1, LocalizationService.Current.Get("UI.ServiceLifecycle.Connecting"));
            if (await PingAsync())
            {
                return true;
            }

            var problem = LocalizationService.Current.Get("UI.App.Impossible.de.contacter.le.service.Sentinel");
            if (OperatingSystem.IsWindows())
            {
                splash.SetMessage(LocalizationService.Current.Get("UI.ServiceLifecycle.Starting"));
                try
                {
                    await Task.Run(StartThroughServiceManager);
                    if (await WaitForAnswerAsync())
                    {
                        return true;
                    }
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or System.ServiceProcess.TimeoutException)
                {
                    // Not installed, not allowed to start it, or it did not reach Running in time.
                    problem = string.Concat(problem, Environment.NewLine, exception.GetBaseException().Message);
                }
            }

            var retry = MessageBox.Show(
                splash,
                LocalizationService.Current.Format("UI.App.0.1.2.Reessayer.l.initialisation.de.Sentinel", problem, Environment.NewLine, Environment.NewLine),
                LocalizationService.Current.Get("UI.App.EldeVo.Sentinel"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (retry != MessageBoxResult.Yes)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The service is asked to stop; a service already gone, or one that cannot stop itself, leaves
    /// the stop to the update bootstrapper. The dashboard's monitoring stops and the app shuts down.
    /// </summary>
    public static async Task RequestCompleteShutdownAsync(Application application)
    {
        ArgumentNullException.ThrowIfNull(application);
        await new SentinelIpcClient(SentinelProductNames.PipeName)
            .SendAsync(SentinelIpcProtocol.CreateRequest(SentinelIpcCommands.ServiceStop, new { }), StopRequestTimeout);
        (application.MainWindow as MainWindow)?.StopMonitoringForShutdown();
        application.Shutdown();
    }

    private static async Task<bool> PingAsync()
    {
        var response = await new SentinelIpcClient(SentinelProductNames.PipeName)
            .SendAsync(SentinelIpcProtocol.CreateRequest(SentinelIpcCommands.Ping, new { }), PingTimeout);
        return response.Success;
    }

    /// <summary>A service just started opens its pipe a moment after it reports Running.</summary>
    private static async Task<bool> WaitForAnswerAsync()
    {
        var deadline = DateTime.UtcNow + AnswerTimeout;
        while (!await PingAsync())
        {
            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            await Task.Delay(AnswerPollInterval);
        }

        return true;
    }

    private static void StartThroughServiceManager()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Status throws InvalidOperationException when the service is not installed.
        using var service = new ServiceController(SentinelProductNames.ServiceName);
        if (service.Status == ServiceControllerStatus.StopPending)
        {
            service.WaitForStatus(ServiceControllerStatus.Stopped, StartTimeout);
        }

        if (service.Status == ServiceControllerStatus.Stopped)
        {
            service.Start();
        }

        service.WaitForStatus(ServiceControllerStatus.Running, StartTimeout);
    }
}
