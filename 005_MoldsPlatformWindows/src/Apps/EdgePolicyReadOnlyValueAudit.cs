/*
 * Immutable audit entry for one value, with nullable existence and match flags, original and
 * session hash strings, a status and errors.
 */
namespace Molds.Platform.Windows.Apps;

internal sealed record EdgePolicyReadOnlyValueAudit(
    string KeyPath,
    string ValueName,
    bool? KeyExisted,
    bool? ValueExisted,
    string Kind,
    string? OriginalSha256,
    string? SessionSha256,
    bool? MatchesOriginal,
    string Status,
    IReadOnlyList<EdgePolicyReadOnlyAuditError> Errors);
