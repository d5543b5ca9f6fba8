namespace Sentinel.Core.Storage;

public enum StorageDeviceKind
{
    Unknown,
    Hdd,
    Solid,
    Nvme
}

public enum StorageHealthStatus
{
    Unknown,
    Healthy,
    Warning,
    Critical
}

/// <summary>One physical disk with its SMART readings; a reading the disk did not give stays null.</summary>
public sealed record StorageSnapshot
{
    public int PhysicalDriveNumber { get; init; }
    public string? Model { get; init; }
    public string? Firmware { get; init; }
    public string? DevicePath { get; init; }
    public string? BusType { get; init; }
    public StorageDeviceKind DeviceKind { get; init; }
    public ulong? TotalBytes { get; init; }
    public double? TemperatureCelsius { get; init; }
    public int? RemainingLifePercent { get; init; }
    public long? PowerOnHours { get; init; }
    public long? PowerCycleCount { get; init; }
    public StorageHealthStatus HealthStatus { get; init; }
    public string? ReadError { get; init; }
    public IReadOnlyList<StorageVolumeSnapshot> Volumes { get; init; } = [];
}

public sealed record StorageVolumeSnapshot
{
    public string RootPath { get; init; } = string.Empty;
    public string? Label { get; init; }
    public string? FileSystem { get; init; }
    public ulong? FreeBytes { get; init; }
    public double? UsedPercent { get; init; }
}

/// <summary>The physical disks at one reading; Error names what could not be read.</summary>
public sealed record StorageInventory
{
    public IReadOnlyList<StorageSnapshot> Devices { get; init; } = [];
    public string? Error { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}

/// <summary>Reads the physical disks and their SMART data.</summary>
public interface IStorageDeviceSource
{
    IReadOnlyList<StorageSnapshot> ReadDevices();
}

/// <summary>
/// Keeps the last disk reading for MaximumAge, since SMART is slow to read and changes slowly;
/// a failed reading keeps the previous devices and names the error.
/// </summary>
public sealed class StorageInventoryService(IStorageDeviceSource source, TimeSpan? maximumAge = null)
{
    private readonly object _sync = new();
    private StorageInventory? _last;

    public TimeSpan MaximumAge { get; } = maximumAge ?? TimeSpan.FromSeconds(30);

    public StorageInventory Read()
    {
        lock (_sync)
        {
            if (_last is not null && DateTime.UtcNow - _last.Timestamp < MaximumAge) return _last;
            try
            {
                _last = new StorageInventory { Devices = source.ReadDevices() };
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                _last = new StorageInventory { Devices = _last?.Devices ?? [], Error = exception.Message };
            }

            return _last;
        }
    }
}
