/*
 * Runs the WPF start-up sequence and ends in either the dashboard or a shutdown. It enforces a
 * single instance, applies a staged settings import, asks for a language if needed, starts the
 * activation listener and tray, and fades in a splash. It then awaits a service lifecycle call and
 * drives a first-run hardware check through an IPC client: evaluate, start, then poll status until
 * success or failure, offering a retry on each failure. Status snapshots are typed as object and
 * read by reflection over several candidate property names. Shutdown stays explicit until the
 * dashboard replaces the splash as MainWindow.
 */
using Sentinel.App.Localization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Animation;
using Sentinel.Core.Hardware.FirstRun;
using Sentinel.Core.Ipc;
using Sentinel.Tray;
using Microsoft.Win32;

namespace Sentinel.App;

public partial class App : Application
{
    /// <summary>
    /// Passed as the first argument to the IPC client built in PrepareSentinelAsync.
    /// </summary>
    private const string SentinelPipeName = "EldeVo.Sentinel.v1";
    /// <summary>
    /// Delay before every status poll, so status is read roughly ten times per second.
    /// </summary>
    private static readonly TimeSpan FirstRunPollInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// After a successful check-up, the splash stays up until this much time has passed since the
    /// check-up began. For example, a run finishing in 1.8 s waits 3.2 s more.
    /// </summary>
    private static readonly TimeSpan FirstRunMinimumVisibleDuration = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The method is async void, so only the try block below turns exceptions into an error box.
    /// Steps before it run unguarded.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A second instance only signals the running one and exits, before any settings or UI are
        // touched.
        if (!SentinelAppSingleInstance.TryAcquire())
        {
            SentinelAppSingleInstance.SignalExisting();
            Shutdown();
            return;
        }

        // Explicit shutdown keeps the process alive when the language dialog or splash closes.
        // Until the mode changes below, the app ends only through Shutdown calls.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // An imported settings archive replaces the settings files before anything reads them.
        Sentinel.Core.Settings.SentinelSettingsArchive.ApplyStagedImport(Sentinel.Core.Settings.SentinelSettingsLayout.Default());

