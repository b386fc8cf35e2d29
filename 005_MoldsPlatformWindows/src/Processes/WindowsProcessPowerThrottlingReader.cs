/*
 * Reads a process's power-mask state through GetProcessInformation without owning the caller's
 * handle. Observe pins the borrowed SafeProcessHandle, passes its raw value to an injected
 * QueryCall (QueryNative for the real call), and turns the outcome into a ProcessPowerMaskRead.
 * The status of that read reflects the query result, the returned version, cancellation and clock
 * order. The reference is released in finally whenever it was taken, and the handle is never
 * closed here.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Processes;

internal static class WindowsProcessPowerThrottlingReader
{
    internal const int InformationClass = 4;
    internal const uint CurrentVersion = 1;
    /// <summary>
    /// Size of NativeState: three sequential 4-byte uints, 3 × 4 = 12.
    /// </summary>
    internal const uint BufferBytes = 12;
    internal const uint RequiredAccess = 0x1000;

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeState { internal uint Version, ControlMask, StateMask; }
    /// <summary>
    /// Observe treats a zero return as failure and then records error as the Win32 error.
    /// </summary>
    internal delegate int QueryCall(nint process, int informationClass, ref NativeState state, uint bytes, out int error);

    internal static ProcessPowerMaskRead Observe(SafeProcessHandle borrowedProcess, QueryCall query, CancellationToken cancellationToken = default, Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(borrowedProcess);
        ArgumentNullException.ThrowIfNull(query);
        var now = (clock ?? (static () => DateTimeOffset.UtcNow));
        var startedUtc = now().ToUniversalTime();
        var startedTimestamp = Stopwatch.GetTimestamp();
        var status = ProcessPowerReadStatus.Unavailable;
        ProcessPowerMaskSnapshot? snapshot = null;
        int? result = null;
        int? error = null;
        string? errorType = null;
        var referenceAcquired = false;
        var referenceReleased = false;
        var attempted = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A closed or invalid handle yields InvalidHandle with no reference taken and no query
            // attempted.
            if (borrowedProcess.IsClosed || borrowedProcess.IsInvalid) status = ProcessPowerReadStatus.InvalidHandle;
            else
            {
                // Keeps the handle from being released elsewhere while its raw value is in use.
                // The finally block releases only if referenceAcquired was set here.
                borrowedProcess.DangerousAddRef(ref referenceAcquired);
                var handle = borrowedProcess.DangerousGetHandle();
                cancellationToken.ThrowIfCancellationRequested();
                // A reply whose version differs from the one sent is rejected below rather than
                // decoded.
                var state = new NativeState { Version = CurrentVersion };
                attempted = true;
                int lastError;
                result = query(handle, InformationClass, ref state, BufferBytes, out lastError);
                if (result == 0) { error = lastError; status = ProcessPowerReadStatus.QueryFailed; }
                else if (state.Version != 1) status = ProcessPowerReadStatus.OutputRejected;
                else { snapshot = new ProcessPowerMaskSnapshot(state.Version, state.ControlMask, state.StateMask); status = ProcessPowerReadStatus.Observed; }
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        catch (OperationCanceledException) { status = ProcessPowerReadStatus.Cancelled; }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or System.IO.IOException or System.IO.InvalidDataException or UnauthorizedAccessException or ObjectDisposedException or InvalidOperationException or DllNotFoundException or EntryPointNotFoundException or NotSupportedException)
        {
            errorType = ex.GetType().Name;
            status = ProcessPowerReadStatus.Unavailable;
        }
        finally
        {
            if (referenceAcquired)
            {
                borrowedProcess.DangerousRelease();
                referenceReleased = true;
            }
        }
        var completedUtc = now().ToUniversalTime();
        // Cancellation arriving at any point overrides even Observed, and a wall clock that moved
        // backward rejects the output.
        if (cancellationToken.IsCancellationRequested) status = ProcessPowerReadStatus.Cancelled;
        else if (completedUtc < startedUtc) status = ProcessPowerReadStatus.OutputRejected;
        // The checks above can downgrade a status after the snapshot was built, so this keeps
        // Snapshot non-null only for Observed.
        if (status != ProcessPowerReadStatus.Observed) snapshot = null;
        return new ProcessPowerMaskRead(status, snapshot, attempted, result, error, errorType, referenceAcquired, referenceReleased, borrowedProcess.IsClosed, startedUtc, completedUtc, startedTimestamp, Stopwatch.GetTimestamp());
    }

    internal static int QueryNative(nint process, int informationClass, ref NativeState state, uint bytes, out int error)
    {
        var result = GetProcessInformation(process, informationClass, ref state, bytes);
        // The last P/Invoke error is read only after a zero return, and success reports 0.
        error = result == 0 ? Marshal.GetLastPInvokeError() : 0;
        return result;
    }

    /// <summary>
    /// Limits loading of kernel32 to the System32 directory.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true, EntryPoint = "GetProcessInformation")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GetProcessInformation(nint process, int informationClass, ref NativeState state, uint bytes);
}
