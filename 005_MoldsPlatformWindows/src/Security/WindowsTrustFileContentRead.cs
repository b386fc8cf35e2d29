/*
 * Holds an open file handle and reads the whole file into memory only when its size and attributes
 * qualify. The captured bytes are checked against a SHA-256 digest read through the same handle.
 * The lease passes its stored path and handle to WindowsTrustVerifier for each kind of
 * observation. ObserveContent takes a size snapshot first, then wraps the caller's range reader so
 * each chunk the digest read pulls is also copied, in order, into a buffer. The resulting content
 * read owns that buffer, hands out copies only when its report shows complete content, and zeroes
 * the buffer on disposal, failure or cancellation.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
namespace Molds.Platform.Windows.Security;
internal sealed record WindowsTrustFileOpenResult(
    WindowsTrustFileOpenReport Report,
    WindowsTrustReadFileLease Lease) : IDisposable
{
    /// <summary>
    /// The null-conditional call lets a result that carries no lease be disposed without error.
    /// </summary>
    public void Dispose() => Lease?.Dispose();
}
internal sealed class WindowsTrustReadFileLease(
    string nativePath,
    SafeFileHandle ownedFile) : IDisposable
{
    private readonly string _nativePath = nativePath;
    private readonly SafeFileHandle _file = ownedFile;
    /// <summary>
    /// Sets the inclusive upper bound for maximumBytes at 2097152 bytes, so ObserveContent never
    /// allocates a larger buffer.
    /// </summary>
    internal const int MaximumCapturedContentBytes = 2097152;
    internal bool IsClosed => _file.IsClosed;
    internal WindowsTrustFileObservation Observe(
        WindowsTrustVerifier.FileInformationCall information,
        WindowsTrustVerifier.TrustCall trust,
        CancellationToken cancellationToken)
        => WindowsTrustVerifier.ObserveHeldFileInformation(
            _nativePath, _file, information, trust, cancellationToken);
    internal WindowsTrustPeFileObservation ObservePeHeaders(
        WindowsTrustVerifier.FileInformationCall information,
        WindowsTrustVerifier.ReadFileRangeCall read,
        CancellationToken cancellationToken)
        => WindowsTrustVerifier.ObserveHeldPeHeaderPrefix(
            _file, information, read, cancellationToken);
    internal WindowsTrustFileDigestRead ObserveDigest(
        WindowsTrustVerifier.FileInformationCall information,
        WindowsTrustVerifier.ReadFileRangeCall read,
        CancellationToken cancellationToken)
        => WindowsTrustVerifier.ObserveHeldFileDigest(
            _file, information, read, cancellationToken);
    internal WindowsTrustFileInformationRead ObserveInformation(
        WindowsTrustVerifier.FileInformationCall information,
        CancellationToken token)
    {
        // The referenced flag records whether the add-ref succeeded, so the finally block releases
        // only a reference that was actually taken.
        var referenced = false;
        try
        {
            // Pinning the handle stops it from being released while its raw value is in use, even
            // if Dispose runs on another thread.
            _file.DangerousAddRef(ref referenced);
            return WindowsTrustVerifier.ReadPinnedFileInformation(
                _file.DangerousGetHandle(), information, token);
        }
        finally
        {
            if (referenced) _file.DangerousRelease();
        }
    }
    internal WindowsTrustFileObservation ObserveWithProviderState(
        WindowsTrustVerifier.FileInformationCall information,
        WindowsTrustVerifier.TrustCall trust,
        WindowsTrustVerifier.ProviderCertificateCall observe,
        CancellationToken cancellationToken)
        => WindowsTrustVerifier.ObserveHeldFileInformationWithProviderState(
            _nativePath, _file, information, trust, observe, cancellationToken);
    internal WindowsTrustFileStreamsRead ObserveStreams(
        WindowsTrustVerifier.FileInformationCall information,
        CancellationToken token)
        => WindowsTrustVerifier.ObserveHeldFileStreams(
            _file, information, token);
    internal WindowsTrustFileSecurityRead ObserveSecurity(
        WindowsTrustVerifier.FileInformationCall information,
        WindowsTrustVerifier.KernelSecurityCall security,
        CancellationToken token)
        => WindowsTrustVerifier.ObserveHeldFileSecurity(
            _file, information, security, false, token);
    internal WindowsTrustSignerPoliciesRead ObserveSignerPolicies(
        WindowsTrustVerifier.FileInformationCall information,
        WindowsTrustVerifier.TrustCall trust,
        WindowsTrustVerifier.LiveSignerRead signer,
        WindowsTrustVerifier.ChainPolicyCall policies,
        CancellationToken token)
        => WindowsTrustVerifier.ObserveHeldSignerPolicies(
            _nativePath, _file, information, trust, signer,
            policies, token);
    internal WindowsTrustSignerPoliciesRead ObserveNativeSignerPolicies(
        CancellationToken token)
        => WindowsTrustVerifier.ObserveHeldNativeSignerPolicies(
            _nativePath, _file, token);
    /// <summary>
    /// Closing the handle here makes IsClosed true, so a later ObserveContent call reports the
    /// "Handle" stage instead of reading.
    /// </summary>
    public void Dispose() => _file.Dispose();
    internal WindowsTrustFileContentRead ObserveContent(
        int maximumBytes,
        WindowsTrustVerifier.FileInformationCall information,
        WindowsTrustVerifier.ReadFileRangeCall read,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(information);
        ArgumentNullException.ThrowIfNull(read);
        // Accepts 0 through 2097152 inclusive. A zero limit only admits empty files.
        if (maximumBytes is < 0 or > MaximumCapturedContentBytes)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        var start = Stopwatch.GetTimestamp();
        WindowsTrustFileInformationRead? initial = null;
        WindowsTrustFileDigestRead? digest = null;
        byte[]? observed = null, retained = null;
        var captured = 0;
        string? failure = null, exceptionType = null;
        try
        {
            // Each failure string names the first stage that failed. Later checks use ??= so that
            // first stage is kept.
            if (token.IsCancellationRequested) failure = "Cancellation";
            else if (_file.IsInvalid || _file.IsClosed) failure = "Handle";
            else
            {
                initial = ObserveInformation(information, token);
                if (token.IsCancellationRequested) failure = "Cancellation";
                else if (initial.State is not { } before)
                    failure = "InitialInformation";
                else if (before.Length is < 0 || before.Length > maximumBytes
                    || (before.Attributes.Value & 0x00000400u) != 0)
                    failure = "Selection";
                else
                {
                    // The length is already bounded by maximumBytes, so the checked cast to int
                    // fits.
                    observed = new byte[checked((int)before.Length)];
                    digest = ObserveDigest(information, (file, destination, offset) =>
                    {
                        // Reads must arrive strictly in order and fit the remaining buffer. For a
                        // 1000-byte file with 600 bytes captured, a read must start at offset 600
                        // and ask for at most 400 bytes. Throwing here aborts the digest read, and
                        // the catch keeps "ContentRange" as the stage.
                        if (offset != captured || destination.Length
                            > observed.Length - captured)
                        {
                            failure ??= "ContentRange";
                            throw new InvalidDataException(
                                "The retained content range changed.");
                        }
                        var value = read(file, destination, offset);
                        // Only positive counts that fit the destination are copied. Zero or
                        // out-of-range results pass back to the digest read unchanged, without
                        // advancing captured.
                        if (value is > 0 && value <= destination.Length)
                        {
                            destination[..value].CopyTo(
                                observed.AsSpan(captured, value));
                            captured += value;
                        }
                        return value;
                    }, token);
                    // Success needs a complete digest read and an unchanged pre-read state. The
                    // captured count and the digest's byte count must both equal the snapshot
                    // length. The local hash, as uppercase hex from Convert.ToHexString, must
                    // equal digest.Sha256 exactly.
                    if (!digest.CompleteFileObserved)
                        failure ??= "DigestIncomplete";
                    else if (initial.State != digest.Before?.State)
                        failure ??= "InitialStateChanged";
                    else if (captured != observed.Length
                        || digest.AcquiredBytes != observed.Length
                        || digest.Sha256 != Convert.ToHexString(
                            SHA256.HashData(observed)))
                        failure ??= "ContentDigestMismatch";
                    if (failure is null && !token.IsCancellationRequested)
                    {
                        // Ownership moves to retained. Nulling observed keeps the finally block
                        // from zeroing the bytes being kept.
                        retained = observed;
                        observed = null;
                    }
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // OutOfMemoryException is not caught and propagates. Any other exception is recorded
            // by type name, and an earlier stage such as "ContentRange" is kept.
            exceptionType = exception.GetType().Name;
            failure ??= "Observation";
        }
        finally
        {
            // Wipes the buffer on every path that did not hand it to retained, including
            // exceptions.
            if (observed is not null) CryptographicOperations.ZeroMemory(observed);
        }
        // Cancellation is checked again after the try. A cancel that lands after a successful read
        // still wipes and drops the retained bytes.
        if (token.IsCancellationRequested)
        {
            failure ??= "Cancellation";
            if (retained is not null)
                CryptographicOperations.ZeroMemory(retained);
            retained = null;
        }
        // A report is returned on every non-throwing path. The byte array is non-null only on full
        // success.
        return new WindowsTrustFileContentRead(
            new WindowsTrustFileContentReport(
                initial, digest, maximumBytes, captured, failure,
                exceptionType, token.IsCancellationRequested, start,
                Stopwatch.GetTimestamp()),
            retained);
    }
}
internal sealed record WindowsTrustFileContentReport(
    WindowsTrustFileInformationRead? InitialInformation,
    WindowsTrustFileDigestRead? Digest,
    int MaximumBytes,
    int RetainedBytes,
    string? FailureStage,
    string? ExceptionType,
    bool CancellationObserved,
    long StartedTimestamp,
    long EndedTimestamp)
{
    /// <summary>
    /// Recomputes success from the stored fields rather than trusting a single flag. The captured
    /// byte count must equal the digest's acquired count.
    /// </summary>
    internal bool CompleteContentObserved
        => FailureStage is null && !CancellationObserved
        && Digest?.CompleteFileObserved == true
        && InitialInformation?.State == Digest.Before?.State
        && RetainedBytes == Digest.AcquiredBytes;
    /// <summary>
    /// Both properties are fixed at false for every report.
    /// </summary>
    internal bool MutationAuthorized => false;
    internal bool Atomic => false;
}
internal sealed class WindowsTrustFileContentRead(
    WindowsTrustFileContentReport report,
    byte[]? ownedBytes) : IDisposable
{
    private byte[]? _bytes = ownedBytes;
    internal WindowsTrustFileContentReport Report { get; } = report;
    /// <summary>
    /// Becomes false after Dispose, because Dispose clears _bytes.
    /// </summary>
    internal bool ContentAvailable => _bytes is not null
        && Report.CompleteContentObserved;
    /// <summary>
    /// Returns a fresh array, so later zeroing by Dispose does not affect the caller's copy.
    /// </summary>
    internal byte[]? CopyBytes() => ContentAvailable
        ? _bytes!.ToArray() : null;
    public void Dispose()
    {
        // Zeroing before dropping the reference clears the content from this array, not just this
        // object's link to it.
        if (_bytes is not null) CryptographicOperations.ZeroMemory(_bytes);
        _bytes = null;
    }
}
