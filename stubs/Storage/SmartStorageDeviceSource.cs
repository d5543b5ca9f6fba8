// Stand-in for the Windows physical-disk and SMART reading (MSFT_PhysicalDisk, IOCTL_STORAGE_QUERY_PROPERTY): the volumes are the machine's real fixed drives, one simulated disk each; its SMART values are simulated and advance with time.
namespace Sentinel.Core.Storage;

public sealed class SmartStorageDeviceSource : IStorageDeviceSource
{
    private const int MaximumDevices = 8;
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private readonly Random _random = new();
    private double _temperature = 36;

    public IReadOnlyList<StorageSnapshot> ReadDevices()
    {
        _temperature = Math.Clamp(_temperature + (_random.NextDouble() - 0.5) * 2, 30, 48);
        var poweredHours = (long)(DateTime.UtcNow - _startedUtc).TotalHours;
        var devices = new List<StorageSnapshot>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (devices.Count == MaximumDevices) break;
            try
            {
                if (drive is not { IsReady: true, DriveType: DriveType.Fixed, TotalSize: > 0 }) continue;
                var number = devices.Count;
                // The first fixed volume is always an NVMe disk at 96% life, and every later one a
                // SATA disk at 88%, whatever the hardware. The temperature is the shared 30–48 °C
                // walk plus 2 °C per disk number, so only disks 6 and 7 can reach the 60 °C
                // warning.
                var nvme = number == 0;
                var life = nvme ? 96 : 88;
                var temperature = Math.Round(_temperature + number * 2, 1);
                devices.Add(new StorageSnapshot
                {
                    PhysicalDriveNumber = number,
                    Model = nvme ? "Simulated NVMe SSD" : "Simulated SATA SSD",
                    Firmware = "SIM" + (100 + number),
                    DevicePath = OperatingSystem.IsWindows() ? $@"\\.\PhysicalDrive{number}" : drive.Name,
                    BusType = nvme ? "NVMe" : "SATA",
                    DeviceKind = nvme ? StorageDeviceKind.Nvme : StorageDeviceKind.Solid,
                    TotalBytes = (ulong)drive.TotalSize,
                    TemperatureCelsius = temperature,
                    RemainingLifePercent = life,
                    PowerOnHours = 4200 + number * 1000 + poweredHours,
                    PowerCycleCount = 610 + number * 40,
                    HealthStatus = life < 10 || temperature >= 70 ? StorageHealthStatus.Critical
                        : life < 30 || temperature >= 60 ? StorageHealthStatus.Warning
                        : StorageHealthStatus.Healthy,
                    Volumes =
                    [
                        new StorageVolumeSnapshot
                        {
                            RootPath = drive.Name,
                            Label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? null : drive.VolumeLabel,
                            FileSystem = drive.DriveFormat,
                            FreeBytes = (ulong)drive.AvailableFreeSpace,
                            UsedPercent = Math.Round((1 - (double)drive.AvailableFreeSpace / drive.TotalSize) * 100, 1)
                        }
                    ]
                });
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A volume the account may not read is left out.
            }
        }

        return devices;
    }
}
