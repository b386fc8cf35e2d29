namespace Molds.Contracts.Presentation;

/// <summary>
/// Point-in-time comparison for the selected installed plan. Runtime activation and import
/// stay unavailable until native recovery work can be qualified.
/// </summary>
public sealed record InstalledPowerPlanReviewContract(
    InstalledPowerPlanReviewStatus Status,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    string Summary,
    string Detail)
{
    /// <summary>
    /// Describes the limits of the comparison for display and does not depend on Status.
    /// </summary>
    public const string Scope =
        "Read-only comparison of explicit source values. Other settings and later " +
        "changes are not covered. Activation and import remain unavailable until " +
        "native recovery is qualified.";

    /// <summary>
    /// Fixed at false whatever the Status, so no review result enables applying a plan.
    /// </summary>
    public bool CanApply => false;
}
