namespace Molds.Contracts.Presentation;

/// <summary>
/// Card state; the readable form goes in the card's StateLabel.
/// </summary>
public enum TweakCardState
{
    Available,
    Applied,
    NotApplied,
    RequiresRestart,
    ManagedExternally,
    Unsupported,
    PolicyUnavailable,
    Blocked,
    Failed
}
