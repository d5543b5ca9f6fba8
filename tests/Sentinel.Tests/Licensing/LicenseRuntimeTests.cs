using Sentinel.App;
using Sentinel.Core.Ipc;
using Sentinel.Core.Licensing;

namespace Sentinel.Tests.Licensing;

/// <summary>The app's licence runtime: its status read from the service's licence handler on a pipe of its own, its account requests sent to the licence-server stand-in.</summary>
public sealed class LicenseRuntimeTests
{
    /// <summary>The service's licence status for a device with no envelope, and the app's runtime reading it.</summary>
    internal static async Task<(SentinelIpcServer Service, SentinelLicenseRuntime Licence)> StartAsync()
    {
        var pipe = TestPipe.NewName();
        var gate = new SentinelServiceLicenseGate(Path.Combine(Path.GetTempPath(), "sentinel-" + Guid.NewGuid().ToString("N"), "service-license-envelope.json"), () => "device-1");
        var service = new SentinelIpcServer(pipe, new SentinelLicenseIpcHandler(gate).HandleAsync);
        await service.StartAsync();
        return (service, new SentinelLicenseRuntime(new SentinelLicenseServer(), new SentinelIpcClient(pipe), "TEST-PC"));
    }

    [Fact]
    public async Task Sign_in_and_key_activation_are_refused_and_every_feature_stays_locked()
    {
        var (service, licence) = await StartAsync();
        await using var _ = service;

        var status = await licence.RefreshAsync();
        var signIn = await licence.LoginAsync("someone@example.com", "password");
        var activation = await licence.ActivateLicenseAsync("SENTINEL-PRO-KEY");
        var devices = await licence.GetDevicesAsync();
        var state = licence.GetUiState();

        Assert.Equal((true, true, "No licence on this PC."), (status.Success, status.IsWarning, status.Message));
        // The device id came from the service, so the server judged the credentials, not a request without one.
        Assert.Equal((false, "The email address or the password is incorrect."), (signIn.Success, signIn.Message));
        Assert.Equal((false, "This licence key is not valid."), (activation.Success, activation.Message));
        Assert.Equal((false, 0), (devices.Success, devices.Devices.Count));
        Assert.Equal(("FREE", "Sentinel Free", false, false, false), (state.BadgeText, state.PlanText, state.HasPro, state.CanManageDevices, state.CanSignOut));
        Assert.All(Enum.GetValues<SentinelFeature>(), feature => Assert.False(licence.CanUse(feature)));
    }
}
