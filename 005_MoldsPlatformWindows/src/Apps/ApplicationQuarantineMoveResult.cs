namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Safe terminal result for an exclusive move into an application sibling quarantine.
/// </summary>
internal sealed record ApplicationQuarantineMoveResult(
    ApplicationQuarantineRenameDispatch Dispatch,
    ApplicationQuarantineObservation AfterEntry)
{
    /// <summary>
    /// Transport failures encountered before the verified move.
    /// </summary>
    internal IReadOnlyList<ApplicationQuarantineAcquisitionFailure> TransportFailures { get; init; } =
        Array.Empty<ApplicationQuarantineAcquisitionFailure>();

    /// <summary>
    /// Requests that successful quarantine release close its held entry identity.
    /// </summary>
    internal bool DisposeRequested { get; init; }
}
