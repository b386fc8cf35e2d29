namespace Molds.Contracts.Presentation;

/// <summary>
/// Presentation result for an OBS configuration review.
/// It is display-only and cannot authorize native mutation.
/// </summary>
public sealed record ObsConfigurationReviewContract(
    ObsConfigurationReviewStatus Status,
    ObsConfigurationSelection Selection,
    bool IncludesLocaleRequirements,
    DateTimeOffset StartedUtc,
    DateTimeOffset CompletedUtc,
    string Summary,
    string Detail,
    string ConsumerSummary,
    string LocaleSummary)
{
    /// <summary>
    /// Shown to the user as the review's scope; it states that nothing is modified.
    /// </summary>
    public const string Scope = "Read-only configuration review. No settings or files are changed.";

    /// <summary>
    /// Fixed false regardless of status, so no review result can ever enable applying changes.
    /// </summary>
    public bool CanApply => false;

    public bool NativeQualified => false;

    public bool RuntimeLaunchModeVerified => false;
}
