/*
 * Immutable description of one application's optimization. Identity, display text, install and
 * process lists, evidence and per-level summaries are required and must be set in an object
 * initializer. Every target list defaults to empty, and the classification defaults to
 * experimental plus restart-required flags.
 */
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Apps;

internal sealed record ApplicationOptimizationDefinition
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public required string Description { get; init; }

    /// <summary>
    /// Defaults to experimental and needing an application restart; a definition overrides this
    /// only by setting it explicitly.
    /// </summary>
    public TweakClassification Classification { get; init; } =
        TweakClassification.Experimental |
        TweakClassification.RestartRequired;

    public required IReadOnlyList<string> InstallEvidencePaths { get; init; }

    public required IReadOnlyList<string> ProcessNames { get; init; }

    public bool CloseProcessTree { get; init; } = true;

    /// <summary>
    /// Optional target lists start empty, so a definition that leaves out a target kind exposes an
    /// empty list rather than null.
    /// </summary>
    public IReadOnlyList<ApplicationRegistryTarget> RegistryTargets { get; init; } = [];

    public IReadOnlyList<ApplicationRegistryTarget> HistoricalRegistryTargets { get; init; } = [];

    public IReadOnlyList<ApplicationServiceTarget> ServiceTargets { get; init; } = [];

    public IReadOnlyList<ApplicationTaskTarget> TaskTargets { get; init; } = [];

    public IReadOnlyList<ApplicationIniPreferenceTarget> IniTargets { get; init; } = [];

    public IReadOnlyList<ApplicationQuarantineTarget> QuarantineTargets { get; init; } = [];

    public required IReadOnlyList<string> Evidence { get; init; }

    /// <summary>
    /// The balanced, aggressive and maximum levels each have their own required summary, and only
    /// the maximum level also has a required warning.
    /// </summary>
    public required string BalancedSummary { get; init; }

    public required string AggressiveSummary { get; init; }

    public required string MaximumSummary { get; init; }

    public required string MaximumWarning { get; init; }
}
