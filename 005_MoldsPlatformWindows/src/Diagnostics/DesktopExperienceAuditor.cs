/*
 * Immutable result records for a desktop-experience audit. Each item pairs a product decision,
 * classification and applicability with a text assessment. The report gathers items and startup
 * entries under a status string.
 */
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Diagnostics;

public sealed record DesktopExperienceItem
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required ProductDecision Decision { get; init; }

    public required TweakClassification Classification { get; init; }

    public required Applicability Applicability { get; init; }

    public required string Assessment { get; init; }

    public string? StateFingerprint { get; init; }

    public required bool RequiresRestart { get; init; }
}

public sealed record DesktopExperienceAuditReport
{
    public required string Status { get; init; }

    /// <summary>
    /// When not set in the initializer, this defaults to an empty array rather than null, and so
    /// does StartupEntries.
    /// </summary>
    public IReadOnlyList<DesktopExperienceItem> Items { get; init; } = Array.Empty<DesktopExperienceItem>();

    public IReadOnlyList<StartupEntryProfile> StartupEntries { get; init; } = Array.Empty<StartupEntryProfile>();

    /// <summary>
    /// Required, so every report must state whether Windows configuration was changed.
    /// </summary>
    public required bool WindowsConfigurationChangesMade { get; init; }
}
