namespace Molds.Core.Domain;

/// <summary>
/// Applicable is 0, so a default result allows the change to go ahead.
/// </summary>
public enum Applicability
{
    Applicable = 0,
    AlreadyCompliant = 1,
    NotApplicable = 2,
    Blocked = 3,
    /// <summary>
    /// Current state was read for a read-only research control; nothing may be changed and a person
    /// has to review the acquired configuration.
    /// </summary>
    ManualReviewRequired = 4,
}
