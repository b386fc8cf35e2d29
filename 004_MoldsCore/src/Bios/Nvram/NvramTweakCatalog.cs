/*
 * Holds a fixed catalogue of firmware setup tweaks and the lookups over it. Each entry names the
 * setup question it edits through several alternative spellings, the option to select, the options
 * it replaces, whether it belongs to the safe preset, and an optional caution. `ClassifyVendor`
 * turns a processor vendor string into an `NvramProcessorVendor`, and `ForVendor` uses that value
 * to filter `All` by each entry's scope. `Find` resolves a single entry by its id. The catalogue
 * is built once as a static list and is only read afterwards, so the lookups share no mutable
 * state and need no call order.
 */
namespace Molds.Core.Bios.Nvram;

/// <summary>
/// Scope in which a setup-menu tweak applies. Universal (0) is the default, so an unset scope
/// applies to every vendor.
/// </summary>
public enum NvramTweakScope
{
    /// <summary>Applies to every mainboard (chipset, PCIe, USB and general power tweaks).</summary>
    Universal = 0,

    /// <summary>Intel processors only (C-state, EET and platform power-management tweaks).</summary>
    Intel = 1,

    /// <summary>AMD processors only (C-state, SoC/Uncore OC-mode and fabric tweaks).</summary>
    Amd = 2,
}

/// <summary>
/// NVRAM tweaks operate on setup questions the firmware exports as variables: each
/// variable is a list of answer options and the active one is stored as an index.
/// </summary>
public sealed record NvramTweakDefinition(
    string Id,
    NvramTweakScope Scope,
    string Category,
    string Name,
    string Effect,
    IReadOnlyList<string> SetupQuestionAliases,
    IReadOnlyList<string> TargetOptionAliases,
    IReadOnlyList<string> DefaultOptionAliases,
    bool InSafePreset,
    string? Caution = null);

/// <summary>
/// Catalogue of setup tweaks. Entries marked as safe make up the safe preset; the
/// remaining entries are opt-ins that raise idle power, weaken protections or stress memory.
/// </summary>
public static class NvramTweakCatalog
{
    /// <summary>
    /// Short factory that keeps each catalogue row on a few lines. The string arrays are passed
    /// straight into the record's `IReadOnlyList&lt;string&gt;` parameters, which arrays implement,
    /// so no list type is built. `safe` becomes `InSafePreset`, and `caution` defaults to null for
    /// tweaks that carry no warning. Example: the `univ_xhci_handoff` row passes no caution, so its
    /// `Caution` is null, while `univ_resizable_bar` passes one as its last argument.
    /// </summary>
    private static NvramTweakDefinition T(
        string id, NvramTweakScope scope, string category, string name, string effect,
        string[] questions, string[] target, string[] defaults, bool safe, string? caution = null) =>
        new(id, scope, category, name, effect, questions, target, defaults, safe, caution);

