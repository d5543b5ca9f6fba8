namespace Sentinel.Core.Drivers;

/// <summary>
/// After a restart, reads what is installed now for each driver that waited for it: the device's
/// driver (inventory), AMD's chipset software (registry) or the winget package, and tells whether
/// the new version took.
/// </summary>
public sealed class PostRebootVerifier(
    IDriverSource source,
    RegistryInstalledSoftwareReader registry,
    Func<string, CancellationToken, Task<string?>> readInstalledVersion)
{
    public async Task<PostRebootReport> VerifyAsync(IReadOnlyList<PendingRebootItem> items, CancellationToken cancellationToken)
    {
        var entries = DriverInventory.Build(source.Read(), DateTime.UtcNow).Entries;
        var checks = new List<PostRebootCheck>();
        foreach (var item in items)
        {
            var found = item.Source switch
            {
                CandidateSource.Winget => await readInstalledVersion(item.PackageId ?? string.Empty, cancellationToken).ConfigureAwait(false),
                CandidateSource.Amd => registry.ReadVersion(AmdChipsetSource.SoftwareName),
                _ => entries.FirstOrDefault(entry => item.EntryKeys.Contains(DriverExclusionStore.KeyOf(entry)))?.Version,
            };
            var outcome = found is null ? PostRebootOutcome.NotFound
                : item.ExpectedVersion is { } expected && (DottedVersion.AreEqual(found, expected) || DottedVersion.IsNewer(found, expected)) ? PostRebootOutcome.Applied
                : item.ExpectedVersion is null && !DottedVersion.AreEqual(found, item.FromVersion) ? PostRebootOutcome.Applied
                : PostRebootOutcome.NotApplied;
            checks.Add(new PostRebootCheck(item.DeviceName, item.ExpectedVersion, found, outcome));
        }

        return new PostRebootReport(DateTime.UtcNow, checks);
    }
}
