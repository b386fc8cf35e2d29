/*
 * Holds two records: a bundle of the status messages shown for stored-control review actions, and
 * a generic descriptor that pairs that bundle with a mode id, a pending reason and delegates.
 * Those delegates copy a request, summarize it for confirmation and build ExecutionOptions from it
 * plus three flags.
 */
using Molds.Core.Domain;

namespace Molds.Desktop.ViewModels;

/// <summary>Minimal app text for stored-control review actions.</summary>
internal sealed record StoredRegistryWorkflowText
{
    /// <summary>
    /// Each message is required and init-only, so an initializer that leaves any of the thirteen
    /// unset does not compile.
    /// </summary>
    internal required string Initial { get; init; }
    internal required string Qualified { get; init; }
    internal required string RestoreReviewed { get; init; }
    internal required string RestoreUnreviewed { get; init; }
    internal required string ApplyAvailabilityChanged { get; init; }
    internal required string ApplyUnknown { get; init; }
    internal required string ApplyNotEntered { get; init; }
    internal required string NoApplyConfirmed { get; init; }
    internal required string InvalidApplyReport { get; init; }
    internal required string NoChanges { get; init; }
    internal required string ApplySucceeded { get; init; }
    internal required string ApplyUnsuccessful { get; init; }
    internal required string RestoreSucceeded { get; init; }

    /// <summary>
    /// Returning false without appending anything keeps the generated ToString from listing the
    /// thirteen messages. It prints only the type name and empty braces.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder) => false;
}

/// <summary>Mode-specific step names for the one generic stored-registry workflow.</summary>
internal sealed record StoredRegistryWorkflowDescriptor<TRequest>(
    string Id,
    string NativePendingReason,
    Func<TRequest, TRequest> CopyRequest,
    Func<TRequest, string> ConfirmationSummary,
    Func<TRequest, bool, bool, bool, ExecutionOptions> CreateOptions,
    StoredRegistryWorkflowText Text) where TRequest : class;
