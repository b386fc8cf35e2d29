/*
 * Moves one attached game process's policy, either its priority class or its default CPU Set ids,
 * between a recorded original value and a target value, in either direction. The factory checks
 * the session, turns it into an identity and an original/target pair, and wraps a transport in a
 * GameProcessPolicyResourceTweak together with the original-value publisher. The transport keeps a
 * retained process handle and re-reads the native identity before and after each value read. Each
 * assignment opens a second dispatch handle, which the port must report as the same object, and
 * reads the value back after writing it.
 */
using System.Collections.ObjectModel;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Domain;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Gaming;

/// <summary>Windows composition for attached process-policy prepare/restore.</summary>
internal sealed class WindowsGameProcessPolicyRuntimeFactory : IGameProcessPolicyRuntimeFactory
{
    private readonly Func<CancellationToken, SystemProfile> _observeSystem;
    private readonly ExecutionOptions _options;
    private readonly IWindowsGameProcessPolicyPort _port;

    public WindowsGameProcessPolicyRuntimeFactory(
        Func<CancellationToken, SystemProfile> observeSystem,
        ExecutionOptions options,
        IWindowsGameProcessPolicyPort? port = null)
    {
        _observeSystem = observeSystem ?? throw new ArgumentNullException(nameof(observeSystem));
        _options = FreezeOptions(options);
        _port = port ?? new WindowsGameProcessPolicyNativePort();
    }

    public SystemProfile ObserveSystem(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return _observeSystem(token);
    }

    public ExecutionOptions Options => _options;

    /// <summary>
    /// Copies the properties into a new ordinal dictionary behind a read-only wrapper, so later
    /// changes to the caller's dictionary do not reach Options.
    /// </summary>
    private static ExecutionOptions FreezeOptions(ExecutionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.Properties);
        return options with
        {
            Properties = new ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>(options.Properties, StringComparer.Ordinal))
        };
    }

    public IGameProcessPolicyRuntimeParticipant? Create(
        GameModeProcessSession session,
        GameProcessPolicyResource resource,
        System.Diagnostics.Process process,
        SafeProcessHandle? retainedIdentity,
        Func<BackupReference, ValueTask> publishOriginal)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(publishOriginal);
        session.Validate();
        if (!Enum.IsDefined<GameProcessPolicyResource>(resource))
            throw new InvalidDataException("Unsupported process policy.");
        // A missing, invalid or closed retained handle yields no participant instead of an error;
        // the pid and start time are required only once a handle exists.
        if (retainedIdentity is null || retainedIdentity.IsInvalid || retainedIdentity.IsClosed) return null;
        if (session.ProcessId is not { } pid || session.ProcessStartTimeUtc is not { } started)
            throw new InvalidDataException("An exact attached process is required.");
        // The hash is upper-cased because the transport's Hash check accepts only 0-9 and A-F, and
        // the path is made absolute for its fully qualified check.
        var identity = new GameProcessPolicyIdentity(session.SessionId, session.DraftSessionId,
            session.ProfileId, pid, started, Path.GetFullPath(session.ExecutablePath),
            session.ExecutableSha256.ToUpperInvariant());
        // Each value carries only its own resource: a priority with no CPU Set ids, or CPU Set ids
        // with a null priority. Freeze in the transport rejects any other shape.
        var original = resource == GameProcessPolicyResource.Priority
            ? new GameProcessPolicyValue(session.OriginalProcessPriorityClass, Array.Empty<uint>())
            : new GameProcessPolicyValue(null, session.OriginalProcessDefaultCpuSetIds);
        var target = resource == GameProcessPolicyResource.Priority
            ? new GameProcessPolicyValue(session.AppliedProcessPriorityClass, Array.Empty<uint>())
            : new GameProcessPolicyValue(null, session.AppliedProcessDefaultCpuSetIds);
        var transport = new WindowsGameProcessPolicyTransport(retainedIdentity, _port, identity,
            resource, original, target);
        return new GameProcessPolicyResourceTweak(session, resource, transport, publishOriginal);
    }
}

