namespace Molds.Contracts.Presentation;

/// <summary>
/// Stable shell-owned sections for the consolidated General area.
/// Navigation grouping within a product area; a card leaves it null when shown directly.
/// </summary>
public enum GeneralSection
{
    /// <summary>
    /// Core is zero and acts as the default section.
    /// </summary>
    Core = 0,
    Privacy = 1,
    QualityOfLife = 2,
    Apps = 3,
    PowerPlan = 4,
    Visual = 5,
    Interaction = 6,
    PointerAndMouse = 7,
    WindowsBehavior = 8,
    NetworkAndServices = 9
}
