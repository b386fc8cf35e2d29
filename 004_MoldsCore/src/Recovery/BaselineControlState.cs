namespace Molds.Core.Recovery;

/// <summary>
/// Classification of how an observed Windows setting compares with the supervised
/// baseline. Unknown covers unreadable or unattributable state so the engine never
/// guesses from the absence of data.
/// </summary>
public enum BaselineControlState
{
    /// <summary>
    /// Unknown covers unreadable state and never leads to a restore guess.
    /// </summary>
    OsManaged,
    ExplicitDefault,
    Customized,
    Weakened,
    Unknown,
    Healthy,
    Degraded,
    /// <summary>An explicit override remains although it does not request a weakened state.</summary>
    OverrideRemains
}
