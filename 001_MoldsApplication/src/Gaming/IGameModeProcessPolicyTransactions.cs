/*
 * Pairs applying a game mode policy to one process with restoring it from a backup reference to
 * the original state, using the same participant and system profile.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Application.Gaming;

/// <summary>
/// Applies and restores one process's game mode policy.
/// </summary>
public interface IGameModeProcessPolicyTransactions
{
    ValueTask<GameModeProcessPolicyApplyOutcome> ApplyAsync(
        ITweak participant, SystemProfile system, ExecutionOptions options, CancellationToken token);

    ValueTask<GameModeProcessPolicyRestoreOutcome> RestoreAsync(
        ITweak participant, SystemProfile system, BackupReference original, CancellationToken token);
}
