/*
 * Splits power policy work into three pairs of apply and restore calls, one pair each for
 * creating, editing and selecting. Each call takes a tweak participant and a system profile, and
 * each restore also takes a backup reference to the original state. A combined interface joins all
 * three and adds a check that confirms a restore report.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Application.Gaming;

public interface IGameModePowerSelectionTransactions
{
    ValueTask<GameModeProcessPolicyApplyOutcome> ApplySelectionAsync(
        ITweak participant, SystemProfile system, ExecutionOptions options, CancellationToken token);

    ValueTask<GameModeProcessPolicyRestoreOutcome> RestoreSelectionAsync(
        ITweak participant, SystemProfile system, BackupReference original, CancellationToken token);
}

public interface IGameModePowerCreationTransactions
{
    ValueTask<GameModeProcessPolicyApplyOutcome> ApplyCreationAsync(
        ITweak participant, SystemProfile system, ExecutionOptions options, CancellationToken token);

    ValueTask<GameModeProcessPolicyRestoreOutcome> RestoreCreationAsync(
        ITweak participant, SystemProfile system, BackupReference original, CancellationToken token);
}

public interface IGameModePowerEditTransactions
{
    ValueTask<GameModeProcessPolicyApplyOutcome> ApplyEditsAsync(
        ITweak participant, SystemProfile system, ExecutionOptions options, CancellationToken token);

    ValueTask<GameModeProcessPolicyRestoreOutcome> RestoreEditsAsync(
        ITweak participant, SystemProfile system, BackupReference original, CancellationToken token);
}

/// <summary>
/// One implementation covers creation, edits and selection. Code that needs only one step can
/// depend on the narrower interface.
/// </summary>
public interface IGameModePowerPolicyTransactions :
    IGameModePowerCreationTransactions,
    IGameModePowerEditTransactions,
    IGameModePowerSelectionTransactions
{
    ValueTask<bool> ConfirmRestoreReportAsync(TweakRestoreReport report, CancellationToken token);
}
