/*
 * Wraps a native initialization and a retained module handle in one SafeHandle, so the runtime
 * drives their teardown through ReleaseHandle. Every read, interface release, result observation
 * and cleanup step takes the same lock, so none of them overlaps another. The first result of 7,
 * 10 or 11 passed to ObserveResult is kept as the invalidation. That invalidation, together with
 * any unresolved interface, decides whether release terminates, skips termination or keeps
 * everything alive. CleanupState records which path release took.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Holds the native result and stage name of the first invalidating observation.
/// </summary>
internal sealed record AdlxSessionInvalidation(int NativeResult, string Stage);

internal sealed class AdlxSessionInvalidatedException(AdlxSessionInvalidation invalidation)
    : InvalidOperationException("The ADLX interface context is no longer valid.")
{
    internal AdlxSessionInvalidation Invalidation { get; } = invalidation;
}

/// <summary>ADLX lifetime owner. Never persist or expose <see cref="Handle"/>.</summary>
internal sealed class AdlxSessionLifetime : SafeHandleZeroOrMinusOneIsInvalid
{
    private readonly object _gate = new();
    private readonly SafeHandle _module;
    private readonly Func<int> _terminate;
    private AdlxSessionInvalidation? _invalidation;
    private bool _cleanupStarted;
    private bool _unresolved;

    internal AdlxSessionCleanupState CleanupState { get; private set; }
    internal int? TerminationResult { get; private set; }
    internal string? CleanupErrorKind { get; private set; }
    internal bool ModuleReleaseAttempted { get; private set; }

    internal int InitializationResult { get; }

    internal AdlxSessionInvalidation? Invalidation
    {
        get { lock (_gate) return _invalidation; }
    }

    internal AdlxSessionLifetime(
        int initializationResult,
        SafeHandle ownedModule,
        Func<int> terminateOwnedInitialization) : base(ownsHandle: true)
    {
        ArgumentNullException.ThrowIfNull(ownedModule);
        ArgumentNullException.ThrowIfNull(terminateOwnedInitialization);
        if (initializationResult != 0)
            throw new ArgumentException("Initialization ownership was not established.", nameof(initializationResult));
        var retained = false;
        try
        {
            // The added reference keeps the module alive until ReleaseHandle, and the catch undoes
            // it only if it was actually taken.
            ownedModule.DangerousAddRef(ref retained);
            if (ownedModule.IsInvalid)
                throw new ArgumentException("Missing owned module.", nameof(ownedModule));
            _module = ownedModule;
            _terminate = terminateOwnedInitialization;
            InitializationResult = initializationResult;
            // A marker value of 1 is neither zero nor -1, so the handle counts as valid and
            // release will run.
            SetHandle(new IntPtr(1));
        }
        catch
        {
            if (retained) ownedModule.DangerousRelease();
            throw;
        }
    }

    internal T Invoke<T>(Func<T> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        lock (_gate)
        {
            // Invalidation is checked before disposal, so once invalidated, callers get the
            // invalidation exception even after cleanup began.
            if (_invalidation is { } known) throw new AdlxSessionInvalidatedException(known);
            ObjectDisposedException.ThrowIf(_cleanupStarted, this);
            return read();
        }
    }

    internal void WithCleanupLock(Action cleanup)
    {
        lock (_gate) cleanup();
    }

    internal void ObserveResult(int result, string stage)
    {
        // Only these codes invalidate, and ??= keeps the first, so observing 10 and then 7 leaves
        // 10 recorded.
        if (result is not (7 or 10 or 11)) return;
        lock (_gate) _invalidation ??= new(result, stage);
    }

    internal void RetainForUnresolvedInterface()
    {
        lock (_gate)
        {
            _unresolved = true;
            // If release already attempted the module release, a newly unresolved interface makes
            // that outcome uncertain.
            if (_cleanupStarted && ModuleReleaseAttempted)
                CleanupState = AdlxSessionCleanupState.ModuleReleaseUncertain;
        }
    }

    internal bool TryReleaseInterface(Action release)
    {
        lock (_gate)
        {
            // Returns false without calling release once invalidated or cleaning up, leaving the
            // interface to the caller.
            if (_invalidation is not null || _cleanupStarted) return false;
            release();
            return true;
        }
    }

    protected override bool ReleaseHandle()
    {
        lock (_gate)
        {
            _cleanupStarted = true;
            if (_unresolved)
            {
                CleanupState = AdlxSessionCleanupState.RetainedUnresolvedInterface;
                return false;
            }
            // After invalidation code 10, nothing is terminated or released. After code 7,
            // termination is skipped but the module is still released.
            if (_invalidation?.NativeResult == 10)
            {
                CleanupState = AdlxSessionCleanupState.RetainedObjectUncertainty;
                return false;
            }
            try
            {
                if (_invalidation?.NativeResult != 7)
                {
                    TerminationResult = _terminate();
                    if (TerminationResult != 0)
                    {
                        CleanupState = AdlxSessionCleanupState.RetainedTerminationFailure;
                        return false;
                    }
                }
                // The flag is set before disposing, so an exception here is reported as
                // ModuleReleaseUncertain rather than TerminationUncertain. DangerousRelease drops
                // the constructor's added reference.
                ModuleReleaseAttempted = true; _module.Dispose(); _module.DangerousRelease();
                CleanupState = AdlxSessionCleanupState.ModuleReleaseRequested;
                return true;
            }
            catch (Exception exception) when (exception is not StackOverflowException and not AccessViolationException)
            {
                CleanupErrorKind = exception.GetType().Name;
                CleanupState = ModuleReleaseAttempted
                    ? AdlxSessionCleanupState.ModuleReleaseUncertain
                    : AdlxSessionCleanupState.TerminationUncertain;
                return false;
            }
        }
    }
}
