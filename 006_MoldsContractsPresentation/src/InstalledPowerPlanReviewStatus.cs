namespace Molds.Contracts.Presentation;

/// <summary>
/// Stable session review status for assigning reviewed inventory as the Current Power Plan.
/// </summary>
public enum InstalledPowerPlanReviewStatus
{
    /// <summary>
    /// ReviewRequired is zero, so an unset status still asks for review.
    /// </summary>
    ReviewRequired = 0,
    AlreadyActive = 1,
    ActiveValuesEquivalent = 2,
    InstalledEquivalent = 3,
    ImportRequired = 4
}
