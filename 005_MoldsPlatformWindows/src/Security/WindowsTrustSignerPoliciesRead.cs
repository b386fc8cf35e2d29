/*
 * Bundles the file observation, selected signer and chain-policy reads taken while the borrowed
 * handle stays open, and reduces them to one observed flag.
 */
namespace Molds.Platform.Windows.Security;

/// <summary>
/// Policy results for the selected signer while the original borrowed file handle remains open.
/// </summary>
internal sealed record WindowsTrustSignerPoliciesRead(
    WindowsTrustFileObservation File,
    WindowsTrustProviderCertificateRead Signer,
    IReadOnlyList<WindowsTrustChainPolicyRead> Policies,
    string? ValidationError,
    bool BorrowedFileClosedAtEnd)
{
    /// <summary>
    /// Policies must be exactly 1, 2, 7 in that order, each satisfied; an extra, missing or
    /// reordered entry fails, as does any error or cancellation.
    /// </summary>
    internal bool SelectedSignerPoliciesObserved =>
        ValidationError is null &&
        !BorrowedFileClosedAtEnd &&
        !File.CancellationObserved &&
        File.VerificationReportedSuccess &&
        File.StableFileObserved &&
        File.CloseAttempted &&
        File.CloseStatus == 0 &&
        File.CloseError is null &&
        File.ProviderObservation is { ValidationError: null, ExceptionType: null } provider &&
        !provider.CancellationObserved &&
        Signer is { ValidationError: null, FailureStage: null } &&
        !Signer.CancellationObserved &&
        Policies.Select(x => x.Policy).SequenceEqual([1, 2, 7]) &&
        Policies.All(x => x.PolicyReportedSatisfied);

    /// <summary>
    /// These flags are constant false regardless of the observations.
    /// </summary>
    internal bool RevocationQualified => false;

    internal bool PublisherAuthorized => false;

    internal bool MutationAuthorized => false;
}
