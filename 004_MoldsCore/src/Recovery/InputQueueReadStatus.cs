namespace Molds.Core.Recovery;

/// <summary>
/// Separates the observed absent-value case from unreadable or invalid evidence.
/// </summary>
public enum InputQueueReadStatus
{
    /// <summary>
    /// Absent is a valid reading that the value does not exist, unlike Unknown, Invalid and
    /// Unavailable.
    /// </summary>
    Unknown,
    Absent,
    Acquired,
    Invalid,
    Unavailable
}
