/*
 * Holds a snapshot of one operation's progress: its ID, stage and message text, step counts and
 * cancel flag, with a derived percentage and a check that rejects a missing ID, blank text or
 * inconsistent step counts.
 */
using System;

namespace Molds.Contracts.Presentation;

public sealed record OperationProgressContract
{
    public required Guid OperationId { get; init; }
    public required string Stage { get; init; }
    public required string Message { get; init; }

    public required int CompletedSteps { get; init; }
    public required int TotalSteps { get; init; }

    public bool CanCancel { get; init; }

    /// <summary>
    /// Rounds the completed share to a whole percent and clamps it to 0–100, so 1 of 3 steps gives
    /// 33; a total of zero or less gives 0.
    /// </summary>
    public int Percentage =>
        TotalSteps <= 0
            ? 0
            : Math.Clamp(
                (int)Math.Round(CompletedSteps * 100d / TotalSteps),
                0,
                100
            );

    public void Validate()
    {
        if (OperationId == Guid.Empty)
        {
            throw new ArgumentException(
                "The operation ID is required.",
                nameof(OperationId)
            );
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(Stage);
        ArgumentException.ThrowIfNullOrWhiteSpace(Message);

        // Equal counts pass, so 0 of 0 is valid and reports 0 percent.
        if (CompletedSteps < 0 || TotalSteps < 0 || CompletedSteps > TotalSteps)
        {
            throw new ArgumentOutOfRangeException(
                nameof(CompletedSteps),
                "Progress steps must be non-negative and completed steps cannot exceed total steps."
            );
        }
    }
}
