/*
 * Declares the nested records that WindowsSystemDetector uses to pass inventory results for
 * identity, processor, firmware, memory, graphics, BitLocker, storage and network adapters. They
 * hold data only. The one factory, Unavailable, builds an empty result that carries just a status
 * text and the given graphics adapters.
 */
using System.Runtime.Versioning;
using System.Management;
using Microsoft.Win32;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Detection;

public sealed partial class WindowsSystemDetector : ISystemDetector
{
    private sealed partial record FirmwareInventory;

    private sealed record SmartSystemInventory(
        SmartComputerIdentityData? ComputerIdentity,
        SmartProcessorTopologyData? ProcessorTopology,
        FirmwareProfile? Firmware,
        IReadOnlyList<MemoryModuleProfile> MemoryModules,
        GraphicsAdapterInventory GraphicsAdapters,
        uint? BitLockerProtectionStatus,
        string Status)
    {
        /// <summary>
        /// Every optional part is null and the module list is empty, so only Status and
        /// graphicsAdapters carry data. Backend is not set here.
        /// </summary>
        public static SmartSystemInventory Unavailable(string status, GraphicsAdapterInventory graphicsAdapters) =>
            new(
                ComputerIdentity: null,
                ProcessorTopology: null,
                Firmware: null,
                MemoryModules: Array.Empty<MemoryModuleProfile>(),
                GraphicsAdapters: graphicsAdapters,
                BitLockerProtectionStatus: null,
                Status: status);

        /// <summary>
        /// Init-only and outside the primary constructor, so it stays null unless the creator sets
        /// it in an object initializer or a with expression.
        /// </summary>
        public string Backend { get; init; }
    }

    /// <summary>
    /// Holds disks and volumes without the Status and Backend that StorageInventory adds.
    /// </summary>
    private sealed record StorageProbeData
    {
        public IReadOnlyList<StorageDiskProfile> Disks { get; init; }

        public IReadOnlyList<StorageVolumeProfile> Volumes { get; init; }
    }

    private sealed record StorageInventory(
        IReadOnlyList<StorageDiskProfile> Disks,
        IReadOnlyList<StorageVolumeProfile> Volumes,
        string Status)
    {
        /// <summary>
        /// Like SmartSystemInventory.Backend, it stays null unless set in an initializer or a with
        /// expression.
        /// </summary>
        public string Backend { get; init; }
    }

    /// <summary>
    /// IsAmbiguous defaults to false and CharacteristicsKnown to true, so callers that pass only
    /// the six leading values get those two settings.
    /// </summary>
    internal sealed record NetworkRegistryData(
        string Name,
        string Vendor,
        string DriverVersion,
        bool IsPhysical,
        bool IsHidden,
        bool IsFilter,
        bool IsAmbiguous = false,
        bool CharacteristicsKnown = true);

    private sealed partial record ProcessorCoreClasses(
        int TotalCores,
        int? PerformanceCores,
        int? EfficiencyCores);
}
