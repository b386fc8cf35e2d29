namespace Molds.Contracts.Presentation;

/// <summary>
/// Navigation grouping within a product area; a card leaves it null when shown directly.
/// </summary>
public enum GeneralSection
{
    Visual,
    Interaction,
    PointerAndMouse,
    WindowsBehavior,
    NetworkAndServices
}
