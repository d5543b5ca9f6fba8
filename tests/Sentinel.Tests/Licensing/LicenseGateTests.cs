/*
 * Tests the service's device identity and licence gate through a started host. A device id exists
 * only after a first-run scan stores a hardware fingerprint. The expected id is recomputed from
 * that stored fingerprint and the machine name, and checked again after a restart. The second test
 * writes a damaged envelope and then a forged one. After each stage it checks the envelope state
 * and that no feature unlocks, then checks again with a gate built directly over the same file.
 */
using System.Text;
using System.Text.Json;
using Sentinel.Core.Hardware.FirstRun;
using Sentinel.Core.Hardware.Identity;
using Sentinel.Core.Ipc;
using Sentinel.Core.Licensing;
using Sentinel.Tests.FirstRun;
using Sentinel.Tests.Service;

namespace Sentinel.Tests.Licensing;

/// <summary>The service's device id and licence gate, through the real host and client. No key or valid envelope exists.</summary>
public sealed class LicenseGateTests
{
    [Fact]
    public async Task Device_id_comes_from_the_stored_fingerprint_and_the_machine_name()
    {
        await using var site = new ServiceTestSite();
        var host = await site.StartHostAsync();
        var client = new SentinelIpcClient(site.Options.PipeName, false);

        // Before any scan there is no stored fingerprint, so no device id can be formed.
        var beforeScan = await site.GetAsync<SentinelServiceLicenseStatus>(SentinelLicenseCommands.Status);
        await FirstRunTests.WaitForEndAsync(client, await client.StartFirstRunAsync());
        var afterScan = await site.GetAsync<SentinelServiceLicenseStatus>(SentinelLicenseCommands.Status);
        await host.DisposeAsync();
        await site.StartHostAsync();
        var afterRestart = await site.GetAsync<SentinelServiceLicenseStatus>(SentinelLicenseCommands.Status);
        var fingerprint = new HardwareIdentityStore(Path.Combine(site.DataDirectory, "Hardware", "hardware-profile.json")).Load()!.Fingerprint!.CriticalSha256;

        Assert.Null(beforeScan.DeviceId);
        Assert.Equal(SentinelDeviceIdentityService.Create(fingerprint, Environment.MachineName).DeviceId, afterScan.DeviceId);
        Assert.Equal(afterScan.DeviceId, afterRestart.DeviceId);
        // A different machine name yields a different id, so the name is part of the derivation.
        Assert.NotEqual(afterScan.DeviceId, SentinelDeviceIdentityService.Create(fingerprint, Environment.MachineName + "-RENAMED").DeviceId);
    }

    [Fact]
    public async Task Every_feature_stays_locked_without_an_envelope_and_with_a_damaged_or_forged_one()
    {
        await using var site = new ServiceTestSite();
        await site.StartHostAsync();
        var client = new SentinelIpcClient(site.Options.PipeName, false);
        await FirstRunTests.WaitForEndAsync(client, await client.StartFirstRunAsync());
        var envelopePath = Path.Combine(site.DataDirectory, "Licensing", "service-license-envelope.json");

        var missing = await site.GetAsync<SentinelServiceLicenseStatus>(SentinelLicenseCommands.Status);
        Directory.CreateDirectory(Path.GetDirectoryName(envelopePath)!);
        // A payload that is not base64 must be reported as Invalid rather than SignatureInvalid.
        File.WriteAllText(envelopePath, "{ \"Payload\": \"not base64!\" }");
        var damaged = await site.GetAsync<SentinelServiceLicenseStatus>(SentinelLicenseCommands.Status);
        // A grant for this very device, every feature, no expiry, under a key id with a made-up signature.
        var grant = JsonSerializer.SerializeToUtf8Bytes(new SentinelLicenseGrant(missing.DeviceId, "Pro", Enum.GetNames<SentinelFeature>(), null));
        // A well-formed envelope whose signature is 64 'x' characters, base64-encoded; it must be
        // rejected as SignatureInvalid with no plan.
        File.WriteAllText(envelopePath, JsonSerializer.Serialize(new SentinelLicenseEnvelope("production", Convert.ToBase64String(grant), Convert.ToBase64String(Encoding.UTF8.GetBytes(new string('x', 64))))));
        var forged = await site.GetAsync<SentinelServiceLicenseStatus>(SentinelLicenseCommands.Status);
        // A gate built directly over the same file and device id, asked for every feature at the
        // current time.
        var gate = new SentinelServiceLicenseGate(envelopePath, () => missing.DeviceId);

        Assert.NotNull(missing.DeviceId);
        Assert.Equal(SentinelLicenseEnvelopeState.Missing, missing.EnvelopeState);
        Assert.Equal(SentinelLicenseEnvelopeState.Invalid, damaged.EnvelopeState);
        Assert.Equal(SentinelLicenseEnvelopeState.SignatureInvalid, forged.EnvelopeState);
        Assert.Null(forged.Plan);
        Assert.All([missing, damaged, forged], status => Assert.Empty(status.UnlockedFeatures));
        Assert.All(Enum.GetValues<SentinelFeature>(), feature => Assert.False(gate.CanUse(feature, DateTimeOffset.UtcNow)));
    }
}
