namespace Molds.Core.Recovery;

/// <summary>
/// Evidence-bound eligibility state for one receipt-accepted action.
/// Transaction-outcome classes and required inventory/sample schemas are defined by
/// the applicable specification before activation.
/// RestoreApplied is deliberately absent: eligibility does not mutate the system.
/// </summary>
public enum GeneralSafeActionRestoreEligibility
{
    /// <summary>
    /// Only Eligible allows a restore; every other member says why it is refused.
    /// </summary>
    Eligible,
    AlreadyRestored,
    ExternalChangePreserved,
    SupersededByNewerTransaction,
    NoVerifiedBackup,
    TransactionDidNotApply,
    OriginalKeptByEarlierTransaction
}
