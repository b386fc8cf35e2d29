namespace Molds.Contracts.Presentation;

/// <summary>
/// Stable status for the OBS-owned standard configuration review.
/// </summary>
public enum ObsConfigurationReviewStatus
{
    /// <summary>
    /// SelectionRequired is zero, matching an Unselected choice by default.
    /// </summary>
    SelectionRequired = 0,
    Observed = 1,
    UnsupportedSelection = 2,
    Unavailable = 3
}
