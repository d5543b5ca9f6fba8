/*
 * Checks and carries out the process page's actions on a process snapshot, answering each with a
 * status and a French message for the user. Terminate first runs AssessTermination, which protects
 * the caller's own PID, PIDs up to 4, critical system names, Sentinel components and executables
 * under the Windows folder; it then requires confirmation and compares start times before killing
 * and waiting up to five seconds. OpenLocation and ShowProperties share WithExistingFile, which
 * requires an existing executable and Windows before running the shell action.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Sentinel.Core.Processes;

public enum ProcessActionStatus
{
    Succeeded,
    Blocked,
    NotFound,
    Failed
}

public sealed record ProcessActionResult(ProcessActionStatus Status, string Message)
{
    public bool Succeeded => Status == ProcessActionStatus.Succeeded;
}

public enum ProcessTerminationDecision
{
    Allowed,
    Protected
}

public sealed record ProcessTerminationAssessment(ProcessTerminationDecision Decision, string Reason);

/// <summary>
/// The actions the process page offers, with the rights of the user's session. Ending a process
/// needs a confirmation and is refused for Sentinel itself, the system and its critical processes;
/// a PID that now belongs to another process (other start time) is left alone.
/// </summary>
public sealed class ProcessActionService
{
    /// <summary>
    /// Matched case-insensitively against the snapshot name without extension, e.g. "svchost"; the
    /// last three are Linux process names.
    /// </summary>
    private static readonly HashSet<string> CriticalNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "Secure System", "Memory Compression", "smss", "csrss", "wininit", "winlogon",
        "services", "lsass", "lsaiso", "svchost", "dwm", "fontdrvhost", "MsMpEng", "SecurityHealthService",
        "init", "systemd", "kthreadd"
    };

    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(5);

    public ProcessTerminationAssessment AssessTermination(ProcessSnapshot snapshot, int selfProcessId)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.ProcessId == selfProcessId)
            return Protect("c'est Sentinel lui-même.");
        // Covers the lowest PIDs, including 0 and 4, which Windows gives to kernel processes.
        if (snapshot.ProcessId <= 4)
            return Protect("processus du noyau du système.");
        if (CriticalNames.Contains(snapshot.Name))
            return Protect("processus critique de Windows ; le terminer peut arrêter la session.");
        if (snapshot.Name.StartsWith("EldeVo.Sentinel", StringComparison.OrdinalIgnoreCase))
            return Protect("composant de Sentinel ; arrête-le depuis Sentinel ou les services Windows.");
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The trailing separator keeps siblings out: with C:\Windows, C:\Windows\System32\x.exe is
        // protected but C:\WindowsApps\x.exe is not. An empty folder path skips the check.
        if (windows.Length > 0 && snapshot.ExecutablePath?.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) == true)
            return Protect("composant de Windows.");
        return new ProcessTerminationAssessment(ProcessTerminationDecision.Allowed, " Le processus sera arrêté immédiatement.");

        static ProcessTerminationAssessment Protect(string reason) => new(ProcessTerminationDecision.Protected, reason);
    }

    public ProcessActionResult Terminate(ProcessSnapshot snapshot, int selfProcessId, bool confirmed)
    {
        var assessment = AssessTermination(snapshot, selfProcessId);
        if (assessment.Decision == ProcessTerminationDecision.Protected)
            return new ProcessActionResult(ProcessActionStatus.Blocked, assessment.Reason);
        // Assessment comes before confirmation, so a protected process reports its reason even
        // when confirmed.
        if (!confirmed)
            return new ProcessActionResult(ProcessActionStatus.Blocked, "La terminaison doit être confirmée.");

        try
        {
            using var process = Process.GetProcessById(snapshot.ProcessId);
            // A PID can be reused after the snapshot; a start time more than one second off means
            // another process now holds it. Without a start time the check is skipped.
            if (snapshot.StartTime is { } started && Math.Abs((process.StartTime.ToUniversalTime() - started.ToUniversalTime()).TotalSeconds) > 1)
                return new ProcessActionResult(ProcessActionStatus.NotFound, $"Le PID {snapshot.ProcessId} appartient maintenant à un autre processus.");
            process.Kill();
            // A kill that has not finished within the wait reports Failed even though termination
            // was requested.
            return process.WaitForExit(ExitWait)
                ? new ProcessActionResult(ProcessActionStatus.Succeeded, $"{snapshot.Name} (PID {snapshot.ProcessId}) a été terminé.")
                : new ProcessActionResult(ProcessActionStatus.Failed, $"{snapshot.Name} ne s'est pas arrêté dans les {ExitWait.TotalSeconds:0} secondes.");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // GetProcessById throws ArgumentException when no process has the PID; reading a
            // process that has exited throws InvalidOperationException.
            return new ProcessActionResult(ProcessActionStatus.NotFound, $"{snapshot.Name} (PID {snapshot.ProcessId}) n'est plus en cours d'exécution.");
        }
        catch (Win32Exception exception)
        {
            return new ProcessActionResult(ProcessActionStatus.Failed, $"Windows a refusé de terminer {snapshot.Name} : {exception.Message}");
        }
    }

    public ProcessActionResult OpenLocation(ProcessSnapshot snapshot) =>
        WithExistingFile(snapshot, path =>
        {
            // The /select, argument opens the folder with the file selected; the path is quoted so
            // spaces survive.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\""))?.Dispose();
            return new ProcessActionResult(ProcessActionStatus.Succeeded, "Emplacement ouvert dans l'explorateur.");
        });

    public ProcessActionResult ShowProperties(ProcessSnapshot snapshot) =>
        WithExistingFile(snapshot, path => SHObjectProperties(IntPtr.Zero, ShopFilePath, path, null)
            ? new ProcessActionResult(ProcessActionStatus.Succeeded, "Propriétés du fichier ouvertes.")
            : new ProcessActionResult(ProcessActionStatus.Failed, "Windows n'a pas ouvert les propriétés du fichier."));

    private static ProcessActionResult WithExistingFile(ProcessSnapshot snapshot, Func<string, ProcessActionResult> action)
    {
        // A blank or no longer existing path is NotFound, checked before the platform.
        if (string.IsNullOrWhiteSpace(snapshot.ExecutablePath) || !File.Exists(snapshot.ExecutablePath))
            return new ProcessActionResult(ProcessActionStatus.NotFound, "L'exécutable de ce processus est introuvable.");
        if (!OperatingSystem.IsWindows())
            return new ProcessActionResult(ProcessActionStatus.Failed, "Cette action demande l'explorateur de Windows.");
        try
        {
            return action(snapshot.ExecutablePath);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return new ProcessActionResult(ProcessActionStatus.Failed, exception.Message);
        }
    }

    /// <summary>
    /// Object type value telling SHObjectProperties that the name is a file path.
    /// </summary>
    private const uint ShopFilePath = 2;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHObjectProperties(IntPtr hwnd, uint shopObjectType, string objectName, string? propertyPage);
}
