/*
 * Enums recording a resource mutation's states from intent through verified write and restore to
 * retired ownership, and the kind of evidence behind a restore decision.
 */
namespace Molds.Core.Domain;

public enum ResourceMutationState
{
    Intent = 0,
    WriteVerified = 1,
    RestoreIntent = 2,
    RestoreVerified = 3,
    Uncertain = 4,
    /// <summary>
    /// OriginalVerified (5) and the values after it come after Uncertain (4), so numeric
    /// comparisons do not express how far a mutation has got.
    /// </summary>
    OriginalVerified = 5,
    IncompleteWriteObserved = 6,
    OwnershipRetired = 7,
}

public enum ResourceRestoreEvidenceKind
{
    VerifiedWriteEvidence = 0,
    AlreadyOriginal = 1,
    MissingCompletedReceipt = 2,
    BindingMismatch = 3,
    ContextMismatch = 4,
    SelectionMismatch = 5,
    ExternalDrift = 6,
    LaterOrInFlightOperation = 7,
    ObservedIncompleteWriteEvidence = 8,
    AcquiredObjectMismatch = 9,
}
