namespace Molds.Core.Domain;

/// <summary>
/// Immutable snapshot whose required members must all be set in an object initializer; record
/// equality compares the list and dictionary members by reference, not by content.
/// </summary>
public sealed record SystemProfile
{
    public required string OperatingSystem { get; init; }

    public required Version OperatingSystemVersion { get; init; }

    public required string Architecture { get; init; }

    public required bool IsElevated { get; init; }

    public required string CpuName { get; init; }

    public required int LogicalProcessorCount { get; init; }

    public required ulong PhysicalMemoryBytes { get; init; }

    /// <summary>
    /// Collection members default to empty arrays when not set, so readers can enumerate them
    /// without a null check.
    /// </summary>
    public IReadOnlyList<HardwareDevice> GraphicsAdapters { get; init; } = Array.Empty<HardwareDevice>();

    public IReadOnlyList<NetworkAdapterProfile> NetworkAdapters { get; init; } = Array.Empty<NetworkAdapterProfile>();

    public IReadOnlyList<StorageDiskProfile> StorageDisks { get; init; } = Array.Empty<StorageDiskProfile>();

    public IReadOnlyList<StorageVolumeProfile> StorageVolumes { get; init; } = Array.Empty<StorageVolumeProfile>();

    /// <summary>
    /// The default dictionary matches keys ignoring case; a dictionary assigned by the caller keeps
    /// its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> Capabilities { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These nested profiles stay null when not set.
    /// </summary>
    public ComputerIdentityProfile? ComputerIdentity { get; init; }

    public ProcessorTopologyProfile? ProcessorTopology { get; init; }

    public FirmwareProfile? Firmware { get; init; }

    public PowerSourceProfile? PowerSource { get; init; }

    public IReadOnlyList<MemoryModuleProfile> MemoryModules { get; init; } = Array.Empty<MemoryModuleProfile>();

    public IReadOnlyList<InputDeviceProfile> InputDevices { get; init; } = Array.Empty<InputDeviceProfile>();
}

public sealed record InputDeviceProfile(string Kind, string Name, string Connection);

/// <summary>
/// The four positional values come through the constructor; the other details are optional
/// init-only values that stay null unless given.
/// </summary>
public sealed record HardwareDevice(string Id, string Name, string? Vendor, string? DriverVersion)
{
    public string? DeviceInstanceId { get; init; }

    public string? HardwareId { get; init; }

    public string? DriverDate { get; init; }

    public string? DriverInf { get; init; }

    public string? DriverSection { get; init; }

    public string? VideoProcessor { get; init; }

    public string? InstalledDisplayDrivers { get; init; }

    public string? Status { get; init; }

    /// <summary>
    /// Null when not set, which stays distinct from a reported zero.
    /// </summary>
    public ulong? AdapterMemoryBytes { get; init; }
}
