/*
 * Reads and, when asked, rewrites one adapter's interrupt moderation registry value, running one
 * operation at a time under a lock and an active flag. ReadAsync opens a read-only session,
 * captures the configuration twice and keeps the result as a receipt. CompareWriteAsync uses up
 * that receipt, so a write is accepted only right after a successful read or write on the same
 * port. Inside the write session the value is reread and checked against the receipt twice before
 * the setter callback runs and the value is written, then reread as a pair. Clock readings bracket
 * every capture and may not move backwards over the port's lifetime, and each session is disposed
 * whether or not the operation fails.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Devices;

namespace Molds.Platform.Windows.Networking;

internal sealed class WindowsInterruptModerationConfigurationPort : INetworkInterruptModerationConfigurationPort
{
    /// <summary>
    /// Guards the active flag together with lastRead and clockFloor, which every operation reads
    /// and replaces.
    /// </summary>
    private readonly object sync = new();
    private readonly System.Guid selected;
    private readonly System.Func<System.Guid, bool, System.Threading.CancellationToken, IInterruptModerationConfigurationSession> open;
    private readonly IClock clock;
    /// <summary>
    /// Set only inside InOperation. A C# lock is reentrant, so without this flag a callback such as
    /// setterEntered could enter a second operation on the same thread while the first is still
    /// running.
    /// </summary>
    private bool active;
    /// <summary>
    /// Receipt of the last successful read or write. Each operation clears it first, so a failure
    /// leaves no receipt and the next CompareWriteAsync is rejected until a fresh ReadAsync
    /// succeeds.
    /// </summary>
    private WindowsInterruptModerationConfigurationObservationReader.Selected? lastRead;
    /// <summary>
    /// Latest clock value seen by Now. It persists across operations, so a clock that steps back
    /// below any earlier reading fails every later capture.
    /// </summary>
    private System.DateTimeOffset? clockFloor;

    internal WindowsInterruptModerationConfigurationPort(System.Guid interfaceId)
        : this(interfaceId, NativeSession.Open, SystemClock.Instance) { }

    private WindowsInterruptModerationConfigurationPort(
        System.Guid interfaceId,
        System.Func<System.Guid, bool, System.Threading.CancellationToken, IInterruptModerationConfigurationSession> open,
        IClock clock)
    {
        // An empty interface id is rejected so that sessions always resolve one named adapter and
        // never a default.
        if (interfaceId == System.Guid.Empty) throw new System.ArgumentException("An explicit nonempty adapter selection is required.", nameof(interfaceId));
        selected = interfaceId;
        this.open = open ?? throw new System.ArgumentNullException(nameof(open));
        this.clock = clock ?? throw new System.ArgumentNullException(nameof(clock));
    }

    internal static WindowsInterruptModerationConfigurationPort ForTesting(
        System.Guid interfaceId,
        System.Func<System.Guid, bool, System.Threading.CancellationToken, IInterruptModerationConfigurationSession> open,
        IClock clock) => new(interfaceId, open, clock);

    /// <summary>A held session of the adapter's class row in the 64-bit view.</summary>
    internal static IInterruptModerationConfigurationSession OpenNativeSession(
        System.Guid interfaceId,
        bool writable,
        System.Threading.CancellationToken token) => NativeSession.Open(interfaceId, writable, token);

    public string QualificationPendingReason => "Interrupt moderation changes are unavailable until adapter identity, driver schema and exact recovery are qualified.";

    public System.Threading.Tasks.ValueTask<InterruptModerationConfigurationObservation> ReadAsync(System.Threading.CancellationToken token)
        => InOperation(() =>
        {
            // Cleared before any work, so a cancelled or failed read cannot leave an older receipt
            // for a later write.
            lastRead = null;
            token.ThrowIfCancellationRequested();
            // ReadPair captures twice and fails if the material changed between the two captures,
            // so the stored receipt reflects a stable configuration.
            var observation = UseSession(writable: false, token, session => ReadPair(session, token));
            token.ThrowIfCancellationRequested();
            lastRead = observation;
            return System.Threading.Tasks.ValueTask.FromResult(observation.Observation);
        });

    public System.Threading.Tasks.ValueTask<InterruptModerationConfigurationObservation> CompareWriteAsync(
        InterruptModerationConfigurationObservation expected,
        InterruptModerationConfigurationObservation desired,
        System.Action setterEntered,
        System.Threading.CancellationToken token)
    {
        System.ArgumentNullException.ThrowIfNull(setterEntered);
        return InOperation(() =>
        {
            // The receipt is taken and cleared at once, so each read or write authorizes at most
            // one following write.
            var receipt = lastRead;
            lastRead = null;
            var frozenExpected = InterruptModerationConfigurationPolicy.Freeze(expected);
            var frozenDesired = InterruptModerationConfigurationPolicy.Freeze(desired);
            // Expected and desired must share every scope hash, the keyword, the native kind and
            // the ordered valid values, and the receipt's state hash must equal the expected
            // state. For example, a desired observation taken from another adapter differs in
            // AdapterSha256 and is refused before any session opens.
            if (!SameScope(frozenExpected, frozenDesired) ||
                receipt is null || State(receipt.Observation) != State(frozenExpected))
                throw new InvalidDataException("The selected write lacks this port's complete preceding acquisition or exact configuration scope.");

            token.ThrowIfCancellationRequested();
            var observation = UseSession(writable: true, token, session =>
            {
                // The writable session is rechecked against the receipt's material hash and the
                // expected state, first through a paired read and then through one more capture
                // just before entry. Either check throws if anything changed since the receipt was
                // taken.
                var before = ReadPair(session, token);
                RequireExpected(before, receipt, frozenExpected);
                before = ReadOne(session, token);
                RequireExpected(before, receipt, frozenExpected);
                token.ThrowIfCancellationRequested();
                // When expected and desired states already match, nothing is written and
                // setterEntered is never called. The last capture is returned as the new receipt.
                if (State(frozenExpected) == State(frozenDesired)) return before;
                // Signals the caller that the mutation is about to start. Cancellation is no
                // longer checked after this point.
                setterEntered();
                session.WriteCanonicalValue(frozenDesired.LogicalValue);
                // The read after the write uses CancellationToken.None so the written value is
                // always observed and returned, even if the caller cancels meanwhile.
                return ReadPair(session, System.Threading.CancellationToken.None);
            });
            // The post-write observation becomes the receipt, so a further CompareWriteAsync can
            // follow without a new read.
            lastRead = observation;
            return System.Threading.Tasks.ValueTask.FromResult(observation.Observation);
        });
    }

    private T InOperation<T>(System.Func<T> operation)
    {
        lock (sync)
        {
            // Another thread waiting on the lock runs only after the current operation finishes. A
            // same-thread reentry gets this exception instead.
            if (active) throw new System.InvalidOperationException("A selected configuration operation is already active.");
            active = true;
            try { return operation(); }
            finally { active = false; }
        }
    }

    private static bool SameScope(InterruptModerationConfigurationObservation left, InterruptModerationConfigurationObservation right)
        => left.ContextSha256 == right.ContextSha256 &&
           left.AdapterSha256 == right.AdapterSha256 &&
           left.DriverSha256 == right.DriverSha256 &&
           left.PropertySha256 == right.PropertySha256 &&
           left.SchemaSha256 == right.SchemaSha256 &&
           left.RegistryKeyword == right.RegistryKeyword &&
           left.NativeKind == right.NativeKind &&
           System.Linq.Enumerable.SequenceEqual(left.ValidValues, right.ValidValues, System.StringComparer.Ordinal);

    private static string State(InterruptModerationConfigurationObservation observation)
        => InterruptModerationConfigurationPolicy.StateSha256(observation);

    private static void RequireExpected(
        WindowsInterruptModerationConfigurationObservationReader.Selected current,
        WindowsInterruptModerationConfigurationObservationReader.Selected receipt,
        InterruptModerationConfigurationObservation expected)
    {
        // Both the full material hash and the observed state must match. Either one alone could
        // pass while the mapping, driver or schema had changed.
        if (current.MaterialSha256 != receipt.MaterialSha256 ||
            State(current.Observation) != State(expected))
            throw new InvalidDataException("The selected mapping, context, driver, schema or value changed before entry.");
    }

    private WindowsInterruptModerationConfigurationObservationReader.Selected ReadPair(
        IInterruptModerationConfigurationSession session,
        System.Threading.CancellationToken token)
    {
        var first = ReadOne(session, token);
        var second = ReadOne(session, token);
        // Two captures taken back to back must hash identically. The second one is returned
        // because its clock bracket is the more recent.
        if (first.MaterialSha256 != second.MaterialSha256)
            throw new InvalidDataException("The complete selected configuration changed across its acquisition brackets.");
        return second;
    }

    private WindowsInterruptModerationConfigurationObservationReader.Selected ReadOne(
        IInterruptModerationConfigurationSession session,
        System.Threading.CancellationToken token)
    {
        // The clock readings before and after a capture bracket its time. Each call to Now also
        // raises the clock floor, so the after reading can never be earlier than the before
        // reading.
        var beforeClock = Now();
        token.ThrowIfCancellationRequested();
        var frame = session.Capture(token);
        var afterClock = Now();
        token.ThrowIfCancellationRequested();
        return WindowsInterruptModerationConfigurationObservationReader.Select(
            selected, frame, beforeClock, afterClock);
    }

    private System.DateTimeOffset Now()
    {
        var value = clock.UtcNow;
        // A default value, a non-UTC offset or a value below the floor all throw. Equal values are
        // allowed, so a coarse clock that returns the same instant twice still passes.
        if (value == default || value.Offset != System.TimeSpan.Zero || clockFloor is { } floor && value < floor)
            throw new InvalidDataException("The selected configuration clock is incomplete or regressed.");
        clockFloor = value;
        return value;
    }

    private T UseSession<T>(bool writable, System.Threading.CancellationToken token, System.Func<IInterruptModerationConfigurationSession, T> operation)
    {
        // A null session from the opener is treated as a failed acquisition, before any try block,
        // so there is nothing to dispose.
        var session = open(selected, writable, token) ?? throw new InvalidDataException("The selected held session was not acquired.");
        T? value = default;
        System.Exception? operationFailure = null;
        try
        {
            value = operation(session);
        }
        catch (System.Exception exception)
        {
            operationFailure = exception;
        }
        // Disposal runs after both success and failure. If both fail, the two exceptions are
        // wrapped together. If only disposal fails, the filter does not match and the disposal
        // exception propagates on its own.
        try
        {
            session.Dispose();
        }
        catch (System.Exception disposalFailure) when (operationFailure is not null)
        {
            throw new System.AggregateException(
                "Selected configuration and session cleanup failed.",
                operationFailure,
                disposalFailure);
        }
        // Rethrows the operation's exception with its original stack trace after cleanup has
        // finished.
        if (operationFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(operationFailure).Throw();
        return value!;
    }

    private sealed class NativeSession : IInterruptModerationConfigurationSession
    {
        private readonly System.Guid selected;
        private readonly bool writable;
        private readonly RegistryKey root;
        private readonly RegistryKey networkClass;
        private readonly RegistryKey key;
        private readonly string selectedName;
        private int disposed;

        internal static IInterruptModerationConfigurationSession Open(
            System.Guid selected,
            bool writable,
            System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The registry view is fixed to 64-bit, and a 32-bit process or OS is refused rather
            // than left to read a redirected view.
            if (!System.Environment.Is64BitProcess || !System.Environment.Is64BitOperatingSystem)
                throw new System.PlatformNotSupportedException("Selected Native Registry64 acquisition requires a 64-bit process and OS.");
            RegistryKey? root = null;
            RegistryKey? ordered = null;
            RegistryKey? key = null;
            try
            {
                root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                ordered = root.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}", false)
                    ?? throw new KeyNotFoundException("The selected network class was not acquired.");
                // The adapter's subkey name is resolved from the mapping read under the class key
                // and then opened with the requested access. The class key itself stays read-only.
                var name = WindowsInterruptModerationConfigurationObservationReader.SelectSubKeyName(
                    WindowsInterruptModerationConfigurationObservationReader.ReadMapping(ordered, token),
                    selected);
                key = ordered.OpenSubKey(name, writable)
                    ?? throw new KeyNotFoundException("The existing selected adapter key was not acquired.");
                token.ThrowIfCancellationRequested();
                return new NativeSession(selected, writable, root, ordered, key, name);
            }
            catch (System.Exception failure)
            {
                // Keys opened before the failure are closed in reverse order of opening, and null
                // entries are skipped. If cleanup also fails, both errors are wrapped together;
                // otherwise the original exception is rethrown.
                try { Close(key, ordered, root); }
                catch (System.Exception closeFailure) { throw new System.AggregateException(
                    "Selected session acquisition and cleanup failed.", failure, closeFailure); }
                throw;
            }
        }

        public NativeSession(
            System.Guid selected,
            bool writable,
            RegistryKey root,
            RegistryKey networkClass,
            RegistryKey key,
            string selectedName)
        {
            this.selected = selected;
            this.writable = writable;
            this.root = root;
            this.networkClass = networkClass;
            this.key = key;
            this.selectedName = selectedName;
        }

        public InterruptModerationConfigurationFrame Capture(System.Threading.CancellationToken token)
        {
            // Volatile read of the disposed flag, so a session disposed on another thread refuses
            // to capture.
            System.ObjectDisposedException.ThrowIf(System.Threading.Volatile.Read(ref disposed) != 0, this);
            return WindowsInterruptModerationConfigurationObservationReader.CaptureHeldNative(
                selected, networkClass, key, selectedName, token);
        }

        public void WriteCanonicalValue(string logicalValue)
        {
            System.ObjectDisposedException.ThrowIf(System.Threading.Volatile.Read(ref disposed) != 0, this);
            // Only a writable session accepts a write, and only the exact strings "0" or "1",
            // stored as a string value.
            if (!writable || logicalValue is not ("0" or "1"))
                throw new System.InvalidOperationException("Only a selected writable session and canonical REG_SZ zero or one are supported.");
            key.SetValue("*InterruptModeration", logicalValue, RegistryValueKind.String);
            // Flushes the key so the write is committed before the caller's verifying reread.
            key.Flush();
        }

        public void Dispose()
        {
            // Interlocked.Exchange makes sure the three keys are closed at most once, even if
            // Dispose is called repeatedly or concurrently.
            if (System.Threading.Interlocked.Exchange(ref disposed, 1) == 0) Close(key, networkClass, root);
        }

        private static void Close(params RegistryKey?[] keys)
        {
            List<System.Exception>? failures = null;
            // Every key gets a dispose attempt even after an earlier one fails. All failures are
            // then reported together.
            foreach (var item in keys)
                try { item?.Dispose(); }
                catch (System.Exception failure) { (failures ??= new()).Add(failure); }
            if (failures is not null)
                throw new System.AggregateException("Selected Registry handle cleanup failed.", failures);
        }
    }
}
