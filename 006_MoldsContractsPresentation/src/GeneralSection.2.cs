namespace Molds.Contracts.Presentation;

/// <summary>
/// Stable shell-owned sections for the consolidated General area.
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
    PowerPlan = 4
}
