namespace Molds.Core.Gaming;

/// <summary>
/// Evidence grade only. This enum deliberately contains no "trusted" decision state.
/// </summary>
public enum GameExecutableSignatureState
{
    /// <summary>
    /// Verified is the strongest grade here; it grades evidence and grants no trust by itself.
    /// </summary>
    Unknown,
    NotPresent,
    PresentUnverified,
    Verified,
    Invalid
}
