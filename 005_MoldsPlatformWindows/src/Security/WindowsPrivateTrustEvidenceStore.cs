/*
 * Records that capture a read of a trust provider's signer and certificate data, with the
 * pointer-valued signer fields kept out of JSON. VerifyAsOfFileTimeBits rebuilds the 64-bit
 * file-time value that a signer time observation holds alongside its UTC conversion or validation
 * error.
 */
namespace Molds.Platform.Windows.Security;

internal sealed record WindowsTrustProviderSignerFields(
    uint StructBytes,
    uint VerifyAsOfLow,
    uint VerifyAsOfHigh,
    uint CertificateCount,
    [property: System.Text.Json.Serialization.JsonIgnore] ulong CertificateChain,
    uint SignerType,
    [property: System.Text.Json.Serialization.JsonIgnore] ulong SignerInfo,
    uint Error,
    uint CounterSignerCount,
    [property: System.Text.Json.Serialization.JsonIgnore] ulong CounterSigners,
    [property: System.Text.Json.Serialization.JsonIgnore] ulong ChainContext)
{
    /// <summary>
    /// The cast to ulong before shifting matters because shifting a 32-bit value by 32 leaves it
    /// unchanged; for example, High=1 and Low=2 give 4294967298.
    /// </summary>
    public ulong VerifyAsOfFileTimeBits => (ulong)VerifyAsOfHigh << 32 | VerifyAsOfLow;

    /// <summary>
    /// Only the size is printed, so the pointer fields never appear in text output.
    /// </summary>
    public override string ToString() => $"Provider signer prefix; size={StructBytes}; pointers omitted";
}

internal sealed record WindowsTrustProviderCertificateRead(
    int PointerBytes,
    WindowsTrustCertificateSelection Selection,
    uint? FirstProviderStructBytes,
    WindowsTrustProviderCertificateFields? ProviderCertificate,
    WindowsTrustCertificateContextFields? Context,
    WindowsTrustCertificateCandidateBytes? CertificateCandidate,
    System.Collections.Generic.IReadOnlyList<WindowsTrustCertificateLookupStep> Lookups,
    System.Collections.Generic.IReadOnlyList<WindowsTrustBorrowedMemoryStep> Reads,
    string? FailureStage,
    string? ValidationError,
    string? ExceptionType,
    int? ExceptionHResult,
    bool CancellationObserved,
    long StartedTimestamp,
    long EndedTimestamp)
{
    /// <summary>
    /// These are init-only extras outside the constructor, so a read that did not request the
    /// signer prefix can leave them unset.
    /// </summary>
    public bool SignerPrefixRequested { get; init; }
    public uint? FirstSignerStructBytes { get; init; }
    public WindowsTrustProviderSignerFields? SignerPrefix { get; init; }
}

internal sealed record WindowsTrustSignerTimeObservation(
    ulong FileTimeBits,
    System.DateTime? Utc,
    string? ValidationError);
