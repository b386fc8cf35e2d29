/*
 * Observes and records facts about a Windows file that is already held open, and returns evidence
 * records rather than throwing for most failures. A typical path first opens a drive-absolute path
 * on a fixed drive read-only and confirms that the handle's final path matches. The handle then
 * goes to observers that hash the content, parse a PE header prefix, read the security descriptor,
 * list streams, check a destination next to a parent directory, or run WinVerifyTrust verify and
 * close. Most observers lease the SafeFileHandle with DangerousAddRef, read identity, size and
 * attribute information before and after their work, and flag any difference between the two.
 * Provider state from a verify call is borrowed only until close, so signer and certificate
 * structures are copied out of native memory inside that window through bounded reads and checked
 * there. Native functions arrive as delegates, and a first-failure-wins Fail helper keeps the
 * earliest stage and reason.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Formats.Asn1;
using System.Security.AccessControl;

namespace Molds.Platform.Windows.Security;

/// <summary>
/// Every member is static and stateless across calls: each observation keeps its own locals and
/// returns a new record, so concurrent observations of different handles share nothing but the
/// constants and readonly fields below.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsTrustVerifier
{
    /// <summary>
    /// Upper bound for ObserveHeldFileDigest. With 64 KiB chunks a 32 MiB file needs 512 full
    /// reads, far below the 8192-call budget, so only many short reads can exhaust the budget.
    /// </summary>
    internal const long MaximumDigestFileBytes = 32L * 1024 * 1024;
    /// <summary>
    /// Counts every read attempt in one digest, including short ones; reaching it stops hashing
    /// with the ReadCallBudget stage and leaves no digest.
    /// </summary>
    internal const int MaximumDigestReadCalls = 8192;
    /// <summary>
    /// Bounds both the sizing answer and every resized request in ReadKernelSecurity, and the
    /// length accepted by ValidateSecurityDescriptorSubset.
    /// </summary>
    internal const int MaximumSecurityDescriptorBytes = 128 * 1024;
    /// <summary>
    /// ReadFileStreams starts at 4096 bytes and multiplies by four, so the capacities tried are
    /// 4096, 16384, 65536, 262144 and this 1048576, five attempts at most.
    /// </summary>
    internal const int MaximumFileStreamBufferBytes = 1024 * 1024;
    /// <summary>
    /// DecodeFileStreamInformation accepts at most this many entries; a list that still links
    /// onward after the 256th entry is rejected.
    /// </summary>
    internal const int MaximumFileStreamEntries = 256;
    internal const int MaximumFileStreamNameBytes = 16 * 1024;
    /// <summary>
    /// One chunk width shared by the file digest, the PE prefix reader, borrowed memory reads and
    /// the destination check in ReadCurrentProcessCertificateMemory.
    /// </summary>
    internal const int MaximumPeReadChunkBytes = 64 * 1024;
    /// <summary>
    /// 256 calls of 64 KiB could cover 16 MiB, well above the 1 MiB prefix, so this budget only
    /// trips when reads keep returning short counts.
    /// </summary>
    internal const int MaximumPeReadCalls = 256;
    internal const int MaximumPeHeaderPrefixBytes = 1024 * 1024;
    /// <summary>
    /// Shared by all Read calls within one ReadProviderCertificateCore run, since they append to a
    /// single list of steps.
    /// </summary>
    internal const int MaximumCertificateMemoryReadCalls = 256;
    /// <summary>
    /// Caps encoded certificate bytes both when read from borrowed memory and when passed to
    /// DecodeCertificateCandidate or returned by a provider callback.
    /// </summary>
    internal const int MaximumCertificateObservationBytes = 1024 * 1024;
    /// <summary>
    /// Longest drive-absolute path TryReadFilePath accepts, before the four-character native prefix
    /// is added.
    /// </summary>
    internal const int MaximumReadPathCharacters = 32_760;
    /// <summary>
    /// ReadFinalPath gives up with FinalPathTooLong when the handle reports a length above this.
    /// </summary>
    private const uint MaximumFinalPathCharacters = 32_767;
    /// <summary>
    /// Copied into a local before each WinVerifyTrust call because the action is passed by
    /// reference.
    /// </summary>
    private static readonly Guid GenericVerifyV2Action = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// Decodes stream names as little-endian UTF-16 without a byte order mark and throws on invalid
    /// sequences such as an unpaired surrogate, instead of substituting replacement characters.
    /// </summary>
    private static readonly UnicodeEncoding StrictStreamUnicode = new(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Values written into WinTrustData: no UI, no revocation checking, the file member of the
    /// union, and the verify and close state actions used as a pair by ObserveTrustState.
    /// </summary>
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;

    /// <summary>
    /// OR-ed together into ProviderFlags so the verify call does not check revocation and takes
    /// retrieved URL data only from cache.
    /// </summary>
    private const uint WtdRevocationCheckNone = 0x00000010;
    private const uint WtdCacheOnlyUrlRetrieval = 0x00001000;

    /// <summary>
    /// HRESULT values that FormatStatus turns into short labels; any other status is printed as
    /// hexadecimal.
    /// </summary>
    private const int TrustEProviderUnknown = unchecked((int)0x800B0001);
    private const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
    private const int TrustENoSignature = unchecked((int)0x800B0100);
    private const int CertEUntrustedRoot = unchecked((int)0x800B0109);
    private const int TrustEExplicitDistrust = unchecked((int)0x800B0111);
    private const int TrustEBadDigest = unchecked((int)0x80096010);

    /// <summary>
    /// SetLastError is set so QueryFileAttributesNative can read the native error through
    /// Marshal.GetLastPInvokeError.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFileAttributesW(string path);

    /// <summary>
    /// Called with information classes 18, 1, 0 and 7 in this file; the caller supplies a buffer
    /// and its exact size in bytes.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern int GetFileInformationByHandleEx(
        nint handle,
        int informationClass,
        nint output,
        uint outputBytes);

    /// <summary>
    /// Used first with a null buffer to learn the required size, then with a buffer of that size.
    /// </summary>
    [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern int GetKernelObjectSecurity(
        nint handle,
        uint requested,
        nint output,
        uint bytes,
        out uint required);

    /// <summary>
    /// The search-path attribute limits the DLL lookup to the System32 directory.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("wintrust.dll", EntryPoint = "WTHelperProvDataFromStateData", ExactSpelling = true)]
    private static extern nint NativeProviderData(nint state);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("wintrust.dll", EntryPoint = "WTHelperGetProvSignerFromChain", ExactSpelling = true)]
    private static extern nint NativeProviderSigner(nint provider, uint signer, int counterSigner, uint counterIndex);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("wintrust.dll", EntryPoint = "WTHelperGetProvCertFromChain", ExactSpelling = true)]
    private static extern nint NativeProviderCertificate(nint signer, uint certificate);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", ExactSpelling = true)]
    private static extern nint NativeGetCurrentProcess();

    /// <summary>
    /// Copies from an address in the current process with an explicit result and byte count, so a
    /// bad borrowed pointer yields a recorded failure instead of a managed dereference.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("kernel32.dll", EntryPoint = "ReadProcessMemory", ExactSpelling = true, SetLastError = true)]
    private static extern int NativeReadProcessMemory(
        nint process,
        nint address,
        nint buffer,
        nuint count,
        out nuint transferred);

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint GetDriveTypeW(string root);

    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint sharing, nint securityAttributes, uint disposition, uint flags, nint templateFile);

    /// <summary>
    /// Buffer size and return value are in characters, not bytes; ReadFinalPath doubles them to
    /// size its allocation.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(nint file, nint output, uint characters, uint flags);

    /// <summary>
    /// Receives the policy identifier as a pointer-sized integer and fills the caller's status
    /// structure by reference.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("crypt32.dll", EntryPoint = "CertVerifyCertificateChainPolicy", ExactSpelling = true)]
    private static extern int NativeChainPolicy(nint policy, nint chain, ref ChainPolicyParameters parameters, ref ChainPolicyStatus status);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint windowHandle, ref Guid actionId, nint trustData);

    /// <summary>
    /// Filled by information class 18; three 8-byte fields, 24 bytes, and copied into the identity
    /// of a file information read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct TrustFileIdInfo
    {
        public ulong VolumeSerialNumber;
        public ulong FileIdLow;
        public ulong FileIdHigh;
    }

    /// <summary>
    /// Filled by information class 1; ReadPinnedInformationCore rejects a record whose Directory
    /// flag disagrees with the caller's expectation, a non-zero DeletePending, or negative sizes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct TrustFileStandardInfo
    {
        public long AllocationSize;
        public long EndOfFile;
        public uint NumberOfLinks;
        public byte DeletePending;
        public byte Directory;
    }

    /// <summary>
    /// Filled by information class 0; Attributes is later tested for the directory bit and the bit
    /// reported as ReparsePoint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct TrustFileBasicInfo
    {
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint Attributes;
    }

    /// <summary>
    /// FilePath points to a CoTaskMem Unicode copy of the path owned by ObserveTrustState;
    /// FileHandle carries the held handle, or zero for the path-only status check.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WinTrustFileInfo
    {
        public uint StructSize;
        public nint FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }

    /// <summary>
    /// Marshaled into unmanaged memory so the verify call can write StateData there; the close call
    /// must see that same StateData.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WinTrustData
    {
        public uint StructSize;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint FileInfo;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    /// <summary>
    /// Only Size is set; ReadChainPolicy treats any change to Flags or Extra after the call as
    /// damaged guards.
    /// </summary>
    internal struct ChainPolicyParameters
    {
        internal uint Size;
        internal uint Flags;
        internal nint Extra;
    }

    /// <summary>
    /// Error starts at uint.MaxValue and both indexes at -1, so fields the policy call leaves
    /// untouched stay recognisable in the result.
    /// </summary>
    internal struct ChainPolicyStatus
    {
        internal uint Size;
        internal uint Error;
        internal int ChainIndex;
        internal int ElementIndex;
        internal nint Extra;
    }

    /// <summary>
    /// Injection points: each Native or Query...Native method in this class matches one of these
    /// shapes, and other implementations can be passed in their place.
    /// </summary>
    internal delegate int TrustCall(nint windowHandle, ref Guid actionId, nint trustData);
    internal delegate uint DriveTypeCall(string explicitRoot);
    internal delegate uint FileAttributesCall(string explicitNativePath, out int win32Error);
    internal delegate int FileInformationCall(nint file, int informationClass, nint output, uint outputBytes, out int win32Error);
    internal delegate uint FinalPathCall(nint file, nint output, uint characters, uint flags, out int win32Error);
    internal delegate int KernelSecurityCall(
        nint file,
        uint requestedInformation,
        nint output,
        uint outputBytes,
        out uint requiredBytes,
        out int win32Error);
    internal delegate SafeFileHandle OpenReadFileCall(string nativePath, uint access, uint sharing, uint disposition, uint flags, out int win32Error);
    internal delegate int ReadFileRangeCall(SafeFileHandle file, Span<byte> destination, long offset);
    /// <summary>
    /// The Winapi calling-convention attribute applies when such a delegate is marshalled as an
    /// unmanaged function pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate nint TrustProviderDataCall(nint borrowedState);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate nint TrustProviderSignerCall(nint provider, uint signer, int counterSigner, uint counterIndex);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate nint TrustProviderCertificateCall(nint signer, uint certificate);
    /// <summary>
    /// Receives the provider state pointer, which is valid only until the close call, and must
    /// return bytes it has already copied out.
    /// </summary>
    internal delegate byte[] ProviderCertificateCall(nint borrowedTrustState);
    internal delegate int BorrowedCertificateMemoryRead(ulong address, Span<byte> destination);
    /// <summary>
    /// Like BorrowedCertificateMemoryRead, but also returns the native return value, transferred
    /// count and error code so each read step can record them.
    /// </summary>
    internal delegate WindowsTrustBorrowedMemoryResult BorrowedCertificateMemoryReadWithStatus(ulong address, Span<byte> destination);
    internal delegate WindowsTrustProviderCertificateRead LiveSignerRead(nint borrowedState, CancellationToken token);
    internal delegate X509Certificate2 PlainCertificateLoad(ReadOnlySpan<byte> encoded);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int ChainPolicyCall(nint policy, nint borrowedChain, ref ChainPolicyParameters parameters, ref ChainPolicyStatus status);

    /// <summary>
    /// Uses X509CertificateLoader.LoadCertificate as the loader; the candidate's encoded bytes are
    /// observed by the overload below.
    /// </summary>
    internal static WindowsTrustCertificateDecodingObservation DecodeCertificateCandidate(
        WindowsTrustCertificateCandidateBytes candidate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return DecodeCertificateCandidate(
            candidate.GetEncodedBytes(),
            static bytes => X509CertificateLoader.LoadCertificate(bytes),
            cancellationToken);
    }

    /// <summary>
    /// Works in stages and records how far it got. Before a step that may throw, stage is set to
    /// that step's name and cleared afterwards, so the catch block attributes an exception to the
    /// step that raised it.
    /// </summary>
    internal static WindowsTrustCertificateDecodingObservation DecodeCertificateCandidate(
        ReadOnlySpan<byte> encoded,
        PlainCertificateLoad load,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(load);
        long started = Stopwatch.GetTimestamp();
        int count = encoded.Length;
        string? fingerprint = null;
        string? stage = null;
        string? validation = null;
        // Both values keep their first assignment, so a later failure never hides the earliest
        // stage and reason.
        void Fail(string at, string reason)
        {
            stage ??= at;
            validation ??= reason;
        }

        string? exceptionType = null;
        string? cleanupError = null;
        int? hresult = null;
        int? cleanupHresult = null;
        bool envelopeVerified = false;
        bool loadEntered = false;
        bool loadReturned = false;
        bool cleanupAttempted = false;
        bool? exactEncoding = null;
        WindowsTrustDecodedCertificateFields? fields = null;
        X509Certificate2? context = null;
        try
        {
            // Order matters: cancellation is reported before the size checks, and the 1 MiB cap is
            // enforced before any copy or hash is made.
            if (cancellationToken.IsCancellationRequested)
            { Fail("Input", "CancelledBeforeDecoding"); }
            else if (count == 0)
            { Fail("Input", "EncodedCertificateEmpty"); }
            else if (count > MaximumCertificateObservationBytes)
            { Fail("Input", "CertificateObservationLimitExceeded"); }
            else
            {
                // All later steps use this one copy, so the fingerprint, the DER envelope check,
                // the loader and the exact-encoding comparison see identical bytes.
                byte[] owned = encoded.ToArray();
                // Computed before parsing, so rejected input still carries a fingerprint that
                // other observations can be matched against.
                fingerprint = Convert.ToHexString(SHA256.HashData(owned));
                stage = "CertificateEnvelope";
                // Throws for anything other than one DER certificate envelope; the catch then
                // reports stage CertificateEnvelope and envelopeVerified stays false, so the
                // loader is never entered.
                ReadSingleCertificateEnvelope(owned);
                envelopeVerified = true;
                stage = null;
                if (cancellationToken.IsCancellationRequested)
                { Fail("Load", "CancelledBeforeCertificateLoad"); }
                else
                {
                    loadEntered = true;
                    stage = "Load";
                    // The loader may throw; the catch then reports stage Load with loadEntered
                    // true and loadReturned false.
                    context = load(owned);
                    loadReturned = true;
                    stage = null;
                    if (context is null)
                    { Fail("Load", "CertificateContextUnavailable"); }
                    else if (cancellationToken.IsCancellationRequested)
                    { Fail("Load", "CancelledAfterCertificateLoad"); }
                    else
                    {
                        stage = "ExactEncoding";
                        // Requires the loaded certificate's RawData to be byte-for-byte the input,
                        // so a loader that re-encodes or drops data fails with
                        // DecodedCertificateBytesDiffer.
                        exactEncoding = context.RawData.AsSpan().SequenceEqual(owned);
                        if (!exactEncoding.Value)
                        {
                            stage = null;
                            Fail("ExactEncoding", "DecodedCertificateBytesDiffer");
                        }
                        else if (context.HasPrivateKey)
                        {
                            stage = null;
                            Fail("PublicCertificate", "UnexpectedPrivateKeyContext");
                        }
                        else
                        {
                            stage = "PublicCertificateFields";
                            // Each extension is reduced to its OID, critical flag, length and a
                            // SHA-256 hex digest of its raw value, rather than its content.
                            WindowsTrustCertificateExtensionFields[] extensions = context.Extensions.Cast<X509Extension>()
                                .Select(extension => new WindowsTrustCertificateExtensionFields(
                                    extension.Oid?.Value, extension.Critical, extension.RawData.Length,
                                    HashCertificateFact(extension.RawData))).ToArray();
                            // Validity times are converted to UTC; subject, issuer, key value and
                            // optional key parameters are recorded only as SHA-256 hex digests.
                            fields = new WindowsTrustDecodedCertificateFields(
                                context.Version, context.NotBefore.ToUniversalTime(), context.NotAfter.ToUniversalTime(),
                                context.SignatureAlgorithm.Value, context.PublicKey.Oid.Value,
                                HashCertificateFact(context.SubjectName.RawData), HashCertificateFact(context.IssuerName.RawData),
                                HashCertificateFact(context.PublicKey.EncodedKeyValue.RawData),
                                context.PublicKey.EncodedParameters is { } parameters
                                    ? HashCertificateFact(parameters.RawData)
                                    : null,
                                Array.AsReadOnly(extensions));
                            stage = null;
                            if (cancellationToken.IsCancellationRequested)
                            { Fail("Observation", "CancelledAfterObservation"); }
                        }
                    }
                }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Exception type name and HResult are kept; a failure with no active stage is
            // attributed to Observation.
            exceptionType = error.GetType().Name;
            hresult = error.HResult;
            Fail(stage ?? "Observation", "CertificateDecodingException");
        }
        finally
        {
            // Runs on every path, including exceptions. A Dispose failure goes into separate
            // cleanup fields and never changes stage or validation.
            if (context is not null)
            {
                cleanupAttempted = true;
                try { context.Dispose(); }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    cleanupError = error.GetType().Name;
                    cleanupHresult = error.HResult;
                }
            }
        }
        // Both timestamps are raw Stopwatch ticks; the elapsed time is their difference divided by
        // Stopwatch.Frequency.
        return new WindowsTrustCertificateDecodingObservation(
            count, fingerprint, envelopeVerified, loadEntered, loadReturned, exactEncoding, fields,
            stage, validation, exceptionType, hresult, cleanupAttempted, cleanupError, cleanupHresult,
            cancellationToken.IsCancellationRequested, started, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Uppercase hexadecimal SHA-256, always 64 characters, including for an empty array.
    /// </summary>
    private static string HashCertificateFact(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Accepts exactly one direct Certificate SEQUENCE whose BIT STRING consumes the rest of
    /// the caller-owned byte array. It never invokes native X.509 processing.
    /// </summary>
    private static void ReadSingleCertificateEnvelope(ReadOnlyMemory<byte> owned)
    {
        // DER rules reject indefinite lengths and non-minimal encodings, so a BER-encoded
        // certificate fails here.
        var outer = new AsnReader(owned, AsnEncodingRules.DER);
        var certificate = outer.ReadSequence();
        // Trailing bytes after the outer SEQUENCE throw, so two concatenated certificates are
        // rejected.
        outer.ThrowIfNotEmpty();
        // The to-be-signed part must be a SEQUENCE but its content is not inspected here.
        certificate.ReadSequence();
        var signedAlgorithm = certificate.ReadSequence();
        signedAlgorithm.ReadObjectIdentifier();
        // An algorithm identifier may carry zero or one parameters value of any type; a second
        // value fails the following emptiness check.
        if (signedAlgorithm.HasData) signedAlgorithm.ReadEncodedValue();
        signedAlgorithm.ThrowIfNotEmpty();
        // The signature BIT STRING must be the last element; the unused-bit count is discarded.
        certificate.ReadBitString(out _);
        certificate.ThrowIfNotEmpty();
    }

    /// <summary>
    /// Checks a parent directory handle against its expected path, then queries the destination's
    /// attributes twice and classifies it as absent, present or unknown. The parent is read and
    /// path-matched both before and after the queries so a swapped or changed parent is reported.
    /// </summary>
    internal static WindowsTrustDestinationRead ObserveHeldDestination(
        SafeFileHandle parent,
        string parentPath,
        string destinationPath,
        FileInformationCall information,
        FinalPathCall finalPath,
        FileAttributesCall attributes,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(information);
        ArgumentNullException.ThrowIfNull(finalPath);
        ArgumentNullException.ThrowIfNull(attributes);

        var started = Stopwatch.GetTimestamp();
        var leased = false;
        var pinned = false;
        var handle = nint.Zero;
        WindowsTrustFileInformationRead? parentBefore = null, parentAfter = null;
        var parentMatchedBefore = false;
        var parentMatchedAfter = false;
        var paths = new List<WindowsTrustFinalPathStep>();
        var leaves = new List<WindowsTrustDestinationQuery>();
        string? stage = null;
        string? exception = null;
        // First failure wins; the destination state is forced to Unknown at the end whenever a
        // stage is set.
        void Fail(string value) => stage ??= value;

        // The final path must begin with the four-character native prefix and the rest must pass
        // TryReadFilePath. For example, a handle path of \\?\C:\Data matches an expected C:\Data,
        // compared case-insensitively.
        bool Match(string expected, CancellationToken ct)
        {
            var path = ReadFinalPath(handle, finalPath, paths, ct, out var validation);
            return validation is null && path is not null &&
                path.StartsWith(@"\\?\", StringComparison.Ordinal) &&
                TryReadFilePath(path[4..], out var actual) &&
                actual.Equals(expected, StringComparison.OrdinalIgnoreCase);
        }

        // Each call adds one entry to leaves. The native error is kept only when the attribute
        // value is uint.MaxValue, and an exception name is copied to the outer exception field as
        // well.
        void Query(string path)
        {
            var started = Stopwatch.GetTimestamp();
            uint? value = null;
            int? error = null;
            string? failed = null;
            try
            {
                value = attributes(@"\\?\" + path, out var nativeError);
                if (value == uint.MaxValue) error = nativeError;
            }
            catch (Exception current) when (current is not OutOfMemoryException)
            {
                failed = current.GetType().Name;
                exception = failed;
            }
            leaves.Add(new WindowsTrustDestinationQuery(value, error, failed, started, Stopwatch.GetTimestamp()));
        }

        string? requestedParent = null, requestedDestination = null;
        var destinationState = WindowsTrustDestinationState.Unknown;
        try
        {
            // The destination's directory must equal the parent. For parent C:\A, destination
            // C:\A\b.txt passes, while C:\A\sub\b.txt fails with PathSelection.
            if (token.IsCancellationRequested) { Fail("Cancellation"); }
            else if (!TryReadFilePath(parentPath, out var parentExplicit) ||
                     !TryReadFilePath(destinationPath, out var destinationExplicit) ||
                     !string.Equals(Path.GetDirectoryName(destinationExplicit), parentExplicit, StringComparison.OrdinalIgnoreCase))
            { Fail("PathSelection"); }
            else if (parent.IsInvalid || parent.IsClosed) { Fail("Handle"); }
            else
            {
                // Only SHA-256 digests of the requested paths go into the result, not the paths
                // themselves.
                requestedParent = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(parentExplicit)));
                requestedDestination = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(destinationExplicit)));
                // The lease keeps the SafeHandle from closing the native handle while the raw
                // value is in use; leased records whether the matching release is owed.
                parent.DangerousAddRef(ref leased);
                handle = parent.DangerousGetHandle();
                parentBefore = ReadPinnedDirectoryInformation(handle, information, token);
                if (token.IsCancellationRequested) { Fail("Cancellation"); }
                else if (!IsUsableDirectory(parentBefore)) { Fail("ParentBeforeInformation"); }
                else
                {
                    parentMatchedBefore = Match(parentExplicit, token);
                    if (token.IsCancellationRequested) { Fail("Cancellation"); }
                    else if (!parentMatchedBefore) { Fail("ParentBeforePath"); }
                    else
                    {
                        // pinned is set only after the parent has passed its before checks; the
                        // after read, after path match and leaf classification all depend on it.
                        pinned = true;
                        // Two queries let a change between them be seen; a cancellation after the
                        // first one skips the second, which later fails the exactly-two rule.
                        Query(destinationExplicit);
                        if (token.IsCancellationRequested) { Fail("Cancellation"); }
                        else Query(destinationExplicit);
                    }
                }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            exception = error.GetType().Name;
            Fail("Observation");
        }
        finally
        {
            try
            {
                if (pinned)
                {
                    // CancellationToken.None lets the after read finish even when the caller has
                    // cancelled, so the comparison still has data.
                    parentAfter = ReadPinnedDirectoryInformation(handle, information, CancellationToken.None);
                    if (TryReadFilePath(parentPath, out var parentExplicit))
                    { parentMatchedAfter = Match(parentExplicit, CancellationToken.None); }
                }
            }
            finally { if (leased) parent.DangerousRelease(); }
        }
        // Besides the state comparison, the creation time must be unchanged, which catches a
        // directory deleted and recreated between reads.
        if (pinned && (!IsUsableDirectory(parentAfter) || parentBefore!.State != parentAfter!.State ||
            parentBefore.Basic?.CreationTime != parentAfter.Basic?.CreationTime))
        { Fail("ParentChanged"); }
        if (pinned && !parentMatchedAfter) Fail("ParentAfterPath");
        if (pinned && stage is null)
        {
            // Error 2 from both queries means absent; two successes with equal attributes mean
            // present. Otherwise error 3 yields LeafPathNotFound, any other error LeafQuery, and
            // anything else LeafChanged: for example, attributes first and error 2 second.
            if (leaves.Count != 2 || leaves.Any(query => query.ExceptionType is not null || query.Attributes is null))
            { Fail("LeafQuery"); }
            else if (leaves.All(query => query.Attributes == uint.MaxValue && query.Win32Error == 2))
            { destinationState = WindowsTrustDestinationState.AbsentObserved; }
            else if (leaves.All(query => query.Attributes != uint.MaxValue) &&
                     leaves[0].Attributes == leaves[1].Attributes)
            { destinationState = WindowsTrustDestinationState.PresentObserved; }
            else
            {
                if (leaves.Any(query => query.Win32Error == 3)) Fail("LeafPathNotFound");
                else if (leaves.Any(query => query.Attributes == uint.MaxValue &&
                         query.Win32Error != 2)) Fail("LeafQuery");
                else Fail("LeafChanged");
            }
        }
        // Checked after the lease is released; a closed parent makes the result unknown even when
        // every query succeeded.
        if (parent.IsClosed) Fail("HandleClosed");
        if (token.IsCancellationRequested) Fail("Cancellation");
        if (stage is not null) destinationState = WindowsTrustDestinationState.Unknown;
        return new WindowsTrustDestinationRead(
            parentBefore, parentAfter, parentMatchedBefore, parentMatchedAfter,
            Array.AsReadOnly(paths.ToArray()), Array.AsReadOnly(leaves.ToArray()),
            destinationState, stage, exception, token.IsCancellationRequested,
            parent.IsClosed, started, Stopwatch.GetTimestamp())
        {
            RequestedParentPathSha256 = requestedParent,
            RequestedDestinationPathSha256 = requestedDestination,
        };
    }

    /// <summary>
    /// The last error is read only when the invalid attribute value is returned; otherwise it is
    /// reported as zero.
    /// </summary>
    internal static uint QueryFileAttributesNative(string explicitPath, out int error)
    {
        uint value = GetFileAttributesW(explicitPath);
        error = value == uint.MaxValue ? Marshal.GetLastPInvokeError() : 0;
        return value;
    }

    /// <summary>
    /// Hashes an entire file of up to 32 MiB with SHA-256, reading 64 KiB chunks at explicit
    /// offsets through the read delegate, and fails if the file information differs between before
    /// and after.
    /// </summary>
    internal static WindowsTrustFileDigestRead ObserveHeldFileDigest(
        SafeFileHandle file,
        FileInformationCall information,
        ReadFileRangeCall read,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(information);
        ArgumentNullException.ThrowIfNull(read);
        var started = Stopwatch.GetTimestamp();
        var leased = false;
        var entered = false;
        var handle = nint.Zero;
        WindowsTrustFileInformationRead? before = null, after = null;
        long requested = 0, acquired = 0;
        string? stage = null, exception = null, sha256 = null;
        var steps = new List<WindowsTrustPeReadStep>();
        // Holds file content between reads; it is zeroed in the finally block whether hashing
        // succeeds or not.
        var buffer = new byte[MaximumPeReadChunkBytes];
        void Fail(string reason) => stage ??= reason;
        bool Cancelled()
        {
            if (!token.IsCancellationRequested) return false;
            Fail("Cancellation");
            return true;
        }

        try
        {
            // Cancelled() records the failure itself, so the empty branch only stops further work.
            if (Cancelled()) { }
            else if (file.IsInvalid || file.IsClosed) Fail("Handle");
            else
            {
                file.DangerousAddRef(ref leased);
                handle = file.DangerousGetHandle();
                before = ReadPinnedFileInformation(handle, information, token);
                if (Cancelled()) { }
                else if (before.State is not { } state) Fail("BeforeInformation");
                else if (state.Length is < 0 or > MaximumDigestFileBytes ||
                    (state.Attributes.Value & 0x0400) != 0) Fail("Selection");
                else
                {
                    entered = true;
                    // A zero-length file skips the loop and gets the digest of empty input.
                    requested = state.Length;
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

                    while (acquired < requested && !Cancelled())
                    {
                        if (steps.Count == MaximumDigestReadCalls)
                        {
                            Fail("ReadCallBudget");
                            break;
                        }
                        // For a 100,000-byte file the widths are 65,536 and then 34,464; each call
                        // reads at offset acquired.
                        var width = (int)Math.Min(buffer.Length, requested - acquired);
                        var callStarted = Stopwatch.GetTimestamp();
                        int? count = null;
                        string? thrown = null;
                        int? thrownHresult = null;
                        // The call receives the SafeFileHandle itself, not the raw value, and
                        // fills the span starting at index zero.
                        try { count = read(file, buffer.AsSpan(0, width), acquired); }
                        catch (Exception error) when (error is not OutOfMemoryException)
                        {
                            thrown = error.GetType().Name;
                            thrownHresult = error.HResult;
                        }
                        // Every attempt is recorded, including one that throws, before the outcome
                        // is judged.
                        steps.Add(new WindowsTrustPeReadStep(
                            acquired, width, count, thrown, thrownHresult, callStarted,
                            Stopwatch.GetTimestamp()));
                        if (thrown is not null)
                        {
                            exception = thrown;
                            Fail("ReadException");
                            break;
                        }
                        // A zero count is treated as a failure, so a file that shrinks during
                        // hashing stops the loop instead of spinning.
                        if (count is null or <= 0 || count > width) { Fail("ReadCount"); break; }
                        hash.AppendData(buffer.AsSpan(0, count.Value));
                        acquired += count.Value;
                    }
                    // The digest is produced only for a complete read with no failure, so a
                    // partial hash is never reported.
                    if (stage is null && acquired == requested)
                    { sha256 = Convert.ToHexString(hash.GetHashAndReset()); }
                }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            exception = error.GetType().Name;
            Fail("Observation");
        }
        finally
        {
            // entered guarantees before was taken, so an after read exists whenever a comparison
            // is expected.
            try { if (entered) after = ReadPinnedFileInformation(handle, information, CancellationToken.None); }
            finally
            {
                CryptographicOperations.ZeroMemory(buffer);
                if (leased)
                {
                    // A failed release is recorded as HandleRelease but does not replace an
                    // earlier stage.
                    try { file.DangerousRelease(); }
                    catch (Exception error) when (error is not OutOfMemoryException)
                    {
                        exception = error.GetType().Name;
                        Fail("HandleRelease");
                    }
                }
            }
        }
        // The after read must have a state and equal the before state; otherwise FileStateChanged
        // is reported.
        if (entered && after?.State is null) Fail("AfterInformation");
        else if (entered && before!.State != after!.State) Fail("FileStateChanged");
        if (file.IsClosed) Fail("HandleClosed");
        // Called for its side effect, so a cancellation seen only at the end is still recorded.
        Cancelled();
        return new WindowsTrustFileDigestRead(
            before, after, requested, acquired, sha256, Array.AsReadOnly(steps.ToArray()),
            stage, exception, token.IsCancellationRequested, file.IsClosed, started,
            Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Accepts only the exact access, sharing, disposition and flag values that OpenReadOnlyFile
    /// passes, and throws ArgumentException for any other combination before CreateFileW is called.
    /// </summary>
    internal static Microsoft.Win32.SafeHandles.SafeFileHandle OpenReadFileNative(string path, uint access, uint sharing, uint disposition, uint flags, out int error)
    {
        if (access != 0x8000_0000 || sharing != 1U || disposition != 3 || flags != 0x0020_0080)
        { throw new ArgumentException("Only the reviewed read-only existing-file request is supported."); }
        var file = CreateFileW(path, access, sharing, nint.Zero, disposition, flags, nint.Zero);
        // The native error is captured only for an invalid handle; a valid handle reports zero.
        error = file.IsInvalid ? Marshal.GetLastPInvokeError() : 0;
        return file;
    }

    /// <summary>
    /// Runs the trust observation with no provider callback; the returned record carries the full
    /// before and after information reads.
    /// </summary>
    internal static WindowsTrustFileObservation ObserveHeldFileInformation(
        string absolutePath,
        SafeFileHandle heldFile,
        FileInformationCall fileInformation,
        TrustCall trustCall,
        CancellationToken cancellationToken)
    {
        return ObserveHeldFileInformationCore(absolutePath, heldFile, fileInformation, trustCall, null, cancellationToken);
    }

    /// <summary>
    /// Same as above, but the callback reads the provider state before close.
    /// </summary>
    internal static WindowsTrustFileObservation ObserveHeldFileInformationWithProviderState(
        string absolutePath,
        SafeFileHandle heldFile,
        FileInformationCall fileInformation,
        TrustCall trustCall,
        ProviderCertificateCall observe,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(observe);
        return ObserveHeldFileInformationCore(absolutePath, heldFile, fileInformation, trustCall, observe, cancellationToken);
    }

    /// <summary>
    /// Wraps ObserveHeldFile with a readState function that also keeps the full information reads.
    /// The call finishes before the with-expression runs, so the captured before and after locals
    /// already hold what Read stored.
    /// </summary>
    private static WindowsTrustFileObservation ObserveHeldFileInformationCore(
        string absolutePath,
        SafeFileHandle heldFile,
        FileInformationCall fileInformation,
        TrustCall trustCall,
        ProviderCertificateCall? observe,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(fileInformation);
        WindowsTrustFileInformationRead? before = null, after = null;
        return (observe is null
            ? ObserveHeldFile(absolutePath, heldFile, Read, trustCall, cancellationToken)
            : ObserveHeldFileWithProviderState(absolutePath, heldFile, Read, trustCall, observe, cancellationToken)) with
        {
            BeforeInformation = before,
            AfterInformation = after,
        };

        // The first call stores before and uses the caller's token; the second stores after and
        // uses CancellationToken.None so it completes. When State is null it returns null, which
        // ReadState passes through with no error, so the trust call is skipped.
        WindowsTrustFileState Read(nint handle)
        {
            var information = ReadPinnedFileInformation(
                handle, fileInformation, before is null ? cancellationToken : CancellationToken.None);
            if (before is null) before = information;
            else after = information;
            return information.State!;
        }
    }

    /// <summary>
    /// File and directory variants differ only in the directory expectation checked by
    /// ReadPinnedInformationCore.
    /// </summary>
    internal static WindowsTrustFileInformationRead ReadPinnedFileInformation(nint handle, FileInformationCall query, CancellationToken cancellationToken)
        => ReadPinnedInformationCore(handle, query, cancellationToken, expectDirectory: false);

    internal static WindowsTrustFileInformationRead ReadPinnedDirectoryInformation(nint handle, FileInformationCall query, CancellationToken cancellationToken)
        => ReadPinnedInformationCore(handle, query, cancellationToken, expectDirectory: true);

    /// <summary>
    /// Reads identity, standard and basic information in that order and stops at the first failure,
    /// returning whatever was filled so far with the failing class name and any validation reason.
    /// Cancellation between reads returns without a failure name; the result's cancellation flag
    /// shows why.
    /// </summary>
    private static WindowsTrustFileInformationRead ReadPinnedInformationCore(nint handle, FileInformationCall query, CancellationToken cancellationToken, bool expectDirectory)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Zero and -1 (the invalid handle value) are rejected before any call.
        if (handle == nint.Zero || handle == new nint(-1))
        { throw new ArgumentException("A pinned open file handle is required.", nameof(handle)); }
        var started = Stopwatch.GetTimestamp();
        var steps = new List<WindowsTrustInformationStep>();
        WindowsTrustFileIdentity? identity = null;
        WindowsTrustStandardInformation? standard = null;
        WindowsTrustBasicInformation? basic = null;
        WindowsTrustFileInformationRead Result(string? failure = null, string? validation = null) => new(
            identity, standard, basic, Array.AsReadOnly(steps.ToArray()), failure, validation,
            cancellationToken.IsCancellationRequested, started, Stopwatch.GetTimestamp());
        if (cancellationToken.IsCancellationRequested) return Result();

        if (!ReadInformation<TrustFileIdInfo>(handle, 18, query, steps, out var idInformation))
        { return Result("FileIdInfo"); }
        identity = new(
            idInformation.VolumeSerialNumber,
            idInformation.FileIdLow,
            idInformation.FileIdHigh);
        if (cancellationToken.IsCancellationRequested) return Result();

        if (!ReadInformation<TrustFileStandardInfo>(handle, 1, query, steps, out var standardInformation))
        { return Result("FileStandardInfo"); }
        standard = new(
            standardInformation.AllocationSize,
            standardInformation.EndOfFile,
            standardInformation.NumberOfLinks,
            standardInformation.DeletePending,
            standardInformation.Directory);
        // The Directory byte must match expectDirectory, so a file handle given to the directory
        // reader fails with NotDirectory and the reverse with Directory.
        if ((standardInformation.Directory != 0) != expectDirectory)
        { return Result("FileStandardInfo", expectDirectory ? "NotDirectory" : "Directory"); }
        if (standardInformation.DeletePending != 0) return Result("FileStandardInfo", "DeletePending");
        if (standardInformation.EndOfFile < 0) return Result("FileStandardInfo", "InvalidFileLength");
        if (standardInformation.AllocationSize < 0) return Result("FileStandardInfo", "InvalidAllocationSize");
        if (cancellationToken.IsCancellationRequested) return Result();

        if (!ReadInformation<TrustFileBasicInfo>(handle, 0, query, steps, out var basicInformation))
        { return Result("FileBasicInfo"); }
        basic = new(
            basicInformation.CreationTime,
            basicInformation.LastAccessTime,
            basicInformation.LastWriteTime,
            basicInformation.ChangeTime,
            basicInformation.Attributes);
        // The directory attribute bit must agree with the same expectation, so standard and basic
        // information cannot contradict each other.
        if (((basicInformation.Attributes & 0x0000_0010U) != 0) != expectDirectory) return Result("FileBasicInfo", "DirectoryMetadataConflict");

        return Result();
    }

    /// <summary>
    /// Besides a complete, valid read of a live directory, any of four further attribute bits,
    /// including the one reported elsewhere as ReparsePoint, disqualifies the row.
    /// </summary>
    internal static bool IsUsableDirectory(WindowsTrustFileInformationRead? row) =>
        row?.State is not null && row.ValidationError is null &&
        row.Standard is { Directory: not 0, DeletePending: 0 } &&
        row.Basic is { Attributes: var attributes } &&
        (attributes & (0x0400 | 0x1000 | 0x0004_0000 | 0x0040_0000)) == 0;

    /// <summary>
    /// Fills a guard pattern around the output area to detect writes beyond the declared size. For
    /// the 24-byte identity record: 56 bytes are allocated, output is bytes 16 to 39, guards are 0
    /// to 15 and 40 to 55. A step is recorded in the finally block even when marshaling throws.
    /// </summary>
    private static bool ReadInformation<T>(nint handle, int informationClass, FileInformationCall query, List<WindowsTrustInformationStep> steps, out T value) where T : struct
    {
        var expected = Marshal.SizeOf<T>();
        var buffer = Marshal.AllocHGlobal(expected + 32);
        var started = Stopwatch.GetTimestamp();
        int? result = null;
        int? nativeError = null;
        string? thrown = null;
        var borderIntact = true;
        value = default;
        try
        {
            for (var i = 0; i < expected + 32; i++) Marshal.WriteByte(buffer, i, 0xA5);
            var output = IntPtr.Add(buffer, 16);
            try
            {
                // The callee receives the exact structure size, not the padded allocation, so any
                // write into the trailing guard is an overrun.
                result = query(handle, informationClass, output, checked((uint)expected), out var error);
                if (result == 0) nativeError = error;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            { thrown = error.GetType().Name; }
            for (var i = 0; i < 16; i++)
            {
                borderIntact &= Marshal.ReadByte(buffer, i) == 0xA5 &&
                    Marshal.ReadByte(buffer, 16 + expected + i) == 0xA5;
            }
            // Success requires a non-zero result, no exception and intact guards; a failure result
            // leaves value at its default.
            if (result is not null and not 0 && thrown is null && borderIntact)
            {
                try { value = Marshal.PtrToStructure<T>(output); return true; }
                catch (Exception error) when (error is not OutOfMemoryException) { thrown = error.GetType().Name; return false; }
            }
            return false;
        }
        finally
        {
            var finished = Stopwatch.GetTimestamp();
            Marshal.FreeHGlobal(buffer);
            steps.Add(new(informationClass, result, nativeError, thrown, borderIntact, started, finished));
        }
    }

    /// <summary>
    /// The native error is read only when the call returns zero.
    /// </summary>
    internal static int QueryFileInformationNative(
        nint handle,
        int informationClass,
        nint output,
        uint outputBytes,
        out int win32Error)
    {
        var result = GetFileInformationByHandleEx(handle, informationClass, output, outputBytes);
        win32Error = result == 0 ? Marshal.GetLastPInvokeError() : 0;
        return result;
    }

    /// <summary>
    /// Reads the held file's or directory's security descriptor and returns it as Base64 text in
    /// the variable named sddl, with before and after information reads and the descriptor's
    /// control flags.
    /// </summary>
    internal static WindowsTrustFileSecurityRead ObserveHeldFileSecurity(
        SafeFileHandle file,
        FileInformationCall information,
        KernelSecurityCall security,
        bool directory,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(information);
        ArgumentNullException.ThrowIfNull(security);
        var started = Stopwatch.GetTimestamp();
        var leased = false;
        var entered = false;
        var handle = nint.Zero;
        WindowsTrustFileInformationRead? before = null, after = null;
        var steps = new List<WindowsTrustSecurityQueryStep>();
        string? sddl = null;
        string? stage = null;
        string? exception = null;
        ushort? control = null;
        void Fail(string value) => stage ??= value;
        // directory picks which information reader runs, so a mismatched handle fails the before
        // read with a validation error.
        WindowsTrustFileInformationRead Information(CancellationToken ct) =>
            directory ? ReadPinnedDirectoryInformation(handle, information, ct)
                      : ReadPinnedFileInformation(handle, information, ct);

        try
        {
            if (token.IsCancellationRequested) Fail("Cancellation");
            else if (file.IsInvalid || file.IsClosed) Fail("Handle");
            else
            {
                file.DangerousAddRef(ref leased);
                handle = file.DangerousGetHandle();
                before = Information(token);
                if (token.IsCancellationRequested) Fail("Cancellation");
                else if (before.State is null || before.ValidationError is not null) Fail("BeforeInformation");
                else
                {
                    entered = true;
                    // ReadKernelSecurity sets failure to null on success, so assigning it to stage
                    // does not mask an earlier value; stage is still null here.
                    sddl = ReadKernelSecurity(handle, security, steps, token, out control, out var failure, out exception);
                    stage = failure;
                }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            exception = error.GetType().Name;
            Fail("Observation");
        }
        finally
        {
            try { if (entered) after = Information(CancellationToken.None); }
            finally { if (leased) file.DangerousRelease(); }
        }
        // A validation error on the after read counts as a failure here as well, unlike the digest
        // and PE observers, which check only for a missing state.
        if (entered && (after?.State is null || after.ValidationError is not null)) Fail("AfterInformation");
        else if (entered && (before!.State != after!.State ||
            before.Basic?.CreationTime != after.Basic?.CreationTime)) Fail("FileStateChanged");
        if (file.IsClosed) Fail("HandleClosed");
        if (token.IsCancellationRequested) Fail("Cancellation");
        // 0x0000_0007 is recorded as the requested information mask, the same value QuerySecurity
        // passes on every call.
        return new WindowsTrustFileSecurityRead(
            before, after, 0x0000_0007, sddl, control, Array.AsReadOnly(steps.ToArray()),
            stage, exception, token.IsCancellationRequested, file.IsClosed, started,
            Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// The native error is read only when the call returns zero; required is passed through in both
    /// cases.
    /// </summary>
    internal static int QueryKernelSecurityNative(
        nint handle,
        uint requested,
        nint output,
        uint bytes,
        out uint required,
        out int error)
    {
        var result = GetKernelObjectSecurity(handle, requested, output, bytes, out required);
        error = result == 0 ? Marshal.GetLastPInvokeError() : 0;
        return result;
    }

    /// <summary>
    /// Makes a sizing call with a null buffer, then up to three guarded reads, growing only when
    /// the callee asks for more. For example, sizing reports 180 bytes; a read reporting 240
    /// retries at 240; a third shortfall ends in SecurityResizeLimit.
    /// </summary>
    private static string? ReadKernelSecurity(
        nint handle,
        KernelSecurityCall query,
        List<WindowsTrustSecurityQueryStep> steps,
        CancellationToken token,
        out ushort? control,
        out string? failure,
        out string? exception)
    {
        control = null;
        failure = null;
        exception = null;
        var sizing = QuerySecurity(handle, query, IntPtr.Zero, 0, out var started, out var ended);
        steps.Add(new(
            0, sizing.Required, sizing.Result, sizing.Error, sizing.Exception,
            true, started, ended));
        if (token.IsCancellationRequested)
        {
            failure = "Cancellation";
            return null;
        }
        if (sizing.Exception is not null)
        {
            failure = "SecuritySizingException";
            exception = sizing.Exception;
            return null;
        }
        // The sizing call must fail with error 122 and report between 20 and 128 KiB; a sizing
        // call that succeeds is rejected too.
        if (sizing.Result != 0 || sizing.Error != 122 || sizing.Required is null or < 20 or > MaximumSecurityDescriptorBytes)
        {
            failure = "SecuritySizing";
            return null;
        }

        var capacity = sizing.Required.Value;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (token.IsCancellationRequested)
            {
                failure = "Cancellation";
                return null;
            }
            // The capacity never exceeds 128 KiB, so this checked cast cannot overflow.
            var length = checked((int)capacity);
            var buffer = Marshal.AllocHGlobal(length + 32);
            try
            {
                for (var i = 0; i < length + 32; i++) Marshal.WriteByte(buffer, i, 0xA5);
                var output = IntPtr.Add(buffer, 16);
                var read = QuerySecurity(handle, query, output, capacity, out started, out ended);
                var intact = true;
                for (var i = 0; i < 16; i++)
                {
                    intact &= Marshal.ReadByte(buffer, i) == 0xA5 &&
                        Marshal.ReadByte(buffer, 16 + length + i) == 0xA5;
                }
                steps.Add(new(
                    capacity, read.Required, read.Result, read.Error,
                    read.Exception, intact, started, ended));
                // Guard damage is checked first, before the result or exception, because the
                // buffer itself can no longer be relied on.
                if (!intact) { failure = "SecurityBufferGuard"; return null; }
                if (read.Exception is not null)
                {
                    failure = "SecurityQueryException";
                    exception = read.Exception;
                    return null;
                }
                if (token.IsCancellationRequested) { failure = "Cancellation"; return null; }
                if (read.Result is null or 0)
                {
                    // A retry needs error 122 and a strictly larger size within the bound, so the
                    // same or a smaller request cannot loop.
                    if (read.Error == 122 && read.Required is { } next && next > capacity && next <= MaximumSecurityDescriptorBytes)
                    { capacity = next; continue; }
                    failure = "SecurityQuery";
                    return null;
                }
                // On success the reported size is the descriptor length; it must be at least 20
                // and fit the buffer, and exactly that many bytes are copied.
                if (read.Required is null or < 20 || read.Required > capacity)
                { failure = "SecurityReturnedLength"; return null; }
                var bytes = new byte[checked((int)read.Required.Value)];
                Marshal.Copy(output, bytes, 0, bytes.Length);
                try
                {
                    // Shape errors become SecurityDescriptorShape; other exceptions propagate to
                    // the caller's catch, and the finally block still frees the buffer.
                    control = ValidateSecurityDescriptorSubset(bytes);
                    return Convert.ToBase64String(bytes);
                }
                catch (InvalidDataException error)
                {
                    failure = "SecurityDescriptorShape";
                    exception = error.GetType().Name;
                    return null;
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        failure = "SecurityResizeLimit";
        return null;
    }

    /// <summary>
    /// Always requests information mask 7 and records the required size even when the call
    /// succeeds; the error is kept only for a zero result.
    /// </summary>
    private static (int? Result, uint? Required, int? Error, string? Exception) QuerySecurity(
        nint handle,
        KernelSecurityCall query,
        nint output,
        uint capacity,
        out long started,
        out long ended)
    {
        started = Stopwatch.GetTimestamp();
        int? result = null;
        int? error = null;
        uint? required = null;
        string? thrown = null;
        try
        {
            result = query(handle, 7,
                output, capacity, out var needed, out var nativeError);
            required = needed;
            if (result == 0) error = nativeError;
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        { thrown = caught.GetType().Name; }
        ended = Stopwatch.GetTimestamp();
        return (result, required, error, thrown);
    }

    /// <summary>
    /// Checks length, revision byte 1 and control bit 0x8000, which the message calls
    /// self-relative, before parsing with RawSecurityDescriptor. Parse errors are rethrown as
    /// InvalidDataException, the only type ReadKernelSecurity catches.
    /// </summary>
    internal static ushort ValidateSecurityDescriptorSubset(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length is < 20 or > MaximumSecurityDescriptorBytes || bytes[0] != 1 ||
            (BinaryPrimitives.ReadUInt16LittleEndian(bytes[2..]) & 0x8000) == 0)
        { throw new InvalidDataException("Security descriptor is not a bounded self-relative revision1 descriptor."); }
        try
        {
            var descriptor = new RawSecurityDescriptor(bytes.ToArray(), 0);
            return (ushort)descriptor.ControlFlags;
        }
        catch (ArgumentException error)
        { throw new InvalidDataException("Acquired security descriptor is malformed.", error); }
    }

    /// <summary>
    /// Walks linked 24-byte headers: next offset, name length in bytes, size and allocation size,
    /// followed by a UTF-16 name. A 14-byte name makes the entry at least 38 bytes, so the smallest
    /// valid next offset is 40, the next multiple of 8. An entry whose next offset is zero ends the
    /// list; bytes after it are ignored.
    /// </summary>
    internal static IReadOnlyList<WindowsTrustFileStreamEntry> DecodeFileStreamInformation(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length is < 24 or > MaximumFileStreamBufferBytes)
        { throw new InvalidDataException("File stream buffer is outside its declared bound."); }
        var offset = 0;
        var entries = new List<WindowsTrustFileStreamEntry>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            // Ensures a full header fits before it is read, and stops after 256 entries if the
            // list keeps linking on.
            if (entries.Count == MaximumFileStreamEntries || offset > buffer.Length - 24)
            { throw new InvalidDataException("File stream enumeration is truncated or exceeds its declared bound."); }
            var row = buffer[offset..];
            var next = BinaryPrimitives.ReadUInt32LittleEndian(row);
            var nameBytes = BinaryPrimitives.ReadUInt32LittleEndian(row[4..]);
            var size = BinaryPrimitives.ReadInt64LittleEndian(row[8..]);
            var allocation = BinaryPrimitives.ReadInt64LittleEndian(row[16..]);
            // The name must be non-empty, even-length, at most 16 KiB and fully inside the buffer;
            // negative sizes are rejected.
            if (nameBytes is 0 or > MaximumFileStreamNameBytes || nameBytes % 2 != 0 ||
                nameBytes > row.Length - 24 || size < 0 || allocation < 0)
            { throw new InvalidDataException("File stream metadata is incomplete or unsupported."); }
            var count = checked((int)nameBytes);
            string name;
            try { name = StrictStreamUnicode.GetString(row.Slice(24, count)); }
            catch (DecoderFallbackException error)
            { throw new InvalidDataException("File stream name encoding is invalid.", error); }
            // Names are compared ignoring case, so two entries differing only in case are treated
            // as duplicates.
            if (name.Contains('\0') || !names.Add(name))
            { throw new InvalidDataException("File stream names are empty,ambiguous or malformed."); }
            entries.Add(new(name, size, allocation));
            if (next == 0) return Array.AsReadOnly(entries.ToArray());
            // The next entry must be 8-aligned, lie beyond this entry's name, and leave room for a
            // header.
            if (next % 8 != 0 || next < 24UL + nameBytes || next > row.Length - 24)
            { throw new InvalidDataException("File stream next offset is invalid."); }
            offset = checked(offset + (int)next);
        }
    }

    /// <summary>
    /// Tries 4096, 16384, 65536, 262144 and 1048576 bytes in turn, moving on only for native errors
    /// 122 or 234. Each attempt's step is recorded in the finally block, which also runs on
    /// continue.
    /// </summary>
    private static IReadOnlyList<WindowsTrustFileStreamEntry>? ReadFileStreams(
        nint handle,
        FileInformationCall query,
        List<WindowsTrustFileStreamQueryStep> steps,
        CancellationToken token,
        out string? failure,
        out string? exceptionType)
    {
        failure = null;
        exceptionType = null;
        for (var capacity = 4096; capacity <= MaximumFileStreamBufferBytes; capacity *= 4)
        {
            if (token.IsCancellationRequested) { failure = "Cancellation"; return null; }
            var buffer = Marshal.AllocHGlobal(capacity + 32);
            var started = Stopwatch.GetTimestamp();
            int? result = null;
            int? nativeError = null;
            string? thrown = null;
            var intact = true;
            try
            {
                // Same guard layout as ReadInformation: 16 bytes of 0xA5 on each side of the
                // output region.
                for (var i = 0; i < capacity + 32; i++) Marshal.WriteByte(buffer, i, 0xA5);
                var output = IntPtr.Add(buffer, 16);
                try
                {
                    result = query(
                        handle,
                        7,
                        output,
                        checked((uint)capacity),
                        out var error);
                    if (result == 0) nativeError = error;
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    thrown = error.GetType().Name;
                    exceptionType = thrown;
                }
                for (var i = 0; i < 16; i++)
                {
                    intact &= Marshal.ReadByte(buffer, i) == 0xA5 &&
                        Marshal.ReadByte(buffer, 16 + capacity + i) == 0xA5;
                }
                if (!intact) { failure = "StreamBufferGuard"; return null; }
                if (thrown is not null) { failure = "StreamQueryException"; return null; }
                if (token.IsCancellationRequested) { failure = "Cancellation"; return null; }
                if (result is null or 0)
                {
                    if (nativeError is 122 or 234)
                    {
                        // At the largest capacity a too-small error ends with StreamBufferLimit
                        // instead of growing further.
                        if (capacity == MaximumFileStreamBufferBytes) { failure = "StreamBufferLimit"; return null; }
                        continue;
                    }
                    failure = "StreamQuery";
                    return null;
                }
                // The whole capacity is copied; the decoder follows the offsets and ignores bytes
                // past the final entry.
                var bytes = new byte[capacity];
                Marshal.Copy(output, bytes, 0, capacity);
                try { return DecodeFileStreamInformation(bytes); }
                catch (InvalidDataException error)
                {
                    failure = "StreamShape";
                    exceptionType = error.GetType().Name;
                    return null;
                }
            }
            finally
            {
                steps.Add(new(capacity, new(
                    7, result, nativeError,
                    thrown, intact, started, Stopwatch.GetTimestamp())));
                Marshal.FreeHGlobal(buffer);
            }
        }
        // Reached only if the growth sequence passes the maximum without landing on it exactly.
        failure = "StreamBufferLimit";
        return null;
    }

    /// <summary>
    /// Lists the held file's streams between before and after information reads; entries stay empty
    /// whenever the stream read fails.
    /// </summary>
    internal static WindowsTrustFileStreamsRead ObserveHeldFileStreams(
        SafeFileHandle file,
        FileInformationCall information,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(information);
        var started = Stopwatch.GetTimestamp();
        var leased = false;
        var entered = false;
        var handle = nint.Zero;
        WindowsTrustFileInformationRead? before = null, after = null;
        IReadOnlyList<WindowsTrustFileStreamEntry> entries = Array.Empty<WindowsTrustFileStreamEntry>();
        var steps = new List<WindowsTrustFileStreamQueryStep>();
        string? stage = null, exception = null;
        void Fail(string value) => stage ??= value;
        try
        {
            if (token.IsCancellationRequested) Fail("Cancellation");
            else if (file.IsInvalid || file.IsClosed) Fail("Handle");
            else
            {
                file.DangerousAddRef(ref leased);
                handle = file.DangerousGetHandle();
                before = ReadPinnedFileInformation(handle, information, token);
                if (token.IsCancellationRequested) Fail("Cancellation");
                else if (before.State is null) Fail("BeforeInformation");
                else
                {
                    entered = true;
                    entries = ReadFileStreams(
                        handle, information, steps, token,
                        out var failure, out var exceptionType) ?? Array.Empty<WindowsTrustFileStreamEntry>();
                    // Stage and exception come straight from the stream read, so a stream failure
                    // is the reported failure; a later after-read mismatch does not replace it.
                    stage = failure;
                    exception = exceptionType;
                }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            exception = error.GetType().Name;
            Fail("Observation");
        }
        finally
        {
            try { if (entered) after = ReadPinnedFileInformation(handle, information, CancellationToken.None); }
            finally { if (leased) file.DangerousRelease(); }
        }
        if (entered && after?.State is null) Fail("AfterInformation");
        else if (entered && (before!.State != after!.State ||
            before.Basic?.CreationTime != after.Basic?.CreationTime)) Fail("FileStateChanged");
        if (file.IsClosed) Fail("HandleClosed");
        if (token.IsCancellationRequested) Fail("Cancellation");
        return new WindowsTrustFileStreamsRead(
            before, after, entries, Array.AsReadOnly(steps.ToArray()), stage, exception,
            token.IsCancellationRequested, file.IsClosed, started, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Binds the wintrust helpers and the ReadProcessMemory reader, using the current process's
    /// pointer width.
    /// </summary>
    internal static WindowsTrustProviderCertificateRead ReadNativeProviderCertificate(
        nint borrowedState,
        WindowsTrustCertificateSelection selection,
        CancellationToken cancellationToken)
    {
        return ReadProviderCertificateWithMemoryStatus(
            borrowedState,
            nint.Size,
            selection,
            NativeProviderData,
            NativeProviderSigner,
            NativeProviderCertificate,
            ReadCurrentProcessCertificateMemory,
            cancellationToken);
    }

    /// <summary>
    /// Same bindings, but also reads and checks the signer structure prefix before the certificate.
    /// </summary>
    internal static WindowsTrustProviderCertificateRead ReadNativeProviderCertificateWithSigner(
        nint borrowedState,
        WindowsTrustCertificateSelection selection,
        CancellationToken cancellationToken)
    {
        return ReadProviderCertificateAndSignerWithMemoryStatus(
            borrowedState,
            nint.Size,
            selection,
            NativeProviderData,
            NativeProviderSigner,
            NativeProviderCertificate,
            ReadCurrentProcessCertificateMemory,
            cancellationToken);
    }

    /// <summary>
    /// Copies current-process memory into destination through ReadProcessMemory. The range must fit
    /// the pointer width: on 32 bits, address 0xFFFFFFF0 with 32 bytes needs 31 more bytes past the
    /// start but only 15 remain, so it throws.
    /// </summary>
    internal static unsafe WindowsTrustBorrowedMemoryResult ReadCurrentProcessCertificateMemory(
        ulong address,
        Span<byte> destination)
    {
        if (destination.Length is <= 0 or > MaximumPeReadChunkBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(destination));
        }
        // On a 64-bit process any non-zero address passes; the overflow test still rejects ranges
        // that wrap past ulong.MaxValue.
        var maximum = nint.Size == 4 ? uint.MaxValue : ulong.MaxValue;
        if (address == 0UL || address > maximum ||
            (ulong)(destination.Length - 1) > maximum - address)
        {
            throw new ArgumentOutOfRangeException(nameof(address));
        }
        // destination is pinned for the native write; its length has already been checked to be at
        // least one byte.
        fixed (byte* buffer = &destination.GetPinnableReference())
        {
            var result = NativeReadProcessMemory(
                NativeGetCurrentProcess(),
                (nint)address,
                (nint)buffer,
                (nuint)destination.Length,
                out var transferred);
            // The last error is read only when the native call returns zero.
            int? error = result == 0 ? Marshal.GetLastPInvokeError() : null;
            return new WindowsTrustBorrowedMemoryResult(result, transferred, error);
        }
    }

    /// <summary>
    /// Reads up to the first 1 MiB of the held file into an exact-size array and parses the PE
    /// headers from whatever was read. A 300,000-byte file takes five reads: four of 65,536 bytes
    /// and one of 37,856.
    /// </summary>
    internal static WindowsTrustPeFileObservation ObserveHeldPeHeaderPrefix(
        SafeFileHandle file,
        FileInformationCall information,
        ReadFileRangeCall read,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(information);
        ArgumentNullException.ThrowIfNull(read);

        var started = Stopwatch.GetTimestamp();
        WindowsTrustFileInformationRead? before = null;
        WindowsTrustFileInformationRead? after = null;
        WindowsTrustPeHeaderRead? header = null;
        var held = false;
        var entered = false;
        var requested = 0;
        var acquired = 0;
        string? stage = null, validation = null, exception = null, cleanupFailure = null;
        string? sha256 = null;
        int? hresult = null;
        byte[]? bytes = null;
        var steps = new List<WindowsTrustPeReadStep>();
        var handle = nint.Zero;
        void Fail(string at, string reason) { stage ??= at; validation ??= reason; }
        bool Cancelled()
        {
            if (!cancellationToken.IsCancellationRequested) return false;
            Fail("Cancellation", "Cancelled");
            return true;
        }
        void Acquire()
        {
            if (Cancelled()) return;
            if (file.IsClosed || file.IsInvalid)
            {
                Fail("Ownership", "InvalidOrClosedHandle");
                return;
            }
            // Stage is set during the lease so an exception from DangerousAddRef is attributed to
            // Ownership.
            stage = "Ownership";
            file.DangerousAddRef(ref held);
            handle = file.DangerousGetHandle();
            stage = null;

            before = ReadPinnedFileInformation(handle, information, cancellationToken);
            if (Cancelled()) return;
            if (before.State is not { } state)
            {
                Fail("BeforeInformation", "IncompleteInitialFileInformation");
                return;
            }
            if ((state.Attributes.Value & 0x0400) != 0)
            {
                Fail("BeforeInformation", "ReparsePoint");
                return;
            }
            // The cast cannot overflow because the value is at most 1 MiB.
            requested = (int)Math.Min(state.Length, MaximumPeHeaderPrefixBytes);
            bytes = new byte[requested];
            entered = true;
            while (acquired < requested)
            {
                if (Cancelled()) return;
                if (steps.Count == MaximumPeReadCalls)
                {
                    Fail("Read", "ReadCallBudgetExceeded");
                    return;
                }
                var width = Math.Min(MaximumPeReadChunkBytes, requested - acquired);
                var callStarted = Stopwatch.GetTimestamp();
                int? count = null;
                string? thrown = null;
                int? thrownHresult = null;
                // Each read writes straight into its slot of bytes at the file offset equal to the
                // bytes already acquired.
                try { count = read(file, bytes.AsSpan(acquired, width), acquired); }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    thrown = error.GetType().Name;
                    thrownHresult = error.HResult;
                }
                steps.Add(new WindowsTrustPeReadStep(
                    acquired, width, count, thrown, thrownHresult, callStarted,
                    Stopwatch.GetTimestamp()));
                if (thrown is not null)
                {
                    exception = thrown;
                    hresult = thrownHresult;
                    Fail("Read", "ReadException");
                    return;
                }
                if (count is null or < 0 || count > width)
                {
                    Fail("Read", "InvalidReadCount");
                    return;
                }
                // Zero before the requested length means the file ended early, such as one
                // truncated after its length was read.
                if (count == 0)
                {
                    Fail("Read", "UnexpectedEndOfFile");
                    return;
                }
                acquired += count.Value;
            }
        }
        try { Acquire(); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            exception = error.GetType().Name;
            hresult = error.HResult;
            Fail("Observation", "ObservationException");
        }
        finally
        {
            // The after read runs only once the array exists, so the comparison below always has a
            // before state.
            try { if (entered) after = ReadPinnedFileInformation(handle, information, CancellationToken.None); }
            finally
            {
                if (held)
                {
                    try { file.DangerousRelease(); }
                    catch (Exception error) when (error is not OutOfMemoryException)
                    {
                        cleanupFailure = error.GetType().Name;
                        Fail("Ownership", "HandleLeaseCleanupUncertain");
                    }
                }
            }
        }
        var closed = file.IsClosed;
        if (closed) Fail("Ownership", "HandleClosedDuringObservation");
        if (entered)
        {
            // Runs even after a read failure, parsing only the acquired bytes; bytes is non-null
            // whenever entered is true.
            header = ReadPeHeaderPrefix(bytes.AsSpan(0, acquired));
            // An empty file gets the digest of empty input; a non-empty file whose first read
            // failed gets none.
            if (acquired > 0 || requested == 0)
            { sha256 = Convert.ToHexString(SHA256.HashData(bytes.AsSpan(0, acquired))); }
            if (after?.State is null) Fail("AfterInformation", "IncompleteFinalFileInformation");
            else if (before!.State != after.State) Fail("AfterInformation", "SelectedFileStateChanged");
        }
        Cancelled();
        return new WindowsTrustPeFileObservation(
            before, after, header, entered, requested, acquired, sha256,
            Array.AsReadOnly(steps.ToArray()), stage, validation, exception, hresult,
            cancellationToken.IsCancellationRequested, closed, cleanupFailure, started,
            Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Positional read that returns zero at end of file and does not use or move a shared file
    /// position.
    /// </summary>
    internal static int ReadFileRangeNative(SafeFileHandle file, Span<byte> destination, long offset) =>
        RandomAccess.Read(file, destination, offset);

    /// <summary>
    /// Parses the DOS header, the offset at 0x3C, the PE signature, the 20-byte COFF header, the
    /// optional header magic, the data directory count and the section table bounds. It returns the
    /// first error found along with every field read so far.
    /// </summary>
    internal static WindowsTrustPeHeaderRead ReadPeHeaderPrefix(ReadOnlySpan<byte> prefix)
    {
        var length = prefix.Length;
        uint? pe = null, directories = null;
        ushort? machine = null, sections = null, optionalBytes = null, flags = null, magic = null;
        string? format = null;
        long? sectionOffset = null;
        WindowsTrustPeHeaderRead Result(string? error) => new(
            length, pe, machine, sections, optionalBytes, flags, magic, directories,
            format, sectionOffset, error);
        // Written as bytes ≤ length − offset so large values cannot overflow the sum.
        bool Present(long offset, long bytes) =>
            offset >= 0 && bytes >= 0 && offset <= length && bytes <= length - offset;
        if (length > MaximumPeHeaderPrefixBytes) return Result("PrefixLimitExceeded");
        if (!Present(0, 64)) return Result("DosHeaderIncomplete");
        if (prefix[0] != (byte)'M' || prefix[1] != (byte)'Z') return Result("DosSignatureMismatch");
        // For example, an offset of 0x80 puts the COFF header at 0x84 and the optional header at
        // 0x98.
        pe = BinaryPrimitives.ReadUInt32LittleEndian(prefix.Slice(0x3C, 4));
        // An offset below 0x40 would place the PE signature inside the 64-byte DOS header.
        if (pe < 0x40) return Result("PeOffsetOverlapsDosHeader");
        if (!Present(pe.Value, 4)) return Result("PeOffsetOutsideObservedPrefix");
        // The offset is already known to lie inside a prefix of at most 1 MiB, so this cast fits.
        var peOffset = checked((int)pe.Value);
        if (prefix[peOffset] != (byte)'P' || prefix[peOffset + 1] != (byte)'E' ||
            prefix[peOffset + 2] != 0 || prefix[peOffset + 3] != 0)
        { return Result("PeSignatureMismatch"); }
        var headerOffset = (long)peOffset + 4;
        if (!Present(headerOffset, 20)) return Result("CoffHeaderIncomplete");
        var coff = prefix.Slice(checked((int)headerOffset), 20);
        machine = BinaryPrimitives.ReadUInt16LittleEndian(coff);
        sections = BinaryPrimitives.ReadUInt16LittleEndian(coff[2..]);
        optionalBytes = BinaryPrimitives.ReadUInt16LittleEndian(coff[16..]);
        flags = BinaryPrimitives.ReadUInt16LittleEndian(coff[18..]);
        var optionalOffset = headerOffset + 20;
        // Recorded before the size checks, so even a failed result reports where the section table
        // would start.
        sectionOffset = optionalOffset + optionalBytes.Value;
        if (optionalBytes < 2) return Result("OptionalHeaderSizeTooSmall");
        if (!Present(optionalOffset, 2)) return Result("OptionalHeaderIncomplete");
        magic = BinaryPrimitives.ReadUInt16LittleEndian(prefix.Slice(checked((int)optionalOffset), 2));
        var minimumOptional = magic switch
        {
            0x10B => 96,
            0x20B => 112,
            _ => 0,
        };
        if (minimumOptional == 0) return Result("OptionalMagicUnknown");
        format = magic == 0x10B ? "PE32" : "PE32+";
        if (optionalBytes < minimumOptional) return Result("OptionalHeaderSizeTooSmall");
        if (!Present(optionalOffset, minimumOptional)) return Result("OptionalHeaderIncomplete");
        // The directory count is the last four bytes of the fixed part: offset 92 for PE32 and 108
        // for PE32+.
        directories = BinaryPrimitives.ReadUInt32LittleEndian(prefix.Slice(
            checked((int)optionalOffset) + minimumOptional - 4, 4));
        // Each data directory takes 8 bytes: a PE32+ optional header of 240 bytes leaves 128 bytes
        // after the fixed 112, so 16 directories fit exactly.
        if ((long)directories.Value * 8 > optionalBytes.Value - minimumOptional)
        { return Result("DirectoryCountOutsideOptionalHeader"); }
        if (!Present(optionalOffset, optionalBytes.Value)) return Result("OptionalHeaderIncomplete");
        // Only the three listed machine values are tied to a magic; other machines pass with
        // either magic.
        if ((machine == 0x14C && magic != 0x10B) ||
            ((machine == 0x8664 || machine == 0xAA64) &&
             magic != 0x20B))
        { return Result("KnownMachineOptionalMagicMismatch"); }
        if (sections > 96)
        { return Result("SectionCountExceedsDocumentedLoaderLimit"); }
        // Each section header is 40 bytes and the whole table must lie inside the observed prefix.
        if (!Present(sectionOffset.Value, sections.Value * 40L))
        { return Result("SectionTableOutsideObservedPrefix"); }
        return Result(null);
    }

    /// <summary>
    /// Uses the plain read delegate, which returns only a byte count, so read steps carry no native
    /// status.
    /// </summary>
    internal static WindowsTrustProviderCertificateRead ReadProviderCertificate(
        nint borrowedState,
        int pointerBytes,
        WindowsTrustCertificateSelection selection,
        TrustProviderDataCall providerData,
        TrustProviderSignerCall signer,
        TrustProviderCertificateCall certificate,
        BorrowedCertificateMemoryRead memory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(memory);
        return ReadProviderCertificateCore(
            borrowedState,
            pointerBytes,
            selection,
            providerData,
            signer,
            certificate,
            memory,
            null,
            includeSignerPrefix: false,
            cancellationToken);
    }

    /// <summary>
    /// Uses the status-returning read delegate, so each step records the native return value,
    /// transferred count and error code.
    /// </summary>
    internal static WindowsTrustProviderCertificateRead ReadProviderCertificateWithMemoryStatus(
        nint borrowedState,
        int pointerBytes,
        WindowsTrustCertificateSelection selection,
        TrustProviderDataCall providerData,
        TrustProviderSignerCall signer,
        TrustProviderCertificateCall certificate,
        BorrowedCertificateMemoryReadWithStatus memory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(memory);
        return ReadProviderCertificateCore(
            borrowedState,
            pointerBytes,
            selection,
            providerData,
            signer,
            certificate,
            null,
            memory,
            includeSignerPrefix: false,
            cancellationToken);
    }

    /// <summary>
    /// Same as the status variant, plus the signer prefix read and its checks before the
    /// certificate lookup.
    /// </summary>
    internal static WindowsTrustProviderCertificateRead ReadProviderCertificateAndSignerWithMemoryStatus(
        nint borrowedState,
        int pointerBytes,
        WindowsTrustCertificateSelection selection,
        TrustProviderDataCall providerData,
        TrustProviderSignerCall signer,
        TrustProviderCertificateCall certificate,
        BorrowedCertificateMemoryReadWithStatus memory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(memory);
        return ReadProviderCertificateCore(
            borrowedState,
            pointerBytes,
            selection,
            providerData,
            signer,
            certificate,
            null,
            memory,
            includeSignerPrefix: true,
            cancellationToken);
    }

    /// <summary>
    /// Converts the signer's raw 64-bit file time to UTC. Values above long.MaxValue are rejected
    /// before conversion, and values beyond the DateTime range get the same reason from the
    /// exception path.
    /// </summary>
    internal static WindowsTrustSignerTimeObservation ObserveSignerVerificationTime(
        WindowsTrustProviderSignerFields signer)
    {
        ArgumentNullException.ThrowIfNull(signer);
        var value = signer.VerifyAsOfFileTimeBits;
        if (value > long.MaxValue)
        {
            return new WindowsTrustSignerTimeObservation(
                value, null, "FileTimeOutsideDateTimeRange");
        }
        try
        {
            return new WindowsTrustSignerTimeObservation(
                value, DateTime.FromFileTimeUtc((long)value), null);
        }
        catch (ArgumentOutOfRangeException)
        {
            return new WindowsTrustSignerTimeObservation(
                value, null, "FileTimeOutsideDateTimeRange");
        }
    }

    /// <summary>
    /// Follows borrowed pointers: provider data, selected signer, optional signer prefix,
    /// certificate entry, certificate context, then the encoded bytes, which are copied. For each
    /// sized structure it reads the 4-byte size, then the fixed prefix, and requires the prefix's
    /// own size to match the first read.
    /// </summary>
    private static WindowsTrustProviderCertificateRead ReadProviderCertificateCore(
        nint borrowedState,
        int pointerBytes,
        WindowsTrustCertificateSelection selection,
        TrustProviderDataCall providerData,
        TrustProviderSignerCall signer,
        TrustProviderCertificateCall certificate,
        BorrowedCertificateMemoryRead? memory,
        BorrowedCertificateMemoryReadWithStatus? memoryWithStatus,
        bool includeSignerPrefix,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(providerData);
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(certificate);
        var started = Stopwatch.GetTimestamp();
        uint? initialSize = null;
        uint? initialSignerSize = null;
        WindowsTrustProviderSignerFields? signerFields = null;
        WindowsTrustProviderCertificateFields? providerFields = null;
        WindowsTrustCertificateContextFields? context = null;
        WindowsTrustCertificateCandidateBytes? candidate = null;
        var lookups = new List<WindowsTrustCertificateLookupStep>();
        var reads = new List<WindowsTrustBorrowedMemoryStep>();
        string? stage = null;
        string? validation = null;
        string? exceptionType = null;
        int? hresult = null;
        void Fail(string at, string reason)
        { stage ??= at; validation ??= reason; }
        bool Cancelled()
        {
            if (!cancellationToken.IsCancellationRequested) return false;
            Fail("Cancellation", "Cancelled");
            return true;
        }
        // With 4-byte pointers every address must fit in 32 bits; with 8-byte pointers all
        // addresses pass.
        bool CheckedAddress(ulong address)
        {
            return pointerBytes == 8 || address <= uint.MaxValue;
        }
        // Rejects null and ranges that wrap past the pointer width. For 4 bytes, address
        // 0xFFFFFFFE with count 4 needs 3 more bytes but only 1 remains, so it fails; count 0
        // needs none.
        bool Range(string at, ulong address, int count)
        {
            var maximum = pointerBytes == 4 ? uint.MaxValue : ulong.MaxValue;
            if (address == 0)
            {
                Fail(at, "NullBorrowedPointer");
                return false;
            }
            if (!CheckedAddress(address) || count < 0 ||
                (ulong)Math.Max(0, count - 1) > maximum - address)
            {
                Fail(at, "BorrowedMemoryRangeOutsidePointerWidth");
                return false;
            }
            return true;
        }
        // Records one lookup step per call; a thrown exception, a zero result or a pointer wider
        // than the declared width each stops the chain.
        nint Lookup(string at, Func<nint> call)
        {
            if (Cancelled()) return nint.Zero;
            var callStarted = Stopwatch.GetTimestamp();
            nint value = nint.Zero;
            string? thrown = null;
            int? thrownHresult = null;
            bool? nonZero = null;
            try { value = call(); nonZero = value != nint.Zero; }
            catch (Exception error) when (error is not OutOfMemoryException)
            { thrown = error.GetType().Name; thrownHresult = error.HResult; }
            lookups.Add(new WindowsTrustCertificateLookupStep(
                at, nonZero, thrown, thrownHresult, callStarted, Stopwatch.GetTimestamp()));
            if (thrown is not null)
            {
                exceptionType = thrown;
                hresult = thrownHresult;
                Fail(at, "LookupException");
                return nint.Zero;
            }
            if (value == nint.Zero)
            {
                Fail(at, "LookupOutputUnavailable");
                return nint.Zero;
            }
            if (!CheckedAddress(PointerValue(value)))
            {
                Fail(at, "LookupPointerOutsideDeclaredWidth");
                return nint.Zero;
            }
            return value;
        }
        // Copies count bytes in chunks of at most 64 KiB. All calls share the 256-read budget and
        // abort on any exception, invalid count, native failure or zero progress.
        byte[]? Read(string at, ulong address, int count)
        {
            if (Cancelled() || !Range(at, address, count)) return null;
            var result = new byte[count];
            var total = 0;
            while (total < count)
            {
                if (Cancelled()) return null;
                if (reads.Count == MaximumCertificateMemoryReadCalls)
                {
                    Fail(at, "MemoryReadCallBudgetExceeded");
                    return null;
                }
                var width = Math.Min(MaximumPeReadChunkBytes, count - total);
                var memoryStarted = Stopwatch.GetTimestamp();
                int? transferred = null;
                WindowsTrustBorrowedMemoryResult? native = null;
                string? thrown = null;
                int? thrownHresult = null;
                try
                {
                    if (memoryWithStatus is not null)
                    {
                        native = memoryWithStatus(
                            address + (ulong)total,
                            result.AsSpan(total, width));
                        // A transferred count above int.MaxValue leaves transferred null, which is
                        // then judged an invalid read count.
                        if (native.Value.BytesTransferred <= int.MaxValue)
                        { transferred = (int)native.Value.BytesTransferred; }
                    }
                    else
                    {
                        transferred = memory!(address + (ulong)total,
                            result.AsSpan(total, width));
                    }
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    thrown = error.GetType().Name;
                    thrownHresult = error.HResult;
                }
                var validReadCount = transferred is { } readCount &&
                    readCount >= 0 &&
                    readCount <= width &&
                    thrown is null;
                // The flag named succeeded is true only when a status-returning reader reports
                // return value zero, which this code handles as a failed native read.
                var succeeded = native is { ReturnValue: 0 };
                // Copies the transferred bytes into the step; they go to ReportedBufferBytes when
                // the native return value is zero and to the main bytes field otherwise.
                IReadOnlyList<byte> valueBytes = validReadCount
                    ? Array.AsReadOnly(result.AsSpan(total, transferred!.Value).ToArray())
                    : Array.Empty<byte>();
                reads.Add(new WindowsTrustBorrowedMemoryStep(
                    at, width, transferred,
                    succeeded ? Array.Empty<byte>() : valueBytes,
                    thrown, thrownHresult, memoryStarted, Stopwatch.GetTimestamp())
                {
                    NativeReturnValue = native?.ReturnValue,
                    NativeTransferredBytes = native?.BytesTransferred,
                    NativeErrorCode = native?.ErrorCode,
                    NativeErrorApplicable = native is null ? null : succeeded,
                    ReportedBufferBytes = succeeded ? valueBytes : Array.Empty<byte>(),
                });
                if (thrown is not null)
                {
                    exceptionType = thrown;
                    hresult = thrownHresult;
                    Fail(at, "MemoryReadException");
                    return null;
                }
                if (!validReadCount)
                {
                    Fail(at, "InvalidMemoryReadCount");
                    return null;
                }
                if (succeeded)
                {
                    Fail(at, "NativeMemoryReadFailed");
                    return null;
                }
                // Zero bytes with no error would not advance total, so it is rejected to keep the
                // loop finite.
                if (transferred == 0)
                {
                    Fail(at, "IncompleteBorrowedMemoryRead");
                    return null;
                }
                total += transferred.Value;
            }
            return result;
        }

        try
        {
            if (Cancelled()) return ReadProviderCertificateResult();
            // Only 4- and 8-byte pointer layouts have parsers below.
            if (pointerBytes is not 4 and not 8)
            { Fail("Input", "UnsupportedPointerWidth"); return ReadProviderCertificateResult(); }
            if (borrowedState == nint.Zero) { Fail("Input", "BorrowedStateUnavailable"); return ReadProviderCertificateResult(); }
            if (!CheckedAddress(PointerValue(borrowedState)))
            { Fail("Input", "BorrowedStateOutsideDeclaredWidth"); return ReadProviderCertificateResult(); }

            var data = Lookup("ProviderData", () => providerData(borrowedState));
            if (data == nint.Zero) return ReadProviderCertificateResult();
            var selectedSigner = Lookup("Signer", () => signer(
                data, selection.SignerIndex, selection.CounterSigner, selection.CounterSignerIndex));
            if (selectedSigner == nint.Zero) return ReadProviderCertificateResult();

            if (includeSignerPrefix)
            {
                // The first 4 bytes of the signer structure hold its declared size.
                var lengthSegment = Read("SignerSize", PointerValue(selectedSigner), 4);
                if (lengthSegment is null) return ReadProviderCertificateResult();
                initialSignerSize = BinaryPrimitives.ReadUInt32LittleEndian(lengthSegment);
                // Fixed prefix widths read for the signer: 44 bytes with 4-byte pointers and 64
                // with 8-byte pointers.
                var signerWidth = pointerBytes == 4 ? 44 : 64;
                if (initialSignerSize < signerWidth)
                {
                    Fail("SignerPrefix", "SignerStructureTooSmall");
                    return ReadProviderCertificateResult();
                }
                var signerSegment = Read("SignerPrefix", PointerValue(selectedSigner), signerWidth);
                if (signerSegment is null) return ReadProviderCertificateResult();
                signerFields = ParseProviderSigner(signerSegment, pointerBytes);
                // A size that differs between the two reads means the structure changed under the
                // reader.
                if (signerFields.StructBytes != initialSignerSize)
                {
                    Fail("SignerPrefix", "SignerStructureSizeChanged");
                    return ReadProviderCertificateResult();
                }
                // The certificate index must be below the chain count seen in the signer prefix.
                if (selection.CertificateIndex >= signerFields.CertificateCount)
                {
                    Fail("SignerPrefix", "CertificateSelectionOutsideObservedSignerChain");
                    return ReadProviderCertificateResult();
                }
                if (signerFields.CertificateChain == 0)
                {
                    Fail("SignerPrefix", "SignerCertificateChainPointerUnavailable");
                    return ReadProviderCertificateResult();
                }
            }
            var selected = Lookup("Certificate", () => certificate(
                selectedSigner, selection.CertificateIndex));
            if (selected == nint.Zero) return ReadProviderCertificateResult();
            var sizeSegment = Read("ProviderCertificateSize", PointerValue(selected), 4);
            if (sizeSegment is null) return ReadProviderCertificateResult();
            initialSize = BinaryPrimitives.ReadUInt32LittleEndian(sizeSegment);
            // Fixed prefix widths for the provider certificate structure: 60 bytes with 4-byte
            // pointers and 88 with 8-byte pointers.
            var width = pointerBytes == 4 ? 60 : 88;
            if (initialSize < width)
            { Fail("ProviderCertificate", "ProviderStructureTooSmall"); return ReadProviderCertificateResult(); }
            var providerSegment = Read("ProviderCertificate", PointerValue(selected), width);
            if (providerSegment is null) return ReadProviderCertificateResult();
            providerFields = ParseProviderCertificate(providerSegment, pointerBytes);
            if (providerFields.StructBytes != initialSize)
            { Fail("ProviderCertificate", "ProviderStructureSizeChanged"); return ReadProviderCertificateResult(); }
            // Certificate context prefix widths: 20 or 40 bytes, up to and including the pointer
            // read last.
            var contextWidth = pointerBytes == 4 ? 20 : 40;
            var contextSegment = Read(
                "CertificateContext",
                providerFields.CertificateContext,
                contextWidth);
            if (contextSegment is null) return ReadProviderCertificateResult();
            context = ParseCertificateContext(contextSegment, pointerBytes);
            if (Cancelled()) return ReadProviderCertificateResult();
            // Only encoding type values 1 and 0x10001 are accepted.
            if (context.EncodingType is not 1 and not 0x10001)
            { Fail("CertificateContext", "UnsupportedCertificateEncoding"); return ReadProviderCertificateResult(); }
            if (context.EncodedByteCount == 0)
            { Fail("EncodedCertificate", "EncodedCertificateEmpty"); return ReadProviderCertificateResult(); }
            if (context.EncodedByteCount > MaximumCertificateObservationBytes)
            { Fail("EncodedCertificate", "CertificateObservationLimitExceeded"); return ReadProviderCertificateResult(); }
            // Bounded to 1 MiB just above, so the checked cast fits.
            var encodedSegment = Read(
                "EncodedCertificate",
                context.EncodedBytes,
                checked((int)context.EncodedByteCount));
            if (encodedSegment is null) return ReadProviderCertificateResult();
            // Copies the bytes so the result holds no reference into borrowed memory.
            candidate = WindowsTrustCertificateCandidateBytes.Copy(encodedSegment);
            Cancelled();
            return ReadProviderCertificateResult();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            exceptionType = error.GetType().Name;
            hresult = error.HResult;
            Fail("Observation", "ObservationException");
            return ReadProviderCertificateResult();
        }

        // A local function, so it reads the captured locals at the moment of each return,
        // including partial progress.
        WindowsTrustProviderCertificateRead ReadProviderCertificateResult()
        {
            return new(
                pointerBytes, selection, initialSize, providerFields, context, candidate,
                Array.AsReadOnly(lookups.ToArray()), Array.AsReadOnly(reads.ToArray()),
                stage, validation, exceptionType, hresult,
                cancellationToken.IsCancellationRequested, started, Stopwatch.GetTimestamp())
            {
                SignerPrefixRequested = includeSignerPrefix,
                FirstSignerStructBytes = initialSignerSize,
                SignerPrefix = signerFields,
            };
        }
    }

    /// <summary>
    /// All structure fields are little-endian and read at fixed byte offsets.
    /// </summary>
    private static uint CertificateU32(ReadOnlySpan<byte> bytes, int at) =>
        BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(at, 4));
    private static int CertificateI32(ReadOnlySpan<byte> bytes, int at) =>
        BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(at, 4));
    /// <summary>
    /// With width 4 the 32-bit value is widened to ulong without sign extension.
    /// </summary>
    private static ulong CertificatePointer(ReadOnlySpan<byte> bytes, int at, int width) =>
        width == 4 ? CertificateU32(bytes, at) : BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(at, 8));
    /// <summary>
    /// In the 8-byte layout, pointers fall on 8-byte boundaries, so some 4-byte gaps are skipped,
    /// such as bytes 28 to 31 before the pointer at 32.
    /// </summary>
    private static WindowsTrustProviderSignerFields ParseProviderSigner(ReadOnlySpan<byte> b, int p) => p == 4
        ? new(CertificateU32(b, 0), CertificateU32(b, 4), CertificateU32(b, 8), CertificateU32(b, 12),
          CertificatePointer(b, 16, 4), CertificateU32(b, 20), CertificatePointer(b, 24, 4),
          CertificateU32(b, 28), CertificateU32(b, 32), CertificatePointer(b, 36, 4), CertificatePointer(b, 40, 4))
        : new(CertificateU32(b, 0), CertificateU32(b, 4), CertificateU32(b, 8), CertificateU32(b, 12),
          CertificatePointer(b, 16, 8), CertificateU32(b, 24), CertificatePointer(b, 32, 8),
          CertificateU32(b, 40), CertificateU32(b, 44), CertificatePointer(b, 48, 8), CertificatePointer(b, 56, 8));
    /// <summary>
    /// The 8-byte layout skips bytes 4 to 7 and 44 to 47 so the pointers at 8 and 48 are aligned.
    /// </summary>
    private static WindowsTrustProviderCertificateFields ParseProviderCertificate(ReadOnlySpan<byte> b, int p) => p == 4
        ? new(CertificateU32(b, 0), CertificatePointer(b, 4, 4), CertificateI32(b, 8), CertificateI32(b, 12),
          CertificateI32(b, 16), CertificateI32(b, 20), CertificateU32(b, 24), CertificateU32(b, 28),
          CertificateU32(b, 32), CertificatePointer(b, 36, 4), CertificateI32(b, 40), CertificatePointer(b, 44, 4),
          CertificateU32(b, 48), CertificateI32(b, 52), CertificatePointer(b, 56, 4))
        : new(CertificateU32(b, 0), CertificatePointer(b, 8, 8), CertificateI32(b, 16), CertificateI32(b, 20),
          CertificateI32(b, 24), CertificateI32(b, 28), CertificateU32(b, 32), CertificateU32(b, 36),
          CertificateU32(b, 40), CertificatePointer(b, 48, 8), CertificateI32(b, 56), CertificatePointer(b, 64, 8),
          CertificateU32(b, 72), CertificateI32(b, 76), CertificatePointer(b, 80, 8));
    /// <summary>
    /// Both layouts read the same five fields; the 8-byte layout skips bytes 4 to 7 and 20 to 23
    /// for pointer alignment.
    /// </summary>
    private static WindowsTrustCertificateContextFields ParseCertificateContext(ReadOnlySpan<byte> b, int p) => p == 4
        ? new(CertificateU32(b, 0), CertificatePointer(b, 4, 4), CertificateU32(b, 8), CertificatePointer(b, 12, 4), CertificatePointer(b, 16, 4))
        : new(CertificateU32(b, 0), CertificatePointer(b, 8, 8), CertificateU32(b, 16), CertificatePointer(b, 24, 8), CertificatePointer(b, 32, 8));

    /// <summary>
    /// Used when a provider callback was supplied but the verify call never ran; start and end
    /// timestamps are equal.
    /// </summary>
    private static WindowsTrustProviderStateObservation ProviderNotEntered(bool cancelled)
    {
        var now = Stopwatch.GetTimestamp();
        return new(null, false, null, cancelled ? "CancelledBeforeVerify" : "VerifyNotEntered",
            null, null, cancelled, now, now);
    }

    /// <summary>
    /// Reads WinTrustData back from unmanaged memory to get the StateData the verify call wrote,
    /// and runs the callback only when verify returned, no cancellation was seen and the state is
    /// non-zero. Returned bytes must be non-empty and at most 1 MiB, and are copied.
    /// </summary>
    private static WindowsTrustProviderStateObservation ObserveProviderBeforeClose(
        nint ownedTrustData,
        bool verifyReturned,
        ProviderCertificateCall observe,
        CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        bool? stateAddressNonZero = null;
        var entered = false;
        WindowsTrustCertificateCandidateBytes? candidate = null;
        string? failure = null, exception = null;
        int? hresult = null;
        try
        {
            var trustData = Marshal.PtrToStructure<WinTrustData>(ownedTrustData);
            var state = trustData.StateData;
            stateAddressNonZero = state != nint.Zero;
            if (!verifyReturned) failure = "VerifyDidNotReturn";
            else if (cancellationToken.IsCancellationRequested) failure = "CancelledBeforeObservation";
            else if (state == nint.Zero) failure = "ProviderStateUnavailable";
            else
            {
                entered = true;
                var raw = observe(state);
                if (raw is null) failure = "CertificateBytesUnavailable";
                else if (raw.Length == 0) failure = "CertificateBytesEmpty";
                else if (raw.Length > MaximumCertificateObservationBytes) failure = "CertificateObservationLimitExceeded";
                else candidate = WindowsTrustCertificateCandidateBytes.Copy(raw);
                // A cancellation seen after the callback is recorded only when no other failure
                // was found.
                if (cancellationToken.IsCancellationRequested && failure is null)
                { failure = "CancelledAfterObservation"; }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            exception = error.GetType().Name;
            hresult = error.HResult;
            failure = "ProviderObservationException";
        }

        return new WindowsTrustProviderStateObservation(
            stateAddressNonZero, entered, candidate, failure, exception, hresult,
            cancellationToken.IsCancellationRequested, started, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Opens a path read-only with a single sequence of checks: drive-absolute form, fixed drive,
    /// native open, initial information, reparse bit, final path match. A matching handle passes
    /// into a lease; otherwise the handle is disposed here.
    /// </summary>
    internal static WindowsTrustFileOpenResult OpenReadOnlyFile(
        string path,
        DriveTypeCall driveType,
        OpenReadFileCall open,
        FinalPathCall finalPath,
        FileInformationCall information,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(driveType);
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(finalPath);
        ArgumentNullException.ThrowIfNull(information);

        var started = Stopwatch.GetTimestamp();
        uint? drive = null;
        int? openError = null;
        // stage names the step in progress and ends null only when the lease is created;
        // validation holds the reason for stopping.
        var stage = "PathPolicy";
        string? validation = null;
        string? exception = null;
        string? cleanupError = null;
        var attempted = false;
        var matched = false;
        var held = false;
        var transferred = false;
        var disposeRequested = false;
        SafeFileHandle? file = null;
        WindowsTrustReadFileLease? lease = null;
        WindowsTrustFileInformationRead? initial = null;
        var pathSteps = new List<WindowsTrustFinalPathStep>();

        bool Cancelled()
        {
            if (!cancellationToken.IsCancellationRequested) return false;
            validation = "Cancelled";
            return true;
        }

        // Disposes at most once; a Dispose failure is kept as cleanupError.
        void DisposeOwned()
        {
            if (file is null || disposeRequested) return;
            disposeRequested = true;
            try { file.Dispose(); }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                cleanupError = error.GetType().Name;
            }
        }

        void Evaluate()
        {
            if (Cancelled()) return;
            if (!TryReadFilePath(path, out var explicitPath))
            {
                validation = "RestrictedDosFilePathRequired";
                return;
            }

            stage = "DriveType";
            // The first three characters are the drive root, such as C:\ for C:\Tools\a.exe.
            drive = driveType(explicitPath[..3]);
            if (Cancelled()) return;
            if (drive != 3U)
            {
                validation = "ObservedDriveNotFixed";
                return;
            }

            stage = "Open";
            attempted = true;
            var nativePath = @"\\?\" + explicitPath;
            // These arguments are exactly the set OpenReadFileNative accepts.
            file = open(nativePath, 0x8000_0000U, 1U, 3U, 0x0020_0080U, out var error);
            if (file is null || file.IsInvalid)
            {
                openError = error;
                validation = "NativeOpenFailed";
                return;
            }
            if (file.IsClosed)
            {
                validation = "ReturnedClosedHandle";
                return;
            }
            if (Cancelled()) return;

            stage = "InitialInformation";
            // The lease covers only the checks; it is released in the finally block whether or not
            // ownership passes to the lease.
            file.DangerousAddRef(ref held);
            nint handle = file.DangerousGetHandle();
            initial = ReadPinnedFileInformation(handle, information, cancellationToken);
            if (Cancelled()) return;
            if (initial.State is null)
            {
                validation = "IncompleteFileInformation";
                return;
            }
            if ((initial.Basic!.Value.Attributes & 0x0400) != 0)
            {
                validation = "ReparsePoint";
                return;
            }
            if (file.IsClosed)
            {
                validation = "HandleClosedDuringObservation";
                return;
            }

            stage = "FinalPath";
            // ReadFinalPath sets validation itself when it returns null, so a plain return keeps
            // that reason.
            var finalPathText = ReadFinalPath(handle, finalPath, pathSteps, cancellationToken, out validation);
            if (Cancelled()) return;
            if (finalPathText is null) return;
            // For input c:\Tools\a.exe the explicit path is C:\Tools\a.exe, and a final path of
            // \\?\C:\Tools\a.exe matches; a final path in any other form fails.
            if (!finalPathText.StartsWith(@"\\?\", StringComparison.Ordinal) ||
                !TryReadFilePath(finalPathText[4..], out var normalized) ||
                !string.Equals(explicitPath, normalized, StringComparison.OrdinalIgnoreCase))
            {
                validation = "FinalPathMismatch";
                return;
            }
            matched = true;

            stage = "Ownership";
            if (file.IsClosed)
            {
                validation = "HandleClosedDuringObservation";
                return;
            }
            if (Cancelled()) return;
            // The lease takes the SafeFileHandle; transferred stops the finally block from
            // disposing it.
            lease = new WindowsTrustReadFileLease(nativePath, file);
            transferred = true;
            stage = null;
        }

        try { Evaluate(); }
        catch (Exception error) when (error is not OutOfMemoryException)
        { exception = error.GetType().Name; }
        finally
        {
            // Any early return or exception leaves transferred false, so the handle is disposed.
            if (!transferred) DisposeOwned();
            if (held)
            {
                // A release failure revokes the lease and disposes the handle, so no lease is
                // returned on an uncertain reference count.
                try { file!.DangerousRelease(); }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    cleanupError = error.GetType().Name;
                    stage = "Ownership";
                    validation = "HandleLeaseCleanupUncertain";
                    transferred = false;
                    lease = null;
                    DisposeOwned();
                }
            }
        }

        // Final check after release: a lease is returned only on a handle that is still open and
        // valid.
        if (lease is not null && (file!.IsClosed || file.IsInvalid))
        {
            stage = "Ownership";
            validation = "HandleClosedDuringObservation";
            transferred = false;
            lease = null;
            DisposeOwned();
        }

        var report = new WindowsTrustFileOpenReport(
            drive, attempted, openError, stage, validation, exception,
            cancellationToken.IsCancellationRequested, matched, initial,
            Array.AsReadOnly(pathSteps.ToArray()), disposeRequested, cleanupError,
            started, Stopwatch.GetTimestamp());
        return new WindowsTrustFileOpenResult(report, lease);
    }

    /// <summary>
    /// Accepts only drive-absolute paths such as C:\dir\file of 4 to 32,760 characters and
    /// uppercases the drive letter. C:\ is too short, C:\a\\b has an empty component, and C:\dir\
    /// ends with one, so all three fail.
    /// </summary>
    internal static bool TryReadFilePath(string? path, out string normalized)
    {
        normalized = "";
        if (path is null || path.Length is < 4 or > MaximumReadPathCharacters ||
            path[0] is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z')) ||
            path[1] != ':' || path[2] != '\\')
        { return false; }

        foreach (var component in path[3..].Split('\\'))
        {
            // Rejects empty, . and .. components, trailing spaces or dots, control characters and
            // the characters <>:"/|?*.
            if (component.Length == 0 || component is "." or ".." ||
                component[^1] is ' ' or '.' ||
                component.Any(c => c <= 31 || "<>:\"/|?*".Contains(c)))
            { return false; }

            // Win32 reserves device names even when an extension follows, such as NUL.txt.
            // Reject the whole family before the final path.
            var suffix = component.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
            // For component com1 .log the part before the first dot, trimmed and uppercased, is
            // COM1, so it is rejected.
            if (suffix is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
                suffix.Length == 4 && (suffix.StartsWith("COM", StringComparison.Ordinal) ||
                suffix.StartsWith("LPT", StringComparison.Ordinal)) &&
                "0123456789¹²³".Contains(suffix[3]))
            { return false; }
        }
        normalized = char.ToUpperInvariant(path[0]) + path[1..];
        return true;
    }

    /// <summary>
    /// Starts with 512 characters and tries up to three sizes. A return value below the buffer size
    /// is the path length; any other non-zero value becomes the next size. For a 700-character
    /// path, 512 returns 701, and 701 returns 700.
    /// </summary>
    internal static string? ReadFinalPath(
        nint handle,
        FinalPathCall query,
        List<WindowsTrustFinalPathStep> steps,
        CancellationToken cancellationToken,
        out string? validation)
    {
        validation = null;
        uint characters = 512;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (cancellationToken.IsCancellationRequested) { validation = "Cancelled"; return null; }
            // Characters are UTF-16 units, so the byte count is twice the character count.
            var byteCount = checked((int)characters * 2);
            var buffer = Marshal.AllocHGlobal(byteCount + 32);
            uint? observed = null;
            int? nativeError = null;
            string? exception = null;
            var guardsIntact = true;
            string? decoded = null;
            try
            {
                for (var i = 0; i < byteCount + 32; i++) Marshal.WriteByte(buffer, i, 0xA5);
                var output = IntPtr.Add(buffer, 16);
                try
                {
                    observed = query(handle, output, characters, 0, out var error);
                    if (observed == 0) nativeError = error;
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                { exception = error.GetType().Name; }
                for (var i = 0; i < 16; i++) guardsIntact &=
                    Marshal.ReadByte(buffer, i) == 0xA5 &&
                    Marshal.ReadByte(buffer, 16 + byteCount + i) == 0xA5;
                if (observed is > 0 and var value && value < characters && guardsIntact && exception is null)
                {
                    // The terminator must sit right after the reported length.
                    if (Marshal.ReadInt16(output, checked((int)value * 2)) != 0)
                    { validation = "UnterminatedFinalPath"; }
                    else
                    {
                        decoded = Marshal.PtrToStringUni(output, checked((int)value));
                        // An embedded null inside the reported length means the text is not one
                        // path.
                        if (decoded is null || decoded.Contains('\0'))
                        {
                            decoded = null;
                            validation = "MalformedFinalPath";
                        }
                    }
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            steps.Add(new(characters, observed, nativeError, exception, guardsIntact));
            if (!guardsIntact) { validation = "FinalPathBufferDamage"; return null; }
            if (exception is not null || observed is null or 0) { validation = "FinalPathUnavailable"; return null; }
            // A terminator or content problem found above ends the read without retrying.
            if (validation is not null) return null;
            if (decoded is not null) return decoded;
            if (observed.Value > MaximumFinalPathCharacters) { validation = "FinalPathTooLong"; return null; }
            // The size the callee reported; three unsettled attempts end with
            // UnstableFinalPathLength.
            characters = observed.Value;
        }
        validation = "UnstableFinalPathLength";
        return null;
    }

    internal static uint QueryDriveTypeNative(string root) => GetDriveTypeW(root);

    /// <summary>
    /// On 32 bits, -1 becomes 0xFFFFFFFF rather than being sign-extended to 64 bits.
    /// </summary>
    internal static ulong PointerValue(nint value) => nint.Size == 4 ? unchecked((uint)value.ToInt32()) : unchecked((ulong)value.ToInt64());
    internal static uint QueryFinalPathNative(nint file, nint output, uint characters, uint flags, out int error)
    {
        var result = GetFinalPathNameByHandleW(file, output, characters, flags);
        error = result == 0 ? Marshal.GetLastPInvokeError() : 0;
        return result;
    }

    internal static int QueryTrustNative(nint window, ref Guid action, nint data) =>
        WinVerifyTrust(window, ref action, data);

    /// <summary>
    /// Runs verify on the held file with a callback that, while the provider state is still
    /// borrowed, reads signer 0 with its prefix, checks it, then evaluates chain policies 1, 2 and
    /// 7 on the signer's chain. It stops at the first policy not reported satisfied.
    /// </summary>
    internal static WindowsTrustSignerPoliciesRead ObserveHeldSignerPolicies(
        string path,
        SafeFileHandle file,
        FileInformationCall information,
        TrustCall trust,
        LiveSignerRead readSigner,
        ChainPolicyCall policy,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(readSigner);
        ArgumentNullException.ThrowIfNull(policy);
        WindowsTrustProviderCertificateRead? signer = null;
        var reads = new List<WindowsTrustChainPolicyRead>();
        string? validation = null;
        var observation = ObserveHeldFileInformationWithProviderState(
            path, file, information, trust, state =>
            {
                signer = readSigner(state, token);
                if (token.IsCancellationRequested)
                { validation = "CancelledAfterSignerRead"; }
                else
                {
                    // The chain pointer must be non-zero, below the pointer-width maximum and a
                    // multiple of the pointer size.
                    var maximum = nint.Size == 4 ? uint.MaxValue : ulong.MaxValue;
                    // The signer read must be complete and unfailed, for selection 0,0,0,0, with
                    // non-zero pointers, zero error fields, a certificate count above zero, and an
                    // encoded length equal to the copied candidate's length.
                    if (signer is not
                        {
                            PointerBytes: var pointer,
                            ValidationError: null,
                            FailureStage: null,
                            ExceptionType: null,
                            CancellationObserved: false,
                            Context.CertificateInfo: > 0,
                            Context.EncodedBytes: > 0,
                            Context.EncodedByteCount: var encoded,
                            CertificateCandidate: not null,
                            SignerPrefixRequested: true,
                            ProviderCertificate: { CertificateContext: > 0, Error: 0, TestCertificate: 0 },
                            Selection: var selection,
                            SignerPrefix:
                            {
                                Error: 0,
                                SignerType: 0,
                                CertificateCount: > 0,
                                CertificateChain: > 0,
                                SignerInfo: > 0,
                                ChainContext: var chain
                            }
                        } ||
                        pointer != nint.Size || encoded != signer.CertificateCandidate!.Length ||
                        selection != new WindowsTrustCertificateSelection(0, 0, 0, 0) ||
                        chain == 0 || chain >= maximum || chain % (uint)pointer != 0)
                    { validation = "SelectedLiveSignerChainUnavailable"; }
                    else
                    {
                        foreach (var id in new[] { 1, 2, 7 })
                        {
                            // Cancellation between policies stops before the next call; policies
                            // already run stay in reads.
                            if (token.IsCancellationRequested)
                            { validation = "CancelledBeforeChainPolicy"; break; }
                            var read = ReadChainPolicy(
                                id,
                                (nint)chain,
                                policy,
                                token);
                            reads.Add(read);
                            if (!read.PolicyReportedSatisfied)
                            {
                                validation = "ChainPolicyNotSatisfied";
                                break;
                            }
                        }
                    }
                }
                // Whatever bytes were copied go back to the provider observation, even when
                // validation failed.
                return signer?.CertificateCandidate?.GetEncodedBytes();
            }, token);
        // Covers verify never reaching the callback, or the callback leaving no record.
        if (reads.Count == 0 && validation is null)
        { validation = "SignerPoliciesNotEntered"; }
        return new WindowsTrustSignerPoliciesRead(
            observation, signer, Array.AsReadOnly(reads.ToArray()), validation,
            file.IsClosed);
    }

    /// <summary>
    /// Call only while the signer chain context read from the provider state is still borrowed,
    /// before WinVerifyTrust(CLOSE). Call or status errors remain result evidence.
    /// </summary>
    private static WindowsTrustChainPolicyRead ReadChainPolicy(
        int id,
        nint chain,
        ChainPolicyCall call,
        CancellationToken token)
    {
        // Call or status errors remain result evidence rather than exceptions.
        var started = Stopwatch.GetTimestamp();
        int? returned = null;
        string? exceptionType = null;
        int? hresult = null;
        var parameters = new ChainPolicyParameters
        {
            Size = (uint)Marshal.SizeOf<ChainPolicyParameters>(),
        };
        var status = new ChainPolicyStatus
        {
            Size = (uint)Marshal.SizeOf<ChainPolicyStatus>(),
            Error = uint.MaxValue,
            ChainIndex = -1,
            ElementIndex = -1,
        };
        // The policy identifier is passed as a pointer-sized integer value.
        try { returned = call(new nint(id), chain, ref parameters, ref status); }
        catch (Exception error) when (error is not OutOfMemoryException)
        { exceptionType = error.GetType().Name; hresult = error.HResult; }
        // The structure sizes and the zero fields must be unchanged after the call; otherwise
        // guardsIntact is false.
        var guardsIntact = parameters.Size == Marshal.SizeOf<ChainPolicyParameters>() &&
            parameters.Flags == 0 && parameters.Extra == nint.Zero &&
            status.Size == Marshal.SizeOf<ChainPolicyStatus>() &&
            status.Extra == nint.Zero;
        return new(
            id, true, returned, status.Size, status.Error,
            status.ChainIndex, status.ElementIndex, guardsIntact,
            exceptionType, hresult, token.IsCancellationRequested, started, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Passes selection 0,0,0,0, the only selection ObserveHeldSignerPolicies accepts.
    /// </summary>
    internal static WindowsTrustSignerPoliciesRead ObserveHeldNativeSignerPolicies(
        string path,
        SafeFileHandle file,
        CancellationToken token)
    {
        return ObserveHeldSignerPolicies(
            path,
            file,
            QueryFileInformationNative,
            QueryTrustNative,
            (state, ct) => ReadNativeProviderCertificateWithSigner(
                state,
                new WindowsTrustCertificateSelection(0, 0, 0, 0),
                ct),
            NativeChainPolicy,
            token);
    }

    /// <summary>
    /// Checks existence with File.Exists and verifies by path alone, with no held handle.
    /// </summary>
    public static string GetAuthenticodeStatus(string path, CancellationToken cancellationToken) =>
        GetAuthenticodeStatus(path, cancellationToken, File.Exists, WinVerifyTrust);

    internal static string GetAuthenticodeStatus(string path, CancellationToken cancellationToken, Func<string, bool> exists, TrustCall trustCall)
    {
        // A missing file reports NotSigned; an exception or missing status from verify or close
        // reports "not checked". Cancellation throws before any check.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(exists);
        ArgumentNullException.ThrowIfNull(trustCall);
        cancellationToken.ThrowIfCancellationRequested();
        if (!exists(path)) return "NotSigned";

        var result = ObserveTrustState(path, nint.Zero, trustCall);
        return result.VerifyError is null && result.CloseError is null && result.VerifyStatus is { } status
            ? FormatStatus(status)
            : "not checked";
    }

    /// <summary>
    /// Runs verify and close with no provider callback, reading state before and after.
    /// </summary>
    internal static WindowsTrustFileObservation ObserveHeldFile(
        string absolutePath,
        SafeFileHandle heldFile,
        Func<nint, WindowsTrustFileState> readState,
        TrustCall trustCall,
        CancellationToken cancellationToken)
    {
        return ObserveHeldFileCore(absolutePath, heldFile, readState, trustCall, null, cancellationToken);
    }

    internal static WindowsTrustFileObservation ObserveHeldFileWithProviderState(
        string absolutePath,
        SafeFileHandle heldFile,
        Func<nint, WindowsTrustFileState> readState,
        TrustCall trustCall,
        ProviderCertificateCall observe,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(observe);
        return ObserveHeldFileCore(absolutePath, heldFile, readState, trustCall, observe, cancellationToken);
    }

    /// <summary>
    /// Unlike the other observers, this throws for a relative path, an embedded null, a cancelled
    /// token or an unusable handle. Verify and close run only when the before state was read and no
    /// cancellation was seen, and the after state is read right after them.
    /// </summary>
    private static WindowsTrustFileObservation ObserveHeldFileCore(
        string absolutePath,
        SafeFileHandle heldFile,
        Func<nint, WindowsTrustFileState> readState,
        TrustCall trustCall,
        ProviderCertificateCall? observe,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(absolutePath);
        ArgumentNullException.ThrowIfNull(heldFile);
        ArgumentNullException.ThrowIfNull(readState);
        ArgumentNullException.ThrowIfNull(trustCall);
        if (!Path.IsPathFullyQualified(absolutePath) || absolutePath.Contains('\0'))
        { throw new ArgumentException("A complete file path is required.", nameof(absolutePath)); }
        cancellationToken.ThrowIfCancellationRequested();
        if (heldFile.IsClosed || heldFile.IsInvalid)
        { throw new ArgumentException("An open readable file handle is required.", nameof(heldFile)); }

        WindowsTrustFileState? before = null;
        WindowsTrustFileState? after = null;
        string? beforeError = null;
        string? afterError = null;
        // Default for when verify is skipped: nothing attempted and no status.
        var trustState = new TrustStateObservation(false, null, false, null, null, null);
        var pinned = false;

        try
        {
            heldFile.DangerousAddRef(ref pinned);
            var handle = heldFile.DangerousGetHandle();
            before = ReadState(handle, readState, out beforeError);
            if (before is not null && !cancellationToken.IsCancellationRequested)
            {
                trustState = ObserveTrustState(absolutePath, handle, trustCall, observe, cancellationToken);
                after = ReadState(handle, readState, out afterError);
            }
            return new WindowsTrustFileObservation(
                before,
                after,
                trustState.VerifyAttempted,
                trustState.VerifyStatus,
                trustState.CloseAttempted,
                trustState.CloseStatus,
                beforeError,
                trustState.VerifyError,
                trustState.CloseError,
                afterError,
                cancellationToken.IsCancellationRequested)
            {
                ProviderObservation = trustState.ProviderObservation ??
                    (observe is null ? null : ProviderNotEntered(cancellationToken.IsCancellationRequested)),
            };
        }
        finally
        {
            // Releases the lease on every path, including exceptions from readState or the trust
            // calls.
            if (pinned) heldFile.DangerousRelease();
        }
    }

    /// <summary>
    /// Turns a readState exception into its type name and rejects negative lengths; a null state
    /// passes through with no error.
    /// </summary>
    private static WindowsTrustFileState? ReadState(
        nint handle,
        Func<nint, WindowsTrustFileState> readState,
        out string? error)
    {
        error = null;
        try
        {
            var state = readState(handle);
            if (state is not null && state.Length < 0)
            {
                error = "InvalidFileLength";
                return null;
            }
            return state;
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            error = fault.GetType().Name;
            return null;
        }
    }

    /// <summary>
    /// Carries the outcome of the verify and close pair; ProviderObservation is set only when a
    /// callback was supplied.
    /// </summary>
    private sealed record TrustStateObservation(
        bool VerifyAttempted,
        int? VerifyStatus,
        bool CloseAttempted,
        int? CloseStatus,
        string? VerifyError,
        string? CloseError)
    {
        internal WindowsTrustProviderStateObservation? ProviderObservation { get; init; }
    }

    /// <summary>
    /// Allocates the path string, file info and trust data in CoTaskMem, calls verify, runs the
    /// provider callback while the state is still held, and always calls close once verify was
    /// entered. The three blocks are freed in the outer finally block.
    /// </summary>
    private static TrustStateObservation ObserveTrustState(
        string path,
        nint handle,
        TrustCall trustCall,
        ProviderCertificateCall? observe = null,
        CancellationToken cancellationToken = default)
    {
        nint filePath = nint.Zero;
        nint fileInfo = nint.Zero;
        nint trustData = nint.Zero;
        try
        {
            // FilePath must stay allocated until after the close call, which the outer finally
            // block ensures.
            filePath = Marshal.StringToCoTaskMemUni(path);
            var file = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = filePath,
                FileHandle = handle,
                KnownSubject = nint.Zero,
            };
            fileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(file, fileInfo, fDeleteOld: false);

            var data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                PolicyCallbackData = nint.Zero,
                SipClientData = nint.Zero,
                UiChoice = WtdUiNone,
                RevocationChecks = WtdRevokeNone,
                UnionChoice = WtdChoiceFile,
                FileInfo = fileInfo,
                StateAction = WtdStateActionVerify,
                StateData = nint.Zero,
                UrlReference = nint.Zero,
                ProviderFlags = WtdRevocationCheckNone | WtdCacheOnlyUrlRetrieval,
                UiContext = 0,
                SignatureSettings = nint.Zero,
            };
            trustData = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(data, trustData, fDeleteOld: false);

            // Copied into a local because the action is passed by reference.
            var policy = GenericVerifyV2Action;
            var result = new TrustStateObservation(
                false, null, false, null, null, null);
            bool verifyEntered = false, closeEntered = false;
            int? verifyReturned = null, closeReturned = null;
            string? verifyFailure = null, closeFailure = null;
            try
            {
                // Set before the call so close still runs if the verify call throws.
                verifyEntered = true;
                verifyReturned = trustCall(nint.Zero, ref policy, trustData);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            { verifyFailure = error.GetType().Name; }
            finally
            {
                // Read the provider object while it still belongs to WINTRUST_ACTION_GENERIC_VERIFY_V2.
                // Close remains in this finally to provide the required cleanup after a failed verify.
                try
                {
                    if (observe is not null && verifyEntered)
                    {
                        result = result with
                        {
                            ProviderObservation = ObserveProviderBeforeClose(
                                trustData, verifyReturned.HasValue && verifyFailure is null,
                                observe, cancellationToken),
                        };
                    }
                }
                finally
                {
                    if (verifyEntered)
                    {
                        try
                        {
                            // Re-read from unmanaged memory so close sends the StateData that
                            // verify wrote, with only the state action changed.
                            data = Marshal.PtrToStructure<WinTrustData>(trustData);
                            data.StateAction = WtdStateActionClose;
                            Marshal.StructureToPtr(data, trustData, fDeleteOld: false);
                            // Reset in case the previous call changed the by-reference action.
                            policy = GenericVerifyV2Action;
                            closeEntered = true;
                            closeReturned = trustCall(nint.Zero, ref policy, trustData);
                        }
                        catch (Exception error) when (error is not OutOfMemoryException)
                        { closeFailure = error.GetType().Name; }
                    }
                }
            }
            return result with
            {
                VerifyAttempted = verifyEntered,
                VerifyStatus = verifyReturned,
                CloseAttempted = closeEntered,
                CloseStatus = closeReturned,
                VerifyError = verifyFailure,
                CloseError = closeFailure,
            };
        }
        finally
        {
            // Freed only after close, since StateData and FileInfo are referenced until then.
            if (trustData != nint.Zero) Marshal.FreeCoTaskMem(trustData);
            if (fileInfo != nint.Zero) Marshal.FreeCoTaskMem(fileInfo);
            if (filePath != nint.Zero) Marshal.FreeCoTaskMem(filePath);
        }
    }

    /// <summary>
    /// For example, 0x800B0100 maps to NotSigned, while a status of 5 gives "Untrusted
    /// (0x00000005)"; negative values print as their unsigned 8-digit form.
    /// </summary>
    private static string FormatStatus(int status) => status switch
    {
        0 => "Valid",
        TrustENoSignature => "NotSigned",
        TrustEBadDigest => "HashMismatch",
        TrustEExplicitDistrust => "ExplicitDistrust",
        CertEUntrustedRoot => "UntrustedRoot",
        TrustEProviderUnknown => "ProviderUnknown",
        TrustESubjectFormUnknown => "SubjectFormUnknown",
        _ => $"Untrusted (0x{unchecked((uint)status):X8})",
    };
}
