/*
 * Describes the text shown when confirming a restore of a General action. Validate throws
 * InvalidDataException unless GeneralSafeActionPolicy allows the TweakId and every display field
 * has visible text.
 */
using System.IO;
using Molds.Core.Execution;

namespace Molds.Application.Presentation;

public sealed record GeneralSafeActionRestoreConfirmationContract
{
    public required string TweakId { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public required string CurrentState { get; init; }
    public required string SavedPreviousState { get; init; }
    public required string ScopeLabel { get; init; }
    public required string SourceLabel { get; init; }
    public required string RestoreBoundaryLabel { get; init; }
    public required string ConfirmButtonLabel { get; init; }

    public void Validate()
    {
        // The policy check runs before the text check, so a disallowed id is reported even when
        // the text is also incomplete.
        if (!GeneralSafeActionPolicy.IsAllowed(TweakId))
            throw new InvalidDataException("The restore confirmation references an unaudited General action.");
        string[] fields =
        [
            Title, Description, CurrentState, SavedPreviousState,
            ScopeLabel, SourceLabel, RestoreBoundaryLabel, ConfirmButtonLabel
        ];
        // A null, empty or whitespace-only value such as " " counts as missing.
        if (fields.Any(string.IsNullOrWhiteSpace)) throw new InvalidDataException("The General restore confirmation is incomplete.");
    }
}

public sealed partial class GeneralSafeActionRestoreConfirmationFactory
{
}
