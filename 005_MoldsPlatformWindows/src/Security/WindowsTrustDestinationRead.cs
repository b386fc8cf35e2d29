/*
 * Bundles one destination observation: parent file information and path matches before and after,
 * parent path and leaf query logs, final state, failure details and timing.
 */
using System.Collections.Generic;

namespace Molds.Platform.Windows.Security;

internal sealed record WindowsTrustDestinationRead(WindowsTrustFileInformationRead ParentBefore, WindowsTrustFileInformationRead ParentAfter, bool ParentPathMatchedBefore, bool ParentPathMatchedAfter, IReadOnlyList<WindowsTrustFinalPathStep> ParentPathQueries, IReadOnlyList<WindowsTrustDestinationQuery> LeafQueries, WindowsTrustDestinationState State, string? FailureStage, string? ExceptionType, bool CancellationObserved, bool HandleClosedAtReturn, long StartedTimestamp, long EndedTimestamp)
{
    /// <summary>
    /// Requires no failure stage, no observed cancellation, HandleClosedAtReturn false and state
    /// AbsentObserved.
    /// </summary>
    internal bool RepeatedAbsenceObserved => FailureStage is null && !CancellationObserved && !HandleClosedAtReturn && State == WindowsTrustDestinationState.AbsentObserved;
    /// <summary>
    /// Both flags are fixed false, so no instance grants mutation or claims atomicity.
    /// </summary>
    internal bool MutationAuthorized => false;
    internal bool Atomic => false;
    public string? RequestedParentPathSha256 { get; init; }

    public string? RequestedDestinationPathSha256 { get; init; }

    public override string ToString() => $"Destination observation:{State};not a reservation or mutation authority";
}
