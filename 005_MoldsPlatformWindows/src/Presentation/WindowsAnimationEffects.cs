/*
 * Records that describe three Windows animation flags and the result of trying to set them. The
 * set result also decides which later observed states a caller may accept when restoring after a
 * failure.
 */
using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Presentation;

internal sealed record WindowsAnimationState(bool MinimizeRestore, bool ClientArea, bool Menu)
{
    public bool IsReduced => !MinimizeRestore && !ClientArea && !Menu;
    public bool IsWindowsDefault => MinimizeRestore && ClientArea && Menu;
}

internal sealed record WindowsAnimationSetResult(
    WindowsAnimationSetFailurePhase FailurePhase,
    WindowsAnimationState? ExpectedBeforeFailure,
    WindowsAnimationState? PossibleStateAfterEnteredSetter,
    Exception? Failure)
{
    internal bool Succeeded =>
        FailurePhase == WindowsAnimationSetFailurePhase.None && Failure is null;

    /// <summary>
    /// ComparisonUnknown accepts only the state expected before failure; SetterFailure also accepts
    /// the state the setter may already have written; None and any other phase return false.
    /// </summary>
    internal bool MayRestoreObserved(WindowsAnimationState observed) => FailurePhase switch
    {
        WindowsAnimationSetFailurePhase.ComparisonUnknown
            => observed == ExpectedBeforeFailure,
        WindowsAnimationSetFailurePhase.SetterFailure
            => observed == ExpectedBeforeFailure || observed == PossibleStateAfterEnteredSetter,
        _ => false,
    };

    /// <summary>
    /// A completed set stores the reached state as ExpectedBeforeFailure and leaves the failure
    /// fields null, so Succeeded is true.
    /// </summary>
    internal static WindowsAnimationSetResult Completed(WindowsAnimationState state) =>
        new(WindowsAnimationSetFailurePhase.None, state, PossibleStateAfterEnteredSetter: null, Failure: null);
}
