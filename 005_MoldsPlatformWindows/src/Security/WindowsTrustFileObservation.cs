namespace Molds.Platform.Windows.Security;

/// <summary>
/// One WinVerifyTrust check of a held file: the file state read from the held handle before and
/// after the check, the verify and close calls with their results, and any error each step met.
/// </summary>
internal sealed record WindowsTrustFileObservation(
    WindowsTrustFileState? Before,
    WindowsTrustFileState? After,
    bool VerifyAttempted,
    int? VerifyStatus,
    bool CloseAttempted,
    int? CloseStatus,
    string? BeforeError,
    string? VerifyError,
    string? CloseError,
    string? AfterError,
    bool CancellationObserved)
{
    /// <summary>The full information read that produced <see cref="Before"/>, when it was kept.</summary>
    internal WindowsTrustFileInformationRead? BeforeInformation { get; init; }

    /// <summary>The full information read that produced <see cref="After"/>, when it was kept.</summary>
    internal WindowsTrustFileInformationRead? AfterInformation { get; init; }

    /// <summary>What the provider-state callback saw inside the verify/close window, if one ran.</summary>
    internal WindowsTrustProviderStateObservation? ProviderObservation { get; init; }

    /// <summary>
    /// True only when the verify call returned ERROR_SUCCESS (0) without throwing.
    /// </summary>
    internal bool VerificationReportedSuccess =>
        VerifyAttempted && VerifyError is null && VerifyStatus == 0;

    /// <summary>
    /// True only when both reads succeeded and show the same file: same identity, length and last
    /// write time, and every optional field equal. A field read on one side only counts as a
    /// change, since an unknown value is never taken as a match.
    /// </summary>
    internal bool StableFileObserved =>
        BeforeError is null && AfterError is null &&
        Before is { } before && After is { } after &&
        before.Identity == after.Identity &&
        before.Length == after.Length &&
        before.LastWriteFileTimeUtc == after.LastWriteFileTimeUtc &&
        before.ChangeTimeFileTimeUtc == after.ChangeTimeFileTimeUtc &&
        before.Attributes == after.Attributes &&
        before.AllocationSize == after.AllocationSize &&
        before.HardLinkCount == after.HardLinkCount;
}

/// <summary>
/// One certificate extension kept as bounded evidence: its OID, criticality, encoded length and
/// the SHA-256 hash of its value.
/// </summary>
internal sealed record WindowsTrustCertificateExtensionFields(
    string? Oid,
    bool Critical,
    int Length,
    string Sha256);
