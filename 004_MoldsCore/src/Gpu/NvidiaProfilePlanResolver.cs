/*
 * Turns a requested NVIDIA profile tier and the detected device evidence into either a selected
 * plan or a blocked result with a reason and detail text. Resolve runs its checks in a fixed
 * order, and the first failing check returns through Block. Topology classification uses only the
 * portable and battery facts, and a Laptop class adds battery and power-state warnings. Warnings
 * are flag bits that build up as Resolve proceeds. Blocked and successful results carry the same
 * capabilities snapshot, and DescribeWarnings turns the flag bits into fixed messages.
 */
namespace Molds.Core.Gpu;

/// <summary>
/// Derives device class only from capabilities. A GPU vendor family never selects Laptop by itself.
/// </summary>
public static class NvidiaProfilePlanResolver
{
    /// <summary>
    /// Smart is the recommended tier because, on a Laptop, it only adds power warnings, while
    /// Maximum blocks unless external power is confirmed.
    /// </summary>
    public static NvidiaProfileRequestedTier RecommendedTier =>
        NvidiaProfileRequestedTier.Smart;

    /// <summary>
    /// Checks run in this order: tier, GPU presence, disk value, topology, then laptop power rules.
    /// The first failure becomes a blocked result instead of an exception. Only null input and an
    /// unmatched tier and class pair throw.
    /// </summary>
    public static NvidiaProfilePlanResolution Resolve(
        NvidiaProfilePlanResolverInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Evidence warnings are gathered before any check so that blocked results still report
        // missing disk or driver data.
        var warnings = CreateEvidenceWarnings(input);

        // This catches a tier cast from an undefined integer, so it is blocked here before it
        // reaches the plan switch below.
        if (!Enum.IsDefined(input.RequestedTier))
        {
            return Block(
                input,
                NvidiaProfileDeviceClass.Unknown,
                NvidiaProfileTopologyStatus.Unknown,
                NvidiaProfilePlanBlockingReason.UnsupportedRequestedTier,
                "The requested NVIDIA profile tier is not supported.",
                warnings);
        }

        if (!input.HasNvidiaGpu)
        {
            return Block(
                input,
                NvidiaProfileDeviceClass.Unknown,
                NvidiaProfileTopologyStatus.Unknown,
                NvidiaProfilePlanBlockingReason.NvidiaGpuNotPresent,
                "No NVIDIA GPU was detected, so no NVIDIA profile plan can be selected.",
                warnings);
        }

        // The pattern matches only a non-null negative value. For example, -1 blocks, while null
        // passes and only adds SystemDiskFreeSpaceUnknown.
        if (input.FreeSystemDiskBytes is < 0)
        {
            return Block(
                input,
                NvidiaProfileDeviceClass.Unknown,
                NvidiaProfileTopologyStatus.Unknown,
                NvidiaProfilePlanBlockingReason.InvalidSystemDiskSpace,
                "The detected system-disk free-space value is invalid.",
                warnings);
        }

        var topology = ClassifyTopology(input);
        // A contradictory topology blocks with device class Unknown, and the classifier's own
        // detail text becomes the blocking detail.
        if (topology.Status == NvidiaProfileTopologyStatus.Contradictory)
        {
            return Block(
                input,
                NvidiaProfileDeviceClass.Unknown,
                topology.Status,
                NvidiaProfilePlanBlockingReason.DeviceTopologyContradictory,
                topology.Detail,
                warnings);
        }

        // Missing or inconclusive evidence also blocks, so Desktop is never assumed by default.
        if (topology.Status == NvidiaProfileTopologyStatus.Unknown)
        {
            return Block(
                input,
                NvidiaProfileDeviceClass.Unknown,
                topology.Status,
                NvidiaProfilePlanBlockingReason.DeviceTopologyUnknown,
                topology.Detail,
                warnings);
        }

        // Battery warnings apply to every Laptop result, whatever tier was requested, and they are
        // added before the power checks so that a later Block still carries them.
        if (IsPortableClass(topology.DeviceClass))
        {
            warnings |= CreatePortableWarnings(input);
        }

        // For Maximum on a Laptop, unknown power and battery power both block, and these blocked
        // results keep the Laptop class. Only a confirmed AC state goes on, with the impact
        // warning added.
        if (input.RequestedTier == NvidiaProfileRequestedTier.Maximum &&
            IsPortableClass(topology.DeviceClass))
        {
            if (input.IsOnExternalPower is null)
            {
                return Block(
                    input,
                    topology.DeviceClass,
                    topology.Status,
                    NvidiaProfilePlanBlockingReason.ExternalPowerStateUnknown,
                    "MAXIMUM Laptop requires a known external-power state and fails closed when power cannot be confirmed.",
                    warnings);
            }

            if (input.IsOnExternalPower == false)
            {
                return Block(
                    input,
                    topology.DeviceClass,
                    topology.Status,
                    NvidiaProfilePlanBlockingReason.ExternalPowerRequired,
                    "MAXIMUM Laptop is AC-only and cannot be selected while the device is running on battery.",
                    warnings);
            }

            warnings |= NvidiaProfilePlanWarning.MaximumLaptopPowerThermalBatteryImpact;
        }
        else if (input.RequestedTier == NvidiaProfileRequestedTier.Smart &&
                 IsPortableClass(topology.DeviceClass))
        {
            // Smart on a Laptop is never blocked by power state. Battery power or an unknown state
            // only adds a warning, and true adds nothing.
            warnings |= input.IsOnExternalPower switch
            {
                false => NvidiaProfilePlanWarning.SmartLaptopOnBattery,
                null => NvidiaProfilePlanWarning.SmartLaptopPowerStateUnknown,
                _ => NvidiaProfilePlanWarning.None
            };
        }

        // Only Exact or InferredPortable topology reaches this point, and both produce Desktop or
        // Laptop. The default arm therefore fires only for a tier and class pair that is not
        // listed here.
        var plan = (input.RequestedTier, topology.DeviceClass) switch
        {
            (NvidiaProfileRequestedTier.Smart, NvidiaProfileDeviceClass.Desktop) =>
                NvidiaProfilePlanId.SmartDesktop,
            (NvidiaProfileRequestedTier.Smart, NvidiaProfileDeviceClass.Laptop) =>
                NvidiaProfilePlanId.SmartLaptop,
            (NvidiaProfileRequestedTier.Maximum, NvidiaProfileDeviceClass.Desktop) =>
                NvidiaProfilePlanId.MaximumDesktop,
            (NvidiaProfileRequestedTier.Maximum, NvidiaProfileDeviceClass.Laptop) =>
                NvidiaProfilePlanId.MaximumLaptop,
            _ => throw new InvalidOperationException(
                "The NVIDIA profile topology was accepted without a matching plan identity.")
        };

        // A successful result has no blocking reason and an empty detail string, and it still
        // keeps every warning collected above.
        return new NvidiaProfilePlanResolution(
            input.RequestedTier,
            plan,
            topology.DeviceClass,
            IsEligible: true,
            IsBlocked: false,
            NvidiaProfilePlanBlockingReason.None,
            BlockingDetail: string.Empty,
            warnings,
            CreateCapabilities(input, topology.Status, topology.DeviceClass));

    }

