using System.Diagnostics;

namespace Sentinel.Tests.Service;

public sealed class ServiceCommandLineTests
{
    [Fact]
    public async Task Validate_settings_prints_the_pipe_and_the_data_directory()
    {
        await using var site = new ServiceTestSite();

        var (exitCode, output, _) = await ServiceTestSite.RunServiceAsync("--validate-settings", "--settings", site.SettingsPath);

        Assert.Equal(0, exitCode);
        Assert.Contains("Pipe : " + site.Options.PipeName, output);
        Assert.Contains(site.DataDirectory, output);
    }

    [Theory]
    [InlineData(null, 1, "--console", "--probe-service")]
    [InlineData(null, 1, "--unknown")]
    [InlineData(null, 1, "--validate-settings", "--settings")]
    [InlineData(null, 1, "--validate-settings", "--duration-seconds", "5")]
    [InlineData(null, 1, "--console", "--duration-seconds", "0")]
    [InlineData("{ not json", 1, "--validate-settings")]
    [InlineData("{ \"NormalCollectionSeconds\": -1 }", 1, "--validate-settings")]
    [InlineData("{ \"PipeName\": \" \" }", 1, "--validate-settings")]
    [InlineData(null, 2)]
    public async Task Bad_arguments_and_settings_end_with_their_exit_code(string? settings, int expected, params string[] arguments)
    {
        await using var site = new ServiceTestSite();
        if (settings is not null) File.WriteAllText(site.SettingsPath, settings);

        var (exitCode, _, error) = await ServiceTestSite.RunServiceAsync(["--settings", site.SettingsPath, .. arguments]);

        Assert.Equal(expected, exitCode);
        Assert.NotEmpty(error);
    }

    [Fact]
    public async Task Settings_file_named_but_missing_is_refused()
    {
        var (exitCode, _, error) = await ServiceTestSite.RunServiceAsync("--validate-settings", "--settings", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));

        Assert.Equal(1, exitCode);
        Assert.Contains("FileNotFoundException", error);
    }

    [Fact]
    public async Task Console_service_runs_until_stopped_and_passes_the_probe()
    {
        await using var site = new ServiceTestSite();
        using var console = ServiceTestSite.StartService("--console", "--duration-seconds", "60", "--settings", site.SettingsPath);
        try
        {
            var watch = Stopwatch.StartNew();
            (int ExitCode, string Output, string Error) probe;
            do
            {
                probe = await ServiceTestSite.RunServiceAsync("--probe-service", "--settings", site.SettingsPath);
            }
            while (probe.ExitCode == 3 && watch.Elapsed < TimeSpan.FromSeconds(20));

            Assert.True(probe.ExitCode == 0, probe.Output + probe.Error);
            Assert.Contains("IPC : OK", probe.Output);
            Assert.False(console.HasExited);
        }
        finally
        {
            console.Kill(entireProcessTree: true);
            await console.WaitForExitAsync();
        }
    }

    [Fact]
    public async Task Service_manager_modes_say_the_scm_is_missing_off_windows()
    {
        if (OperatingSystem.IsWindows()) return;
        await using var site = new ServiceTestSite();

        var status = await ServiceTestSite.RunServiceAsync("--service-status");
        var service = await ServiceTestSite.RunServiceAsync("--service", "--settings", site.SettingsPath);
        var install = await ServiceTestSite.RunServiceAsync("--install-service", "--settings", site.SettingsPath);

        Assert.Equal(0, status.ExitCode);
        Assert.Contains("SCM", status.Output);
        Assert.Equal((1, 1), (service.ExitCode, install.ExitCode));
        Assert.Contains("PlatformNotSupportedException", service.Error);
        Assert.Contains("PlatformNotSupportedException", install.Error);
    }
}
