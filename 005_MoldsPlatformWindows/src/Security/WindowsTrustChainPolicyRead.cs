/*
 * Records one attempt to check a certificate-chain policy, with its native outcome, failure
 * details and timestamps, and derives whether it counts as satisfied.
 */
namespace Molds.Platform.Windows.Security;

/// <summary>
/// One independently read Windows certificate-chain policy result.
/// </summary>
internal sealed record WindowsTrustChainPolicyRead(
    int Policy,
    bool Attempted,
    int? NativeReturnValue,
    uint? StatusBytes,
    uint? Error,
    int? ChainIndex,
    int? ElementIndex,
    bool ContractIntact,
    string? ExceptionType,
    int? ExceptionHResult,
    bool CancellationObserved,
    long StartedTimestamp,
    long EndedTimestamp)
{
    /// <summary>
    /// Requires a nonzero native return and Error exactly 0, so a null Error fails, as does any
    /// exception or cancellation.
    /// </summary>
    internal bool PolicyReportedSatisfied => Attempted && NativeReturnValue is not null && NativeReturnValue.Value != 0 && ContractIntact && Error == 0 && ExceptionType is null && !CancellationObserved;
}
