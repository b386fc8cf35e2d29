namespace Molds.Core.Gaming;

/// <summary>
/// Progressive recovery proof for creating a one-use power duplicate.
/// This is orthogonal to setting-specific edit/read stages: either setting may have
/// verified uncertainty after the complete duplicate context became empirical.
/// </summary>
public enum GameModePowerCreationStage
{
    /// <summary>
    /// Persisted with explicit values; stage 2 needs both a returned duplicate and matching public
    /// content.
    /// </summary>
    DispatchArmed = 1,
    DuplicateReturnedAndPublicContentMatched = 2
}
