using System.Collections.Immutable;

namespace Molds.Platform.Windows.Processes;

/// <summary>
/// Describes a non-atomic sequence of reads around one process-memory page
/// with one caller-selected image, captured module identity.
/// </summary>
/// <remarks>
/// Metadata observations are not proof of residence. The page read informs
/// memory rows only after both metadata observations are captured, their module
/// identity tuples are stable, and the page read is otherwise coherent. Failed,
/// cancelled, or race-invalidated evidence therefore does not carry or expose
/// memory rows. Even a stable observation cannot become an atomic validity
/// interval and confers no mutation authorization.
/// </remarks>
internal sealed record SelectedModulePageRead(
    SelectedModulePageStatus Status,
    ImmutableArray<nuint> RelativeOffsets,
    SelectedModuleMetadataRead Before,
    SelectedProcessPageRead PageRead,
    SelectedModuleMetadataRead After,
    bool? ModuleTupleStable,
    string? FailureStage,
    string? ValidationError,
    string? ExceptionType,
    string? CleanupExceptionType,
    bool ReferenceAcquired,
    bool ReferenceReleased,
    bool BorrowedHandleClosedAtEnd,
    bool CancellationObserved,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    long StartedTimestamp,
    long CompletedTimestamp)
{
    /// <summary>
    /// Rows count as tied to the module only when the before and after tuples matched and the page
    /// read captured rows; a null stability flag or a null page read yields false.
    /// </summary>
    public bool RowsAssociatedWithObservedModule =>
        ModuleTupleStable == true && PageRead?.RowsCaptured == true;

    /// <summary>
    /// These three are constant false, so no status or stability outcome can turn this record into
    /// an atomic interval, a mutation grant or native qualification.
    /// </summary>
    public bool IntervalIsAtomic => false;
    public bool MutationAuthorized => false;
    public bool NativeQualified => false;

    /// <summary>
    /// The text carries only the status and offset count, never row contents.
    /// </summary>
    public override string ToString()
    {
        return $"Selected module page observation ({Status}, {RelativeOffsets.Length} offsets)";
    }
}
