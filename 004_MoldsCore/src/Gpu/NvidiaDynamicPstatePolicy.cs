/*
 * Identifies the optimization for forcing NVIDIA dynamic P-states off by id or alias, classifies a
 * display adapter's vendor from PCI hardware ids and text, and turns policy, telemetry and power
 * context into display labels. The records carry the policy targets, runtime telemetry and power
 * context that the labelling methods read. All helpers are stateless, so they can be called in any
 * order.
 */
namespace Molds.Core.Gpu;

public static class NvidiaDynamicPstatePolicySemantics
{
    public const string CanonicalOptimizationId = "force-p0-state";
    public const string MoldsAliasId = "molds.nvidia.force-p0";
    public const string RegistryValueName = "DisableDynamicPstate";
    public const int EnabledDword = 1;

    /// <summary>
    /// Matching is case-insensitive, so "FORCE-P0-STATE" or the alias in any casing both count; a
    /// null id gives false.
    /// </summary>
    public static bool IsDynamicPstatePolicyId(string id)
    {
        return CanonicalOptimizationId.Equals(id, StringComparison.OrdinalIgnoreCase) ||
               MoldsAliasId.Equals(id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the alias is mapped; any other id, including the canonical id in different casing,
    /// comes back unchanged.
    /// </summary>
    public static string ResolveCanonicalOptimizationId(string id)
    {
        return MoldsAliasId.Equals(id, StringComparison.OrdinalIgnoreCase) ? CanonicalOptimizationId : id;
    }

    public static NvidiaDynamicPstateVendorResolution ResolveVendorIdentity(
        string? provider,
        string? description,
        string? matchingDevice,
        string? adapterString)
    {
        // Null inputs become empty strings so every Contains check below can run without null
        // guards.
        var normalizedProvider = provider ?? string.Empty;
        var normalizedDescription = description ?? string.Empty;
        var normalizedMatchingDevice = matchingDevice ?? string.Empty;
        var normalizedAdapterString = adapterString ?? string.Empty;

        // The matching-device string is searched for "VEN_" plus the code, case-insensitively.
        var hasNvidiaPci = ContainsPciVendor(normalizedMatchingDevice, "10DE");
        var hasOtherVendorPci =
            ContainsPciVendor(normalizedMatchingDevice, "8086") ||
            ContainsPciVendor(normalizedMatchingDevice, "1002") ||
            ContainsPciVendor(normalizedMatchingDevice, "1022");

        var hasNvidiaText =
            normalizedProvider.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
            normalizedDescription.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
            normalizedAdapterString.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase);

        // PCI and text checks run in a fixed order, and the first match decides. A PCI id from one
        // of the three non-NVIDIA codes alongside NVIDIA text is Inconclusive, and so is text from
        // two vendors with no PCI id. If both the NVIDIA code and another code appear with no
        // NVIDIA text, the earlier hasNvidiaPci branch returns Nvidia. Example:
        // "PCI\VEN_10DE&DEV_..." with provider "NVIDIA" gives Nvidia.
        if (hasOtherVendorPci && hasNvidiaText)
        {
            return new NvidiaDynamicPstateVendorResolution(
                NvidiaDynamicPstateVendorResolutionKind.Inconclusive,
                "Conflicting PCI vendor and NVIDIA text identity");
        }

        if (hasNvidiaPci)
        {
            return new NvidiaDynamicPstateVendorResolution(
                NvidiaDynamicPstateVendorResolutionKind.Nvidia,
                "NVIDIA PCI vendor identity positively matched");
        }

        if (hasOtherVendorPci)
        {
            return new NvidiaDynamicPstateVendorResolution(
                NvidiaDynamicPstateVendorResolutionKind.KnownNonNvidia,
                "Explicit non-NVIDIA PCI vendor identity");
        }

        // Text is checked only when no PCI vendor code matched. Provider, description and adapter
        // string are joined with spaces so one search covers all three.
        var textIdentity = $"{normalizedProvider} {normalizedDescription} {normalizedAdapterString}";
        var hasKnownOtherVendor =
            textIdentity.Contains("Intel", StringComparison.OrdinalIgnoreCase) ||
            textIdentity.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ||
            textIdentity.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase) ||
            textIdentity.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
            textIdentity.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) ||
            textIdentity.Contains("Basic Display", StringComparison.OrdinalIgnoreCase);

        if (hasNvidiaText && hasKnownOtherVendor)
        {
            return new NvidiaDynamicPstateVendorResolution(
                NvidiaDynamicPstateVendorResolutionKind.Inconclusive,
                "Conflicting text vendor identity");
        }

        if (hasNvidiaText)
        {
            return new NvidiaDynamicPstateVendorResolution(
                NvidiaDynamicPstateVendorResolutionKind.Nvidia,
                "NVIDIA text identity positively matched");
        }

        if (hasKnownOtherVendor)
        {
            return new NvidiaDynamicPstateVendorResolution(
                NvidiaDynamicPstateVendorResolutionKind.KnownNonNvidia,
                "Known non-NVIDIA text identity");
        }

