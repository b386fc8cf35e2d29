/*
 * Turns a tweak id into the title and text shown before a hidden BIOS setting is changed. Find
 * removes the "bios.nvram." prefix when present, then looks the id up in NvramTweakCatalog. For
 * builds the warning from three parts: the definition's own Effect, a risk sentence chosen by id,
 * and a shared recovery note. It also picks one of three titles from the id or the category.
 */
namespace Molds.Core.Bios.Nvram;

/// <summary>User-facing warning attached to an editable BIOS control or confirmation before a class.</summary>
public sealed record NvramSettingWarning(string Title, string Text);

public static class NvramWarningDefinitions
{
    public const string BackupNotice = "Before the first write, MOLDS saves and verifies a full binary backup "
        + "of each affected UEFI variable, including its attributes. Changes require a restart; no restart "
        + "happens automatically. A variable backup is not a complete firmware recovery image.";
    public const string ScriptBackupNotice = "Before the first import, MOLDS saves and verifies each complete original "
        + "setup-question block and any readable setup-variable buffers and attributes. Restore covers the selected "
        + "question choices, not a complete firmware image or undocumented callback effects. Changes require a "
        + "restart; no restart happens automatically.";

    /// <summary>
    /// The check is ordinal and case-sensitive. Registration ids built in NvramVariableTweak's
    /// constructor carry this prefix. A raw catalog id does not.
    /// </summary>
    public static bool RequiresRiskConfirmation(string id) => id.StartsWith("bios.nvram.", StringComparison.Ordinal);

    /// <summary>Resolves a raw item or the MOLDS registration id accepted by the warning command.</summary>
    public static NvramSettingWarning? Find(string id)
    {
        // For example, "bios.nvram.univ_ram_power_down" is looked up as "univ_ram_power_down",
        // while a raw id is passed on unchanged. When the catalog has no entry, Find returns null
        // instead of a warning.
        var definition = NvramTweakCatalog.Find(RequiresRiskConfirmation(id)
            ? id["bios.nvram.".Length..] : id);
        return definition is null ? null : For(definition);
    }

    /// <summary>
    /// For appends this note to the end of every warning text it builds.
    /// </summary>
    private const string RecoveryNote = "An incompatible value can prevent startup after a restart; a motherboard-specific BIOS "
        + "reset or service may be needed, and a variable backup is not a complete firmware recovery image.";

    public static NvramSettingWarning For(NvramTweakDefinition definition)
    {
        // Known ids get a fixed risk sentence. Any other id falls back to its Caution with all
        // trailing periods trimmed and exactly one added back, so "May hang.." becomes "May
        // hang.". A null or empty Caution gives the generic hidden-setting sentence.
        var effect = definition.Id switch
        {
            "univ_disable_pcie_aspm" =>
                "Keeping PCIe links awake can raise idle power and temperature, reduce laptop battery life and affect platform sleep behavior.",
            "univ_disable_l1_substates" =>
                "Preventing deep PCIe link idle can increase idle power and reduce laptop battery life; sleep behavior depends on the platform.",
            "univ_disable_ltr" =>
                "Changing latency-tolerance reporting can increase idle power and affect platform low-power states and laptop battery life.",
            "univ_ram_power_down" =>
                "Keeping DRAM awake can increase memory power use and temperature and reduce laptop battery life.",
            "intel_disable_cstates" or "intel_disable_c1e" or "intel_package_cstate_limit_c0c1" =>
                "Restricting processor idle states can raise idle power and temperature, shorten battery life and prevent the deepest Modern Standby states.",
            "intel_disable_cstate_auto_demotion" =>
                "Idle power and wake latency depend on the other C-state settings; disabling demotion is not a universal latency improvement.",
            "intel_disable_pep_cpu" or "intel_disable_pep_npu" or "intel_disable_pep_vmd" or "intel_disable_pep_graphics"
                or "intel_pep_pcie_storage_no_constraint" =>
                "Changing device low-power constraints can affect Modern Standby and sleep or resume behavior and increase battery drain during sleep.",
            "intel_disable_pch_cross_throttling" =>
                "Removing chipset thermal coordination can increase platform temperature or instability when cooling is insufficient.",
            "intel_disable_vtd" =>
                "Device passthrough and Kernel DMA Protection can become unavailable; VT-d is separate from the CPU virtualization used by WSL2.",
            "univ_resizable_bar" => "This requires compatible platform firmware, a GPU and its driver, Above 4G Decoding and UEFI boot; device compatibility and game performance vary.",
            "univ_disable_legacy_usb" => "A USB keyboard or mouse may stop working before Windows starts, including in firmware setup and boot menus.",
            _ => definition.Caution is { Length: > 0 } caution
                ? caution.TrimEnd('.') + "."
                : "This changes a hidden firmware setting, requires a restart and has not been verified for its effective hardware behavior.",
        };
        // A setting is thermal if it belongs to either category or matches one of these five ids.
        var thermal = definition.Category is "CPU power" or "Modern Standby"
            || definition.Id is "univ_disable_pcie_aspm" or "univ_disable_l1_substates" or "univ_disable_ltr"
                or "univ_ram_power_down" or "intel_disable_pch_cross_throttling";
        // The id "amd_disable_iommu" is given the boot title here, but its risk sentence comes
        // from the fallback branch above.
        var boot = definition.Id is "intel_disable_vtd" or "univ_resizable_bar" or "univ_disable_legacy_usb"
            or "amd_disable_iommu";
        // Boot is tested first, so it wins over thermal. For example, a boot id whose category is
        // "CPU power" still gets the boot and hardware title.
        var title = boot ? "Boot & hardware compatibility warning"
            : thermal ? "Thermal & idle power warning" : "Hidden BIOS setting warning";
        // The three parts are joined by single spaces. An empty Effect therefore leaves a leading
        // space.
        return new NvramSettingWarning(title, $"{definition.Effect} {effect} {RecoveryNote}");
    }
}
