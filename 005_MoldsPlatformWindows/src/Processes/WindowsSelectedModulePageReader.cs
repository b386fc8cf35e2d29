/*
 * Reads a module's base and image size through a borrowed process handle, turns caller offsets
 * into absolute addresses inside that image, queries their page attributes, then reads the module
 * metadata again to detect change. Observe runs these steps in a local Read function that writes
 * status, stage and validation text into shared locals, so an early return or a caught exception
 * still yields one SelectedModulePageRead. The handle's reference count is raised during the read
 * and dropped in finally. ObserveMetadata surrounds its native buffer with guard bytes, and
 * QueryNative is the native implementation of the injectable query delegate.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Processes;

/// <summary>Synchronously observes one retained module and raw offsets through an independent expected-page journey.</summary>
internal static class WindowsSelectedModulePageReader
{
    /// <summary>Process rights necessary for <c>K32GetModuleInformation</c>.</summary>
    internal const uint RequiredProcessAccess = 0x0400u | 0x0010u;

    /// <summary>
    /// Number of bytes on each side of the native metadata buffer; ObserveMetadata discards the
    /// result if any of them changes.
    /// </summary>
    private const int GuardBytes = 16;
    private const byte GuardValue = 0xA5;

    /// <summary>
    /// Matches the native call, plus the last Win32 error, which QueryNative sets only when the
    /// result is zero.
    /// </summary>
    internal delegate int ModuleQueryCall(nint process, nint module, nint metadata, uint bytes, out int win32Error);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
    [System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]
    private static extern int K32GetModuleInformation(nint process, nint module, nint metadata, uint bytes);

    /// <summary>
    /// Status starts as ObservationFailed and each step overwrites it; the result carries both
    /// wall-clock and Stopwatch timestamps for start and end.
    /// </summary>
    internal static SelectedModulePageRead Observe(
        SafeProcessHandle borrowedProcess,
        nint borrowedModule,
        IReadOnlyCollection<nuint> relativeOffsets,
        ModuleQueryCall queryModule,
        WindowsSelectedProcessPageReader.QueryCall queryPages,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(borrowedProcess);
        ArgumentNullException.ThrowIfNull(relativeOffsets);
        ArgumentNullException.ThrowIfNull(queryModule);
        ArgumentNullException.ThrowIfNull(queryPages);

        long observationStarted = Stopwatch.GetTimestamp();
        var utcStarted = DateTimeOffset.UtcNow;
        var status = SelectedModulePageStatus.ObservationFailed;
        var offsets = ImmutableArray<nuint>.Empty;
        SelectedModuleMetadataRead? before = null, after = null;
        SelectedProcessPageRead? pages = null;
        bool? stable = null;
        var held = false;
        var releaseCompleted = false;
        var stage = "Selection";
        string? validation = null;

        // Sets status as a side effect, so each checkpoint can simply return and leave Cancelled
        // as the outcome.
        bool Cancelled()
        {
            if (!cancellationToken.IsCancellationRequested) return false;
            status = SelectedModulePageStatus.Cancelled;
            return true;
        }

        void Read()
        {
            if (Cancelled()) return;
            offsets = WindowsSelectedProcessPageReader.CopySelectedAddresses(relativeOffsets, cancellationToken).ToImmutableArray();
            // Accepts 1 to 256 offsets with no duplicates and a module value other than 0 or -1;
            // for example, offsets {0x10, 0x10} are rejected.
            if (offsets.Length is 0 or > 256 || offsets.Distinct().Count() != offsets.Length || borrowedModule is 0 or (nint)(-1))
            {
                status = SelectedModulePageStatus.InvalidSelection;
                validation = "ExplicitModuleAndFiniteUniqueOffsetsRequired";
                return;
            }
            if (Cancelled()) return;

            stage = "HandleReference";
            if (borrowedProcess.IsClosed || borrowedProcess.IsInvalid)
            {
                status = SelectedModulePageStatus.InvalidHandle;
                validation = "OpenBorrowedHandleRequired";
                return;
            }
            // held becomes true only if the increment succeeds, and the finally block releases
            // only then, so the handle cannot be closed under the native calls.
            borrowedProcess.DangerousAddRef(ref held);
            var borrowedValue = borrowedProcess.DangerousGetHandle();
            // A raw value of 0 or -1 is rejected even when the SafeHandle reports itself valid.
            if (borrowedValue is 0 or (nint)(-1))
            {
                status = SelectedModulePageStatus.InvalidHandle;
                validation = "InvalidRetainedHandle";
                return;
            }
            if (Cancelled()) return;

            stage = "BeforeModule";
            before = ObserveMetadata(borrowedValue, borrowedModule, queryModule);
            var beforeMetadata = before.Metadata;
            if (beforeMetadata is null)
            {
                status = SelectedModulePageStatus.ModuleObservationFailed;
                return;
            }

            stage = "AddressSelection";
            if (!TrySelectAddresses(beforeMetadata, offsets, out var addresses))
            {
                status = SelectedModulePageStatus.AddressSelectionRejected;
                validation = "OffsetsOutsideObservedImageOrAddressOverflow";
                return;
            }
            if (Cancelled()) return;

            stage = "Pages";
            // The wrapper does not own the handle, so disposing it leaves the borrowed handle
            // open; borrowedProcess still holds the reference count.
            using var pageHandle = new SafeProcessHandle(borrowedValue, ownsHandle: false);
            pages = WindowsSelectedProcessPageReader.Observe(pageHandle, addresses, queryPages, cancellationToken);
            // The second metadata read happens only if the page query was attempted; otherwise
            // after and stable stay null.
            if (pages.QueryAttempted)
            {
                stage = "AfterModule";
                after = ObserveMetadata(borrowedValue, borrowedModule, queryModule);
                // Record equality compares every decoded field, so any change in base, size or the
                // third field makes stable false.
                if (after.Metadata is { } afterMetadata) stable = beforeMetadata == afterMetadata;
            }
            // The order of these checks decides priority: a failed second read outranks a changed
            // module, which outranks the page status.
            if (after is not null && after.Metadata is null)
            {
                status = SelectedModulePageStatus.AfterModuleObservationFailed;
                return;
            }
            if (stable == false)
            {
                status = SelectedModulePageStatus.ModuleChanged;
                return;
            }
            if (pages.Status != SelectedPageReadStatus.Observed)
            {
                status = pages.Status == SelectedPageReadStatus.Cancelled ? SelectedModulePageStatus.Cancelled : SelectedModulePageStatus.PageObservationFailed;
                return;
            }

            status = SelectedModulePageStatus.Observed;
            stage = null;
        }

        string? exception = null;
        string? releaseException = null;
        // Only the exception type name is kept; OutOfMemoryException is not caught, and
        // OperationCanceledException maps to Cancelled.
        try { Read(); }
        catch (Exception exception_) when (exception_ is not OutOfMemoryException)
        {
            exception = exception_.GetType().Name;
            status = exception_ is OperationCanceledException ? SelectedModulePageStatus.Cancelled : SelectedModulePageStatus.ObservationFailed;
        }
        finally
        {
            if (held)
            {
                // A failed release overrides any earlier status and clears stable, because the
                // reference state is then unknown.
                try { borrowedProcess.DangerousRelease(); releaseCompleted = true; }
                catch (Exception exception_) when (exception_ is not OutOfMemoryException)
                {
                    releaseException = exception_.GetType().Name;
                    status = SelectedModulePageStatus.ObservationFailed;
                    stage = "ReleaseReference";
                    stable = null;
                }
            }
        }
        // A cancellation noticed after a successful read still downgrades the result to Cancelled.
        if (cancellationToken.IsCancellationRequested && status == SelectedModulePageStatus.Observed)
        {
            status = SelectedModulePageStatus.Cancelled;
            stage = "AfterObservation";
        }

        return new SelectedModulePageRead(
            status, offsets, before, pages, after, stable, stage, validation, exception, releaseException,
            held, releaseCompleted, borrowedProcess.IsClosed, cancellationToken.IsCancellationRequested,
            utcStarted, DateTimeOffset.UtcNow, observationStarted, Stopwatch.GetTimestamp());
    }

    private static SelectedModuleMetadataRead ObserveMetadata(nint process, nint module, ModuleQueryCall query)
    {
        long monotonicStart = Stopwatch.GetTimestamp();
        var utcStart = DateTimeOffset.UtcNow;
        // 24 bytes in a 64-bit process and 12 in a 32-bit one; the allocation adds 16 guard bytes
        // on each side, for 56 or 44 bytes.
        var expected = MetadataBytes(IntPtr.Size * 8);
        nint raw = 0;
        var allocated = false;
        int? invocation = null;
        int? win32 = null;
        bool? guards = null;
        SelectedModuleMetadata? metadata = null;
        string? validation = null, exception = null;
        try
        {
            raw = Marshal.AllocHGlobal(expected + 2 * GuardBytes);
            // The whole block is filled with the guard value first, and then only the middle
            // region is zeroed for the native call.
            for (var offset = 0; offset < expected + 2 * GuardBytes; offset++) Marshal.WriteByte(raw, offset, GuardValue);
            var buffer = raw + GuardBytes;
            Marshal.Copy(new byte[expected], 0, buffer, expected);
            allocated = true;
            // The checked cast throws rather than truncating; a zero return means failure, and
            // only then is the Win32 error kept.
            invocation = query(process, module, buffer, checked((uint)expected), out var native);
            if (invocation == 0) win32 = native;
            else
            {
                metadata = DecodeMetadata(buffer, IntPtr.Size * 8);
                // The base must equal the module value and be nonzero, the size must be nonzero,
                // and the last byte must fit in a pointer; for example, base 0x1000 with size
                // 0x2000 ends at 0x2FFF.
                if ((nint)metadata.BaseAddress != module || (nint)metadata.BaseAddress == 0 || metadata.ImageBytes == 0 || metadata.ImageBytes - 1 > UIntPtr.MaxValue - (ulong)metadata.BaseAddress)
                {
                    metadata = null;
                    validation = "InvalidModuleBaseOrImageRange";
                }
            }
        }
        catch (Exception exception_) when (exception_ is not OutOfMemoryException)
        {
            exception = exception_.GetType().Name;
            metadata = null;
        }
        finally
        {
            // Both guard regions are checked before the block is freed, on every path where the
            // allocation succeeded.
            if (raw != 0)
            {
                var intact = true;
                for (var i = 0; i < GuardBytes; i++)
                    if (Marshal.ReadByte(raw, i) != GuardValue || Marshal.ReadByte(raw, GuardBytes + expected + i) != GuardValue) intact = false;
                guards = intact;
                Marshal.FreeHGlobal(raw);
            }
        }
        // A changed guard discards the metadata even when the query reported success.
        if (guards == false) { metadata = null; validation = "NativeBufferGuardChanged"; }
        return new SelectedModuleMetadataRead(allocated, invocation, win32, guards, metadata, validation, exception, utcStart, DateTimeOffset.UtcNow, monotonicStart, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Three pointer-sized fields; any other width throws.
    /// </summary>
    internal static int MetadataBytes(int pointerBits) => pointerBits switch
    {
        32 => 3 * 4,
        64 => 3 * 8,
        _ => throw new ArgumentOutOfRangeException(nameof(pointerBits))
    };

    internal static SelectedModuleMetadata DecodeMetadata(nint buffer, int pointerBits)
    {
        // Reads one pointer-width field, zero-extended to 64 bits.
        ulong Word(int offset) => pointerBits == 32 ? unchecked((uint)Marshal.ReadInt32(buffer, offset)) : unchecked((ulong)Marshal.ReadInt64(buffer, offset));
        // Called only so that an unsupported width throws before any read.
        _ = MetadataBytes(pointerBits);
        var words = pointerBits / 8;
        var size = pointerBits == 32 ? 8 : 2 * 8;
        // The base is at offset 0, the 32-bit image size at offset 4 or 8, and the third field at
        // offset 8 or 16, for 32-bit and 64-bit layouts respectively.
        return new(checked((nuint)Word(0)), unchecked((uint)Marshal.ReadInt32(buffer, words)), checked((nuint)Word(size)), pointerBits);
    }

    private static bool TrySelectAddresses(SelectedModuleMetadata module, ImmutableArray<nuint> offsets, out ImmutableArray<nuint> addresses)
    {
        var selected = ImmutableArray.CreateBuilder<nuint>(offsets.Length);
        foreach (var offset in offsets)
        {
            // Rejects an offset at or past the image size, or one whose sum would overflow; with
            // size 0x2000, offset 0x2000 fails and 0x1FFF maps to base+0x1FFF.
            if ((ulong)offset >= module.ImageBytes || offset > UIntPtr.MaxValue - module.BaseAddress)
            {
                addresses = ImmutableArray<nuint>.Empty;
                return false;
            }
            selected.Add(checked(module.BaseAddress + offset));
        }
        // MoveToImmutable requires count equal to capacity, which holds because every offset was
        // either added or caused an early return.
        addresses = selected.MoveToImmutable();
        return true;
    }

    internal static int QueryNative(nint process, nint module, nint metadata, uint bytes, out int win32Error)
    {
        var result = K32GetModuleInformation(process, module, metadata, bytes);
        // The last P/Invoke error is read only on failure, and 0 is reported otherwise.
        win32Error = result == 0 ? Marshal.GetLastPInvokeError() : 0;
        return result;
    }
}
