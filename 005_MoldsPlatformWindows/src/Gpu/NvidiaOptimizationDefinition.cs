/*
 * Describes one NVIDIA optimization as display fields, a classification, a risk and registry
 * mutations. It derives from these whether the optimization can be applied, whether it needs
 * confirmation, and whether it is an experiment held back by its block reason.
 */
namespace Molds.Platform.Windows.Gpu;
// Human-readable facts only. No driver action, shell work, privilege escalation, or side effects.
public sealed record NvidiaOptimizationDefinition(
    string Id,
    string Title,
    string Description,
    string IconGlyph,
    GpuOptimizationClassification Classification,
    GpuOptimizationRisk Risk,
    string ScopeLabel,
    string RestartLabel,
    string EvidenceLabel,
    string? Warning,
    GpuOptimizationActionKind ActionKind,
    IReadOnlyList<NvidiaRegistryMutation> Mutations)
{
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);
    public bool IsRegistryToggle => ActionKind == GpuOptimizationActionKind.RegistryToggle;
    public string ApplyBlockReason { get; init; } = string.Empty;
    /// <summary>
    /// Apply can be requested only for a registry toggle whose ApplyBlockReason is null, empty or
    /// whitespace. Setting any reason blocks it.
    /// </summary>
    public bool CanRequestApply => IsRegistryToggle && string.IsNullOrWhiteSpace(ApplyBlockReason);
    /// <summary>True once the exact setting has a driver-controlled standard restore.</summary>
    public bool SupportsDefaultReset { get; init; }
    /// <summary>
    /// An ExperimentalLab registry toggle counts as gated only while it is blocked, so clearing
    /// ApplyBlockReason turns this false.
    /// </summary>
    public bool IsEvidenceGatedDriverExperiment =>
        IsRegistryToggle && Classification == GpuOptimizationClassification.ExperimentalLab && !CanRequestApply;
    public bool IsCriticalWarning => Classification == GpuOptimizationClassification.CriticalWarning;
    public bool RequiresExplicitConfirmation =>
        IsRegistryToggle && (Risk == GpuOptimizationRisk.High || Risk == GpuOptimizationRisk.Critical);
}
