using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Read-only summary of the DMA protection device enumeration policy.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed record DmaProtectionPolicyProfile(string ProbeStatus, uint? DeviceEnumerationPolicy);

/// <summary>
/// Read-only summary of Device Guard status from WMI Win32_DeviceGuard.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed record DeviceGuardProfile(
    string ProbeStatus,
    uint? VirtualizationBasedSecurityStatus,
    IReadOnlyList<uint>? AvailableSecurityProperties,
    IReadOnlyList<uint>? RequiredSecurityProperties,
    IReadOnlyList<uint>? SecurityServicesConfigured,
    IReadOnlyList<uint>? SecurityServicesRunning,
    uint? CodeIntegrityPolicyEnforcementStatus,
    uint? UsermodeCodeIntegrityPolicyEnforcementStatus);

/// <summary>
/// Read-only summary of TPM presence/readiness.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed record TpmProfile(
    string ProbeStatus,
    bool? Present,
    bool? Ready,
    bool? Enabled,
    bool? Activated,
    string? AutoProvisioning);

/// <summary>
/// Read-only projection of Delivery Optimization mode policy and dependency posture from the
/// DO policy registry hive.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed record DeliveryOptimizationPolicyProfile(
    string ProbeStatus,
    bool? KeyPresent,
    bool? ValuePresent,
    string? ValueKind,
    uint? ConfiguredMode,
    bool? PeerSharingRequested,
    bool DeprecatedOnWindows11,
    string ModeSummary,
    string? ReadError);