    /// <summary>
    /// Messages come out in the order below, whatever the bit order. For example,
    /// SmartLaptopOnBattery combined with NvidiaDriverVersionUnknown gives two strings, battery
    /// first. Bits not listed here produce no text, and None returns an empty array.
    /// </summary>
    public static IReadOnlyList<string> DescribeWarnings(NvidiaProfilePlanWarning warnings)
    {
        if (warnings == NvidiaProfilePlanWarning.None)
        {
            return Array.Empty<string>();
        }

        var descriptions = new List<string>();
        AddWarning(
            descriptions,
            warnings,
            NvidiaProfilePlanWarning.MultipleGpuVendorFamiliesDetected,
            "Multiple GPU vendor families were detected. This does not prove the system is portable or permit a more aggressive plan; future mobile rules require separate positive topology evidence.");
        AddWarning(
            descriptions,
            warnings,
            NvidiaProfilePlanWarning.SmartLaptopOnBattery,
            "SMART Laptop remains eligible on battery, but power-saving behavior may reduce performance.");
        AddWarning(
            descriptions,
            warnings,
            NvidiaProfilePlanWarning.SmartLaptopPowerStateUnknown,
            "SMART Laptop remains eligible, but the external-power state is unknown.");
        AddWarning(
            descriptions,
            warnings,
            NvidiaProfilePlanWarning.MaximumLaptopPowerThermalBatteryImpact,
            "MAXIMUM Laptop can increase temperature, fan noise, power consumption and battery wear while connected to AC power.");
        AddWarning(
            descriptions,
            warnings,
            NvidiaProfilePlanWarning.PortableBatteryNotDetected,
            "The device is classified as portable, but no battery was detected.");
        AddWarning(
            descriptions,
            warnings,
            NvidiaProfilePlanWarning.PortableBatteryStateUnknown,
            "The device is classified as portable, but battery presence is unknown.");
        AddWarning(
            descriptions,
            warnings,
            NvidiaProfilePlanWarning.SystemDiskFreeSpaceUnknown,
            "System-disk free space is unknown; future shader-cache rules must remain capability-gated.");
        AddWarning(
            descriptions,
            warnings,
            NvidiaProfilePlanWarning.NvidiaDriverVersionUnknown,
            "The NVIDIA driver version is unknown; future version-dependent settings must remain capability-gated.");

        return descriptions;
    }

