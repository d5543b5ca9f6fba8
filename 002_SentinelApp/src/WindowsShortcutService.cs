using System.IO;
using System.Runtime.InteropServices;
using Sentinel.App.Localization;
using Sentinel.Core;

namespace Sentinel.App;

/// <summary>The desktop shortcut to Sentinel, made through the Windows shell (WScript.Shell).</summary>
internal static class WindowsShortcutService
{
    private static string ShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EldeVo Sentinel.lnk");

    public static bool DesktopShortcutExists => File.Exists(ShortcutPath);

    /// <summary>Writes the shortcut anew, so one pointing at an old location is repaired.</summary>
    public static ShortcutOperationResult CreateOrRepairDesktopShortcut()
    {
        var text = LocalizationService.Current;
        var shellType = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("WScript.Shell") : null;
        if (shellType is null)
        {
            return new ShortcutOperationResult(false, text.Get("UI.Shortcut.Unavailable"));
        }

        var exePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, SentinelProductNames.AppExeName);
        object? shell = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            dynamic link = ((dynamic)shell!).CreateShortcut(ShortcutPath);
            link.TargetPath = exePath;
            link.WorkingDirectory = Path.GetDirectoryName(exePath);
            link.IconLocation = exePath + ",0";
            link.Description = "EldeVo Sentinel";
            link.Save();
            Marshal.FinalReleaseComObject(link);
            return new ShortcutOperationResult(true, text.Get("UI.Shortcut.Created"));
        }
        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException or IOException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return new ShortcutOperationResult(false, text.Format("UI.Shortcut.Failed", exception.Message));
        }
        finally
        {
            if (shell is not null && OperatingSystem.IsWindows())
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }

    public static ShortcutOperationResult RemoveDesktopShortcut()
    {
        var text = LocalizationService.Current;
        if (!DesktopShortcutExists)
        {
            return new ShortcutOperationResult(true, text.Get("UI.Shortcut.AlreadyAbsent"));
        }

        try
        {
            File.Delete(ShortcutPath);
            return new ShortcutOperationResult(true, text.Get("UI.Shortcut.Removed"));
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            return new ShortcutOperationResult(false, text.Format("UI.Shortcut.Failed", exception.Message));
        }
    }
}
