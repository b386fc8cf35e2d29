/*
 * Records one observation of a file's security descriptor, with file information taken before and
 * after, the query steps, any failure, and timestamps. Derived flags judge the result; SACL, full
 * descriptor, mutation and atomicity flags are fixed false.
 */
namespace Molds.Platform.Windows.Security;
using System.Runtime.CompilerServices;

internal sealed record WindowsTrustFileSecurityRead(WindowsTrustFileInformationRead? Before, WindowsTrustFileInformationRead? After, uint RequestedInformation, string? DescriptorBase64, ushort? DescriptorControl, IReadOnlyList<WindowsTrustSecurityQueryStep> Queries, string? FailureStage, string? ExceptionType, bool CancellationObserved, bool HandleClosedAtReturn, long StartedTimestamp, long EndedTimestamp) {
    /// <summary>
    /// True only with no failure, cancellation or closed handle, RequestedInformation equal to 7, a
    /// descriptor present, and matching before/after state and creation times, so a changed file
    /// rejects the read.
    /// </summary>
    internal bool RequestedSubsetObserved => FailureStage is null && !CancellationObserved && !HandleClosedAtReturn && RequestedInformation == 7u && DescriptorBase64 is not null && Before?.State is { } state && state == After?.State && Before.Basic?.CreationTime == After.Basic?.CreationTime;
    /// <summary>
    /// Constant false, so ToString always reports the SACL as not acquired.
    /// </summary>
    internal bool SaclRequested => false;
    internal bool FullSecurityDescriptorObserved => false;
    internal bool MutationAuthorized => false;
    internal bool Atomic => false;
    public override string ToString() => $"File security observation:subset={RequestedSubsetObserved};SACL not acquired;not mutation authority";
}