    /// <summary>
    /// Looks up a tweak by id, ignoring case, so `Find("INTEL_DISABLE_C1E")` returns the
    /// `intel_disable_c1e` entry. An id with no match returns null. A null id also returns null,
    /// because `string.Equals` with one null argument is false for every entry. `SingleOrDefault`
    /// rather than `FirstOrDefault` means two entries whose ids differ only in case would make this
    /// throw `InvalidOperationException` instead of silently picking one. Any new id added to `All`
    /// must therefore stay unique without regard to case.
    /// </summary>
    public static NvramTweakDefinition? Find(string id) =>
        All.SingleOrDefault(definition => string.Equals(definition.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps a processor vendor identifier, in the form of the CPUID vendor strings "GenuineIntel"
    /// and "AuthenticAMD", to a vendor value. Surrounding whitespace is trimmed first, so "
    /// GenuineIntel " maps to Intel. The match itself is exact and case-sensitive, so
    /// "genuineintel" maps to Unknown. A null input stays null through `?.`, falls to the discard
    /// arm, and also yields Unknown. Every string other than the two listed ones yields Unknown,
    /// which `ForVendor` then treats as universal tweaks only.
    /// </summary>
    public static NvramProcessorVendor ClassifyVendor(string? vendorIdentifier) =>
        vendorIdentifier?.Trim() switch
        {
            "GenuineIntel" => NvramProcessorVendor.Intel,
            "AuthenticAMD" => NvramProcessorVendor.Amd,
            _ => NvramProcessorVendor.Unknown,
        };

    /// <summary>
    /// Tweaks applicable to the given CPU vendor. Universal tweaks always apply; Intel and
    /// AMD specific ones only when the matching vendor is detected (an unknown vendor shows
    /// just the universal set rather than guessing).
    /// </summary>
    public static IReadOnlyList<NvramTweakDefinition> ForVendor(NvramProcessorVendor vendor)
    {
        // A fresh list is built on each call, so callers never receive `All` itself or a live
        // query over it.
        var result = new List<NvramTweakDefinition>();
        // Keeps the entries whose scope is Universal, plus those whose scope matches the detected
        // vendor. `Where` preserves catalogue order, so universal entries come first, then the
        // vendor's own entries, as they are laid out in `All`. Example: for Amd the result is the
        // 12 universal entries followed by the 8 AMD entries, 20 in all. For Unknown, only the 12
        // universal entries are returned. An `NvramTweakScope` value outside Universal, Intel and
        // Amd matches none of the three tests and is never returned.
        result.AddRange(All.Where(definition =>
            definition.Scope == NvramTweakScope.Universal ||
            (definition.Scope == NvramTweakScope.Intel && vendor == NvramProcessorVendor.Intel) ||
            (definition.Scope == NvramTweakScope.Amd && vendor == NvramProcessorVendor.Amd)));
        // Wraps the private list in a read-only view, so a caller cannot cast the result back to
        // `List<NvramTweakDefinition>` and add or remove entries.
        return result.AsReadOnly();
    }

    /// <summary>
    /// Every catalogued tweak. Each one finds its setup question by alias and selects the
    /// target option by alias; the default aliases name the options it replaces.
    /// </summary>
    public static IReadOnlyList<NvramTweakDefinition> All { get; } =
    [
        // --- Universal: platform and PCIe ---
        T("univ_legacy_io_low_latency", NvramTweakScope.Universal, "Chipset", "Legacy IO Low Latency",
            "Lets the chipset service legacy I/O with lower latency.",
            ["Legacy IO Low Latency"], ["Enabled", "Enable"], ["Disabled", "Disable", "Auto"], true),
        T("univ_pci_delay_opt", NvramTweakScope.Universal, "PCIe", "PCI Delay Optimization",
            "Shortens PCI transaction delay timers.",
            ["PCI Delay Optimization"], ["Enabled", "Enable"], ["Disabled", "Disable", "Auto"], true),
        T("univ_disable_pcie_aspm", NvramTweakScope.Universal, "PCIe", "Disable PCIe ASPM",
            "Keeps PCIe links (GPU, NVMe, chipset) out of low-power link states, removing wake-up delays.",
            ["ASPM", "ASPM Support", "Native ASPM", "PCI Express Native Power Management",
             "PCH ASPM Support", "DMI ASPM", "Peg0 ASPM", "PEG ASPM", "DMI Link ASPM Control",
             "DMI Gen3 ASPM", "PCIE ASPM Support", "PCH PCIE ASPM Support", "PCH ASPM"],
            ["Disabled", "Disable"], ["Auto", "Enabled", "L0sL1", "L1"], true,
            "Higher idle power use; Intel Arc GPUs need ASPM for low idle power."),
        T("univ_disable_l1_substates", NvramTweakScope.Universal, "PCIe", "Disable PCIe L1 Substates",
            "Stops PCIe devices from entering the deepest L1.1/L1.2 link sleep states.",
            ["L1 Substates", "PCIe L1 Substates", "L1 Sub-States"],
            ["Disabled", "Disable"], ["Auto", "L1.1 & L1.2", "L1.1", "Enabled"], true),
        T("univ_disable_clkreq", NvramTweakScope.Universal, "PCIe", "Disable PCIe clock power management",
            "Keeps PCIe reference clocks running instead of gating them when idle.",
            ["Clock Power Management", "Clock Power Management(CLKREQ#)", "Unused GPP Clocks Off",
             "Enable Clock Spread Spectrum"],
            ["Disabled", "Disable"], ["Enabled", "Enable", "Auto"], true),
        T("univ_above_4g_decoding", NvramTweakScope.Universal, "PCIe", "Above 4G Decoding",
            "Lets devices map memory above 4 GB; required for Resizable BAR.",
            ["Above 4G Decoding", "Above 4G MMIO BIOS assignment", "Above 4GB MMIO BIOS assignment", "Above 4GB Decoding"],
            ["Enabled", "Enable"], ["Disabled", "Disable"], true),
        T("univ_resizable_bar", NvramTweakScope.Universal, "PCIe", "Resizable BAR",
            "Lets the CPU address the whole GPU memory at once; most recent games benefit.",
            ["Re-Size BAR Support", "Resizable BAR", "Resizable BAR Support", "PCIE Resizable BAR Support"],
            ["Enabled", "Auto", "Enable"], ["Disabled", "Disable"], true,
            "Needs Above 4G Decoding and UEFI boot (CSM off)."),
        T("univ_ram_power_down", NvramTweakScope.Universal, "Memory", "Disable memory power-down",
            "Keeps DRAM out of power-down mode between accesses, avoiding exit latency.",
            ["Power Down Enable", "Power Down Mode", "DDR Power Down"],
            ["Disabled", "Disable"], ["Auto", "Enabled", "Enable"], false,
            "Slightly higher memory power use and temperature."),

        // --- Universal: USB ---
        T("univ_xhci_handoff", NvramTweakScope.Universal, "USB", "XHCI Hand-off",
            "Hands the USB 3 controller to Windows at boot instead of keeping firmware control.",
            ["XHCI Hand-off", "xHCI Hand-off"], ["Enabled", "Enable"], ["Disabled", "Disable"], true),
        T("univ_disable_legacy_usb", NvramTweakScope.Universal, "USB", "Disable Legacy USB Support",
            "Stops firmware USB keyboard/mouse emulation once Windows runs.",
            ["Legacy USB Support"], ["Disabled", "Disable"], ["Enabled", "Auto"], false,
            "A USB keyboard may not work in the firmware setup or boot menu; keep a PS/2 keyboard or Fast Boot off as a fallback."),

        // --- Universal: advanced ---
        T("univ_disable_ltr", NvramTweakScope.Universal, "PCIe", "Disable PCIe LTR",
            "Stops PCIe devices from reporting latency tolerance, so the platform does not enter deeper idle states based on it.",
            ["LTR", "Latency Tolerance Reporting"], ["Disabled", "Disable"], ["Enabled", "Enable", "Auto"], false,
            "Higher idle power; Modern Standby and battery life suffer."),
        T("univ_enable_ptm", NvramTweakScope.Universal, "PCIe", "Keep PCIe PTM on",
            "Keeps PCIe Precision Time Measurement on, the firmware default the reference capture keeps.",
            ["PTM", "Precision Time Measurement"], ["Enabled", "Enable"], ["Disabled", "Disable"], true),

        // --- Intel: CPU power and C-states ---
        T("intel_disable_cstates", NvramTweakScope.Intel, "CPU power", "Disable CPU C-states",
            "Keeps cores out of idle sleep states, removing wake-up latency.",
            ["CPU C-states", "CPU C-States", "C states", "C-States"],
            ["Disabled", "Disable"], ["Enabled", "Auto"], false,
            "Much higher idle power and temperature; laptops lose battery life."),
        T("intel_disable_c1e", NvramTweakScope.Intel, "CPU power", "Disable C1E",
            "Stops idle cores from dropping voltage and clock in the C1E state.",
            ["Enhanced C-states", "C1E", "Enhanced Halt State (C1E)"],
            ["Disabled", "Disable"], ["Enabled", "Auto"], true),
        T("intel_disable_eet", NvramTweakScope.Intel, "CPU power", "Disable Energy Efficient Turbo",
            "Stops the CPU from holding back turbo to save energy.",
            ["Energy Efficient Turbo"], ["Disabled", "Disable"], ["Enabled", "Auto"], true),
        T("intel_disable_eep", NvramTweakScope.Intel, "CPU power", "Disable Energy Efficient P-State",
            "Stops the CPU from lowering its P-state for energy efficiency when it is lightly loaded.",
            ["Energy Efficient P-State", "Energy Efficient P-state"],
            ["Disabled", "Disable"], ["Enabled", "Auto"], true),
        T("intel_disable_cstate_auto_demotion", NvramTweakScope.Intel, "CPU power", "Disable C-State Auto Demotion",
            "Stops the CPU from converting deep C-state requests into C1 on its own, so idle behaviour follows the C-state settings.",
            ["C-State Auto Demotion"], ["Disabled", "Disable"], ["C1", "Enabled", "Auto"], false,
            "Auto demotion can itself shorten wake-ups; change it together with the C-state settings."),
        T("intel_disable_cstate_undemotion", NvramTweakScope.Intel, "CPU power", "Disable C-State Un-demotion",
            "Stops the CPU from promoting demoted C-states back to deeper states.",
            ["C-State Un-demotion"], ["Disabled", "Disable"], ["C1", "Enabled", "Auto"], false),
        T("intel_disable_package_cstate_demotion", NvramTweakScope.Intel, "CPU power", "Disable Package C-State Demotion",
            "Stops the package from demoting deep package C-state requests on its own.",
            ["Package C-State Demotion"], ["Disabled", "Disable"], ["Enabled", "Auto"], false),
        T("intel_disable_package_cstate_undemotion", NvramTweakScope.Intel, "CPU power", "Disable Package C-State Un-demotion",
            "Stops the package from promoting demoted package C-states back to deeper states.",
            ["Package C-State Un-demotion"], ["Disabled", "Disable"], ["Enabled", "Auto"], false),
        T("intel_package_cstate_limit_c0c1", NvramTweakScope.Intel, "CPU power", "Limit package C-states to C0/C1",
            "Keeps the whole processor package out of deep package C-states, removing their exit latency.",
            ["Package C State Limit", "Package C-State Limit"],
            ["C0/C1"], ["Auto", "Cpu Default", "C10", "C8", "C6"], false,
            "Much higher idle power and temperature; laptops lose battery life and Modern Standby."),
        T("intel_disable_hwp_autonomous_per_core", NvramTweakScope.Intel, "CPU power", "Disable HWP autonomous per-core P-states",
            "Stops Speed Shift from choosing a separate autonomous P-state for each core.",
            ["HwP Autonomous Per Core P State"], ["Disabled", "Disable"], ["Enabled", "Auto"], false),
        T("intel_disable_hwp_epp_grouping", NvramTweakScope.Intel, "CPU power", "Disable HWP autonomous EPP grouping",
            "Stops Speed Shift from grouping cores by energy-performance preference.",
            ["HwP Autonomous EPP Grouping"], ["Disabled", "Disable"], ["Enabled", "Auto"], true),
        T("intel_disable_hwp_lock", NvramTweakScope.Intel, "CPU power", "Disable HWP lock",
            "Leaves the Speed Shift (HWP) configuration unlocked, so Windows power settings such as EPP can still change it.",
            ["HwP Lock"], ["Disabled", "Disable"], ["Enabled", "Auto"], false),
        T("intel_disable_pep_cpu", NvramTweakScope.Intel, "Modern Standby", "Disable CPU PEP constraint",
            "Removes the CPU from the Power Engine Plug-in constraints that drive it into low-power states.",
            ["PEP CPU"], ["Disabled", "Disable"], ["Enabled", "Enable"], false,
            "Modern Standby may no longer reach its lowest power state; battery drain in sleep can rise."),
        T("intel_disable_pep_graphics", NvramTweakScope.Intel, "Modern Standby", "Disable Graphics PEP constraint",
            "Removes the integrated graphics from the Power Engine Plug-in constraints.",
            ["PEP Graphics"], ["Disabled", "Disable"], ["Enabled", "Enable"], false,
            "Modern Standby may no longer reach its lowest power state; battery drain in sleep can rise."),
        T("intel_disable_pep_npu", NvramTweakScope.Intel, "Modern Standby", "Disable NPU PEP constraint",
            "Removes the NPU from the Power Engine Plug-in constraints.",
            ["PEP NPU"], ["Disabled", "Disable"], ["Enabled", "Enable"], false,
            "Modern Standby may no longer reach its lowest power state."),
        T("intel_disable_pep_vmd", NvramTweakScope.Intel, "Modern Standby", "Disable VMD PEP constraint",
            "Removes the Volume Management Device from the Power Engine Plug-in constraints.",
            ["PEP VMD"], ["Disabled", "Disable"], ["Enabled", "Enable"], false,
            "Modern Standby may no longer reach its lowest power state."),
        T("intel_pep_pcie_storage_no_constraint", NvramTweakScope.Intel, "Modern Standby", "No PEP constraint for PCIe storage",
            "Stops the Power Engine Plug-in from requiring PCIe storage to enter a low-power device state.",
            ["PEP PCIe Storage"], ["No Constraint"], ["D0/F1", "D3"], false,
            "The SSD may stay in a higher power state in sleep; battery drain can rise."),
        T("intel_disable_race_to_halt", NvramTweakScope.Intel, "CPU power", "Disable Race To Halt",
            "Stops the firmware from racing cores to idle after short bursts.",
            ["Race To Halt (RTH)", "Race To Halt"],
            ["Disabled", "Disable"], ["Enabled", "Auto"], true),
        T("intel_disable_rfi_spread_spectrum", NvramTweakScope.Intel, "Clocks", "Disable spread spectrum",
            "Keeps base and voltage-regulator clocks at a fixed frequency instead of modulating them.",
            ["RFI Spread Spectrum", "BCLK Spread Spectrum", "FIVR Spread Spectrum"],
            ["0%", "Disabled", "Disable"], ["1.5%", "Auto", "Enabled"], true),
        T("intel_disable_pch_cross_throttling", NvramTweakScope.Intel, "Chipset", "Disable PCH Cross Throttling",
            "Stops the chipset from throttling the CPU when the chipset itself is hot.",
            ["PCH Cross Throttling"], ["Disabled", "Disable"], ["Enabled", "Auto"], false,
            "Remove only with good chipset cooling."),
        T("intel_enable_hw_prefetchers", NvramTweakScope.Intel, "CPU", "Enable hardware prefetchers",
            "Makes sure the CPU's hardware and adjacent-line prefetchers are on.",
            ["Hardware Prefetcher", "Adjacent Cache Line Prefetch"], ["Enabled", "Enable"], ["Disabled", "Auto"], true),
        T("intel_disable_vtd", NvramTweakScope.Intel, "Virtualization", "Disable VT-d",
            "Turns off the I/O memory-management unit, removing DMA remapping overhead.",
            ["VT-d", "Intel(R) Virtualization Technology for Directed I/O"], ["Disabled", "Disable"], ["Enabled", "Enable"], false,
            "Device passthrough and Kernel DMA Protection can become unavailable; "
            + "VT-d is separate from CPU virtualization used by WSL2."),

        // --- AMD ---
        T("amd_disable_global_cstates", NvramTweakScope.Amd, "CPU power", "Disable Global C-state Control",
            "Keeps Ryzen cores and fabric out of deep idle states.",
            ["Global C-state Control"], ["Disabled", "Disable"], ["Auto", "Enabled"], false,
            "Higher idle power and temperature; can stop PBO from boosting as high."),
        T("amd_disable_df_cstates", NvramTweakScope.Amd, "Fabric", "Disable DF C-states",
            "Keeps the Infinity Fabric out of low-power states, removing fabric wake-up latency.",
            ["DF Cstates", "DF C-states"], ["Disabled", "Disable"], ["Auto", "Enabled"], true),
        T("amd_enable_soc_uncore_oc", NvramTweakScope.Amd, "Fabric", "Enable SoC/Uncore OC Mode",
            "Holds the SoC and fabric clocks at their maximum instead of scaling them down.",
            ["Soc/Uncore OC Mode", "SoC/Uncore OC Mode"], ["Enabled", "Enable"], ["Auto", "Disabled"], true),
        T("amd_disable_tsme", NvramTweakScope.Amd, "Memory", "Disable TSME",
            "Turns off transparent memory encryption, removing its small latency cost.",
            ["TSME", "SMEE", "Transparent SME"], ["Disabled", "Disable"], ["Auto", "Enabled"], false,
            "Memory contents are no longer encrypted against physical attacks."),
        T("amd_disable_data_scramble", NvramTweakScope.Amd, "Memory", "Disable data scrambling",
            "Turns off DRAM data scrambling.",
            ["Data Scramble", "Data Scrambling"], ["Disabled", "Disable"], ["Auto", "Enabled"], false,
            "Can reduce memory stability on some kits; test with a memory stress test."),
        T("amd_disable_pss_support", NvramTweakScope.Amd, "CPU power", "Disable PSS Support",
            "Hides ACPI P-state objects so Windows does not drive legacy P-states.",
            ["PSS Support"], ["Disabled", "Disable"], ["Auto", "Enabled"], false,
            "Windows power plans lose control of CPU clocks; idle clocks stay high."),
        T("amd_enable_stream_prefetchers", NvramTweakScope.Amd, "CPU", "Enable stream prefetchers",
            "Makes sure the L1 and L2 stream prefetchers are on.",
            ["L1 Stream HW Prefetcher", "L2 Stream HW Prefetcher"], ["Enabled", "Enable"], ["Auto", "Disabled"], true),
        T("amd_disable_iommu", NvramTweakScope.Amd, "Virtualization", "Disable IOMMU",
            "Turns off the I/O memory-management unit, removing DMA remapping overhead.",
            ["IOMMU"], ["Disabled", "Disable"], ["Auto", "Enabled"], false,
            "Breaks device passthrough and Kernel DMA Protection."),
    ];
}
