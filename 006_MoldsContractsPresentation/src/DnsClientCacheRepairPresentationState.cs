namespace Molds.Contracts.Presentation;

/// <summary>
/// Stable presentation state for the operator-invoked read-only DNS cache repair.
/// </summary>
public enum DnsClientCacheRepairPresentationState
{
    /// <summary>
    /// Values are explicit, so reordering members keeps their stored and compared numbers.
    /// </summary>
    Review = 0,
    Unavailable = 1,
    NotEntered = 2,
    ReportedSucceeded = 3,
    ReportedFailed = 4,
    CompletionUnknown = 5
}