    /// <summary>
    /// Results by portable and battery facts: portable true gives Laptop Exact whatever the battery
    /// fact is; false with battery true is Contradictory; false with false is Desktop Exact; null
    /// with true is Laptop InferredPortable. The cases false with null, null with false, and null
    /// with null all give Unknown.
    /// </summary>
    private static TopologyResolution ClassifyTopology(
        NvidiaProfilePlanResolverInput input)
    {
        if (input.IsPortable == true)
        {
            return new TopologyResolution(
                NvidiaProfileDeviceClass.Laptop,
                NvidiaProfileTopologyStatus.Exact,
                string.Empty);
        }

        if (input.IsPortable == false && input.HasBattery == true)
        {
            return new TopologyResolution(
                NvidiaProfileDeviceClass.Unknown,
                NvidiaProfileTopologyStatus.Contradictory,
                "The topology is contradictory: the device is explicitly non-portable while positive battery evidence indicates a portable system.");
        }

        if (input.IsPortable == false && input.HasBattery == false)
        {
            return new TopologyResolution(
                NvidiaProfileDeviceClass.Desktop,
                NvidiaProfileTopologyStatus.Exact,
                string.Empty);
        }

        // No portable fact exists. A positive battery fact is acceptable only for this narrow Laptop
        // inference; explicit non-portable plus battery=false has returned Desktop above.
        if (input.IsPortable is null && input.HasBattery == true)
        {
            return new TopologyResolution(
                NvidiaProfileDeviceClass.Laptop,
                NvidiaProfileTopologyStatus.InferredPortable,
                string.Empty);
        }

        // Any other absent/inconclusive combination fails closed; no portable boolean
        // is treated as NON_PORTABLE.
        return new TopologyResolution(
            NvidiaProfileDeviceClass.Unknown,
            NvidiaProfileTopologyStatus.Unknown,
            "The device class cannot be resolved from the available portable and battery evidence; Desktop or Laptop must not be guessed.");
    }

    /// <summary>
    /// Carries the class, the status and the detail text. The detail is empty except when the
    /// status is Contradictory or Unknown.
    /// </summary>
    private sealed record TopologyResolution(
        NvidiaProfileDeviceClass DeviceClass,
        NvidiaProfileTopologyStatus Status,
        string Detail);

