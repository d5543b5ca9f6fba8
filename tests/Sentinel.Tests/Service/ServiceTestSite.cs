/*
 * Creates a throwaway data folder with a service settings file whose pipe name is unique and whose
 * collection and history-flush intervals are all 0.05 seconds. Tests then start in-process runtime
 * hosts on it, talk to them over IPC, or run the built service executable as a child process.
 * Settings are read back from disk on every Options access, so later edits to the file reach any
 * host or client made after them. Every host started here is kept and disposed before the folder
 * is deleted.
 */
using System.Diagnostics;
using System.Text.Json;
using Sentinel.Core.Ipc;
using Sentinel.Service;

namespace Sentinel.Tests.Service;

/// <summary>A temp data directory with a settings file naming a pipe of its own and a fast collection pace.</summary>
internal sealed class ServiceTestSite : IAsyncDisposable
{
    /// <summary>
    /// Every StartHostAsync adds its host here, so DisposeAsync can stop each one before Root is
    /// removed.
    /// </summary>
    private readonly List<SentinelServiceRuntimeHost> _hosts = [];

    /// <summary>
    /// The edit gets the default options and its result is what gets written; if it returns null,
    /// the defaults are written instead.
    /// </summary>
    public ServiceTestSite(Func<SentinelServiceOptions, SentinelServiceOptions>? edit = null)
    {
        // CreateTempSubdirectory gives each site a new unique folder, so tests running in parallel
        // never share a settings file.
        Root = Directory.CreateTempSubdirectory("sentinel-service-").FullName;
        SettingsPath = Path.Combine(Root, "service-settings.json");
        // DataDirectory is given as the relative name "data"; the DataDirectory property below
        // joins that same name onto Root.
        var options = new SentinelServiceOptions
        {
            PipeName = TestPipe.NewName(),
            DataDirectory = "data",
            NormalCollectionSeconds = 0.05,
            GameModeCollectionSeconds = 0.05,
            CriticalTemperatureCollectionSeconds = 0.05,
            NormalHistoryFlushSeconds = 0.05,
            GameModeHistoryFlushSeconds = 0.05
        };
        // The file is written only once, here; each host and client then loads its options from
        // it.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(edit?.Invoke(options) ?? options));
    }

    public string Root { get; }

    public string SettingsPath { get; }

    /// <summary>
    /// The file is parsed again on every access, so a change made by a configuration service in the
    /// test shows up here.
    /// </summary>
    public SentinelServiceOptions Options => SentinelServiceOptions.Load(SettingsPath);

    public string DataDirectory => Path.Combine(Root, "data");

    public async Task<SentinelServiceRuntimeHost> StartHostAsync()
    {
        // The options are read once so that the host and its log use the same values.
        var options = Options;
        var host = new SentinelServiceRuntimeHost(options, new SentinelServiceLog(options.GetDataDirectory()));
        // The host is listed before StartAsync, so it is still disposed if starting throws.
        _hosts.Add(host);
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// Each call makes a new client for the pipe named in the current file and sends an empty
    /// object when no payload is given; it waits at most five seconds for the answer.
    /// </summary>
    public Task<IpcResponse> SendAsync(string command, object? payload = null) =>
        new SentinelIpcClient(Options.PipeName).SendAsync(SentinelIpcProtocol.CreateRequest(command, payload ?? new { }), TimeSpan.FromSeconds(5));

    public async Task<T> GetAsync<T>(string command, object? payload = null)
    {
        var response = await SendAsync(command, payload);
        // The assert message joins the error code and message, so a failing test shows the
        // service's reason.
        Assert.True(response.Success, response.Error?.Code + " " + response.Error?.Message);
        return response.Payload!.Value.Deserialize<T>()!;
    }

    /// <summary>Asks until the answer satisfies the condition; fails after ten seconds.</summary>
    public async Task<T> WaitForAsync<T>(string command, object? payload, Func<T, bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            var response = await SendAsync(command, payload);
            // A failed answer, a payload that deserializes to null or a value that fails the
            // condition all lead to another try.
            if (response.Success && response.Payload!.Value.Deserialize<T>() is { } value && condition(value)) return value;
            // The time check comes after a request, so even a slow first answer gets one chance;
            // with 50 ms pauses the loop asks at most about 200 times before the ten-second limit
            // fails the test with the last error code.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), $"{command} did not reach the expected state: {response.Error?.Code}");
            await Task.Delay(50);
        }
    }

    /// <summary>Runs the built service with the given arguments and waits for it to end.</summary>
    public static async Task<(int ExitCode, string Output, string Error)> RunServiceAsync(params string[] arguments)
    {
        using var process = StartService(arguments);
        // Both streams are drained before waiting for exit, so the child cannot stall on a full
        // output pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // If the service runs past 60 seconds, WaitForExitAsync throws OperationCanceledException
        // and the test fails.
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output, await error);
    }

    public static Process StartService(params string[] arguments) => StartService(new Dictionary<string, string>(), arguments);

    public static Process StartService(IReadOnlyDictionary<string, string> environment, params string[] arguments)
    {
        // Uses the dotnet host named by DOTNET_HOST_PATH when that variable is set, otherwise
        // whatever "dotnet" resolves to.
        var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // Given variables are added on top of the inherited environment and replace any inherited
        // entry with the same name.
        foreach (var variable in environment) startInfo.Environment[variable.Key] = variable.Value;
        // The service assembly is expected in the test output folder, next to the test assembly.
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "EldeVo.Sentinel.Service.dll"));
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        return Process.Start(startInfo)!;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var host in _hosts) await host.DisposeAsync();
        try
        {
            // An IOException is swallowed, so a file still in use leaves the folder behind instead
            // of failing the test.
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
