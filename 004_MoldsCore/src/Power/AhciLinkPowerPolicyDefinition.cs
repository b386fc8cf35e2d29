/*
 * Holds the fixed identifiers and the AC target value for one disk power setting, and judges from
 * a system profile whether the setting applies. NoSataReason returns null when it may apply and a
 * readable reason when it does not. NativePendingReason is a fixed explanation that nothing will
 * be changed.
 */
using Molds.Core.Domain;

namespace Molds.Core.Power;

/// <summary>Fixed AC-only AHCI Link Power Management policy.</summary>
public static class AhciLinkPowerPolicyDefinition
{
    public const string Id = "storage.disable-ahci-link-power-management-ac";

    public static Guid DiskSubgroup { get; } = new("0012ee47-9041-4b5d-9b77-535fba8b1442");
    public static Guid Setting { get; } = new("0b2d69d7-a2a1-449c-9680-f91c70521c60");
    public const uint AcValue = 0; // Value 0, Off.
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows-hardware/customize/power-settings/disk-settings-link-power-management-mode---hipm-dipm";
    public const string SubgroupEvidenceUrl = "https://learn.microsoft.com/en-us/windows-hardware/customize/power-settings/disk-settings";

    public static string? NoSataReason(SystemProfile system)
    {
        // Null means no objection. An empty disk list also yields null, and ATA and RAID bus types
        // are accepted alongside SATA, all compared case-insensitively.
        if (system.StorageDisks.Count <= 0 ||
            system.StorageDisks.Any(disk =>
                disk.BusType?.Equals("SATA", StringComparison.OrdinalIgnoreCase) == true ||
                disk.BusType?.Equals("ATA", StringComparison.OrdinalIgnoreCase) == true ||
                disk.BusType?.Equals("RAID", StringComparison.OrdinalIgnoreCase) == true))
            return null;

        // Bus types are listed once each regardless of case, so disks reporting "NVMe" and "nvme"
        // appear as one entry. A null BusType shows up as an empty item in the list.
        return "No SATA disk is reported (" + string.Join(", ", system.StorageDisks.Select(disk => disk.BusType).Distinct(StringComparer.OrdinalIgnoreCase)) + "); the AHCI link power setting affects only SATA links.";
    }

    public const string NativePendingReason = "AHCI AC policy needs a qualified native setting/context transport," +
        "storage consumer and exact recovery. No plan or device will be changed.";
}
