namespace Molds.Contracts.Presentation;

/// <summary>
/// Recommendation level of a card; cards default to Optional.
/// </summary>
public enum UiRecommendationLevel
{
    Recommended,
    Optional,
    Advanced,
    HighImpact,
    ManagedExternally
}
