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
}
