/*
 * Declares the commands the Profile Inspector can be run with, the completeness of a bounded
 * output payload, and the lifetime statuses of a process run under a job object and completion
 * port.
 */
namespace Molds.Platform.Windows.Gpu;

internal enum NvidiaProfileInspectorAutomatedCommandKind
{
    ExportCustomizedProfiles,
    MergeImportSilent,
    ReplaceImportSilent
}

internal enum NvidiaProfileInspectorBoundedPayloadStatus
{
    Complete,
    Empty,
    Truncated,
    ExceededExpectedLength,
    Unreadable
}

internal enum NvidiaProfileInspectorProcessLifetimeStatus
{
    ExitedSuccessfully,
    ExitedWithFailure,
    LifetimeAuthorityFailedAndQuiescent,
    TimedOutTerminatedAndQuiescent,
    JobCreationFailed,
    CompletionPortCreationFailed,
    JobConfigurationFailed,
    ProcessCreationFailed,
    JobAssignmentFailed,
    ResumeFailed,
    QuiescenceUnverified
}

/// <summary>
/// The failpoint names trace a launch sequence: job created, port associated, process created
/// suspended, job assignment, resume, then termination and quiescence.
/// </summary>
internal enum NvidiaProfileInspectorProcessLifetimeTestFailpoint
{
    None,
    AfterJobCreated,
    AfterCompletionPortAssociated,
    AfterProcessCreatedSuspended,
    BeforeJobAssignment,
    AfterJobAssignmentBeforeResume,
    AfterResume,
    BeforeTerminateJob,
    AfterTerminateJobBeforeQuiescence,
    ForceQuiescenceUnverifiedResult
}
