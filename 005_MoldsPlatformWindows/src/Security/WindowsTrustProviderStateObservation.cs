/*
 * Keeps a private copy of encoded certificate bytes with their SHA-256 hex digest, and a record
 * that pairs such a candidate with a provider-state observation's outcome, errors and timestamps.
 * The bytes are copied on entry and on every read, so callers can't change what was hashed.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Molds.Platform.Windows.Security;

internal sealed class WindowsTrustCertificateCandidateBytes
{
    private readonly byte[] _bytes;

    private WindowsTrustCertificateCandidateBytes(byte[] bytes)
    {
        // Cloning before hashing keeps Sha256 matching the stored bytes even if the caller later
        // edits its array.
        _bytes = (byte[])bytes.Clone();
        Sha256 = Convert.ToHexString(SHA256.HashData(_bytes));
    }

    internal static WindowsTrustCertificateCandidateBytes Copy(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Accepts 1 to 1,048,576 bytes; an empty array or one of 1,048,577 bytes throws.
        if (bytes.Length is <= 0 or > 1_048_576)
        {
            throw new ArgumentOutOfRangeException(nameof(bytes));
        }

        return new WindowsTrustCertificateCandidateBytes(bytes);
    }

    internal int Length => _bytes.Length;

    internal string Sha256 { get; }

    internal byte[] GetEncodedBytes() => (byte[])_bytes.Clone();

    public override string ToString() =>
        $"Encoded certificate candidate; {Length} bytes; not decoded or endorsed";
}

internal sealed record WindowsTrustProviderStateObservation(
    bool? NonzeroProviderStateObserved,
    bool ObserverAttempted,
    WindowsTrustCertificateCandidateBytes? CertificateCandidate,
    string? ValidationError,
    string? ExceptionType,
    int? ExceptionHResult,
    bool CancellationObserved,
    long StartedTimestamp,
    long EndedTimestamp);
