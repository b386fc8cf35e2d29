using System.Runtime.Versioning;
using Microsoft.Win32;
using Molds.Core.Recovery;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Each entry pairs a boot element with its value and a grouping category for reporting.
/// </summary>
public sealed record BootConfigurationSetting(string Element, string Value, string Category);

/// <summary>
/// ExplicitValues lists only the registry values actually present, alongside the summarized policy.
/// </summary>
public sealed record GpuTimeoutDetectionProfile(
    string ProbeStatus,
    string DetectionAndRecoveryPolicy,
    IReadOnlyList<RegistryValueProfile> ExplicitValues);
