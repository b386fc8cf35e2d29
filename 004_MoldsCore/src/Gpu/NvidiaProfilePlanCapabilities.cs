/*
 * Immutable record, compared by value, bundling the topology status, portability, battery, power,
 * disk-space and driver facts that go with a resolved NVIDIA profile plan.
 */
using System;

namespace Molds.Core.Gpu;

public sealed record NvidiaProfilePlanCapabilities(
    NvidiaProfileTopologyStatus TopologyStatus,
    bool? IsPortable,
    bool? HasBattery,
    bool? IsOnExternalPower,
    bool IsPortableClass,
    bool HasMultipleGpuVendorFamilies,
    bool RequiresExternalPower,
    bool HasKnownExternalPowerState,
    bool HasKnownSystemDiskFreeSpace,
    bool HasKnownNvidiaDriverVersion,
    long? FreeSystemDiskBytes,
    Version? NvidiaDriverVersion);
