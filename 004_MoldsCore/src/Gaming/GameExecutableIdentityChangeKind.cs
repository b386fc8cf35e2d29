namespace Molds.Core.Gaming;

/// <summary>
/// Read-only classification of an executable-identity change.
/// No variant authorizes matching, trust, repair, or mutation.
/// </summary>
public enum GameExecutableIdentityChangeKind
{
    /// <summary>
    /// Every member is classification only; even Unchanged must not be taken as grounds for
    /// trusting or matching the executable.
    /// </summary>
    Unchanged,
    LikelyGameUpdate,
    ReviewRequired,
    SecurityReviewRequired,
    ExecutableMissing
}
