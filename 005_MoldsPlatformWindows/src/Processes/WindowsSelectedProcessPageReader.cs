/*
 * Reads the working-set attributes of a caller-chosen set of page addresses in another process
 * through a K32QueryWorkingSetEx-style call, and packs the outcome into an immutable
 * SelectedProcessPageRead. Observe runs a local Read function in stages: it copies the selection,
 * takes a handle reference, builds a guarded buffer, runs the query and decodes the result. The
 * current stage is kept in a string, so a failure reports where it stopped. The query arrives as a
 * QueryCall delegate, and QueryNative adapts the real P/Invoke to that signature. A finally block
 * frees any buffer and drops any handle reference, and later checks on the buffer guards and on
 * cancellation can downgrade a successful status.
 */
namespace Molds.Platform.Windows.Processes;

using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

/// <summary>
/// Result of one Observe call: status, decoded rows and diagnostic fields showing how far the read
/// got, with wall-clock and Stopwatch timestamps for the start and the end.
/// </summary>
internal sealed record SelectedProcessPageRead(
    SelectedPageReadStatus Status,
    ImmutableArray<SelectedProcessPage> Pages,
    int SelectedAddressCount,
    int PointerBits,
    bool QueryAttempted,
    int? NativeResult,
    int? Win32Error,
    bool? BufferIntact,
    string? FailureStage,
    string? ValidationError,
    string? ExceptionType,
    string? CleanupExceptionType,
    bool ReferenceAcquired,
    bool ReferenceReleased,
    bool BorrowedHandleClosedAtEnd,
    bool CancellationObserved,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    long StartedTimestamp,
    long CompletedTimestamp)
{
    /// <summary>
    /// False both for an empty array and for a default ImmutableArray, so readers need not guard
    /// against the default case.
    /// </summary>
    public bool RowsCaptured => !this.Pages.IsDefaultOrEmpty;

    public bool AllSelectedPagesValid
    {
        get
        {
            // Requires at least one row, so an empty result is not reported as all valid even
            // though All returns true on an empty sequence.
            return this.RowsCaptured && this.Pages.All(static page => page.Valid);
        }
    }

    /// <summary>
    /// Both flags are fixed at false whatever the read outcome.
    /// </summary>
    public bool MutationAuthorized => false;

    public bool NativeQualified => false;

    public override string ToString()
    {
        return $"Selected page observation ({this.Status}, {this.Pages.Length} rows)";
    }
}

internal static class WindowsSelectedProcessPageReader
{
    /// <summary>
    /// CopySelectedAddresses stops one address past this limit, so an oversized selection is
    /// detected without enumerating all of it.
    /// </summary>
    internal const int MaximumAddresses = 256;
    internal const uint RequiredProcessAccess = 1024;
    /// <summary>
    /// Each side of the entry array is padded with this many bytes of GuardValue; a changed pad
    /// after the native call means bytes outside the entries were written.
    /// </summary>
    private const int GuardBytes = 16;
    private const byte GuardValue = 0xA5;

    /// <summary>
    /// Returns zero on failure, with the error reported through win32Error; Observe treats any
    /// nonzero result as success.
    /// </summary>
    internal delegate int QueryCall(nint process, nint entries, uint bytes, out int win32Error);

