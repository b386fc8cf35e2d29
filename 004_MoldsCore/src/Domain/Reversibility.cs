/*
 * Two classification enums for a tweak: how reversible it is, from ReadOnly to NonReversible, and
 * its product decision tier.
 */
namespace Molds.Core.Domain;

public enum Reversibility
{
    ReadOnly = 0,
    Simple = 1,
    SnapshotAndRestart = 2,
    ComplexRecovery = 3,
    NonReversible = 4,
}

public enum ProductDecision
{
    Core = 0,
    Advanced = 1,
    Diagnostic = 2,
    Informational = 3,
    Excluded = 4,
}
