namespace Molds.Contracts.Presentation;

/// <summary>
/// Risk level a card displays; a required value on every card.
/// </summary>
public enum UiRiskLevel
{
    Safe,
    Advanced,
    HighImpact,
    System
}
