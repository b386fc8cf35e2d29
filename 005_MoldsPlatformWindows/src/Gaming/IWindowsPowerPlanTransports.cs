using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Molds.Core.Gaming;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Complete create/edit/commit order for one adapter-prepared Game Mode session.
/// </summary>
internal sealed record GamePowerRecipePreparation(
    GamePowerSelectionObservation Before,
    IReadOnlyList<GameModePowerSettingTarget> Targets,
    IGamePowerPlanCreationTransport Creation,
    IGamePowerPlanEditTransport Edits,
    IGamePowerPlanSelectionTransport Selection)
{
    /// <summary>
    /// Set through init after construction, so it stays at Guid.Empty unless the preparing adapter
    /// assigns it.
    /// </summary>
    internal Guid PreparedSessionId { get; init; }
}

/// <summary>
/// Restore candidate after Game Mode has preserved pre-start (or current explicit-
/// quit post-mutation) settings. Exit selection and edits are file-free; deletion may
/// use the atomic preference commit. Select and retire authority never comes from the
/// active-plan prompt, current selection, generic catalog, or plan name.
/// </summary>
internal interface IGameModeTimerReleaser
{
    GameModeTimerReleaseOutcome ReleaseOnExit(GameModeProcessSession session);
}

/// <summary>
/// Outcome from ReleaseOnExit.
/// </summary>
internal sealed record GameModeTimerReleaseOutcome(
    GameModeProcessSession Session, bool Released, string? Error);

/// <summary>
/// Thrown when a process priority change was refused before its setter was invoked.
/// </summary>
internal sealed class ProcessPriorityAssignmentNotAttemptedException
    : InvalidOperationException
{
    /// <summary>
    /// The inner exception keeps the refusal cause, and the type tells callers that the priority
    /// was never changed.
    /// </summary>
    public ProcessPriorityAssignmentNotAttemptedException(Exception innerException)
        : base("Process priority was refused before its setter.", innerException) { }
}