        // If the dialog returns anything but true (cancel or close), the app exits without
        // starting the tray.
        if (LocalizationService.Current.NeedsSelection)
        {
            LanguageSelectionWindow languageWindow = new LanguageSelectionWindow();
            if (languageWindow.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
        }

        LocalizationViewUpdater.Initialize();

        // Activation from another instance and the tray's show action both open the dashboard. The
        // tray also gets the exit request and the translator.
        SentinelAppSingleInstance.StartActivationListener(
            SentinelWindowController.ShowDashboard);
        SentinelIntegratedTrayHost.Start(
            SentinelWindowController.ShowDashboard,
            SentinelWindowController.RequestExit,
            LocalizationService.Current.Translate);

        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // The splash becomes MainWindow while setup runs and owns the message boxes shown during
        // it.
        SplashWindow splash = new SplashWindow();
        MainWindow = splash;
        splash.Show();

        // The fade-in finishes before any service work starts.
        await AnimateOpacityAsync(splash, 0, 1, 260);

        try
        {
            // Each failure path closes the splash and then calls Shutdown, since closing the
            // splash alone would not exit.
            if (!await SentinelServiceLifecycle.EnsureRunningAsync(splash))
            {
                splash.Close();
                Shutdown();
                return;
            }

            if (!await PrepareSentinelAsync(splash))
            {
                splash.Close();
                Shutdown();
                return;
            }

            // The dashboard is built while the splash is still opaque and is shown only after the
            // fade-out. Then the mode switches so that closing the dashboard ends the app.
            MainWindow dashboard = new MainWindow();
            await AnimateOpacityAsync(splash, 1, 0, 260);

            MainWindow = dashboard;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            dashboard.Show();
            splash.Close();
        }
        catch (Exception exception)
        {
            // Any exception from the service call, preparation or dashboard construction lands
            // here. The innermost exception's message is shown before exiting.
            MessageBox.Show(
                splash,
                LocalizationService.Current.Format("UI.App.Sentinel.n.a.pas.pu.terminer.son.initialisation.0.1.2", Environment.NewLine, Environment.NewLine, exception.GetBaseException().Message),
                LocalizationService.Current.Get("UI.App.EldeVo.Sentinel"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            splash.Close();
            Shutdown();
        }
    }

    /// <summary>
    /// Stops the tray and activation listener before base exit handling.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        SentinelIntegratedTrayHost.Stop();
        SentinelAppSingleInstance.StopActivationListener();
        base.OnExit(e);
    }

    /// <summary>
    /// Loops over evaluate → start → wait using one client for every attempt. Returns true when no
    /// first run is needed or it succeeds. Any failure asks the user to retry: Yes restarts from
    /// evaluation, No returns false.
    /// </summary>
    private static async Task<bool> PrepareSentinelAsync(SplashWindow splash)
    {
        SentinelIpcClient client = new SentinelIpcClient(SentinelPipeName, false);

        while (true)
        {
            splash.SetMode(LocalizationService.Current.Get("UI.App.VERIFICATION.DU.SYSTEME"));
            splash.SetProgress(2, "Vérification de la configuration existante...");

            FirstRunEvaluationResult evaluation;
            try
            {
                evaluation = await client.EvaluateFirstRunAsync();
            }
            catch (Exception exception)
            {
                if (ShowRetry(
                    splash,
                    LocalizationService.Current.Get("UI.App.Impossible.de.contacter.le.service.Sentinel"),
                    exception))
                {
                    continue;
                }

                return false;
            }

            if (!evaluation.RequiresFirstRunUi)
            {
                splash.SetMode(LocalizationService.Current.Get("UI.App.CONFIGURATION.VALIDEE"));
                splash.SetProgress(100, "Configuration Sentinel terminée.");
                return true;
            }

            // The identity state is compared as text, ignoring case. NeverScanned, ScanInterrupted
            // and Invalid get the initial check-up wording, and any other state gets the
            // hardware-update wording. Only the texts differ.
            string previousIdentityState = evaluation.HardwareIdentityState.ToString();
            bool firstConfiguration =
                string.Equals(previousIdentityState, "NeverScanned", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(previousIdentityState, "ScanInterrupted", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(previousIdentityState, "Invalid", StringComparison.OrdinalIgnoreCase);

            splash.SetMode(firstConfiguration
                ? LocalizationService.Current.Get("UI.App.CHECK.UP.MATERIEL.INITIAL")
                : LocalizationService.Current.Get("UI.App.MISE.A.JOUR.MATERIELLE"));
            splash.SetProgress(
                3,
                firstConfiguration
                    ? LocalizationService.Current.Get("UI.App.Preparation.de.votre.configuration")
                    : LocalizationService.Current.Get("UI.App.Modification.materielle.detectee.Nouvelle.analyse"));

            // Taken before the start call, so the minimum display time also counts the time spent
            // starting.
            DateTime firstRunVisibleStartedAtUtc = DateTime.UtcNow;

            try
            {
                await client.StartFirstRunAsync();
            }
            catch (Exception exception)
            {
                if (ShowRetry(
                    splash,
                    LocalizationService.Current.Get("UI.App.Le.check.up.materiel.n.a.pas.pu.demarrer"),
                    exception))
                {
                    continue;
                }

                return false;
            }

            FirstRunWaitResult result = await WaitForFirstRunAsync(client, splash);
            if (result.Success)
            {
                splash.SetMode(LocalizationService.Current.Get("UI.App.CONFIGURATION.TERMINEE"));
                splash.SetProgress(
                    100,
                    LocalizationService.Current.Get("UI.App.Check.up.materiel.termine.Les.profils.compatibles.ont.ete"));

                // Example: elapsed 6 s gives remaining −1 s, so there is no delay.
                TimeSpan elapsed = DateTime.UtcNow - firstRunVisibleStartedAtUtc;
                TimeSpan remaining = FirstRunMinimumVisibleDuration - elapsed;

                if (remaining > TimeSpan.Zero)
                {
                    await Task.Delay(remaining);
                }

                return true;
            }

            // A failed wait shows its message. Answering No leaves the loop and returns false.
            if (!ShowRetry(
                splash,
                result.Message,
                result.Exception))
            {
                break;
            }
        }

        return false;
    }

    /// <summary>
    /// Polls until the status reports success or failure, or until IPC fails four times in a row.
    /// While neither state appears, it keeps polling.
    /// </summary>
    private static async Task<FirstRunWaitResult> WaitForFirstRunAsync(
        SentinelIpcClient client,
        SplashWindow splash)
    {
        // Reset after every successful read, so only consecutive failures count. Failures one to
        // three show a reconnect message and continue, and the fourth returns failure carrying
        // that exception.
        int consecutiveIpcFailures = 0;

        while (true)
        {
            await Task.Delay(FirstRunPollInterval);

            object snapshot;

            try
            {
                snapshot = await client.GetFirstRunStatusAsync();
                consecutiveIpcFailures = 0;
            }
            catch (Exception exception)
            {
                consecutiveIpcFailures++;

                if (consecutiveIpcFailures <= 3)
                {
                    splash.SetMessage(LocalizationService.Current.Get("UI.App.Reconnexion.au.service.Sentinel"));
                    continue;
                }

                return new FirstRunWaitResult(
                    false,
                    LocalizationService.Current.Get("UI.App.La.communication.avec.le.service.Sentinel.a.ete.interrompu"),
                    exception);
            }

            // Success is tested before failure. A snapshot that reads as both therefore counts as
            // success.
            FirstRunStatusView view = ReadStatus(snapshot);

            // The fallback text is used when the service reports a blank message.
            splash.SetProgress(
                view.Percent,
                string.IsNullOrWhiteSpace(view.Message)
                    ? "Initialisation de Sentinel..."
                    : view.Message);

            if (view.IsSuccess)
            {
                splash.SetMode(LocalizationService.Current.Get("UI.App.CONFIGURATION.TERMINEE"));
                splash.SetProgress(100, "Configuration Sentinel terminée.");
                return new FirstRunWaitResult(true, "Configuration Sentinel terminée.", null);
            }

            if (view.IsFailure)
            {
                return new FirstRunWaitResult(
                    false,
                    string.IsNullOrWhiteSpace(view.Error)
                        ? LocalizationService.Current.Get("UI.App.Le.check.up.materiel.n.a.pas.pu.etre.termine")
                        : view.Error,
                    null);
            }
        }
    }

    /// <summary>
    /// Condenses an untyped snapshot into percent, message, success, failure and error. Percent,
    /// message and completion come from a progress sub-object when one exists, and otherwise from
    /// the snapshot itself. A blank state and a blank error fall back to the result object's
    /// Status/State and Errors.
    /// </summary>
    private static FirstRunStatusView ReadStatus(object snapshot)
    {
        object? progress =
            GetPropertyValue(snapshot, "Progress", "CurrentProgress", "LastProgress");

        object? result =
            GetPropertyValue(snapshot, "LastResult", "Result", "LastOutcome");

        int percent = ReadInt(progress ?? snapshot, 0, "Percent", "ProgressPercent");
        string message = ReadText(progress ?? snapshot, "Message", "StatusMessage", "ProgressMessage");

        string state = ReadText(
            snapshot,
            "State",
            "CurrentState",
            "FirstRunState",
            "Status");

        if (string.IsNullOrWhiteSpace(state) && result is not null)
        {
            state = ReadText(result, "Status", "State");
        }

        // When no running flag is found, the workflow counts as running exactly while progress is
        // not completed.
        bool progressCompleted = ReadBool(progress ?? snapshot, false, "IsCompleted", "Completed");

        bool workflowRunning = ReadBool(
            snapshot,
            !progressCompleted,
            "IsRunning",
            "WorkflowActive",
            "IsWorkflowActive",
            "IsActive",
            "Running");

        string error = ReadText(snapshot, "Error", "LastError", "ErrorMessage");

        if (string.IsNullOrWhiteSpace(error) && result is not null)
        {
            error = ReadMessages(result, "Errors");
        }

        // CompletedWithWarnings counts as failed, not completed.
        bool stateCompleted =
            string.Equals(state, FirstRunState.Completed.ToString(), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(state, FirstRunState.NoUpdateRequired.ToString(), StringComparison.OrdinalIgnoreCase);

        bool stateFailed =
            string.Equals(state, FirstRunState.CompletedWithWarnings.ToString(), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(state, FirstRunState.Failed.ToString(), StringComparison.OrdinalIgnoreCase);

        // Example with no state text: not running, IsCompleted true, Percent 100 and no error give
        // success. The same snapshot with an error gives failure instead.
        bool success =
            stateCompleted ||
            (!workflowRunning &&
             progressCompleted &&
             percent >= 100 &&
             !stateFailed &&
             string.IsNullOrWhiteSpace(error));

        bool failure = stateFailed || (!workflowRunning && !string.IsNullOrWhiteSpace(error));

        // Clamping happens after the success test, so a raw 150 still satisfies percent >= 100 but
        // is reported as 100.
        return new FirstRunStatusView(
            Math.Clamp(percent, 0, 100),
            message,
            success,
            failure,
            error);
    }

    /// <summary>
    /// Returns the value of the first public instance property matching any name, ignoring case.
    /// Indexers and getters that throw are skipped. A matching property whose value is null returns
    /// null at once, without trying later names. A null source or no match also gives null.
    /// </summary>
    private static object? GetPropertyValue(object? source, params string[] names)
    {
        if (source is null)
        {
            return null;
        }

        foreach (string name in names)
        {
            System.Reflection.PropertyInfo? property = source.GetType().GetProperty(
                name,
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.IgnoreCase);

            if (property is not null && property.GetIndexParameters().Length == 0)
            {
                try
                {
                    return property.GetValue(source);
                }
                catch
                {
                    continue;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A missing or null property gives an empty string. Otherwise ToString() is trimmed.
    /// </summary>
    private static string ReadText(object source, params string[] names) =>
        GetPropertyValue(source, names)?.ToString()?.Trim() ?? string.Empty;

    /// <summary>
    /// Convert.ToInt32 accepts numeric types and numeric strings and rounds fractions to the
    /// nearest integer, so 99.6 becomes 100. Missing or unconvertible values return the fallback.
    /// </summary>
    private static int ReadInt(object source, int fallback, params string[] names)
    {
        object? value = GetPropertyValue(source, names);

        if (value is null)
        {
            return fallback;
        }

        try
        {
            return Convert.ToInt32(value);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Convert.ToBoolean accepts "True"/"false" strings and numbers (non-zero is true). Anything
    /// else, or a missing value, returns the fallback.
    /// </summary>
    private static bool ReadBool(object source, bool fallback, params string[] names)
    {
        object? value = GetPropertyValue(source, names);

        if (value is null)
        {
            return fallback;
        }

        try
        {
            return Convert.ToBoolean(value);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Strings are checked before IEnumerable because a string is itself enumerable. From a
    /// collection, at most the first three non-blank items are kept, trimmed and joined with
    /// newlines. Example: ["a", "", "b", "c", "d"] gives "a", "b", "c".
    /// </summary>
    private static string ReadMessages(object source, params string[] names)
    {
        object? value = GetPropertyValue(source, names);

        if (value is null)
        {
            return string.Empty;
        }

        if (value is string text)
        {
            return text.Trim();
        }

        if (value is System.Collections.IEnumerable enumerable)
        {
            List<string> values = new List<string>();

            foreach (object? item in enumerable)
            {
                string? itemText = item?.ToString();

                if (!string.IsNullOrWhiteSpace(itemText))
                {
                    values.Add(itemText.Trim());
                }

                if (values.Count >= 3)
                {
                    break;
                }
            }

            return string.Join(Environment.NewLine, values);
        }

        return value.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// True only when the user answers Yes.
    /// </summary>
    private static bool ShowRetry(Window owner, string message, Exception? exception)
    {
        return MessageBox.Show(
                owner,
                LocalizationService.Current.Format("UI.App.0.1.2.Reessayer.l.initialisation.de.Sentinel", message, Environment.NewLine, Environment.NewLine),
                LocalizationService.Current.Get("UI.App.EldeVo.Sentinel"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// FillBehavior.Stop releases the animated value at the end, so the handler writes the final
    /// opacity itself. Asynchronous continuations keep the awaiting code from running inside the
    /// Completed event.
    /// </summary>
    private static Task AnimateOpacityAsync(
        Window window,
        double from,
        double to,
        int milliseconds)
    {
        TaskCompletionSource completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);

        DoubleAnimation animation = new DoubleAnimation(
            from,
            to,
            TimeSpan.FromMilliseconds(milliseconds))
        {
            FillBehavior = FillBehavior.Stop
        };

        animation.Completed += (_, _) =>
        {
            window.Opacity = to;
            completion.TrySetResult();
        };

        window.BeginAnimation(UIElement.OpacityProperty, animation);
        return completion.Task;
    }

    /// <summary>
    /// Snapshot condensed by ReadStatus. Percent is already clamped to 0–100.
    /// </summary>
    private sealed record FirstRunStatusView(
        int Percent,
        string Message,
        bool IsSuccess,
        bool IsFailure,
        string Error);

    /// <summary>
    /// Outcome of the polling loop. Exception is set only when IPC failed four times in a row.
    /// </summary>
    private sealed record FirstRunWaitResult(
        bool Success,
        string Message,
        Exception? Exception);
}
