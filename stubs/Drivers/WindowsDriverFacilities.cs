// Stand-ins for the Windows driver facilities: WMI restore points and driver inventory, the Windows Update install API and pnputil's driver store.
namespace Sentinel.Core.Drivers;

public sealed class WmiRestorePointApi(Action<string> log)
{
    public Action<string> Log { get; } = log;
}

public sealed class WindowsUpdateInstallApi;

public sealed class PnpUtilDriverStoreReader;

public sealed class WmiDriverSource;
