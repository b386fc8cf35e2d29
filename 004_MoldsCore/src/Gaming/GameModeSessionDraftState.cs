namespace Molds.Core.Gaming;

/// <summary>
/// Coarse companion-model draft state. Stable semantic fields, such as selected goal,
/// personality, PID, and saved decisions, belong in the companion's localized presentation.
/// Core must not duplicate those display strings as canonical behavior.
/// </summary>
public enum GameModeSessionDraftState
{
    /// <summary>
    /// Invalidated drafts must be rebuilt before they are used.
    /// </summary>
    Ready,
    Invalidated
}
