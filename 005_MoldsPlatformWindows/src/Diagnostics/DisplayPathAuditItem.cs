/*
 * Immutable per-display row of an audit report, pairing the current resolution and refresh with
 * the highest fixed rate, HDR data and a mode assessment, all required except the nullable values.
 */
using Molds.Core.Display;

namespace Molds.Platform.Windows.Diagnostics;

public sealed record DisplayPathAuditItem
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required bool IsPrimary { get; init; }
    public required uint Width { get; init; }
    public required uint Height { get; init; }
    public required double CurrentRefreshHz { get; init; }
    /// <summary>
    /// Nullable, so an unreported physical rate stays null instead of zero.
    /// </summary>
    public double? PhysicalRefreshHz { get; init; }
    public required double HighestFixedRefreshAtCurrentResolutionHz { get; init; }
    public required bool DynamicRefreshRateActive { get; init; }
    /// <summary>
    /// Tri-state: null leaves HDR support unreported, which is distinct from false.
    /// </summary>
    public bool? HdrSupported { get; init; }
    public bool? HdrEnabled { get; init; }
    public required DisplayModeAssessment Assessment { get; init; }
}
