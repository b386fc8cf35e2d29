/*
 * Defines two immutable records: decoded certificate fields, and one decoding attempt that carries
 * those fields as an optional member beside stage flags, error details and two timestamps.
 */
namespace Molds.Platform.Windows.Security;

internal sealed record WindowsTrustDecodedCertificateFields(
    int Version,
    DateTime NotBeforeUtc,
    DateTime NotAfterUtc,
    string SignatureAlgorithmOid,
    string PublicKeyAlgorithmOid,
    string SubjectNameDerSha256,
    string IssuerNameDerSha256,
    string PublicKeyValueSha256,
    string PublicKeyParametersSha256,
    IReadOnlyList<WindowsTrustCertificateExtensionFields> Extensions);

/// <summary>
/// Fields, ExceptionType and the other nullable members let an attempt that stopped early be
/// recorded with them left null.
/// </summary>
internal sealed record WindowsTrustCertificateDecodingObservation(
    int EncodedBytes,
    string CandidateSha256,
    bool CertificateEnvelopeRead,
    bool LoaderAttempted,
    bool LoaderReturned,
    bool? ExactEncodedBytesObserved,
    WindowsTrustDecodedCertificateFields? Fields,
    string? FailureStage,
    string? ValidationError,
    string? ExceptionType,
    int? ExceptionHResult,
    bool CleanupAttempted,
    string? CleanupExceptionType,
    int? CleanupExceptionHResult,
    bool CancellationObserved,
    long StartedTimestamp,
    long EndedTimestamp);
