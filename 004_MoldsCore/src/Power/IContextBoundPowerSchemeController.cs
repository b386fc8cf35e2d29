namespace Molds.Core.Power;

/// <summary>
/// Read and atomic-activate the canonical primary system scheme under one caller-bound
/// observation context. Implementations must serialize interleaved sequences that mutate
/// process-global power state so production cannot accidentally reintroduce the earlier
/// non-nested contract. Adapter errors may still arise in larger external-write gaps.
/// </summary>
public interface IContextBoundPowerSchemeController : IActivePowerSchemeController
{
    /// <summary>
    /// Pass the context from ObserveSelection to ActivateSelection; a context that no longer
    /// matches must not activate a different scheme. The observation and the activation have to be
    /// serialized with other writers of global power state.
    /// </summary>
    PowerSchemeSelectionObservation ObserveSelection();
    void ActivateSelection(Guid schemeGuid, PowerSchemeSelectionContext expectedContext);
}
