namespace Molds.Core.Gaming;

/// <summary>
/// Safety switch shared by explicit capability probes and game-session decorators.
/// Probes must leave this false; session code may set it only after saving loss-safe recovery
/// authority for an already accepted timer request.
/// </summary>
public interface IGameModeTimerRequestSwitch
{
    /// <summary>
    /// Defaults to false; probes must never set it, as the summary requires.
    /// </summary>
    bool SkipTimerRequest { get; set; }
}
