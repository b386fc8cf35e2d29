/*
 * Wraps one GPU, Anti-Lag and Chill interface set that shares a single SDK session lifetime, and
 * exposes typed reads over it. Each read goes through Invoke, which holds _gate and counts nesting
 * depth, so Dispose can leave the release to the outermost read still running. Read also reports
 * each result code to the session lifetime under a stage label. A separate path copies a PnP
 * string byte by byte through the GPU interface, checks it, and validates it against registry
 * bytes.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Gpu;

/// <summary>One inseparable Anti-Lag/Chill interface set.</summary>
internal sealed partial class AdlxAntiLagAbiReadSession :
    IAdlxAntiLagReadSession, IAdlxReadSessionHealth, IDisposable
{
    private readonly Guid _sessionId;
    private readonly AdlxInterfaceReference _gpu;
    private readonly AdlxInterfaceReference _antiLag;
    private readonly AdlxInterfaceReference _chill;
    /// <summary>
    /// ReadAntiLagLevel refuses to use this while it is null or while _levelContractFailed is set,
    /// and ReleaseOwned disposes it first when present.
    /// </summary>
    private AdlxInterfaceReference? _level;
    private readonly AdlxSessionLifetime _sdk;
    private AdlxQuery<bool>? _levelLookup;
    private bool _disposed, _levelContractFailed;
    /// <summary>
    /// Counts Invoke calls in progress on the thread that holds _gate. The lock is re-entrant, so
    /// ReadAntiLagLevel reaches 2: its own Invoke plus the one inside Read.
    /// </summary>
    private int _operationDepth;
    private readonly object _gate = new();
    /// <summary>
    /// Sentinel expected in the Before and After fields of every output buffer; any other value on
    /// either side counts as an ABI mismatch.
    /// </summary>
    private const uint Guard = 0xA55A3CC3;
    internal const int MaximumPnpObservationBytes = 4096;
    internal bool UnexpectedInterfaceOutput { get; private set; }
    internal bool UnadoptedOwnedLevelInterface { get; private set; }
    public AdlxSessionInvalidation? Invalidation => _sdk.Invalidation;

    internal AdlxAntiLagAbiReadSession(Guid sessionId, AdlxInterfaceReference gpu,
        AdlxInterfaceReference antiLag, AdlxInterfaceReference chill)
    {
        ArgumentNullException.ThrowIfNull(gpu); ArgumentNullException.ThrowIfNull(antiLag);
        ArgumentNullException.ThrowIfNull(chill);
        if (sessionId == Guid.Empty) throw new ArgumentException("Missing SDK session identity.", nameof(sessionId));
        // All three must share one lifetime object, because _sdk is taken from gpu alone and then
        // guards reads on every interface.
        if (!ReferenceEquals(gpu.SessionLifetime, antiLag.SessionLifetime) || !ReferenceEquals(gpu.SessionLifetime, chill.SessionLifetime))
            throw new ArgumentException("ADLX interfaces belong to different session lifetimes.");
        // Slot runs on each interface for a fixed index list before any field is assigned, so if
        // it throws, no session is built.
        gpu.Invoke(p => { AdlxInterfaceReference.Slot(p, 18); return true; });
        antiLag.Invoke(p => { foreach (var s in new[] { 2, 3, 4 }) AdlxInterfaceReference.Slot(p, s); return true; });
        chill.Invoke(p => { foreach (var s in new[] { 3, 4, 5, 6, 7 }) AdlxInterfaceReference.Slot(p, s); return true; });
        _sessionId = sessionId; _gpu = gpu; _antiLag = antiLag; _chill = chill;
        _sdk = gpu.SdkLifetime;
    }

    /// <summary>
    /// Pairs this session's id with the GPU unique id read from slot 18, keeping that read's result
    /// code.
    /// </summary>
    public AdlxQuery<AdlxSessionGpu> ReadIdentity() => Read<AdlxSessionGpu>(_gpu, "GPU.UniqueId", p =>
    { var q = ReadInt32(p, 18); return new(q.Result, new AdlxSessionGpu(_sessionId, q.Output!.Value)); });
    public AdlxQuery<byte> ReadAntiLagSupported() => Read(_antiLag, "AntiLag.IsSupported", p => ReadByte(p, 3));
    public AdlxQuery<byte> ReadAntiLagEnabled() => Read(_antiLag, "AntiLag.IsEnabled", p => ReadByte(p, 4));
    public AdlxQuery<byte> ReadChillSupported() => Read(_chill, "Chill.IsSupported", p => ReadByte(p, 3));
    public AdlxQuery<byte> ReadChillEnabled() => Read(_chill, "Chill.IsEnabled", p => ReadByte(p, 4));
    public AdlxQuery<int> ReadChillMinimum() => Read(_chill, "Chill.GetMinFPS", p => ReadInt32(p, 6));
    public AdlxQuery<int> ReadChillMaximum() => Read(_chill, "Chill.GetMaxFPS", p => ReadInt32(p, 7));
    public AdlxQuery<AdlxIntRange> ReadChillRange() => Read(_chill, "Chill.GetFPSRange", ReadRange);

    /// <summary>
    /// Runs level acquisition inside the Anti-Lag interface's own Invoke, under the same gate and
    /// depth counting as the other reads.
    /// </summary>
    public AdlxQuery<bool> ReadLevelInterface() => Invoke(() => _antiLag.Invoke<AdlxQuery<bool>>(AcquireLevelInterface));

    public AdlxQuery<int> ReadAntiLagLevel() => Invoke(() =>
    {
        if (_level is null || _levelContractFailed) throw new InvalidOperationException("No usable acquired Anti-Lag level interface.");
        return Read(_level, "AntiLag.GetLevel", p => ReadInt32(p, 6));
    });

    /// <summary>
    /// Shared read path. The delegate gets the interface pointer, and its result code goes to the
    /// session lifetime under the stage label before it is returned, so the session observes
    /// failures even when a caller ignores Result.
    /// </summary>
    private AdlxQuery<T> Read<T>(AdlxInterfaceReference reference, string stage,
        Func<nint, AdlxQuery<T>> read) where T : struct => Invoke(() => reference.Invoke(p =>
    {
        var q = read(p); _sdk.ObserveResult(q.Result, stage); return q;
    }));
    private T Invoke<T>(Func<T> read) => _sdk.Invoke(() =>
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _operationDepth++;
            // The check is repeated after the read because a re-entrant Dispose on this thread can
            // set _disposed mid-call. The read's value is then dropped, and the finally performs
            // the release once depth returns to 0.
            try { var r = read(); ObjectDisposedException.ThrowIf(_disposed, this); return r; }
            finally { if (--_operationDepth == 0 && _disposed) ReleaseOwned(); }
        }
    });

    /// <summary>
    /// Runs under the SDK cleanup lock, then _gate, and a repeat call returns early. While a read
    /// is in progress, the Invoke finally that brings the depth to 0 does the release instead.
    /// </summary>
    public void Dispose() => _sdk.WithCleanupLock(() =>
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            if (_operationDepth == 0) ReleaseOwned();
        }
    });

    /// <summary>
    /// The nested finally blocks make each later disposal run even if an earlier one throws, in the
    /// order level, Chill, Anti-Lag, GPU.
    /// </summary>
    private void ReleaseOwned()
    {
        try { _level?.Dispose(); }
        finally { try { _chill.Dispose(); } finally { try { _antiLag.Dispose(); } finally { _gpu.Dispose(); } } }
    }

    private static void Check(nuint before, nuint after)
    {
        // Throws if either sentinel around the output was changed from Guard.
        if (before != Guard || after != Guard) throw new InvalidDataException("ADLX output ABI mismatch.");
    }

    internal AdlxPnpStringRead CapturePnpString(
        WindowsTrustVerifier.BorrowedCertificateMemoryReadWithStatus copy,
        int maximumBytes = MaximumPnpObservationBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(copy);
        // Accepts only 1 to 4096, so each pass keeps at most 4096 bytes.
        if (maximumBytes is < 1 or > MaximumPnpObservationBytes)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        cancellationToken.ThrowIfCancellationRequested();
        return Invoke(() =>
        {
            var started = DateTimeOffset.UtcNow; var sw = Stopwatch.GetTimestamp();
            var first = ReadPnpObservation(copy, maximumBytes, cancellationToken);
            // The second pass runs only if the first was acquired and the session is not
            // invalidated; otherwise second stays null.
            var second = first.Acquired && _sdk.Invalidation is null
                ? ReadPnpObservation(copy, maximumBytes, cancellationToken) : null;
            return new AdlxPnpStringRead(
                _sessionId, maximumBytes, first, second, _sdk.Invalidation,
                started, DateTimeOffset.UtcNow, Stopwatch.GetElapsedTime(sw).TotalMilliseconds);
        });
    }
    /// <summary>
    /// Copies one string from the GPU interface, one byte per call, and records every call as a
    /// step. It then validates the collected text and returns bytes, steps and timing. Exceptions
    /// of the listed kinds become error fields instead of propagating.
    /// </summary>
    private AdlxPnpStringObservation ReadPnpObservation(
        WindowsTrustVerifier.BorrowedCertificateMemoryReadWithStatus copy, int maximumBytes,
        CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.UtcNow; var sw = Stopwatch.GetTimestamp();
        int? result = null; int? hr = null; bool? nonzero = null;
        bool terminated = false; string? text = null; string? validation = null;
        string? error = null;
        var bytes = new List<byte>();
        var steps = new List<AdlxPnpCopyStep>();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            _gpu.Invoke(p =>
            {
            for (var offset = 0; ;)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var beforeUtc = DateTimeOffset.UtcNow;
                var beforeTicks = Stopwatch.GetTimestamp();
                var adlx = InvokeCopy(p, offset, out var pnpResult, out var sentinelBefore, out var value, out var sentinelAfter);
                var afterTicks = Stopwatch.GetTimestamp();
                var afterUtc = DateTimeOffset.UtcNow;
                steps.Add(new AdlxPnpCopyStep(
                    offset, sentinelBefore, (int)pnpResult, value, sentinelAfter, adlx,
                    unchecked(afterTicks - beforeTicks), beforeUtc, afterUtc));
                if (sentinelBefore != Guard || sentinelAfter != Guard)
                    throw new InvalidDataException("ADLX output ABI mismatch.");
                // A nonzero SDK return ends the read with that code. Returning true skips all
                // validation, so validation stays null.
                if (adlx != 0) { result = (int)adlx; return true; }
                if (pnpResult == WindowsTrustVerifier.BorrowedCertificateMemoryReadWithStatus.ResultEnd) break;
                if (pnpResult != WindowsTrustVerifier.BorrowedCertificateMemoryReadWithStatus.ResultByte)
                    throw new InvalidDataException("PNP private-data byte read failed.");
                // The bound is checked after the copy. With maximumBytes 4, bytes at offsets 0–3
                // can be kept, and a fifth call at offset 4 ends the loop without storing its byte
                // and with terminated false.
                if (offset == maximumBytes) break;
                // The zero byte is not stored but does advance the offset.
                if (value == 0) { terminated = true; offset = checked(offset + 1); break; }
                if (value is < 32 or > 126)
                    throw new InvalidDataException("PNP private-data observation is not printable ASCII.");
                bytes.Add(value);
                offset = checked(offset + 1);
            }
            result = 0;
            // Only bytes from 32 to 126 are ever stored, so this is true exactly when at least one
            // byte was collected.
            nonzero = bytes.Any(value => value != 0);
            text = terminated ? System.Text.Encoding.ASCII.GetString(bytes.ToArray()) : null;
            // The first matching case wins, so an empty or overlong read reports Boundary even
            // when it is also unterminated.
            if (cancellationToken.IsCancellationRequested) validation = "Cancelled";
            else if (bytes.Count is 0 or > WindowsTrustVerifier.BorrowedCertificateMemoryReadWithStatus.StringLimitBytes - 1) validation = "Boundary";
            else if (!terminated) validation = "Unterminated";
            else if (text!.Length != bytes.Count) validation = "NonAscii";
            else if (text.Trim().Length == 0) validation = "Whitespace";
            else if (WindowsPnpRegistry.TryOpenParametersVolatileKeyHandle(
                text, out var safeRegistryKey,
                out var registryResult, out var registryKind)
                && safeRegistryKey is not null)
            {
                var registry = WindowsPnpRegistry.ReadBytes(safeRegistryKey, out var registryBytes,
                    out var registryError);
                // ErrorMoreData means the registry value did not fit and is reported as Boundary;
                // any other nonzero code is Unknown.
                if (registry == Native.ErrorMoreData) validation = "Boundary";
                else if (registry != 0) validation = "Unknown";
                else try
                {
                    validation = copy.ValidateProbeRegistryBytes(registryBytes);
                }
                finally
                {
                    // The registry bytes are cleared and the key handle disposed even if
                    // ValidateProbeRegistryBytes throws.
                    Array.Clear(registryBytes);
                    safeRegistryKey.Dispose();
                }
            }
            else validation = registryKind == "PathLimit" ? "Boundary" : "Unknown";
            return false;
            });
        }
        catch (Exception e) when (PnpReadException(e))
        {
            error = e.GetType().Name; hr = e.HResult;
        }
        return new(result, nonzero, Array.AsReadOnly(bytes.ToArray()), terminated, text,
            Array.AsReadOnly(steps.ToArray()), validation, error, hr,
            started, DateTimeOffset.UtcNow, Stopwatch.GetElapsedTime(sw).TotalMilliseconds);
    }
    /// <summary>
    /// ObjectDisposedException derives from InvalidOperationException and is caught.
    /// OperationCanceledException matches none of these types, so cancellation propagates to the
    /// caller.
    /// </summary>
    private static bool PnpReadException(Exception e) => e is IOException or InvalidDataException
        or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception
        or System.Runtime.InteropServices.ExternalException;
    /// <summary>
    /// Before takes 4 bytes and Value 1, and the three padding bytes put After at offset 8.
    /// </summary>
    private struct ByteBuffer { internal uint Before; internal byte Value; internal byte Padding1, Padding2, Padding3; internal uint After; }
    private struct IntBuffer { internal uint Before; internal int Value; internal uint After; }
    internal struct NativeRange { internal int Minimum, Maximum, Step; }
    private struct RangeBuffer { internal uint Before; internal NativeRange Value; internal uint After; }
    private struct PointerBuffer { internal nuint Before; internal nint Value; internal nuint After; }
}
