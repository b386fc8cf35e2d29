/*
 * Defines the contract for running and recovering game-mode process sessions, each with optional
 * progress reporting and an optional durable checkpoint callback. It also defines an exception
 * that carries the session when recovery made progress but its final checkpoint was not confirmed.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Gaming;
using System.IO;

namespace Molds.Application.Gaming;

public interface IGameModeProcessSessionRunner
{
    Task<GameModeProcessSession> RunAsync(GameModeProcessSession session,
        IProgress<GameModeProcessSessionProgress>? progress,
        CancellationToken cancellationToken);
    Task<GameModeProcessSession> RunAsync(GameModeProcessSession session,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        CancellationToken cancellationToken);
    Task<GameModeProcessSession> RecoverAsync(GameModeProcessSession session,
        IProgress<GameModeProcessSessionProgress>? progress,
        CancellationToken cancellationToken);
    Task<GameModeProcessSession> RecoverAsync(GameModeProcessSession session,
        IProgress<GameModeProcessSessionProgress>? progress,
        Func<GameModeProcessSessionProgress, ValueTask>? durableCheckpoint,
        CancellationToken cancellationToken);
    /// <summary>
    /// These default members report policies as unavailable and timer recovery as impossible unless
    /// an implementation overrides them.
    /// </summary>
    bool ProcessPoliciesAvailable => false;
    bool PowerPoliciesAvailable => false;
    bool CanRecoverTimerRequest(GameModeProcessSession session) => false;
}

/// <summary>
/// Derives from IOException. The session is validated before it is stored, so a session that fails
/// Validate makes the constructor throw instead of producing the exception.
/// </summary>
public sealed class GameModeRecoveryCheckpointException : IOException
{
    public GameModeProcessSession Session { get; }

    public GameModeRecoveryCheckpointException(
        GameModeProcessSession session, Exception innerException)
        : base("Recovery made partial progress, but its final checkpoint could not be confirmed. The journal remains open.",
            innerException)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        Session = session;
    }
}
