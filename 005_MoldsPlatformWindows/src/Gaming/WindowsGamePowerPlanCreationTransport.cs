/*
 * Wraps a native power-scheme duplication so that a temporary plan is copied from the active
 * source plan at most once per context, source and temporary GUID. Creation is reported only when
 * fresh observations confirm it. Duplicate freezes the caller's snapshot and checks that the
 * source is active and the destination absent, both before reserving the attempt and again inside
 * the dispatch callback. It then runs the acquired call, re-observes the state and compares it.
 * Failures from the call, the observation and the comparison are folded into one reply, which is
 * thrown inside GamePowerCreationTransportException when creation is unproven. Removal is
 * delegated to an injected function after the snapshot is frozen.
 */
using System.Runtime.Versioning;
using Molds.Core.Contracts;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Carries the fully built reply, including raw call evidence and observations, alongside the
/// underlying failure.
/// </summary>
internal sealed class GamePowerCreationTransportException(
    GamePowerCreationReply reply,
    Exception inner) : IOException(
    "The power-plan creation boundary has an acquired invocation with incomplete or failed observation.",
    inner)
{
    internal GamePowerCreationReply Reply { get; } = reply ??
        throw new ArgumentNullException(nameof(reply));
}

internal sealed class WindowsGamePowerPlanCreationTransport(
    IClock clock,
    IGamePowerPlanObservationTransport observations,
    WindowsGamePowerPolicyController.PowerDuplicateSchemeCall call,
    Func<nint, Guid> readReturnedGuid,
    Action<nint> freeReturnedBuffer,
    Action<nint> freeOwnedBuffer,
    Func<GamePowerCreationObservation, Action, Action, CancellationToken,
        GamePowerCreationReply> removeCreated) :
    IGamePowerPlanCreationTransport
{
    private readonly IClock _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    private readonly IGamePowerPlanObservationTransport _observations =
        observations ?? throw new ArgumentNullException(nameof(observations));
    private readonly WindowsGamePowerPolicyController.PowerDuplicateSchemeCall _call =
        call ?? throw new ArgumentNullException(nameof(call));
    private readonly Func<nint, Guid> _readReturnedGuid = readReturnedGuid ??
        throw new ArgumentNullException(nameof(readReturnedGuid));
    private readonly Action<nint> _freeReturnedBuffer = freeReturnedBuffer ??
        throw new ArgumentNullException(nameof(freeReturnedBuffer));
    private readonly Action<nint> _freeOwnedBuffer = freeOwnedBuffer ??
        throw new ArgumentNullException(nameof(freeOwnedBuffer));
    private readonly Func<GamePowerCreationObservation, Action, Action,
        CancellationToken, GamePowerCreationReply> _removeCreated = removeCreated ??
        throw new ArgumentNullException(nameof(removeCreated));
    /// <summary>
    /// Guards _attempts. Entries are never removed, so each (context, source, temporary) triple can
    /// be tried once per transport instance, even if that try failed.
    /// </summary>
    private readonly object _sync = new();
    private readonly HashSet<(
        GamePowerCreationContext Context,
        Guid Source,
        Guid Temporary)> _attempts = new();

    /// <summary>
    /// Reads a snapshot through GamePowerPlanCreationTweak using the injected clock and observation
    /// transport.
    /// </summary>
    public GamePowerCreationObservation Observe(
        Guid source,
        Guid temporary,
        CancellationToken token) =>
        GamePowerPlanCreationTweak.ReadSnapshot(
            source,
            temporary,
            _clock,
            _observations,
            token);

    public GamePowerCreationReply Duplicate(
        GamePowerCreationObservation expected,
        Action beforeDispatch,
        Action entered,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(beforeDispatch);
        ArgumentNullException.ThrowIfNull(entered);
        token.ThrowIfCancellationRequested();

        // All later checks use this frozen value rather than the caller's object.
        var original = GamePowerPlanCreationTweak.FreezeSnapshot(
            expected,
            expected.SourceGuid,
            expected.TemporaryGuid);
        // Precondition: the temporary plan must not exist yet and the source must be the active
        // scheme. Otherwise nothing is dispatched and no attempt is recorded.
        if (original.Temporary is not null ||
            original.ActiveSchemeGuid != original.SourceGuid)
        {
            throw new InvalidDataException(
                "Creation requires the acquired active source and reserved destination absence.");
        }

        // A live read must match the frozen fingerprint before the slot is reserved, so a stale
        // snapshot fails without using up the one-shot attempt.
        GamePowerCreationObservation before = ReadAbsent(original, token);
        lock (_sync)
        {
            // Add returns false for a triple that was already recorded. Checking and inserting
            // under one lock stops two concurrent callers from both proceeding.
            if (!_attempts.Add((
                original.Context,
                original.SourceGuid,
                original.TemporaryGuid)))
            {
                throw new InvalidOperationException(
                    "This reserved creation boundary was already attempted; no duplication was repeated.");
            }
        }

        // Becomes true only once the callback reaches the native call. It decides whether a
        // post-call observation is taken and whether creation can be claimed.
        var setterEntered = false;
        var raw = WindowsGamePowerPolicyController.AcquireDuplicateSchemeCall(
            original.SourceGuid,
            original.TemporaryGuid,
            _clock,
            (nint root, in Guid sourceGuid, ref nint destination) =>
            {
                beforeDispatch();
                token.ThrowIfCancellationRequested();
                // Re-reading here replaces the baseline, so IsCreated compares against the state
                // just before the native call. Any change since the first read throws, and the
                // native call is skipped.
                before = ReadAbsent(original, token);
                token.ThrowIfCancellationRequested();
                // Runs only after both checks and both cancellation tests pass. Any earlier throw
                // leaves setterEntered false.
                entered();
                setterEntered = true;
                return _call(root, in sourceGuid, ref destination);
            },
            _readReturnedGuid,
            _freeReturnedBuffer,
            _freeOwnedBuffer);

        Exception? apiFailure = null;
        try
        {
            // Any exception raised for the raw result is captured rather than propagated, so the
            // post-call state is still observed and reported.
            WindowsGamePowerPolicyController.ThrowDuplicateSchemeCallFailure(raw);
        }
        catch (Exception exception)
        {
            apiFailure = exception;
        }

        GamePowerCreationObservation? after = null;
        Exception? observationFailure = null;
        // The post-call read ignores the caller's token, so cancellation cannot hide a plan the
        // native call may already have created.
        if (setterEntered)
        {
            try
            {
                after = Observe(
                    original.SourceGuid,
                    original.TemporaryGuid,
                    CancellationToken.None);
            }
            catch (Exception exception)
            {
                observationFailure = exception;
            }
        }

        var created = false;
        Exception? relationshipFailure;
        try
        {
            // Creation needs every signal to agree: the callback was reached, status is zero,
            // there is no API or buffer-read error, the returned buffer GUID equals TemporaryGuid,
            // the interval is valid, and a fresh observation shows the new plan. For example,
            // status 0 with a returned GUID other than TemporaryGuid gives false.
            created = setterEntered &&
                raw.CallEntered &&
                raw.NativeStatus == 0x00000000 &&
                raw.ApiErrorType is null &&
                raw.BufferReadErrorType is null &&
                raw.ReturnedPointerPresent &&
                raw.ReturnedBufferGuid == original.TemporaryGuid &&
                raw.IntervalValid &&
                after is not null &&
                IsCreated(before, after);
        }
        catch (Exception exception)
        {
            // An exception from IsCreated's content comparison is merged into the observation
            // failure rather than escaping.
            observationFailure = Combine(observationFailure, exception);
        }

        relationshipFailure = Combine(apiFailure, observationFailure);
        // If nothing threw but creation is still unproven, this supplies a reason, so the throw
        // below always has an inner exception.
        if (!created && relationshipFailure is null)
        {
            relationshipFailure = new InvalidDataException(
                "The acquired call and output do not establish new creation of the requested plan.");
        }

        // Any IOException, subclasses included, is reported as "IOException". Other failures are
        // reported by their runtime type name. The name is null when no failure was recorded.
        var reply = new GamePowerCreationReply(
            before,
            after,
            setterEntered,
            raw.NativeStatus,
            created,
            relationshipFailure is IOException
                ? nameof(IOException)
                : relationshipFailure?.GetType().Name)
        {
            RawDuplicateEvidence = raw,
            DuplicateObservationFailure = observationFailure
        };
        // Unproven creation always throws with the reply attached. Only confirmed creation returns
        // normally.
        if (!created)
        {
            throw new GamePowerCreationTransportException(
                reply,
                relationshipFailure!);
        }
        return reply;
    }

    public GamePowerCreationReply RemoveCreated(
        GamePowerCreationObservation expected,
        Action beforeDispatch,
        Action entered,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(beforeDispatch);
        ArgumentNullException.ThrowIfNull(entered);
        // Unlike Duplicate, no attempt bookkeeping or cancellation check happens here. The frozen
        // snapshot and the caller's token go straight to the injected remover.
        var frozen = GamePowerPlanCreationTweak.FreezeSnapshot(
            expected,
            expected.SourceGuid,
            expected.TemporaryGuid);
        return _removeCreated(frozen, beforeDispatch, entered, token);
    }

    /// <summary>
    /// Returns a fresh snapshot only if its fingerprint equals the expected one, the temporary plan
    /// is still absent and the source is still active. Any difference throws InvalidDataException.
    /// </summary>
    private GamePowerCreationObservation ReadAbsent(
        GamePowerCreationObservation expected,
        CancellationToken token)
    {
        var after = Observe(expected.SourceGuid, expected.TemporaryGuid, token);
        if (GamePowerPlanCreationTweak.Fingerprint(after) !=
                GamePowerPlanCreationTweak.Fingerprint(expected) ||
            after.Temporary is not null ||
            after.ActiveSchemeGuid != expected.SourceGuid)
        {
            throw new InvalidDataException(
                "The acquired creation context, source, active selection or reserved absence changed.");
        }
        return after;
    }

    /// <summary>
    /// Requires the source to be unchanged, the temporary plan to be present and the active scheme
    /// to stay as before. It then checks the new plan's public content against what a duplicate of
    /// the prior source, tied to TemporaryGuid and the prior read's end time, should contain.
    /// </summary>
    private static bool IsCreated(
        GamePowerCreationObservation before,
        GamePowerCreationObservation after)
    {
        if (!GamePowerPlanCreationTweak.SameSource(before, after) ||
            after.Temporary is null ||
            after.ActiveSchemeGuid != before.ActiveSchemeGuid)
        {
            return false;
        }

        return WindowsGamePowerPolicyController.ExpectedPublicContent.ForDuplicate(
                before.Source,
                before.TemporaryGuid,
                before.EndedUtc)
            .Matches(after.Temporary.PublicContent);
    }

    /// <summary>
    /// Returns whichever exception exists. When both exist, it wraps them in an AggregateException
    /// in argument order.
    /// </summary>
    private static Exception? Combine(Exception? first, Exception? second)
    {
        if (first is null)
        {
            return second;
        }

        return second is null
            ? first
            : new AggregateException(
                "Power duplication and acquired-output observation both failed.",
                first,
                second);
    }
}
