namespace Molds.Contracts.Presentation;

/// <summary>
/// Presentation-safe row for one DNS-client cache repair card.
///
/// This type deliberately has no setters. That is not a substitute for trusted
/// producers or UI conversion tests. It simply removes an easy, accidental
/// mutation path.
/// </summary>
public sealed record DnsClientCacheRepairContract(
    DnsClientCacheRepairPresentationState State,
    string Title,
    string Detail,
    string IntentStatus,
    string ReportStatus,
    string JournalStatus,
    string OperationStatus,
    bool RequiresReview)
{
    /// <summary>
    /// True only for a report loaded from an owned local store.
    ///
    /// A trusted producer deliberately sets this true. Keeping setters out of a
    /// UI contract makes the saved-report path a constructor/test concern rather
    /// than a field that a view model can flip casually.
    /// </summary>
    public bool IsSavedResult { get; init; }

    /// <summary>
    /// Restore will become executable only when the Domain journal model owns a
    /// complete before/after DNS-client cache file-copy restore plan.
    /// </summary>
    public bool CanRestore => false;

    /// <summary>
    /// This is an irreversible Windows runtime-cache operation. Saved history
    /// is not enough to repeat it silently or automatically.
    /// </summary>
    public bool CanAutomaticallyRetry => false;

    /// <summary>
    /// Existing result files are fixed values by name, but they are not opened
    /// here and are not independently signed.
    /// </summary>
    public bool CacheStateVerified => false;

    /// <summary>
    /// Fixed at false like the other capability flags, so no caller can mark DNS health as verified
    /// through this row.
    /// </summary>
    public bool DnsHealthVerified => false;
}
