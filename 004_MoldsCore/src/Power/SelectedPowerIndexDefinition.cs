/*
 * Immutable record describing one power setting by subgroup and setting GUIDs with an AC value,
 * and deriving scope, context-domain and pending-reason strings from its Id and Name.
 */
namespace Molds.Core.Power;

public sealed record SelectedPowerIndexDefinition(
    string Id,
    string Name,
    string Description,
    Guid Subgroup,
    Guid Setting,
    uint AcValue,
    string Label,
    string KnownState,
    string WarningTitle,
    string Warning,
    string EvidenceUrl)
{
    public Func<Domain.SystemProfile, string?>? Eligibility { get; init; }
    public bool IsWindowsDefaultReset { get; init; }
    /// <summary>
    /// Dots in Id become hyphens, so Id "a.b" yields "selected-plan-a-b-v1", or
    /// "selected-plan-a-b-default-reset-v1" when IsWindowsDefaultReset is set.
    /// </summary>
    public string Scope => "selected-plan-" + Id.Replace('.', '-') + (IsWindowsDefaultReset ? "-default-reset-v1" : "-v1");
    public string ContextDomain => Id.Replace('.', '-') + "-acquired-resource-context-v1";
    public string NativePendingReason => Name + " requires the qualified selected AC power-index transport. No plan will be changed.";
}
