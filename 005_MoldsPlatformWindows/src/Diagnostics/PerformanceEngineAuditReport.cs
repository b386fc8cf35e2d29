/*
 * Immutable record of one performance-engine audit. It holds the overall status, capability
 * snapshots, selection conflicts, boot and security probe results, timer and audio-period data,
 * and whether Windows configuration was changed.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Molds.Core.Performance;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Diagnostics;
public sealed record PerformanceEngineAuditReport {
    /// <summary>
    /// An object initializer runs after this constructor, so it can still replace "Unavailable".
    /// </summary>
    public PerformanceEngineAuditReport() => TimerResolutionProbeStatus = "Unavailable";
    public required string Status { get; init; }
    public required IReadOnlyList<PerformanceCapabilitySnapshot> Capabilities { get; init; }
    public required IReadOnlyList<PerformanceSelectionConflict> ConflictGraph { get; init; }
    public required string BootProbeStatus { get; init; }
    public required string SecurityProbeStatus { get; init; }
    public string TimerResolutionProbeStatus { get; init; }
    public TimerResolutionCapabilities RuntimeTimerCapabilities { get; init; }
    public AudioEnginePeriodReport AudioEnginePeriods { get; init; }
    /// <summary>
    /// Reads false unless an initializer sets it.
    /// </summary>
    public bool WindowsConfigurationChangesMade { get; init; }
}