/// <summary>
/// Identity as read from the native process. Record equality lets Read compare two reads member by
/// member, Context included.
/// </summary>
internal sealed record NativeGameProcessIdentity(int ProcessId, DateTimeOffset StartedUtc,
    string ExecutablePath, string ExecutableSha256, GameProcessPolicyContext Context);

internal sealed class WindowsGameProcessPolicyTransport : IGameProcessPolicyResourceTransport
{
    private readonly SafeProcessHandle _retained;
    private readonly IWindowsGameProcessPolicyPort _port;
    private readonly GameProcessPolicyIdentity _identity;
    private readonly GameProcessPolicyResource _resource;
    private readonly GameProcessPolicyValue _original;
    private readonly GameProcessPolicyValue _target;

    internal WindowsGameProcessPolicyTransport(
        SafeProcessHandle retained,
        IWindowsGameProcessPolicyPort port,
        GameProcessPolicyIdentity identity,
        GameProcessPolicyResource resource,
        GameProcessPolicyValue original,
        GameProcessPolicyValue target)
    {
        ArgumentNullException.ThrowIfNull(retained);
        ArgumentNullException.ThrowIfNull(port);
        ArgumentNullException.ThrowIfNull(identity);
        if (!Enum.IsDefined(resource)) throw new InvalidDataException("Unsupported process policy resource.");
        if (identity.SessionId == Guid.Empty || identity.DraftId == Guid.Empty || identity.ProfileId == Guid.Empty ||
            identity.ProcessId <= 0 || !Path.IsPathFullyQualified(identity.ExecutablePath) || !Hash(identity.ExecutableSha256))
            throw new InvalidDataException("The selected process/session identity is incomplete.");
        // This is checked after the identity fields, so a closed handle with a bad identity
        // reports the identity error.
        if (retained.IsClosed || retained.IsInvalid)
            throw new InvalidOperationException("A retained process object is required.");
        // _resource must be assigned before the Freeze calls, because Freeze checks each value's
        // shape against it.
        _retained = retained; _port = port; _identity = identity; _resource = resource;
        _original = Freeze(original); _target = Freeze(target);
        // Realtime is refused on both sides, so no dispatch can ever move the process into or out
        // of realtime priority.
        if (resource == GameProcessPolicyResource.Priority &&
            (_original.Priority == GameModeProcessPriorityClass.RealTime ||
             _target.Priority == GameModeProcessPriorityClass.RealTime))
            throw new InvalidDataException("Realtime process priority cannot be adopted.");
        if (resource == GameProcessPolicyResource.CpuSets && _target.CpuSets.Count == 0)
            throw new InvalidDataException("A selected performance CPU Set target is required.");
    }

    /// <summary>
    /// Returns a sorted, read-only copy of a value, enumerating the ids only once. For example,
    /// CpuSets {7, 2} becomes {2, 7}.
    /// </summary>
    private GameProcessPolicyValue Freeze(GameProcessPolicyValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(value.CpuSets);
        var expected = value.CpuSets.Count;
        // The declared Count is checked first, and the enumeration is capped again, because a
        // collection could yield more items than its Count reports.
        if (expected is < 0 or > 65_536) throw new InvalidDataException("CPU Set acquisition exceeds its bound.");
        var snapshot = new List<uint>(Math.Min(expected, 256));
        foreach (var id in value.CpuSets)
        {
            if (snapshot.Count == 65_536) throw new InvalidDataException("CPU Set acquisition exceeds its bound.");
            snapshot.Add(id);
        }
        // Both a count mismatch and duplicates fail. For {5, 3, 5}, Count is 3 but only 2 ids are
        // distinct, so the value is rejected.
        if (snapshot.Count != expected || snapshot.Distinct().Count() != expected)
            throw new InvalidDataException("CPU Set acquisition is incomplete or ambiguous.");
        if (_resource == GameProcessPolicyResource.Priority)
        {
            // A priority value must hold a defined priority class and no ids; a CPU Sets value
            // must have a null priority.
            if (value.Priority is not { } priority || !Enum.IsDefined(priority) || expected != 0)
                throw new InvalidDataException("The priority value is unsupported.");
        }
        else if (value.Priority is not null)
            throw new InvalidDataException("CPU Sets contain another policy resource.");
        return new GameProcessPolicyValue(value.Priority, Array.AsReadOnly(snapshot.OrderBy(static x => x).ToArray()));
    }

