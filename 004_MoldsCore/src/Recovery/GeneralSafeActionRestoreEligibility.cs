namespace Molds.Core.Recovery;

/// <summary>
/// Evidence-bound eligibility state for one receipt-accepted action.
/// Transaction-outcome classes and required inventory/sample schemas are defined by
/// the applicable Stage A spec gate (v0.40-v0.44) before activation.
/// RestoreApplied is deliberately absent: v0.37 does not mutate the system.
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
