/*
 * Parses the command line into at most one execution mode and dispatches to it: help, status,
 * uninstall, settings validation, install, IPC probe, a run under the service manager, or a
 * console run. Any exception thrown inside Main's body, including a bad argument, is printed as
 * one line and gives exit code 1. The other outcomes use their own exit codes. The options are
 * loaded once from the optional settings path before the modes that need them. Uninstall comes
 * before that load and loads the options inside its own guarded cleanup. The probe acts as a
 * client of a running instance: it sends request/response calls over the named pipe and checks
 * each payload in turn.
 */
using Sentinel.Core.Ipc;
using Sentinel.Core.Rgb;
using System.Security.Principal;
using System.Text.Json;

namespace Sentinel.Service;

internal static class Program
{
    /// <summary>
    /// Returns 0 on success, 1 for any exception, 2 when arguments were given but none selects a
    /// mode, and 3 to 12 for the probe's individual failures.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        try
        {
            CommandLine command = CommandLine.Parse(args);

            // Help is checked before any mode, so "--console --help" only prints help. Parsing
            // must still succeed first, so an unknown argument or two modes throw instead.
            if (command.ShowHelp)
            {
                PrintHelp();

                return 0;
            }

            if (command.ShowServiceStatus)
            {
                Console.WriteLine(
                    "EldeVo Sentinel Service : " +
                    WindowsServiceInstaller.GetStatus());

                return 0;
            }

            // Runs before the options are loaded, so uninstall does not depend on the settings
            // file being readable.
            if (command.UninstallService)
            {
                bool removed = WindowsServiceInstaller.Uninstall();

                // Libère systématiquement les applications rendues au boîtier
                // par RgbConflictGuard, même si le service a disparu avec un
                // état persistant encore pausé.
                ReleasePausedRgbSoftware(command.SettingsPath);

                Console.WriteLine(
                    removed
                        ? "EldeVo Sentinel Service désinstallé."
                        : "EldeVo Sentinel Service n'est pas installé.");

                return 0;
            }

            // If Load throws, validation, install, probe, service and console runs all end in exit
            // code 1.
            SentinelServiceOptions options =
                SentinelServiceOptions.Load(command.SettingsPath);

            if (command.ValidateSettings)
            {
                Console.WriteLine("Configuration Sentinel Service valide.");
                Console.WriteLine("Pipe : " + options.PipeName);
                Console.WriteLine(
                    "Données : " + options.GetDataDirectory());

                return 0;
            }

            if (command.InstallService)
            {
                return InstallService(options);
            }

            if (command.ProbeService)
            {
                return await ProbeServiceAsync(options)
                    .ConfigureAwait(false);
            }

            // A start with no arguments at all sets ServiceMode in Parse and lands here. Exit code
            // 0 follows once Run returns.
            if (command.ServiceMode)
            {
                var serviceLog = new SentinelServiceLog(
                    options.GetDataDirectory());

                new WindowsServiceDispatcher(options, serviceLog).Run();

                return 0;
            }

            // Reached when arguments were given but none of them selects a mode, for example only
            // "--settings file.json".
            if (!command.ConsoleMode)
            {
                Console.Error.WriteLine(
                    "Aucun mode d'exécution sélectionné. Utiliser --help.");

                return 2;
            }

            return await RunConsoleAsync(options, command.Duration)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Argument errors thrown by Parse arrive here too, so a bad command line prints its
            // message with the exception type and exits with 1.
            Console.Error.WriteLine(
                ExceptionDescription.Create(exception));

            return 1;
        }
    }


    /// <summary>
    /// Loads the options independently and asks RgbConflictGuard to release what it recorded in the
    /// "Rgb" folder of the data directory. Any failure other than OutOfMemoryException, including a
    /// settings file that fails to load, leaves the uninstall result unchanged.
    /// </summary>
    private static void ReleasePausedRgbSoftware(string? settingsPath)
    {
        try
        {
            SentinelServiceOptions options =
                SentinelServiceOptions.Load(settingsPath);

            RgbConflictGuard.ReleaseRecorded(
                new RgbConflictHost(),
                System.IO.Path.Combine(
                    options.GetDataDirectory(),
                    "Rgb"));
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException)
        {
            // La désinstallation a déjà réussi. Un état isolé corrompu
            // ne doit pas empêcher l'arrêt du privilège système.
        }
    }
    /// <summary>
    /// Records the installing account's SID in the configuration, registers the service for the
    /// current executable, writes the installed settings and starts the service. On any failure it
    /// undoes the steps already done and rethrows, so Main returns 1.
    /// </summary>
    private static int InstallService(
        SentinelServiceOptions options)
    {
        SecurityIdentifier? installerSid =
            WindowsIdentity.GetCurrent().User;

        // User is nullable. Without a SID there is no account to authorize, so install stops
        // before the service manager is touched.
        if (installerSid is null)
        {
            throw new InvalidOperationException(
                "Le SID de l'utilisateur installateur est indisponible.");
        }

        SentinelServiceOptions initialConfiguration =
            options.WithAuthorizedUserSid(installerSid.Value);

        InstalledSettingsWriteResult? settingsWrite = null;
        bool serviceInstalled = false;

        try
        {
            WindowsServiceInstaller.Install(
                WindowsServiceInstaller.GetServiceExecutablePath());

            // Set only after Install returns, so a failing Install triggers no uninstall in the
            // rollback.
            serviceInstalled = true;

            // settingsWrite stays null if SaveInstalled throws, so no settings rollback is
            // attempted. If Start throws, it is set and both undo steps run.
            settingsWrite = initialConfiguration.SaveInstalled();
            WindowsServiceInstaller.Start();

            Console.WriteLine(
                "EldeVo Sentinel Service installé ou mis à jour et démarré.");
            Console.WriteLine(
                "Configuration : " + settingsWrite.Path);

            return 0;
        }
        catch
        {
            // Ordre obligatoire : d'abord restaurer l'accès, ensuite supprimer
            // le service.
            try
            {
                // Errors raised while undoing are dropped so that the rethrow below reports the
                // original install error.
                settingsWrite?.Rollback();
            }
            catch
            {
            }

            if (serviceInstalled)
            {
                try
                {
                    WindowsServiceInstaller.Uninstall();
                }
                catch
                {
                }
            }

            // A bare throw keeps the original exception and stack trace for Main's catch.
            throw;
        }
    }

    /// <summary>
    /// Checks a running instance through its pipe in a fixed order: ping, runtime snapshot, alert
    /// history, then monitoring history. It returns at the first failure with a distinct code: 3
    /// ping, 4 snapshot, 5 no system data, 6 no CPU temperature, 7 temperature exactly zero, 10 or
    /// 11 processes missing or empty, 12 alert history, 8 or 9 monitoring history missing or empty.
    /// </summary>
    private static async Task<int> ProbeServiceAsync(
        SentinelServiceOptions options)
    {
        var client = new SentinelIpcClient(options.PipeName);

        IpcResponse pingResponse = await client.SendAsync(
            SentinelIpcProtocol.CreateRequest(
                "ping",
                new { }),
            TimeSpan.FromSeconds(10)).ConfigureAwait(false);

        if (!pingResponse.Success)
        {
            Console.Error.WriteLine(
                "Échec ping : " +
                pingResponse.Error?.Code +
                " - " +
                pingResponse.Error?.Message);

            return 3;
        }

        Console.WriteLine("IPC : OK");
        // ReadBoolean yields null when ServiceLoop.IsRunning is absent or not a boolean, and
        // concatenating a null bool? prints nothing after the label.
        Console.WriteLine(
            "Boucle service : " +
            ReadBoolean(
                pingResponse.Payload,
                "ServiceLoop",
                "IsRunning"));

        IpcResponse? snapshotResponse = null;

        // Lors du démarrage automatique, le premier échantillon doit avoir le
        // temps de se stabiliser.
        for (int attempt = 0; attempt < 120; attempt++)
        {
            snapshotResponse = await client.SendAsync(
                SentinelIpcProtocol.CreateRequest(
                    "runtime.get",
                    new { }),
                TimeSpan.FromSeconds(5)).ConfigureAwait(false);

            // Only the code snapshot_unavailable is retried: up to 120 attempts 250 ms apart,
            // about 30 s of waiting plus request time. A success or any other error ends the loop
            // at once.
            if (snapshotResponse.Success || snapshotResponse.Error?.Code !=
                    "snapshot_unavailable")
            {
                break;
            }

            await Task.Delay(250).ConfigureAwait(false);
        }

        // The last response decides the outcome. A non-retryable error, a success without payload,
        // or 120 unavailable replies in a row all give code 4.
        if (snapshotResponse is null ||
            !snapshotResponse.Success ||
            !snapshotResponse.Payload.HasValue)
        {
            Console.Error.WriteLine(
                "Snapshot indisponible : " +
                snapshotResponse?.Error?.Code +
                " - " +
                snapshotResponse?.Error?.Message);

            return 4;
        }

        JsonElement snapshot = snapshotResponse.Payload.Value;
        // GetProperty throws KeyNotFoundException when "System" is missing, which ends in exit
        // code 1. A present but null value is the case handled here.
        JsonElement system = snapshot.GetProperty("System");

        if (system.ValueKind == JsonValueKind.Null)
        {
            Console.WriteLine("Système : indisponible");
            PrintCollectionErrors(snapshot);

            return 5;
        }

        Console.WriteLine(
            "CPU : " +
            system.GetProperty("CpuName").GetString());

        JsonElement temperature =
            system.GetProperty("CpuTemperatureC");

        if (temperature.ValueKind == JsonValueKind.Null)
        {
            Console.WriteLine("Température CPU : indisponible");
            PrintCollectionErrors(snapshot);

            return 6;
        }

        // GetDouble throws when the value is not a number, which also ends in code 1.
        double celsius = temperature.GetDouble();

        Console.WriteLine(
            $"Température CPU : {celsius:0.0} °C");

        // The comparison is exact. A reading of 0.04 prints as "0.0 °C" yet passes, and only a
        // true zero gives code 7.
        if (celsius == 0)
        {
            Console.Error.WriteLine(
                "Erreur : la température CPU ne doit jamais être 0 °C.");

            return 7;
        }

        // Collection errors are also printed on the passing path, so failures of individual
        // components stay visible even when the temperature is valid.
        PrintCollectionErrors(snapshot);

        // TryGetProperty is used here, unlike for System, so a missing Processes key gives code 10
        // rather than an exception.
        if (!snapshot.TryGetProperty("Processes", out JsonElement processes) ||
            processes.ValueKind != JsonValueKind.Array)
        {
            Console.Error.WriteLine(
                "Processus : données absentes du snapshot du service.");

            return 10;
        }

        int processCount = processes.GetArrayLength();
        Console.WriteLine($"Processus : {processCount} détecté(s)");

        if (processCount == 0)
        {
            Console.Error.WriteLine(
                "Erreur : le service n'a détecté aucun processus.");

            return 11;
        }

        // Asks for the alerts of the last seven days in UTC, at most 250 of them. Only the number
        // returned is printed, so with a cap of 250 the count shown never exceeds it unless the
        // service ignores the limit.
        IpcResponse historyResponse = await client.SendAsync(
            SentinelIpcProtocol.CreateRequest(
                "alert.history",
                new
                {
                    SinceUtc = DateTime.UtcNow.AddDays(-7),
                    MaximumCount = 250
                }),
            TimeSpan.FromSeconds(5)).ConfigureAwait(false);

        // The payload must be a JSON array, because GetArrayLength below throws on any other kind.
        if (!historyResponse.Success ||
            !historyResponse.Payload.HasValue ||
            historyResponse.Payload.Value.ValueKind != JsonValueKind.Array)
        {
            Console.Error.WriteLine(
                "Historique alertes indisponible : " +
                historyResponse.Error?.Code +
                " - " +
                historyResponse.Error?.Message);

            return 12;
        }

        Console.WriteLine(
            "Historique alertes 7 jours : " +
            $"{historyResponse.Payload.Value.GetArrayLength()} " +
            "alerte(s)");

        // Asks for at most 60 monitoring samples and prints their count under the one-minute
        // label. An empty array means no graph sample was kept and gives code 9.
        IpcResponse response = await client.SendAsync(
            SentinelIpcProtocol.CreateRequest(
                "monitoring.get",
                new { MaximumSamples = 60 }),
            TimeSpan.FromSeconds(5)).ConfigureAwait(false);

        if (!response.Success ||
            !response.Payload.HasValue ||
            response.Payload.Value.ValueKind != JsonValueKind.Array)
        {
            Console.Error.WriteLine(
                "Historique de surveillance indisponible : " +
                response.Error?.Code +
                " - " +
                response.Error?.Message);

            return 8;
        }

        int sampleCount = response.Payload.Value.GetArrayLength();

        Console.WriteLine(
            $"Historique 1 min : {sampleCount} mesure(s)");

        if (sampleCount == 0)
        {
            Console.Error.WriteLine(
                "Erreur : le service n'a conservé aucune mesure graphique.");

            return 9;
        }

        return 0;
    }

    /// <summary>
    /// Follows payload.objectProperty.booleanProperty and returns null, instead of throwing, when
    /// the payload is absent, the key is missing, the parent is not an object or the value is not a
    /// JSON boolean. For example, {"ServiceLoop":{"IsRunning":"yes"}} gives null.
    /// </summary>
    private static bool? ReadBoolean(
        JsonElement? payload,
        string objectProperty,
        string booleanProperty)
    {
        if (!payload.HasValue ||
            !payload.Value.TryGetProperty(
                objectProperty,
                out JsonElement parent) ||
            parent.ValueKind != JsonValueKind.Object ||
            !parent.TryGetProperty(
                booleanProperty,
                out JsonElement value) ||
            value.ValueKind is not
                (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }

        return value.GetBoolean();
    }

    /// <summary>
    /// Prints the number of entries in the snapshot's Errors array and one "Component : Error" line
    /// per entry. A missing or non-array Errors prints a format notice instead. An entry lacking
    /// Component or Error makes GetProperty throw, which ends the probe through Main's catch.
    /// </summary>
    private static void PrintCollectionErrors(JsonElement snapshot)
    {
        if (!snapshot.TryGetProperty(
                "Errors",
                out JsonElement errors) ||
            errors.ValueKind != JsonValueKind.Array)
        {
            Console.WriteLine("Erreurs de collecte : format indisponible");

            return;
        }

        Console.WriteLine($"Erreurs de collecte : {errors.GetArrayLength()}");

        foreach (JsonElement error in errors.EnumerateArray())
        {
            Console.WriteLine(
                "- " +
                error.GetProperty("Component").GetString() +
                " : " +
                error.GetProperty("Error").GetString());
        }
    }

    /// <summary>
    /// Runs the runtime host in the foreground until Ctrl+C is pressed or the optional duration
    /// expires, then stops the host and returns 0.
    /// </summary>
    private static async Task<int> RunConsoleAsync(
        SentinelServiceOptions options,
        TimeSpan? duration)
    {
        string dataDirectory = options.GetDataDirectory();
        var log = new SentinelServiceLog(dataDirectory);

        using var stopSource = new CancellationTokenSource();

        // The countdown starts before the host starts, so startup time is included. With 30 s and
        // a 5 s startup, about 25 s of active running remain.
        if (duration is not null)
        {
            stopSource.CancelAfter(duration.Value);
        }

        ConsoleCancelEventHandler cancelHandler = (_, eventArgs) =>
        {
            // Cancelling the event keeps the process alive after Ctrl+C. The handler only signals
            // the token, and the host is stopped below.
            eventArgs.Cancel = true;
            stopSource.Cancel();
        };

        // Attached before StartAsync, so a Ctrl+C during startup cancels the token given to the
        // host.
        Console.CancelKeyPress += cancelHandler;

        try
        {
            // await using disposes the host on every exit path: after StopAsync normally, or
            // directly when StartAsync or StopAsync throws.
            await using var host = new SentinelServiceRuntimeHost(
                options,
                log);

            await host.StartAsync(stopSource.Token)
                .ConfigureAwait(false);

            Console.WriteLine(
                "EldeVo Sentinel Service actif en mode console. " +
                "Pipe=" + options.PipeName);
            Console.WriteLine("Journal=" + log.LogFilePath);

            try
            {
                // Waits indefinitely, so only token cancellation, from Ctrl+C or the duration,
                // ends the wait. The filter swallows only cancellations that come from this
                // source.
                await Task.Delay(
                        Timeout.InfiniteTimeSpan,
                        stopSource.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (
                stopSource.IsCancellationRequested)
            {
            }

            // Called without the token, because that token is already cancelled at this point.
            await host.StopAsync().ConfigureAwait(false);

            return 0;
        }
        finally
        {
            // Runs before stopSource is disposed at method exit, so a late Ctrl+C cannot reach a
            // disposed source.
            Console.CancelKeyPress -= cancelHandler;
        }
    }

    /// <summary>
    /// Lists the same flags that Parse accepts. The aliases -h and /? are accepted there but not
    /// shown here.
    /// </summary>
    private static void PrintHelp()
    {
        Console.WriteLine("EldeVo Sentinel Service");
        Console.WriteLine();
        Console.WriteLine("  --console");
        Console.WriteLine(
            "      Exécute le service dans la console courante.");
        Console.WriteLine("  --service");
        Console.WriteLine(
            "      Démarre via le gestionnaire de services Windows.");
        Console.WriteLine("  --install-service");
        Console.WriteLine(
            "      Installe et démarre le service (administrateur).");
        Console.WriteLine("  --uninstall-service");
        Console.WriteLine(
            "      Arrête et supprime le service (administrateur).");
        Console.WriteLine("  --service-status");
        Console.WriteLine(
            "      Affiche l'état du service sans le modifier.");
        Console.WriteLine("  --probe-service");
        Console.WriteLine(
            "      Vérifie l'IPC et la température CPU du service.");
        Console.WriteLine("  --validate-settings");
        Console.WriteLine(
            "      Valide la configuration sans démarrer le matériel.");
        Console.WriteLine("  --settings <chemin>");
        Console.WriteLine(
            "      Utilise un fichier de configuration explicite.");
        Console.WriteLine("  --duration-seconds <nombre>");
        Console.WriteLine(
            "      Arrête automatiquement un test en mode console.");
    }

    /// <summary>
    /// Parsed form of the arguments. At most one of the seven mode flags is true, and Duration is
    /// set only together with ConsoleMode. ShowHelp and SettingsPath combine with any mode.
    /// </summary>
    private sealed record CommandLine(
        bool ConsoleMode,
        bool ServiceMode,
        bool InstallService,
        bool UninstallService,
        bool ShowServiceStatus,
        bool ProbeService,
        bool ValidateSettings,
        bool ShowHelp,
        string? SettingsPath,
        TimeSpan? Duration)
    {
        public static CommandLine Parse(string[] args)
        {
            bool consoleMode = false;
            // With no arguments the process runs in service mode. Any argument at all clears this
            // default, so "--settings x" alone selects no mode.
            bool serviceMode = args.Length == 0;
            bool installService = false;
            bool uninstallService = false;
            bool showServiceStatus = false;
            bool probeService = false;
            bool validateSettings = false;
            bool showHelp = false;
            string? settingsPath = null;
            TimeSpan? duration = null;

            for (int index = 0; index < args.Length; index++)
            {
                string argument = args[index];

                // Matching is exact and case-sensitive, so "--Console" throws as unknown.
                // Repeating a flag is accepted, and a repeated --settings or --duration-seconds
                // keeps the last value.
                switch (argument)
                {
                    case "--console":
                        consoleMode = true;
                        break;

                    case "--service":
                        serviceMode = true;
                        break;

                    case "--install-service":
                        installService = true;
                        break;

                    case "--uninstall-service":
                        uninstallService = true;
                        break;

                    case "--service-status":
                        showServiceStatus = true;
                        break;

                    case "--probe-service":
                        probeService = true;
                        break;

                    case "--validate-settings":
                        validateSettings = true;
                        break;

                    case "--help":
                    case "-h":
                    case "/?":
                        showHelp = true;
                        break;

                    case "--settings":
                        // ReadValue moves index onto the consumed value, so the loop's increment
                        // continues with the next flag.
                        settingsPath = ReadValue(
                            args,
                            ref index,
                            argument);
                        break;

                    case "--duration-seconds":
                        // The invariant culture makes "1.5" mean one and a half seconds under any
                        // system locale. NaN, infinity, zero and negatives are rejected, while a
                        // huge value such as 1e20 passes here and then makes TimeSpan.FromSeconds
                        // throw an OverflowException.
                        if (!double.TryParse(
                                ReadValue(
                                    args,
                                    ref index,
                                    argument),
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out double seconds) ||
                            !double.IsFinite(seconds) ||
                            seconds <= 0)
                        {
                            throw new ArgumentException(
                                "--duration-seconds doit être un nombre " +
                                "strictement positif.");
                        }

                        duration = TimeSpan.FromSeconds(seconds);
                        break;

                    default:
                        throw new ArgumentException(
                            $"Argument inconnu : '{argument}'.");
                }
            }

            // Counts only the mode flags, not ShowHelp or SettingsPath. "--console
            // --probe-service" counts 2 and throws, while "--service" alone counts 1.
            int executionModes = new[]
            {
                consoleMode,
                serviceMode,
                installService,
                uninstallService,
                showServiceStatus,
                probeService,
                validateSettings
            }.Count(value => value);

            if (executionModes > 1)
            {
                throw new ArgumentException(
                    "Les modes d'exécution sont exclusifs.");
            }

            // Checked after the loop, so flag order does not matter and "--duration-seconds 5
            // --console" is accepted.
            if (duration is not null && !consoleMode)
            {
                throw new ArgumentException(
                    "--duration-seconds nécessite --console.");
            }

            return new CommandLine(
                consoleMode,
                serviceMode,
                installService,
                uninstallService,
                showServiceStatus,
                probeService,
                validateSettings,
                showHelp,
                settingsPath,
                duration);
        }

        /// <summary>
        /// Advances the shared index to the value's slot and throws when the flag is last or its
        /// value is blank. A following flag is not rejected, so "--settings --console" sets the
        /// path to "--console".
        /// </summary>
        private static string ReadValue(
            IReadOnlyList<string> args,
            ref int index,
            string argument)
        {
            index++;

            if (index >= args.Count ||
                string.IsNullOrWhiteSpace(args[index]))
            {
                throw new ArgumentException(
                    $"Valeur manquante après {argument}.");
            }

            return args[index];
        }
    }
}
