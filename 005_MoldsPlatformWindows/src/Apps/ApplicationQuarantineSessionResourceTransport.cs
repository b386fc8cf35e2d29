/*
 * Opens quarantine resource sessions through injected factories and pins every step to one
 * execution context, rechecking it around each call that could change it. Observe opens a read
 * session and returns the frozen source observation. Move opens an update session, observes the
 * source, runs the caller's preflight and native-entry callbacks, then performs the no-replace
 * rename. Once the rename has produced a result, failures while observing the output or disposing
 * the session are recorded in the result's TransportFailures instead of being thrown.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using System.ComponentModel;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Molds.Platform.Windows.Apps;

internal sealed class ApplicationQuarantineSessionResourceTransport : IApplicationQuarantineResourceTransport
{
    /// <summary>
    /// _context yields the current execution context. _read and _update create sessions from
    /// source, target, scope and token; Open uses _update only for Move.
    /// </summary>
    private readonly Func<CancellationToken, ApplicationIniFileContext> _context;
    private readonly Func<string, string, ApplicationQuarantineReadScope, CancellationToken, IApplicationQuarantineResourceSession> _read;
    private readonly Func<string, string, ApplicationQuarantineReadScope, CancellationToken, IApplicationQuarantineResourceSession> _update;

    internal ApplicationQuarantineSessionResourceTransport(Func<CancellationToken, ApplicationIniFileContext> context,
        Func<string, string, ApplicationQuarantineReadScope, CancellationToken, IApplicationQuarantineResourceSession> read,
        Func<string, string, ApplicationQuarantineReadScope, CancellationToken, IApplicationQuarantineResourceSession> update)
    { _context = context ?? throw new ArgumentNullException(nameof(context));
      _read = read ?? throw new ArgumentNullException(nameof(read));
      _update = update ?? throw new ArgumentNullException(nameof(update)); }
    /// <summary>
    /// Checks cancellation both before and after querying the provider, and rejects a null or
    /// invalid context.
    /// </summary>
    private ApplicationIniFileContext Context(CancellationToken token) { token.ThrowIfCancellationRequested();
        var c = _context(token) ?? throw new InvalidDataException("Current tree execution context is missing.");
        ApplicationIniFileBinding.ValidateContext(c); token.ThrowIfCancellationRequested(); return c; }
    private void RequireContext(ApplicationIniFileContext expected, CancellationToken token) { if (Context(token) != expected) throw new InvalidDataException("Tree execution context changed."); }
    /// <summary>
    /// Incomplete observations pass through unchanged. Complete ones get a frozen copy of their
    /// original, whose root must carry the same machine and actor digests as the held context.
    /// </summary>
    private static ApplicationQuarantineObservation Freeze(ApplicationQuarantineObservation read, ApplicationIniFileContext context) {
        ArgumentNullException.ThrowIfNull(read);
        if (!read.IsComplete) return read;
        var original = ApplicationQuarantineState.FreezeAcquired(read.Original);
        var root = ApplicationQuarantineState.Root(original);
        if (root.MachineSha256 != context.MachineSha256 || root.ActorSha256 != context.ActorSha256)
            throw new InvalidDataException("Acquired tree differs from the held execution context.");
        return read with { Original = original };
    }
    /// <summary>
    /// The scope and the source/target pair are validated before the factory runs, as tree roots
    /// for a directory and as file paths otherwise.
    /// </summary>
    private IApplicationQuarantineResourceSession Open(string source, string target, ApplicationQuarantineReadScope limits,
        ApplicationIniFileContext expected, bool update, CancellationToken token) { RequireContext(expected, token); limits.Validate();
        var identity = new ApplicationQuarantineSnapshot { OriginalPath = source, QuarantinePath = target, IsDirectory = limits.IsDirectory };
        if (limits.IsDirectory) ApplicationQuarantineTreeOriginal.ValidateRoots(identity); else ApplicationQuarantineFileOriginal.ValidatePaths(identity);
        var session = (update ? _update : _read)(source, target, limits, token) ?? throw new InvalidDataException("Retained tree session was not acquired.");
        // The context is checked again after acquisition. If that check fails, the session is
        // disposed before rethrowing, and if disposal also fails, both errors are wrapped in one
        // IOException. OutOfMemoryException is never caught.
        try { RequireContext(expected, token); return session; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { try { session.Dispose(); } catch (Exception disposal) when (disposal is not OutOfMemoryException) { throw new IOException("Tree session acquisition and cleanup both failed.", new AggregateException(exception, disposal)); } throw; }
    }

    public ApplicationQuarantineObservation Observe(string source, string target, ApplicationQuarantineReadScope limits, CancellationToken token)
    {
        var expected = Context(token);
        // The session is disposed by using, after the observation is frozen and the context is
        // rechecked.
        using var session = Open(source, target, limits, expected, false, token);
        var read = Freeze(session.ObserveSource(token), expected);
        RequireContext(expected, token);
        return read;
    }
    public ApplicationQuarantineMoveResult Move(string source, string target, ApplicationIniFileContext expected,
        ApplicationQuarantineReadScope limits, Action<ApplicationQuarantineObservation> preflight,
        Action nativeEntering, CancellationToken token) {
        ArgumentNullException.ThrowIfNull(preflight); ArgumentNullException.ThrowIfNull(nativeEntering);
        ApplicationIniFileBinding.ValidateContext(expected); RequireContext(expected, token);
        var session = Open(source, target, limits, expected, true, token);
        ApplicationQuarantineMoveResult? result = null; Exception? failure = null;
        try
        {
            var observed = Freeze(session.ObserveSource(token), expected); RequireContext(expected, token);
            // preflight can reject the observed source by throwing, which disposes the session
            // without any rename. nativeEntering runs immediately before the native call.
            preflight(observed); RequireContext(expected, token);
            nativeEntering(); RequireContext(expected, token);
            // From here a result exists, so later problems are recorded in it rather than thrown.
            var dispatch = session.RenameToSelectedLeafNoReplace();
            result = new(dispatch, null);
            if (dispatch.NativeCallEntered)
            {
                // CancellationToken.None is used so that, once the native call was entered,
                // cancellation cannot skip observing the output. Failures here are recorded under
                // stage EnteredOutput.
                try { RequireContext(expected, CancellationToken.None);
                    var entry = Freeze(session.ObserveEnteredOutput(CancellationToken.None), expected);
                    RequireContext(expected, CancellationToken.None); result = result with { AfterEntry = entry }; }
                catch (Exception exception) when (exception is not OutOfMemoryException) { result = Failure(result, "EnteredOutput", exception); } }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { failure = exception; }
        finally
        {
            // If disposal fails, the error is recorded under stage Dispose when a result exists;
            // otherwise it becomes the thrown failure or is joined with it in an IOException.
            if (result is not null) result = result with { DisposeRequested = true };
            try { session.Dispose(); } catch (Exception exception) when (exception is not OutOfMemoryException)
            { if (result is null) failure = failure is null ? exception : new IOException(
                    "Tree session operation and cleanup both failed.", new AggregateException(failure, exception));
                else result = Failure(result, "Dispose", exception); } }
        // Rethrows the captured failure with its original stack trace.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        return result ?? throw new InvalidDataException("Tree phase returned without a native operation result.");
    }
    /// <summary>
    /// The native code is NativeErrorCode for a Win32Exception. Otherwise it is the low 16 bits
    /// when the HResult's upper half is 0x8007 (0x80070005 gives 5), and null for any other
    /// HResult.
    /// </summary>
    private static ApplicationQuarantineMoveResult Failure(ApplicationQuarantineMoveResult result, string stage, Exception e)
        => result with { TransportFailures = Array.AsReadOnly(result.TransportFailures.Append(new ApplicationQuarantineAcquisitionFailure(
            stage, e.GetType().Name, e.HResult, e is System.ComponentModel.Win32Exception w ? w.NativeErrorCode : e.HResult is var h && unchecked((uint)h) >>> 16 == 0x8007 ? h & 0xffff : null)).ToArray()) };
}
