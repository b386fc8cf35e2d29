/*
 * Immutable result of one audit pass, holding nullable start and end times, nullable before and
 * after hash strings for context and state, nullable match flags, an interval flag, a status, and
 * the pass's value audits and errors.
 */
namespace Molds.Platform.Windows.Apps;

internal sealed record EdgePolicyReadOnlyPassAudit(
    int Pass,
    DateTimeOffset? StartedUtc,
    DateTimeOffset? CompletedUtc,
    string? BeforeContextSha256,
    string? AfterContextSha256,
    string? BeforeStateSha256,
    string? AfterStateSha256,
    bool? ContextMatches,
    bool? StateMatches,
    bool IntervalValid,
    string Status,
    IReadOnlyList<EdgePolicyReadOnlyValueAudit> Values,
    IReadOnlyList<EdgePolicyReadOnlyAuditError> Errors)
{
    /// <summary>
    /// These two times are not constructor parameters, so they can only be set in an object
    /// initializer.
    /// </summary>
    public DateTimeOffset? StateBeforeCompletedUtc { get; init; }
    public DateTimeOffset? StateAfterStartedUtc { get; init; }
}
