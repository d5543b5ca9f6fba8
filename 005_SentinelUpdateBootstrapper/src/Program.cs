/*
 * Entry point that reads command-line options, loads the update checkpoint and opens a per-update
 * log file. It then runs either a normal update or a recovery through the engine on the thread
 * pool while the window shows progress. A normal run first waits for the app process to exit and
 * stops the embedded lighting engine before any file work. Recovery skips both steps. The process
 * exit code is 0 only when the engine reports success. It is set on the UI thread and read after
 * the window closes and application.Run returns.
 */
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using Sentinel.Core.Localization;
using Sentinel.Core.Updating;

namespace Sentinel.UpdateBootstrapper;

/// <summary>
/// Windows-only executable that owns the entire update transaction
/// independently from EldeVo.Sentinel.App (which is being replaced).
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // ReadOption returns the argument that follows the name, or null when the name is absent.
        var checkpointPath = ReadOption(args, "--checkpoint");
        var recover = HasFlag(args, "--recover");
        // Relaunching is on by default, and the flag turns it off.
        var relaunchApp = !HasFlag(args, "--no-relaunch-app");

        // The per-update log path depends on the checkpoint, so failures before it loads go to the
        // fixed fallback file instead, and no window is shown.
        if (string.IsNullOrWhiteSpace(checkpointPath))
        {
            LogFallback("Option manquante : --checkpoint <chemin>");
            return 1;
        }

        if (!SentinelUpdateCheckpointStore.TryLoad(checkpointPath, out var checkpoint) || checkpoint is null)
        {
            LogFallback($"Checkpoint introuvable ou invalide : {checkpointPath}");
            return 1;
        }

        // The log file is per UpdateId. Its directory is created first so that AppendAllText does
        // not fail on a missing folder.
        var logPath = SentinelUpdateCheckpointStore.GetLogPath(checkpoint.UpdateId);
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);

        // The engine and the wait and stop helpers call this local function, including from
        // Task.Run threads. Only IOException is swallowed; other exceptions from the write
        // propagate to the caller.
        void Log(string line)
        {
            var stamped = $"[{DateTimeOffset.UtcNow:O}] {line}";
            try
            {
                File.AppendAllText(logPath, stamped + Environment.NewLine);
            }
            catch (IOException)
            {
                // The persistent log is best effort; the data transaction itself is unaffected.
            }
        }

        var engine = new SentinelUpdateBootstrapperEngine(new RealServiceController(), new RealProcessLauncher(), Log);
        // Explicit shutdown: Run returns when the window closes (auto-close after success or the
        // close button), through the Closed handler below, which passes the exit code on.
        var application = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        // A missing --language option passes null straight to the localization object.
        var text = new SentinelAuxLocalization(ReadOption(args, "--language"));
        var window = new BootstrapperWindow(checkpoint.TargetAppVersion, text);
        // Starts at 1, so closing the window before a result arrives, or after an exception, exits
        // with failure. The Closed handler reads the variable when the window closes, so a success
        // assigned later still yields 0.
        var exitCode = 1;
        window.Closed += (_, _) => application.Shutdown(exitCode);

        // The async handler starts the work only once the window is shown. Its try/catch keeps
        // exceptions from escaping the async void lambda.
        window.Loaded += async (_, _) =>
        {
            try
            {
                var reportProgress = new Progress<SentinelUpdateBootstrapperProgress>(window.ReportProgress);
                SentinelUpdateBootstrapperResult result;

                if (recover)
                {
                    Log("Mode reprise (--recover) : reconstruction déterministe de l'état.");
                    // Recovery runs without the app-exit wait or the lighting-engine stop used by
                    // a normal run.
                    result = await Task.Run(() => engine.RecoverAsync(checkpoint, checkpointPath, progress: reportProgress));
                }
                else
                {
                    Log("Attente de l'arrêt réel de Sentinel.App avant toute action sur les fichiers…");
                    window.ReportWaitingForAppExit();
                    // The blocking poll of up to 30 seconds runs off the UI thread so the window
                    // keeps repainting.
                    await Task.Run(() =>
                    {
                        WaitForAppExit(checkpoint.AppInstallDir, checkpoint.AppProcessName, TimeSpan.FromSeconds(30), Log);
                        StopLightingEngine(checkpoint.AppInstallDir, Log);
                    });
                    result = await Task.Run(() => engine.RunAsync(
                        checkpoint,
                        checkpointPath,
                        relaunchApp: relaunchApp,
                        progress: reportProgress));
                }

                Log(result.Success
                    ? $"TERMINÉ : {result.FinalStatus}"
                    : $"NON RÉUSSI : {result.FinalStatus} — {result.Error ?? "raison inconnue"}");

                exitCode = result.Success ? 0 : 1;
                if (result.Success)
                {
                    window.ShowSuccess();
                }
                else if (result.FinalStatus == SentinelUpdateCheckpointStatus.RollbackFailed)
                {
                    window.ShowRollbackFailed(result.Error);
                }
                else
                {
                    window.ShowRolledBack(result.Error);
                }
            }
            catch (Exception ex)
            {
                Log($"EXCEPTION NON GEREE : {ex}");
                // Shows the innermost exception's message. exitCode stays 1, and the close button
                // lets the user end the run.
                window.ShowUnexpectedError(ex.GetBaseException().Message);
            }
        };

        // Blocks until the Closed handler calls Shutdown, and only then returns the exit code.
        application.Run(window);
        return exitCode;
    }

    private static void LogFallback(string message)
    {
        try
        {
            // Fixed location under the machine-wide application data folder. Only IOException is
            // ignored; other errors from the write propagate.
            var fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "EldeVo", "Sentinel", "Updates");
            Directory.CreateDirectory(fallback);
            File.AppendAllText(Path.Combine(fallback, "bootstrapper-fallback-errors.txt"),
                $"[{DateTimeOffset.UtcNow:O}] {message}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Waits until EldeVo.Sentinel.App is no longer running from the target directory;
    /// this wait is the gate before touching files.
    /// </summary>
    private static void WaitForAppExit(string appInstallDir, string appExeName, TimeSpan timeout, Action<string> log)
    {
        // Matching compares the full main-module path without regard to case, so a same-named
        // executable running from another folder does not hold the wait.
        var appExePath = Path.Combine(appInstallDir, appExeName);
        var deadline = DateTime.UtcNow + timeout;

        // Polls every 300 ms until the deadline. With the 30-second timeout from Main, that is
        // roughly 100 checks at most.
        while (DateTime.UtcNow < deadline)
        {
            var running = Process.GetProcesses().Any(process =>
            {
                try
                {
                    // Reading MainModule can throw for processes this one cannot inspect. Those
                    // count as not matching.
                    return string.Equals(process.MainModule?.FileName, appExePath, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            });

            if (!running)
            {
                return;
            }

            Thread.Sleep(300);
        }

        // On timeout the method still returns normally, and the update carries on.
        log("Délai d'attente de fermeture de l'App dépassé — poursuite quand même (les fichiers seront verrouillés si l'App tourne encore, l'étape de remplacement échouera proprement et déclenchera un rollback).");
    }

    /// <summary>
    /// Stops the lighting engine running from the target directory so its embedded OpenRGB
    /// copy can be replaced.
    /// </summary>
    private static void StopLightingEngine(string appInstallDir, Action<string> log)
    {
        // Only a process whose executable path is exactly this file inside the install folder is
        // stopped.
        var engineExePath = Path.Combine(appInstallDir, "OpenRGB", "EldeVo.Sentinel.Lighting.exe");
        foreach (var process in Process.GetProcessesByName("EldeVo.Sentinel.Lighting"))
        {
            using (process)
            {
                try
                {
                    if (!string.Equals(process.MainModule?.FileName, engineExePath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Kills the whole process tree and waits up to 5 seconds. Any failure is
                    // logged, and the loop moves on to the next process.
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5000);
                    log("Moteur d'éclairage embarqué arrêté avant le remplacement des fichiers.");
                }
                catch (Exception ex)
                {
                    log($"Arrêt du moteur d'éclairage ignoré : {ex.Message}");
                }
            }
        }
    }

    private static bool HasFlag(string[] args, string name)
    {
        // Requires an exact, case-sensitive match anywhere in the arguments.
        return args.Any(arg => string.Equals(arg, name, StringComparison.Ordinal));
    }

    private static string? ReadOption(string[] args, string name)
    {
        // The loop stops one short of the end, so a trailing name with no value yields null. For
        // example, ["--checkpoint"] returns null. The first occurrence wins.
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], name, StringComparison.Ordinal))
            {
                return args[index + 1];
            }
        }

        return null;
    }

    private sealed class RealServiceController : ISentinelUpdateServiceController
    {
        public bool IsRunning(string serviceName)
        {
            using var controller = new ServiceController(serviceName);
            try
            {
                // Reading Status throws InvalidOperationException when the service cannot be
                // queried, for example when it is not installed. That case reports not running.
                return controller.Status == ServiceControllerStatus.Running;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public void Stop(string serviceName, TimeSpan timeout)
        {
            using var controller = new ServiceController(serviceName);
            // Refresh reads the current status. Returning early when the service is already
            // stopped lets a repeated Stop succeed. If the timeout passes, WaitForStatus throws,
            // and the exception goes back to the engine.
            controller.Refresh();
            if (controller.Status == ServiceControllerStatus.Stopped)
            {
                return;
            }

            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
        }

        public void Start(string serviceName, TimeSpan timeout)
        {
            using var controller = new ServiceController(serviceName);
            // Mirrors Stop: an already running service returns at once, and a start that misses
            // the timeout throws from WaitForStatus.
            controller.Refresh();
            if (controller.Status == ServiceControllerStatus.Running)
            {
                return;
            }

            controller.Start();
            controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
        }
    }

    private sealed class RealProcessLauncher : ISentinelUpdateProcessLauncher
    {
        public bool TryStart(string exePath)
        {
            // Returns false instead of throwing when the file is missing, when Process.Start
            // returns null, or when starting fails. The shell launch runs with the executable's
            // own folder as the working directory.
            if (!File.Exists(exePath))
            {
                return false;
            }

            try
            {
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty,
                    UseShellExecute = true
                });

                return process is not null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
