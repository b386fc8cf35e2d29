using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>Native facts from one attempted rename of an existing directory to its unchanged leaf in a parent already held for delete.</summary>
internal sealed record ApplicationQuarantineRenameDispatch
{
    /// <summary>
    /// Throws on lone surrogates instead of substituting, and emits no byte-order mark.
    /// </summary>
    private static readonly Encoding StrictUtf16 = new UnicodeEncoding(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);

    /// <summary>Whether the native boundary was entered.</summary>
    internal bool NativeCallEntered { get; init; }

    /// <summary>Returned native status when the call returned.</summary>
    internal int? NativeResult { get; init; }

    /// <summary>Last native error when available.</summary>
    internal int? Win32Error { get; init; }

    /// <summary>Local failure stage.</summary>
    internal string? FailureStage { get; init; }

    /// <summary>Exception type when failure preserved a value.</summary>
    internal string? ExceptionType { get; init; }

    /// <summary>Exception HRESULT when failure preserved a value.</summary>
    internal int? ExceptionHResult { get; init; }

    /// <summary>Whether both protected native sentinel regions remained exact.</summary>
    internal bool BufferIntact { get; init; }

    /// <summary>Whether caller request bytes were unchanged after the call.</summary>
    internal bool RequestBytesUnchanged { get; init; }

    /// <summary>Whether cancellation was requested by the time the native call returned.</summary>
    internal bool CancellationAfterEntry { get; init; }

    /// <summary>Whether the caller-owned source handle borrow was released.</summary>
    internal bool SourceBorrowReleased { get; init; }

    /// <summary>Whether the caller-owned parent handle borrow was released.</summary>
    internal bool ParentBorrowReleased { get; init; }

    /// <summary>Monotonic start tick.</summary>
    internal long StartedTimestamp { get; init; }

    /// <summary>Monotonic post-cleanup tick.</summary>
    internal long EndedTimestamp { get; init; }

    /// <summary>
    /// Completing the rename to the caller's unchanged unique leaf is application-level cleanup acknowledgement only.
    /// </summary>
    internal bool NativeAcknowledged => NativeCallEntered && NativeResult is not null and not 0 && Win32Error is null && FailureStage is null && ExceptionType is null && BufferIntact && RequestBytesUnchanged;

    /// <summary>
    /// Always false. The source path and resource shape were not reobserved before, during or after native entry; a closed source
    /// handle and rename status cannot identify whether this native rename selected the current resource or a stale handle.
    /// </summary>
    internal bool ResourceReadbackObserved => false;

    /// <summary>
    /// Always false. A returned status or last error is never mutation authorization.
    /// </summary>
    internal bool MutationAuthorized => false;

    /// <summary>
    /// Always false.
    /// </summary>
    internal bool NativeCloseStatusObserved => false;

    /// <summary>
    /// Reports only entry and acknowledgement, because resource readback is never performed.
    /// </summary>
    public override string ToString() => $"Quarantine rename dispatch:entered={NativeCallEntered};acknowledged={NativeAcknowledged};resource readback not acquired";
}

/// <summary>Fail-closed guarded native wrapper for renaming one held directory to one unchanged leaf in its held parent.</summary>
internal static partial class WindowsApplicationQuarantineRename
{
    /// <summary>Native rename call returning its status and the last error.</summary>
    internal delegate int RenameCall(nint source, int informationClass, nint request, uint bytes, out int error);

    /// <summary>
    /// Sixteen 0xA5 bytes guard each side of the request so that any native write outside it shows
    /// up.
    /// </summary>
    private const int GuardBytes = 16;

    private static readonly Encoding StrictUtf16 = new UnicodeEncoding(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);

    /// <summary>
    /// This mirrors the FILE_RENAME_INFO layout: flags, root directory handle, name length in
    /// bytes, then the name starting inline. Flags stay zero, so the rename does not replace an
    /// existing target.
    /// </summary>
    private struct RenameHeader
    {
        internal uint Flags;
        internal nint RootDirectory;
        internal uint FileNameLength;
        internal ushort FirstCharacter;
    }