        // This is reached when no PCI code and no known vendor word appear, for example when all
        // four inputs are null.
        return new NvidiaDynamicPstateVendorResolution(
            NvidiaDynamicPstateVendorResolutionKind.Inconclusive,
            "Vendor identity is ambiguous");
    }

    /// <summary>
    /// Hive, key path and value name compare case-insensitively, and the desired DWORD must be
    /// equal. A blank or whitespace-only captured fingerprint then matches any current adapter. A
    /// captured "abc" matches a current "ABC" but not a current null.
    /// </summary>
    public static bool BackupEntryOwnsCurrentTarget(
        NvidiaDynamicPstateMutationTargetIdentity captured,
        NvidiaDynamicPstateMutationTargetIdentity current)
    {
        ArgumentNullException.ThrowIfNull(captured);
        ArgumentNullException.ThrowIfNull(current);

        if (!string.Equals(captured.Hive, current.Hive, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(captured.KeyPath, current.KeyPath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(captured.ValueName, current.ValueName, StringComparison.OrdinalIgnoreCase) ||
            captured.DesiredDword != current.DesiredDword)
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(captured.AdapterFingerprint)
            || string.Equals(captured.AdapterFingerprint, current.AdapterFingerprint, StringComparison.OrdinalIgnoreCase);
    }

    public static string FormatPolicyLabel(bool isConfigured)
        => isConfigured ? "Policy configured" : "Policy not configured";

    public static string FormatRuntimeStateLabel(NvidiaDynamicPstateRuntimeTelemetry telemetry)
    {
        ArgumentNullException.ThrowIfNull(telemetry);

        // A null, negative, or 16-and-above P-state gives the unavailable label. For example, 8
        // gives "Runtime P8 observed".
        return telemetry.CurrentPstate switch
        {
            0 => "Runtime P0 observed",
            > 0 and < 16 => $"Runtime P{telemetry.CurrentPstate} observed",
            _ => "Runtime state unavailable"
        };
    }

    /// <summary>
    /// Unknown (null) battery or power values never require the override. Only a known battery
    /// together with known absence of external power does.
    /// </summary>
    public static bool RequiresBatteryOverride(NvidiaDynamicPstatePolicyContext context)
        => context.HasBattery == true && context.IsOnExternalPower == false;

    public static string FormatPowerContext(NvidiaDynamicPstatePolicyContext context)
    {
        // The checks run in order. With IsPortable true, IsOnExternalPower false and HasBattery
        // null, the first check fails and the result is "Portable power state unknown". Anything
        // not known to be portable, including all-null, is labelled desktop.
        if (context.HasBattery == true && context.IsOnExternalPower == false)
        {
            return "Battery power";
        }

        if (context.IsPortable == true && context.IsOnExternalPower == true)
        {
            return "Portable on AC power";
        }

        if (context.IsPortable == true)
        {
            return "Portable power state unknown";
        }

        return "Desktop or fixed-power context";
    }

    public static string FormatHybridContext(NvidiaDynamicPstatePolicyContext context)
    {
        return context.IsHybridGraphics ? "Hybrid graphics warning" : "Single-vendor graphics context";
    }

    private static bool ContainsPciVendor(string matchingDevice, string vendor)
    {
        return matchingDevice.Contains($"VEN_{vendor}", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Sensor readings are nullable so a missing reading stays null rather than 0. This matters for
/// CurrentPstate, where 0 means P0.
/// </summary>
public sealed record NvidiaDynamicPstateRuntimeTelemetry
{
    public NvidiaDynamicPstateTelemetryStatus Status { get; init; }
    public string Message { get; init; } = "Runtime state unavailable";
    /// <summary>
    /// The runtime label reads this value. Null or any value outside 0 to 15 is shown as
    /// unavailable.
    /// </summary>
    public int? CurrentPstate { get; init; }
    public int? GraphicsClockKHz { get; init; }
    public int? MemoryClockKHz { get; init; }
    public int? ProcessorClockKHz { get; init; }
    public int? VideoClockKHz { get; init; }
    public int? GpuUtilizationPercent { get; init; }
    public int? TemperatureCelsius { get; init; }
}

public sealed record NvidiaDynamicPstatePolicyTarget
{
    public required string TargetPath { get; init; }
    /// <summary>
    /// Compared against the fingerprint captured in a backup entry when deciding whether that entry
    /// owns the current target.
    /// </summary>
    public required string AdapterFingerprint { get; init; }
    public required string DisplayName { get; init; }
    public string? DriverVersion { get; init; }
    public required string VendorStatus { get; init; }
}

/// <summary>
/// Portability, battery and external power are three-valued, where null means unknown. The power
/// label and the battery override treat unknown as not true.
/// </summary>
public sealed record NvidiaDynamicPstatePolicyContext
{
    public bool? IsPortable { get; init; }
    public bool? HasBattery { get; init; }
    public bool? IsOnExternalPower { get; init; }
    public bool IsHybridGraphics { get; init; }
}

/// <summary>
/// Defaults give a state with no targets, nothing configured and no telemetry, so an empty instance
/// can be shown directly.
/// </summary>
public sealed record NvidiaDynamicPstatePolicyState
{
    public IReadOnlyList<NvidiaDynamicPstatePolicyTarget> PolicyTargets { get; init; } = [];
    public bool IsPolicyConfigured { get; init; }
    public bool IsOwnedByMolds { get; init; }
    public NvidiaDynamicPstateRuntimeTelemetry RuntimeTelemetry { get; init; } = new();
    public NvidiaDynamicPstatePolicyContext Context { get; init; } = new();
    public string DriverIdentity { get; init; } = "Driver identity unavailable";
    public string TargetSummary { get; init; } = "No authoritative NVIDIA display-class target";
}
