namespace Sentinel.Core;

/// <summary>
/// Names shared across the parts: the pipe, the service, the app exe, the app's single-instance
/// mutex and the activation events the plug-in signals (one event per command word).
/// </summary>
public static class SentinelProductNames
{
    public const string PipeName = "EldeVo.Sentinel.v1";
    public const string ServiceName = "EldeVoSentinel";
    public const string ServiceExeName = "EldeVo.Sentinel.Service.exe";
    public const string AppExeName = "EldeVo Sentinel.exe";
    public const string TrayRunValueName = "EldeVo Sentinel Tray";

    /// <summary>Prefix of every app event; the full name is the prefix followed by a command word.</summary>
    public const string AppEventPrefix = @"Local\EldeVo.Sentinel.App.";
    public const string AppMutexName = AppEventPrefix + "Instance";

    /// <summary>Brings the running app's window to the front.</summary>
    public const string ShowCommand = "Show";

    /// <summary>Followed by a page name ("History" or an AppPage name), opens that page.</summary>
    public const string NavigateCommandPrefix = "Navigate.";
    public const string RgbProfileNextCommand = "RgbProfile.Next";
    public const string RgbProfilePreviousCommand = "RgbProfile.Previous";

    public static string NavigateCommand(string pageName) => NavigateCommandPrefix + pageName;
}