    /// <summary>Validates one already checked, exact Unicode unique leaf that fits the native path cap and contains no separator or reserved Win32 filename byte.</summary>
    internal static void ValidateLeaf(string leaf)
    {
        // The 255-character cap and the separator checks keep the name to a single leaf. The fixed
        // prefix path is used only to run the shared path validator on that leaf.
        if (string.IsNullOrEmpty(leaf) || leaf.Length > 255 || leaf.Contains('\\') || leaf.Contains('/') ||
            !WindowsTrustVerifier.TryReadFilePath(@"C:\MoldsQuarantine\" + leaf, out _))
            throw new ArgumentException("The rename target must be a bounded ordinary leaf name.", nameof(leaf));
        // Lone surrogates fail here, before Request encodes the same string.
        try { StrictUtf16.GetByteCount(leaf); }
        catch (EncoderFallbackException error) { throw new ArgumentException("The rename leaf has malformed UTF-16.", nameof(leaf), error); }
    }

    /// <summary>
    /// Exposes exact managed native offsets only to the safety conformance suite.
    /// </summary>
    internal static int ParentOffset => checked((int)Marshal.OffsetOf<RenameHeader>(nameof(RenameHeader.RootDirectory)));

    /// <summary>Returns the exact UTF-16 length offset only to the safety conformance suite.</summary>
    internal static int LengthOffset => checked((int)Marshal.OffsetOf<RenameHeader>(nameof(RenameHeader.FileNameLength)));

    /// <summary>Returns the exact first-name offset only to the safety conformance suite.</summary>
    internal static int NameOffset => checked((int)Marshal.OffsetOf<RenameHeader>(nameof(RenameHeader.FirstCharacter)));

    /// <summary>
    /// The offsets come from the marshalled struct layout, so they differ between 32-bit and 64-bit
    /// processes.
    /// </summary>
    private static byte[] Request(nint parent, string leaf)
    {
        var name = StrictUtf16.GetBytes(leaf);
        // The buffer is at least the struct size, plus one extra UTF-16 terminator. For example,
        // on x64 a 4-character leaf gives max(24, 20+8+2) = 30 bytes.
        var value = new byte[Math.Max(Marshal.SizeOf<RenameHeader>(), checked(NameOffset + name.Length + sizeof(char)))];
        // The handle width follows the process bitness: 8 bytes on 64-bit and 4 bytes on 32-bit.
        if (IntPtr.Size == sizeof(long)) BinaryPrimitives.WriteInt64LittleEndian(value.AsSpan(ParentOffset), parent.ToInt64());
        else BinaryPrimitives.WriteInt32LittleEndian(value.AsSpan(ParentOffset), parent.ToInt32());
        // The length is in bytes, not characters, and excludes the trailing zero.
        BinaryPrimitives.WriteUInt32LittleEndian(value.AsSpan(LengthOffset), checked((uint)name.Length));
        name.CopyTo(value, NameOffset);
        return value;
    }

    /// <summary>
    /// Returns only native call-boundary facts and protected-buffer shape facts. A closed source
    /// handle, returned status or last error is necessary submission evidence, but is never mutation authorization.
    /// </summary>
    internal static ApplicationQuarantineRenameDispatch RenameHeldDirectoryNoReplace(
        SafeFileHandle source, SafeFileHandle parent, string leaf, RenameCall call, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(call);
        // Validation and the first cancellation check both run before any handle is borrowed, so
        // these throw without producing a dispatch record.
        ValidateLeaf(leaf);
        token.ThrowIfCancellationRequested();
        var result = new ApplicationQuarantineRenameDispatch { StartedTimestamp = Stopwatch.GetTimestamp() };
        var sourceLocked = false;
        var parentLocked = false;
        nint memory = IntPtr.Zero;
        var stage = "BorrowHandles";
        static ApplicationQuarantineRenameDispatch Failure(ApplicationQuarantineRenameDispatch value, string operation, Exception error) => value with
        {
            FailureStage = operation,
            ExceptionType = error.GetType().Name,
            ExceptionHResult = error.HResult,
            Win32Error = error is Win32Exception native ? native.NativeErrorCode : value.Win32Error,
        };
        try
        {
            // The add-refs keep both raw handle values valid until the finally block releases
            // them.
            source.DangerousAddRef(ref sourceLocked);
            parent.DangerousAddRef(ref parentLocked);
            // Using the same handle for source and parent is rejected, as is an invalid handle.
            if (source.IsInvalid || parent.IsInvalid || source.DangerousGetHandle() == parent.DangerousGetHandle()) throw new InvalidDataException("Distinct existing source and destination-parent handles are required.");
            stage = "PrepareRequest";
            var request = Request(parent.DangerousGetHandle(), leaf);
            // Unmanaged memory gives the native call a fixed address that sits between the two
            // guard regions.
            memory = Marshal.AllocHGlobal(checked(request.Length + (2 * GuardBytes)));
            for (var index = 0; index < request.Length + (2 * GuardBytes); index++) Marshal.WriteByte(memory, index, 0xa5);
            var content = IntPtr.Add(memory, GuardBytes);
            Marshal.Copy(request, 0, content, request.Length);
            // This is the last point where cancellation throws; once the call is entered,
            // cancellation is only recorded.
            token.ThrowIfCancellationRequested();
            stage = "NativeRename";
            // NativeCallEntered is set before the call, so an exception thrown by the delegate
            // still records entry.
            result = result with { NativeCallEntered = true };
            try
            {
                var status = call(source.DangerousGetHandle(), 3, content, checked((uint)request.Length), out var error);
                // A nonzero status means the call succeeded, so an error is kept only when the
                // status is zero.
                result = result with { NativeResult = status, Win32Error = status != 0 ? null : error };
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                result = Failure(result, stage, exception);
            }
            var buffer = true;
            // Both guard regions are checked byte by byte, and any changed byte clears
            // BufferIntact.
            for (var index = 0; index < GuardBytes; index++) buffer &= Marshal.ReadByte(memory, index) == 0xa5 && Marshal.ReadByte(memory, GuardBytes + request.Length + index) == 0xa5;
            var after = new byte[request.Length];
            Marshal.Copy(content, after, 0, after.Length);
            // Comparing the bytes read back with the original request detects whether the native
            // call changed the request region.
            result = result with { BufferIntact = buffer, RequestBytesUnchanged = CryptographicOperations.FixedTimeEquals(request, after), CancellationAfterEntry = token.IsCancellationRequested };
        }
        catch (OperationCanceledException) when (!result.NativeCallEntered) { throw; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            result = Failure(result, stage, exception);
        }
        finally
        {
            // The memory is freed before the handle borrows are released. The parent is released
            // first, the reverse of the order it was acquired.
            if (memory != IntPtr.Zero) Marshal.FreeHGlobal(memory);
            if (parentLocked) { parent.DangerousRelease(); result = result with { ParentBorrowReleased = true }; }
            if (sourceLocked) { source.DangerousRelease(); result = result with { SourceBorrowReleased = true }; }
            // The end timestamp is taken after all cleanup has run.
            result = result with { EndedTimestamp = Stopwatch.GetTimestamp() };
        }
        return result;
    }

    /// <summary>
    /// Calls SetFileInformationByHandle for FileRenameInfo and reports the last error when the call fails.
    /// </summary>
    internal static int RenameNative(nint source, int informationClass, nint request, uint bytes, out int error)
    {
        // Only information class 3, FileRenameInfo, is accepted; any other class throws before the
        // native call.
        if (informationClass != 3) throw new ArgumentException("Only FileRenameInfo is supported.");
        var status = SetFileInformationByHandle(source, informationClass, request, bytes);
        // The last error is read only when the call fails, and is reported as zero on success.
        error = status == 0 ? Marshal.GetLastPInvokeError() : 0;
        return status;
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial int SetFileInformationByHandle(nint file, int informationClass, nint information, uint bytes);
}
