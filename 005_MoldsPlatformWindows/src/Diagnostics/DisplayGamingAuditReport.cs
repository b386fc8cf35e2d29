/*
 * Immutable result of one audit run, combining per-display items, a gaming report, manual checks,
 * warnings and a required flag for whether configuration was changed.
 */
using Molds.Core.Display;

namespace Molds.Platform.Windows.Diagnostics;

public sealed record DisplayGamingAuditReport
{
    public required string Status { get; init; }
    /// <summary>
    /// Unset lists default to empty arrays, so they read as empty rather than null.
    /// </summary>
    public IReadOnlyList<DisplayPathAuditItem> Displays { get; init; } = Array.Empty<DisplayPathAuditItem>();
    public required GamingExperienceAuditReport Gaming { get; init; }
    public IReadOnlyList<string> ManualVerificationItems { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public required bool WindowsConfigurationChangesMade { get; init; }
}