    /// <summary>
    /// Accepts only 64 upper-case hex characters, the text form of a SHA-256 digest; lower-case
    /// text fails.
    /// </summary>
    private static bool Hash(string? text) => text is { Length: 64 } && text.All(static c =>
        c is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>
    /// Because Freeze sorts the ids, this sequence comparison does not depend on the order in which
    /// the ids were supplied.
    /// </summary>
    private static bool Same(GameProcessPolicyValue a, GameProcessPolicyValue b) =>
        a.Priority == b.Priority && a.CpuSets.SequenceEqual(b.CpuSets);

    private void ValidateRequest(GameProcessPolicyIdentity expected, GameProcessPolicyResource resource)
    {
        // Callers must name exactly the identity and resource this transport was built for.
        if (expected != _identity || resource != _resource)
            throw new InvalidDataException("The requested process/session/resource is not the retained selection.");
    }

    private NativeGameProcessIdentity Identity(SafeProcessHandle handle, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var actual = _port.ReadIdentity(handle, token) ?? throw new InvalidDataException("Process identity was not acquired.");
        // The paths are compared case-insensitively after full-path normalisation, while the hash,
        // pid and start time must match exactly. The three context hashes must also be
        // well-formed.
        if (actual.ProcessId != _identity.ProcessId || actual.StartedUtc != _identity.ProcessStartUtc ||
            !Path.GetFullPath(actual.ExecutablePath).Equals(Path.GetFullPath(_identity.ExecutablePath), StringComparison.OrdinalIgnoreCase) ||
            actual.ExecutableSha256 != _identity.ExecutableSha256 || actual.Context is not { } context ||
            !Hash(context.ActorSha256) || !Hash(context.BootSha256) || !Hash(context.ObjectSha256))
            throw new InvalidDataException("The acquired process identity or context changed.");
        // Checked again because the port read may have taken time after the first check.
        token.ThrowIfCancellationRequested();
        return actual;
    }

    private GameProcessPolicyObservation Read(SafeProcessHandle handle, CancellationToken token)
    {
        // Reading the identity on both sides of the value read ties the value to one unchanged
        // process and context. Any difference between the two reads, Context included, rejects the
        // observation.
        var beforeIdentity = Identity(handle, token);
        var value = Freeze(_port.ReadValue(handle, _resource));
        var afterIdentity = Identity(handle, token);
        if (beforeIdentity != afterIdentity)
            throw new InvalidDataException("Process identity changed across the selected read interval.");
        return new(_identity, beforeIdentity.Context!, value);
    }

    public GameProcessPolicyObservation Observe(GameProcessPolicyIdentity expected,
        GameProcessPolicyResource resource, CancellationToken token)
    {
        ValidateRequest(expected, resource);
        token.ThrowIfCancellationRequested();
        var addedRef = false;
        try
        {
            if (_retained.IsClosed || _retained.IsInvalid)
                throw new InvalidOperationException("The retained process lifetime ended.");
            // The extra reference keeps the handle from being released by another thread during
            // the read. The finally releases it only if the reference was actually taken.
            _retained.DangerousAddRef(ref addedRef);
            return Read(_retained, token);
        }
        finally { if (addedRef) _retained.DangerousRelease(); }
    }

    public void Assign(GameProcessPolicyIdentity expected, GameProcessPolicyResource resource,
        GameProcessPolicyContext context, GameProcessPolicyValue expectedCurrent,
        GameProcessPolicyValue replacement, Action setterEntering, CancellationToken token)
    {
        ValidateRequest(expected, resource);
        ArgumentNullException.ThrowIfNull(setterEntering);
        var current = Freeze(expectedCurrent);
        var next = Freeze(replacement);
        // Only the recorded pair can be dispatched. For example, original Normal and target High
        // allow Normal to High (forward) and High to Normal (reverse); every other pair is
        // refused.
        var forward = Same(current, _original) && Same(next, _target);
        var reverse = Same(current, _target) && Same(next, _original);
        if (!forward && !reverse)
            throw new InvalidDataException("Dispatch is outside the recorded original/target pair.");
        token.ThrowIfCancellationRequested();
        var addedRetainedRef = false;
        try
        {
            if (_retained.IsClosed || _retained.IsInvalid)
                throw new InvalidOperationException("The retained process lifetime ended.");
            _retained.DangerousAddRef(ref addedRetainedRef);
            // A fresh handle is opened for the write. It is accepted only if the port reports it
            // as the same object as the retained handle, and it is disposed when the try block
            // ends, before the retained reference is released.
            using var dispatch = _port.OpenDispatch(_identity.ProcessId, _resource);
            if (dispatch is null || dispatch.IsClosed || dispatch.IsInvalid || !_port.SameObject(_retained, dispatch))
                throw new InvalidDataException("Dispatch does not refer to the retained process object.");
            // The live value must still equal the caller's expected current value before anything
            // is written.
            if (!Same(PreparedValue(), current))
                throw new InvalidDataException("The prepared process value drifted.");
            // When the current value already equals the replacement, the call returns after
            // validation without writing.
            if (Same(current, next)) return;
            // Only the forward CPU Sets change goes through the controller, which receives
            // callbacks for reading, the affinity check, the topology and writing. Reverse changes
            // and priority changes use a single PreparedSet.
            if (_resource == GameProcessPolicyResource.CpuSets && forward)
            {
                WindowsCpuSetPolicyController.ApplyPreparedAssignment(
                    current.CpuSets, next.CpuSets, PreparedCpuSets, () => AffinityExclusive(), Topology,
                    ids => PreparedSetMany(ids));
            }
            else PreparedSet(next);

            // Each read re-checks that the two handles are the same object and that the context is
            // still the one the caller acquired. It also repeats the double identity read done in
            // Read.
            GameProcessPolicyValue PreparedValue(CancellationToken? readToken = null)
            {
                if (!_port.SameObject(_retained, dispatch))
                    throw new InvalidDataException("The retained and dispatch process objects differ.");
                var observed = Read(dispatch, readToken ?? token);
                if (observed.Context != context)
                    throw new InvalidDataException("The acquired execution context changed before dispatch.");
                return observed.Value;
            }

            // Writes one value. The live value must still equal current both before the write and
            // inside the pre-setter callback.
            void PreparedSet(GameProcessPolicyValue expectedValue)
            {
                if (!Same(PreparedValue(), current)) throw new InvalidDataException("The process value changed at the dispatch boundary.");
                token.ThrowIfCancellationRequested();
                var entered = false;
                // The port invokes the callback just before its native setter. A second invocation
                // throws, and the caller's setterEntering runs only after the value and token
                // checks pass.
                _port.WriteValue(dispatch, _resource, expectedValue, () =>
                {
                    if (entered) throw new InvalidOperationException("A native setter boundary cannot be repeated.");
                    if (!Same(PreparedValue(), current)) throw new InvalidDataException("The process value changed during dispatch preparation.");
                    token.ThrowIfCancellationRequested();
                    setterEntering();
                    entered = true;
                });
                // A write whose callback never ran is treated as a failure, even if the port
                // returned normally.
                if (!entered) throw new InvalidDataException("No native setter boundary was reported.");
                // The read-back uses CancellationToken.None, so a cancellation that arrives after
                // the write cannot skip the verification.
                if (!Same(PreparedValue(CancellationToken.None), expectedValue))
                    throw new InvalidDataException("The process policy was not independently read back.");
            }

            // These adapters bind the controller's callbacks to the dispatch handle and the same
            // checked read and write path.
            IReadOnlyList<uint> PreparedCpuSets() => PreparedValue().CpuSets;
            bool AffinityExclusive() => _port.HasRestrictiveAffinity(dispatch);
            IReadOnlyList<WindowsCpuSetDescriptor> Topology() => _port.ReadTopology(dispatch);
            void PreparedSetMany(IReadOnlyList<uint> ids) => PreparedSet(new(null, ids));
        }
        finally { if (addedRetainedRef) _retained.DangerousRelease(); }
    }
}
