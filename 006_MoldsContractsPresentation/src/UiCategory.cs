namespace Molds.Contracts.Presentation;

/// <summary>
/// Settings card category shown in the interface; carried on every card as a required value.
/// </summary>
public enum UiCategory
{
    Performance,
    VisualQuality,
    InputAccuracy,
    BackgroundActivity,
    Maintenance,
    StartupBehavior
}
