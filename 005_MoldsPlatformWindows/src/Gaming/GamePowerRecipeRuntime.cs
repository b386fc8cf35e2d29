/*
 * Declares the factory a game power recipe runtime draws on. It supplies a clock, system
 * observation and execution options, prepares a recipe and observes the current selection for a
 * game mode session, and creates a participant for a given stage. The participant is an ITweak
 * that also reports whether its apply setter was entered and whether creation was observed.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Power;

namespace Molds.Platform.Windows.Gaming;

internal interface IGamePowerRecipeRuntimeFactory
{
    IClock Clock { get; }

    SystemProfile ObserveSystem(CancellationToken token);

    ExecutionOptions Options { get; }

    GamePowerRecipePreparation Prepare(
        GameModeProcessSession session,
        CancellationToken token);

    GamePowerSelectionObservation ObserveSelection(
        GameModeProcessSession session,
        CancellationToken token);

    IGamePowerRecipeRuntimeParticipant Create(
        GameModeProcessSession session,
        GameModePowerRecipeStage stage,
        GamePowerRecipePreparation preparation,
        Func<BackupReference, ValueTask> publishOriginal);
}

internal interface IGamePowerRecipeRuntimeParticipant : ITweak
{
    bool ApplySetterEntered { get; }

    bool AcquiredCreationObserved { get; }
}
