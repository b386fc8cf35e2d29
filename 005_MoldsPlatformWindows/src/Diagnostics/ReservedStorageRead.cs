/*
 * Reads a reserved-storage state through an injected API in a fixed order: initialize, open an
 * online session, query, then close and shut down in finally blocks. A scope object serializes
 * captures with a one-slot semaphore and keeps the first stage whose outcome could not be
 * confirmed. Once that mark is set, later captures in the same scope return
 * ProcessRecoveryRequired without calling the API. Every API call is logged as a call record. Done
 * turns those records, cancellation, cleanup failure and clock order into the result's Status, and
 * keeps the step outcome as PrimaryStatus.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Molds.Platform.Windows.Diagnostics;

internal sealed record ReservedStorageReadResult(
    ReservedStorageReadStatus Status,
    ReservedStorageReadStatus PrimaryStatus,
    DateTimeOffset StartedUtc, DateTimeOffset EndedUtc,
    uint? Session, uint? RawQueryValue, bool CancellationObserved,
    string? ProcessUncertainty,
    IReadOnlyList<ReservedStorageReadCall> Calls) {
    /// <summary>
    /// Non-null only when a Query call returned HResult 0 and the raw value is 0 or 1; a successful
    /// query returning 2 gives null.
    /// </summary>
    public ReservedStorageState? QueriedState => Calls.Any(c =>
        c.Stage == "Query" && c.HResult == 0) ? RawQueryValue switch {
            0 => ReservedStorageState.Disabled,
            1 => ReservedStorageState.Enabled,
            _ => null
        } : null;
    /// <summary>
    /// These three flags are constants and stay false whatever the capture outcome.
    /// </summary>
    public bool Atomic => false;
    public bool MutationAuthorized => false;
    public bool FilesystemSideEffectFree => false;
}

internal sealed class ReservedStorageReadScope {
    private string? _uncertainty;
    internal string? Uncertainty => Volatile.Read(ref _uncertainty);
    /// <summary>
    /// Comparing against null keeps only the first stage written, so a later
    /// "OwnedShutdownUnconfirmed" never replaces an earlier "InitializationOutcomeUnknown".
    /// </summary>
    internal void MarkUncertain(string stage) =>
        Interlocked.CompareExchange(ref _uncertainty, stage, null);
    /// <summary>
    /// A count of one lets only one capture per scope run the API sequence at a time.
    /// </summary>
    internal SemaphoreSlim Gate { get; } = new(1, 1);
}

internal sealed class WindowsReservedStorageReader {
    /// <summary>
    /// The constructor check requires native readers to use this static scope, so they all share
    /// one gate and one uncertainty mark.
    /// </summary>
    private static readonly ReservedStorageReadScope NativeScope = new();

    private readonly IReservedStorageReadApi _api;
    private readonly ReservedStorageReadScope _scope;
    private readonly Func<DateTimeOffset> _utcNow;

    internal WindowsReservedStorageReader(IReservedStorageReadApi api,
        ReservedStorageReadScope scope, Func<DateTimeOffset> utcNow) {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
        if (api is NativeReservedStorageReadApi && scope != NativeScope)
            throw new ArgumentException(
                "Native DISM readers require the shared process scope.",
                nameof(scope));
    }

    internal static WindowsReservedStorageReader CreateNative() =>
        new(new NativeReservedStorageReadApi(), NativeScope,
            () => DateTimeOffset.UtcNow);

    internal async ValueTask<ReservedStorageReadResult> CaptureAsync(
        ReservedStorageReadOptions options, CancellationToken cancellationToken) {
        var started = _utcNow().ToUniversalTime();
        var calls = new List<ReservedStorageReadCall>(5);
        uint? session = null, raw = null;
        var primary = ReservedStorageReadStatus.QueryFailed;
        var cleanupFailed = false;
        var ownedInitialization = false;
        // Builds the result from the shared locals, so the timestamps and calls are whatever the
        // sequence reached before Done was called.
        ReservedStorageReadResult Done(ReservedStorageReadStatus outcome) {
            var ended = _utcNow().ToUniversalTime();
            var cancelled = cancellationToken.IsCancellationRequested ||
                calls.Any(c => c.ErrorKind == nameof(OperationCanceledException));
            // Overwriting outcome also makes PrimaryStatus Cancelled, even when the query had
            // already succeeded.
            if (cancelled) outcome = ReservedStorageReadStatus.Cancelled;
            // Failed cleanup outranks cancellation; a clock that moved backwards reports
            // ClockOrderInvalid.
            var status = cleanupFailed ? ReservedStorageReadStatus.ProcessRecoveryRequired :
                cancelled ? ReservedStorageReadStatus.Cancelled :
                ended < started ? ReservedStorageReadStatus.ClockOrderInvalid : outcome;
            return new(status, outcome, started, ended, session, raw, cancelled,
                _scope.Uncertainty, Array.AsReadOnly(calls.ToArray()));
        }
        // Only exception types accepted by IsAcquisitionFailure become call records (with no
        // HResult, plus the exception's HResult and Win32 code); any other exception leaves the
        // list untouched and propagates.
        ReservedStorageReadCall Invoke(string stage, Func<int> operation) {
            ReservedStorageReadCall call;
            try {
                call = new(stage, operation(), null);
            } catch (Exception error) when (IsAcquisitionFailure(error)) {
                call = new(stage, null, error.GetType().Name, error.HResult,
                    (error as Win32Exception)?.NativeErrorCode);
            }
            calls.Add(call);
            return call;
        }
        if (cancellationToken.IsCancellationRequested) return Done(ReservedStorageReadStatus.Cancelled);
        if (!ValidOptions(options)) return Done(ReservedStorageReadStatus.InvalidOptions);
        // If the wait is cancelled the gate was never taken, so returning before the try keeps
        // Release from running unmatched.
        try { await _scope.Gate.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return Done(ReservedStorageReadStatus.Cancelled); }
        try {
            // CancellationToken.None ensures the body always starts once the gate is held, so its
            // finally-based cleanup is not skipped; the outer finally releases the gate after the
            // body ends or throws.
            return await Task.Run(() => {
            if (_scope.Uncertainty is not null) return Done(ReservedStorageReadStatus.ProcessRecoveryRequired);
            ReservedStorageReadCall init;
            try {
                cancellationToken.ThrowIfCancellationRequested();
                var recognized = false;
                try {
                    init = Invoke("Initialize", () => _api.Initialize(options.LogFilePath, options.ScratchDirectory));
                    recognized = true;
                } finally {
                    // An exception that Invoke does not catch leaves recognized false, so the
                    // scope is marked before the exception leaves.
                    if (!recognized) _scope.MarkUncertain("InitializationOutcomeUnknown");
                }
                ownedInitialization = init.HResult == 0;
                // Missing-library and platform errors mean initialization never ran; any other
                // caught error, such as Win32Exception, leaves it unknown whether the native state
                // was set up.
                if (init.ErrorKind is not null && !IsPreCallUnavailable(init.ErrorKind))
                    _scope.MarkUncertain("InitializationOutcomeUnknown");
                cancellationToken.ThrowIfCancellationRequested();
                // A nonzero HResult without an exception gives InitializationFailed, because
                // IsPreCallUnavailable(null) is false.
                if (!ownedInitialization) primary = IsPreCallUnavailable(init.ErrorKind)
                    ? ReservedStorageReadStatus.Unavailable
                    : ReservedStorageReadStatus.InitializationFailed;
                else {
                    ReservedStorageOpenReply? opened = null;
                    // If OpenOnline throws a caught exception, the call record has no HResult, so
                    // session stays null and the result is OpenFailed.
                    if (Invoke("OpenOnline", () => {
                        opened = _api.OpenOnline();
                        return opened.Value.HResult;
                    }).HResult == 0) session = opened!.Value.Session;
                    cancellationToken.ThrowIfCancellationRequested();
                    if (session is null) primary = ReservedStorageReadStatus.OpenFailed;
                    else {
                        ReservedStorageQueryReply? queried = null;
                        var query = Invoke("Query", () => {
                            queried = _api.GetState(session.Value);
                            return queried.Value.HResult;
                        });
                        // The raw value is kept whenever GetState returned, even with a failing
                        // HResult, so it appears in RawQueryValue next to QueryFailed.
                        if (queried is not null) raw = queried.Value.Value;
                        cancellationToken.ThrowIfCancellationRequested();
                        // Values other than 0 and 1 return success from the API but map to
                        // UnknownValue.
                        primary = query.HResult != 0 ? ReservedStorageReadStatus.QueryFailed :
                            raw is 0 or 1 ? ReservedStorageReadStatus.Success :
                            ReservedStorageReadStatus.UnknownValue;
                    }
                }
            } catch (OperationCanceledException) {
                // Only cancellations from ThrowIfCancellationRequested reach here; ones thrown
                // inside an API call were already turned into call records by Invoke.
                primary = ReservedStorageReadStatus.Cancelled;
            } finally {
                // Cleanup runs only when this capture's own Initialize returned 0.
                if (ownedInitialization) {
                    try {
                        if (session is not null)
                            cleanupFailed |= Invoke("Close", () => _api.Close(session.Value)).HResult != 0;
                    } finally {
                        // Shutdown sits in a finally, so it still runs when Close throws; any
                        // shutdown outcome other than HResult 0 marks the scope.
                        var shutdownConfirmed = false;
                        try {
                            shutdownConfirmed = Invoke("Shutdown", _api.Shutdown).HResult == 0;
                            cleanupFailed |= !shutdownConfirmed;
                        } finally { if (!shutdownConfirmed) _scope.MarkUncertain("OwnedShutdownUnconfirmed"); }
                    }
                }
            }
            return Done(primary);
            }, CancellationToken.None).ConfigureAwait(false);
        } finally { _scope.Gate.Release(); }
    }

    /// <summary>
    /// Both paths must be fully qualified, free of NUL and distinct ignoring case, so "C:\x" and
    /// "c:\X" are rejected together.
    /// </summary>
    private static bool ValidOptions(ReservedStorageReadOptions? options) =>
        options is not null && !string.IsNullOrWhiteSpace(options.LogFilePath) &&
        !string.IsNullOrWhiteSpace(options.ScratchDirectory) &&
        !options.LogFilePath.Contains('\0') && !options.ScratchDirectory.Contains('\0') &&
        Path.IsPathFullyQualified(options.LogFilePath) &&
        Path.IsPathFullyQualified(options.ScratchDirectory) &&
        !string.Equals(options.LogFilePath, options.ScratchDirectory,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches the ErrorKind string, which Invoke takes from the exception type's short Name.
    /// </summary>
    private static bool IsPreCallUnavailable(string? kind) => kind is nameof(DllNotFoundException) or
        nameof(EntryPointNotFoundException) or nameof(BadImageFormatException) or
        nameof(PlatformNotSupportedException);

    /// <summary>
    /// Including OperationCanceledException means a cancellation inside an API call is logged, and
    /// Done then reports Cancelled from that call's ErrorKind.
    /// </summary>
    private static bool IsAcquisitionFailure(Exception error) => error is
        IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or
        Win32Exception or COMException or DllNotFoundException or EntryPointNotFoundException or
        BadImageFormatException or PlatformNotSupportedException or TimeoutException or
        OperationCanceledException;
}
