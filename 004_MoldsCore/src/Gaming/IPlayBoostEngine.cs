/*
 * Contract for applying and undoing game boosts. Launch boosts are reconciled against lists of
 * executable names. Idle hold and background efficiency each have a matching restore method.
 * Interrupted work can be recovered in one call, and HasOutstandingChanges reports whether
 * anything still needs undoing.
 */
namespace Molds.Core.Gaming;

public interface IPlayBoostEngine
{
    IReadOnlyList<PlayBoostOutcome> ReconcileLaunchBoosts(
        IReadOnlyCollection<string> kernelPriorityExecutables,
        IReadOnlyCollection<string> fullscreenExecutables);

    IReadOnlyList<PlayBoostOutcome> ReconcileLaunchBoosts(
        IReadOnlyCollection<string> kernelPriorityExecutables,
        IReadOnlyCollection<string> fullscreenExecutables,
        IReadOnlyCollection<string> segmentHeapExecutables);

    PlayBoostOutcome ApplyIdleHold(Guid? sessionTemporaryScheme);
    PlayBoostOutcome RestoreIdleHold();
    PlayBoostOutcome ApplyBackgroundEfficiency(int gameProcessId);
    PlayBoostOutcome TrimAndPurgeMemory(int gameProcessId);
    PlayBoostOutcome RestoreBackground();
    IReadOnlyList<PlayBoostOutcome> RecoverInterrupted();

    bool HasOutstandingChanges { get; }
}
