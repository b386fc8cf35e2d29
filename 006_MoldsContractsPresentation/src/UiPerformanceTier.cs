namespace Molds.Contracts.Presentation;

/// <summary>
/// Performance tier of a card; cards default to Performance.
/// </summary>
public enum UiPerformanceTier
{
    Recommended,
    Performance,
    Advanced
}
