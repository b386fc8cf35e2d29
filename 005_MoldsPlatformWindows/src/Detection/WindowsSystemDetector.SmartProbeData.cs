/*
 * Declares immutable, init-only records nested in WindowsSystemDetector, each grouping hardware
 * facts for one area: computer identity, processor topology, firmware, and single memory modules.
 * They hold no logic of their own. FirmwareInventory pairs a FirmwareProfile with a status string
 * and a Backend label, and its Unavailable factory builds the case with no profile.
 */
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using System.Buffers.Binary;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Molds.Platform.Windows.Detection;

public sealed partial class WindowsSystemDetector : ISystemDetector
{
    private sealed partial record SmartSystemProbeData
    {
    }

    private sealed record SmartComputerIdentityData
    {
        public string Manufacturer { get; init; }
        public string Model { get; init; }
        public string SystemFamily { get; init; }
        /// <summary>
        /// Defaults to an empty array, so it can be enumerated without a null check when an
        /// initializer leaves it unset.
        /// </summary>
        public IReadOnlyList<int> ChassisTypes { get; init; } = Array.Empty<int>();
        /// <summary>
        /// Three states: null is kept apart from an explicit false.
        /// </summary>
        public bool? PartOfDomain { get; init; }
    }

    private sealed record SmartProcessorTopologyData
    {
        public string Manufacturer { get; init; }
        public int? PhysicalCoreCount { get; init; }
        public int? LogicalProcessorCount { get; init; }
        public uint? MaximumClockMegahertz { get; init; }
        public uint? L2CacheKilobytes { get; init; }
        public uint? L3CacheKilobytes { get; init; }
    }

    private sealed record SmartFirmwareData
    {
        public string MotherboardManufacturer { get; init; }
        public string MotherboardProduct { get; init; }
        public string MotherboardVersion { get; init; }
        public string BiosManufacturer { get; init; }
        public string BiosVersion { get; init; }
        public string BiosReleaseDate { get; init; }
    }

    private sealed record SmartMemoryModuleData
    {
        public string DeviceLocator { get; init; }
        public string Manufacturer { get; init; }
        public string PartNumber { get; init; }
        /// <summary>
        /// Unlike the other numeric members this is not nullable, so an unset capacity reads as 0.
        /// </summary>
        public ulong CapacityBytes { get; init; }
        public uint? ConfiguredSpeedMegatransfers { get; init; }
        public uint? RatedSpeedMegatransfers { get; init; }
        public uint? SmbiosMemoryType { get; init; }
        public uint? FormFactor { get; init; }
    }

    // Null Firmware means this observation was unavailable; a non-null Firmware represents a usable snapshot.
    private sealed partial record FirmwareInventory(FirmwareProfile Firmware, string Status)
    {
        /// <summary>
        /// Backend is left unset here, so it stays null.
        /// </summary>
        public static FirmwareInventory Unavailable(string status) => new(null, status);
        public string Backend { get; init; }
    }
}