    /// <summary>
    /// These warnings depend only on raw input, not on topology, so every result returned after the
    /// null check gets them.
    /// </summary>
    private static NvidiaProfilePlanWarning CreateEvidenceWarnings(
        NvidiaProfilePlanResolverInput input)
    {
        var warnings = NvidiaProfilePlanWarning.None;
        if (input.HasMultipleGpuVendorFamilies)
        {
            warnings |= NvidiaProfilePlanWarning.MultipleGpuVendorFamiliesDetected;
        }

        if (input.FreeSystemDiskBytes is null)
        {
            warnings |= NvidiaProfilePlanWarning.SystemDiskFreeSpaceUnknown;
        }

        if (input.NvidiaDriverVersion is null)
        {
            warnings |= NvidiaProfilePlanWarning.NvidiaDriverVersionUnknown;
        }

        return warnings;
    }

    /// <summary>
    /// Battery true adds nothing, because that is the expected state for a portable device. False
    /// and null each map to their own warning.
    /// </summary>
    private static NvidiaProfilePlanWarning CreatePortableWarnings(
        NvidiaProfilePlanResolverInput input) =>
        input.HasBattery switch
        {
            false => NvidiaProfilePlanWarning.PortableBatteryNotDetected,
            null => NvidiaProfilePlanWarning.PortableBatteryStateUnknown,
            _ => NvidiaProfilePlanWarning.None
        };

    /// <summary>
    /// Blocked results never select a plan. They still echo the requested tier and include
    /// capabilities, so callers can see which evidence was present.
    /// </summary>
    private static NvidiaProfilePlanResolution Block(
        NvidiaProfilePlanResolverInput input,
        NvidiaProfileDeviceClass deviceClass,
        NvidiaProfileTopologyStatus topologyStatus,
        NvidiaProfilePlanBlockingReason reason,
        string detail,
        NvidiaProfilePlanWarning warnings) =>
        new(
            input.RequestedTier,
            SelectedPlanId: null,
            deviceClass,
            IsEligible: false,
            IsBlocked: true,
            reason,
            detail,
            warnings,
            CreateCapabilities(input, topologyStatus, deviceClass));

    /// <summary>
    /// Disk space counts as known only when it is non-null and non-negative, so -1 reports unknown
    /// even though the raw value is passed through. The Maximum-on-portable flag follows the
    /// requested tier and class even when the result is blocked, and it is false whenever the class
    /// is Unknown.
    /// </summary>
    private static NvidiaProfilePlanCapabilities CreateCapabilities(
        NvidiaProfilePlanResolverInput input,
        NvidiaProfileTopologyStatus topologyStatus,
        NvidiaProfileDeviceClass deviceClass) =>
        new(
            topologyStatus,
            input.IsPortable,
            input.HasBattery,
            input.IsOnExternalPower,
            IsPortableClass(deviceClass),
            input.HasMultipleGpuVendorFamilies,
            NvidiaProfileRequestedTier.Maximum == input.RequestedTier &&
                IsPortableClass(deviceClass),
            input.IsOnExternalPower.HasValue,
            input.FreeSystemDiskBytes.HasValue && input.FreeSystemDiskBytes.Value >= 0,
            input.NvidiaDriverVersion is not null,
            input.FreeSystemDiskBytes,
            input.NvidiaDriverVersion);

    /// <summary>
    /// Only Laptop counts as portable, so Unknown never triggers the portable warnings or the power
    /// rules.
    /// </summary>
    private static bool IsPortableClass(
        NvidiaProfileDeviceClass deviceClass) =>
        NvidiaProfileDeviceClass.Laptop == deviceClass;

    private static void AddWarning(
        ICollection<string> messages,
        NvidiaProfilePlanWarning warnings,
        NvidiaProfilePlanWarning warning,
        string message)
    {
        // The flag is reported only when all of its bits are set in the combined warnings.
        if ((warnings & warning) == warning)
        {
            messages.Add(message);
        }
    }
}