    /// <summary>
    /// SetLastError lets QueryNative read the error through Marshal.GetLastPInvokeError; loading is
    /// limited to the System32 directory.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("kernel32.dll",
        EntryPoint = "K32QueryWorkingSetEx",
        ExactSpelling = true,
        SetLastError = true)]
    private static extern int K32QueryWorkingSetEx(nint process, nint entries, uint bytes);

    /// <summary>
    /// Throws only for null arguments and OutOfMemoryException; other exceptions become status and
    /// exception-type fields. The handle is borrowed: a reference is added for the call and
    /// released before returning, and the handle is not disposed here.
    /// </summary>
    internal static SelectedProcessPageRead Observe(
        SafeProcessHandle borrowedProcess,
        IReadOnlyCollection<nuint> selectedAddresses,
        QueryCall query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(borrowedProcess);
        ArgumentNullException.ThrowIfNull(selectedAddresses);
        ArgumentNullException.ThrowIfNull(query);

        var started = Stopwatch.GetTimestamp();
        var startedAt = DateTimeOffset.UtcNow;
        // Early returns that set no other status, such as an unsupported pointer width, therefore
        // report ObservationFailed.
        var status = SelectedPageReadStatus.ObservationFailed;
        var pages = ImmutableArray<SelectedProcessPage>.Empty;
        var selected = Array.Empty<nuint>();
        var pointerBits = IntPtr.Size * 8;
        var held = false;
        var released = false;
        var attempted = false;
        var initialized = false;
        var allocation = nint.Zero;
        var bytes = 0;
        int? nativeResult = null;
        int? nativeError = null;
        bool? intact = null;
        // Left on whichever step returned early or threw, and cleared only on success.
        string? stage = "Selection";
        string? validation = null;

        // Sets Cancelled as a side effect, so each checkpoint in Read can simply return.
        bool Cancelled()
        {
            if (!cancellationToken.IsCancellationRequested)
                return false;

            status = SelectedPageReadStatus.Cancelled;
            return true;
        }

        void Read()
        {
            if (Cancelled())
                return;

            selected = CopySelectedAddresses(selectedAddresses, cancellationToken);
            // Rejects an empty selection, more than 256 addresses (the copy then holds 257) and
            // any repeated address.
            if (selected.Length is 0 or > MaximumAddresses ||
                selected.Distinct().Count() != selected.Length)
            {
                status = SelectedPageReadStatus.InvalidSelection;
                validation = "FiniteUniqueAddressesRequired";
                return;
            }

            if (Cancelled())
                return;

            if (pointerBits is not 32 and not 64)
            {
                validation = "UnsupportedPointerWidth";
                return;
            }

            stage = "HandleReference";
            if (borrowedProcess.IsClosed || borrowedProcess.IsInvalid)
            {
                status = SelectedPageReadStatus.InvalidHandle;
                validation = "OpenBorrowedHandleRequired";
                return;
            }

            // held becomes true only once the reference is taken, which tells the finally block
            // that DangerousRelease is owed; every later return still releases it.
            borrowedProcess.DangerousAddRef(ref held);
            var processHandle = borrowedProcess.DangerousGetHandle();
            if (processHandle is 0 or -1)
            {
                status = SelectedPageReadStatus.InvalidHandle;
                validation = "InvalidRetainedHandle";
                return;
            }

            if (Cancelled())
                return;

            stage = "Buffer";
            // Example: three addresses on 64-bit give entryBytes 16, bytes 48 and an 80-byte
            // allocation, with guards at 0-15 and 64-79 and entries at 16-63.
            var entryBytes = EntryBytes(pointerBits);
            bytes = checked(selected.Length * entryBytes);
            allocation = Marshal.AllocHGlobal(checked(bytes + (GuardBytes * 2)));
            // The whole block, guards included, gets the guard byte first; the entry region is
            // then zeroed, so only the pads keep the pattern.
            for (var i = 0; i < bytes + (GuardBytes * 2); i++)
            {
                Marshal.WriteByte(allocation, i, GuardValue);
            }

            var entries = nint.Add(allocation, GuardBytes);
            Marshal.Copy(new byte[bytes], 0, entries, bytes);
            for (var i = 0; i < selected.Length; i++)
            {
                // Each entry starts with its address; the attribute word after it stays zero for
                // the native call to fill.
                WriteWord(entries, checked(i * entryBytes), selected[i], pointerBits);
            }

            // From here the buffer has a known layout, so the finally block can recheck the guards
            // even if a later step fails.
            initialized = true;
            if (Cancelled())
                return;

            stage = "Query";
            attempted = true;
            nativeResult = query(processHandle, entries, checked((uint)bytes), out var error);
            if (nativeResult == 0)
            {
                nativeError = error;
                status = SelectedPageReadStatus.QueryFailed;
                return;
            }

            // Checked before decoding so a corrupted buffer is never read as rows; the finally
            // block repeats the check on every path once the buffer is initialized.
            intact = GuardsIntact(allocation, bytes);
            if (intact == false)
            {
                status = SelectedPageReadStatus.OutputRejected;
                validation = "NativeBufferGuardChanged";
                return;
            }

            stage = "Decode";
            var builder = ImmutableArray.CreateBuilder<SelectedProcessPage>(selected.Length);
            for (var i = 0; i < selected.Length; i++)
            {
                var offset = checked(i * entryBytes);
                // Each address must come back unchanged; one mismatch rejects the whole result
                // instead of returning some of the rows.
                if (ReadWord(entries, offset, pointerBits) != selected[i])
                {
                    status = SelectedPageReadStatus.OutputRejected;
                    validation = "ReturnedAddressMismatch";
                    return;
                }

                // The attribute word sits one pointer after the address: offset 16*i+8 on 64-bit,
                // 8*i+4 on 32-bit.
                var raw = ReadWord(
                    entries,
                    offset + IntPtr.Size,
                    pointerBits);
                builder.Add(
                    DecodePage(selected[i], raw, pointerBits));
            }

            pages = builder.MoveToImmutable();
            status = SelectedPageReadStatus.Observed;
            stage = null;
        }

        string? exceptionType = null;
        string? cleanupExceptionType = null;
        try
        {
            Read();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            exceptionType = exception.GetType().Name;
            // An OperationCanceledException, such as from CopySelectedAddresses, maps to
            // Cancelled. OutOfMemoryException is not caught and propagates after the finally
            // block.
            status = exception is OperationCanceledException
                ? SelectedPageReadStatus.Cancelled
                : SelectedPageReadStatus.ObservationFailed;
        }
        finally
        {
            if (allocation != 0)
            {
                if (initialized)
                {
                    // Guards are read before FreeHGlobal; this also covers paths that returned
                    // before the check that follows the query.
                    intact = GuardsIntact(allocation, bytes);
                }

                Marshal.FreeHGlobal(allocation);
            }

            if (held)
            {
                try
                {
                    borrowedProcess.DangerousRelease();
                    released = true;
                }
                catch (Exception exception) when (
                    exception is not OutOfMemoryException)
                {
                    // A failed release overrides any success and discards decoded rows; released
                    // stays false.
                    cleanupExceptionType = exception.GetType().Name;
                    status = SelectedPageReadStatus.ObservationFailed;
                    stage = "ReleaseReference";
                    pages = ImmutableArray<SelectedProcessPage>.Empty;
                }
            }
        }

        // A guard change overrides any earlier status, including Observed or QueryFailed, and
        // drops the rows.
        if (intact == false)
        {
            status = SelectedPageReadStatus.OutputRejected;
            stage = "BufferGuard";
            validation = "NativeBufferGuardChanged";
            pages = ImmutableArray<SelectedProcessPage>.Empty;
        }

        // Cancellation that arrives after decoding turns success into Cancelled but keeps the
        // rows.
        if (cancellationToken.IsCancellationRequested &&
            status == SelectedPageReadStatus.Observed)
        {
            status = SelectedPageReadStatus.Cancelled;
            stage = "AfterQuery";
        }

        // The token and the handle's IsClosed are read again here, so those fields describe the
        // state at return.
        return new SelectedProcessPageRead(
            status,
            pages,
            selected.Length,
            pointerBits,
            attempted,
            nativeResult,
            nativeError,
            intact,
            stage,
            validation,
            exceptionType,
            cleanupExceptionType,
            held,
            released,
            borrowedProcess.IsClosed,
            cancellationToken.IsCancellationRequested,
            startedAt,
            DateTimeOffset.UtcNow,
            started,
            Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Throws OperationCanceledException if cancellation is requested before, during or after
    /// enumeration.
    /// </summary>
    internal static nuint[] CopySelectedAddresses(
        IEnumerable<nuint> source,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        var copy = new List<nuint>();
        foreach (var address in source)
        {
            cancellationToken.ThrowIfCancellationRequested();
            copy.Add(address);
            // Stopping at 257 keeps an unbounded source from being enumerated in full, while
            // Observe can still see that the limit was passed.
            if (copy.Count > MaximumAddresses)
                break;
        }

        cancellationToken.ThrowIfCancellationRequested();
        return [.. copy];
    }

    /// <summary>
    /// An entry holds an address word and an attribute word: 8 bytes on 32-bit and 16 on 64-bit;
    /// other widths throw.
    /// </summary>
    internal static int EntryBytes(int pointerBits)
    {
        return pointerBits switch
        {
            32 => 8,
            64 => GuardBytes,
            _ => throw new ArgumentOutOfRangeException(nameof(pointerBits)),
        };
    }

    internal static SelectedProcessPage DecodePage(
        nuint address,
        ulong rawFlags,
        int pointerBits)
    {
        // Called only to validate pointerBits.
        _ = EntryBytes(pointerBits);
        // On 32-bit, neither the address nor the flags may need more than 32 bits.
        if (pointerBits == 32 &&
            (rawFlags > uint.MaxValue || address > uint.MaxValue))
        {
            throw new ArgumentOutOfRangeException(nameof(rawFlags));
        }

        return new SelectedProcessPage(address, rawFlags, pointerBits);
    }

    /// <summary>
    /// A 32-bit read is zero-extended through uint; a 64-bit read keeps its bit pattern as
    /// unsigned.
    /// </summary>
    private static ulong ReadWord(
        nint buffer,
        int offset,
        int bits)
    {
        return bits == 32
            ? unchecked((uint)Marshal.ReadInt32(buffer, offset))
            : unchecked((ulong)Marshal.ReadInt64(buffer, offset));
    }

    private static void WriteWord(
        nint buffer,
        int offset,
        nuint word,
        int bits)
    {
        if (bits == 32)
        {
            // Only the low 32 bits of the address are written in 32-bit mode.
            Marshal.WriteInt32(buffer, offset, unchecked((int)(uint)word));
            return;
        }

        Marshal.WriteInt64(buffer, offset, unchecked((long)word));
    }

    /// <summary>
    /// Compares both pads byte by byte: the leading pad at offsets 0-15 and the trailing pad from
    /// GuardBytes + bytes.
    /// </summary>
    private static bool GuardsIntact(
        nint allocation,
        int bytes)
    {
        for (var i = 0; i < GuardBytes; i++)
        {
            if (Marshal.ReadByte(allocation, i) != GuardValue ||
                Marshal.ReadByte(allocation, GuardBytes + bytes + i) != GuardValue)
            {
                return false;
            }
        }

        return true;
    }

    internal static int QueryNative(
        nint process,
        nint entries,
        uint bytes,
        out int win32Error)
    {
        var result = K32QueryWorkingSetEx(process, entries, bytes);
        // The error is read only on a zero result, right after the call, before another P/Invoke
        // can overwrite it; on success it reports 0.
        win32Error = result == 0
            ? Marshal.GetLastPInvokeError()
            : 0;
        return result;
    }
}
