/*
 * Opens one already existing machine browser-policy key, for Brave or for Edge, and keeps that
 * single handle for a whole read or write transaction; it never creates a key. The Brave path
 * builds a session straight on a `RegistryKey`. The Edge path goes through `OpenEdgeWithPorts`,
 * which takes an injected context reader and key opener and wraps the opened handle in
 * `EdgeExistingValueSession`. The default opener produces a `NativeEdgeExistingValueHandle`.
 * Before and after every read and write, each session checks that the native policy context still
 * equals the one it was opened with, and that the held handle's native key name still matches the
 * expected path. A write goes through only if the current value equals the caller's expected
 * snapshot; it then calls `entered`, stores the replacement, flushes and checks again.
 */
using System.IO;
using System.Security.AccessControl;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Apps;

/// <summary>Retains one opened existing managed-policy value for the entire write transaction.</summary>
internal sealed class WindowsExistingBrowserPolicyValueSession : IApplicationBrowserPolicyValueSession
{
    /// <summary>
    /// Retained handle owned by this session and released only by `Dispose`; it was opened with the
    /// same writability as `_writable`.
    /// </summary>
    private readonly RegistryKey _key;
    /// <summary>
    /// Kept whole because `WriteInContainer` validates the container against the full target, not
    /// just the value name.
    /// </summary>
    private readonly ApplicationRegistrySnapshot _target;
    private readonly string _name;
    private readonly LocalMachineRegistryPreferenceContext _context;
    private readonly bool _writable;
    /// <summary>
    /// Makes `Dispose` idempotent and makes `Check` throw once the key is released.
    /// </summary>
    private bool _disposed;

    private WindowsExistingBrowserPolicyValueSession(
        RegistryKey key,
        ApplicationRegistrySnapshot target,
        LocalMachineRegistryPreferenceContext context,
        bool writable)
    {
        _key = key;
        _target = target;
        _name = target.ValueName;
        _context = context;
        _writable = writable;
    }

    /// <summary>
    /// Accepts only the Native transport, the HKLM hive and the exact Brave policy path, with a
    /// value name and desired value pair that appears in the `apps.optimize-brave` recipe; anything
    /// else throws before any key is opened.
    /// </summary>
    internal static WindowsExistingBrowserPolicyValueSession Open(
        ApplicationRegistrySnapshot target,
        LocalMachineRegistryPreferenceContext context,
        bool writable,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (context.Transport != "Native" ||
            target.Hive != RegistryHive.LocalMachine ||
            target.KeyPath != @"SOFTWARE\Policies\BraveSoftware\Brave" ||
            !WindowsApplicationOptimizationCatalog.FileRecipeDefinition(
                "apps.optimize-brave").RegistryTargets.Any(t =>
                t.ValueName == target.ValueName && t.DesiredValue == target.DesiredValue))
            throw new InvalidDataException(
                "Existing policy session is outside the reviewed native scope.");
        // The context is acquired again here and must equal the caller's, so a policy context that
        // changed after the caller captured it stops the open.
        var active = NativeLocalMachineRegistryPreferenceContext
            .AcquireBrowserPolicy(target.KeyPath);
        if (active != context)
            throw new InvalidDataException("Native policy context changed before opening.");
        // The subkey opened from `root` is its own `RegistryKey`, so it stays open after `root` is
        // disposed at the end of this method.
        using var root = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        // `OpenSubKey` yields null for an absent key; this session refuses to create it and throws
        // instead.
        var key = root.OpenSubKey(target.KeyPath, writable)
            ?? throw new InvalidDataException(
                "Existing policy key is absent; key creation is not qualified by this session.");
        var session = new WindowsExistingBrowserPolicyValueSession(
            key,
            target,
            context,
            writable);
        // The session is returned only after a first identity check passes; on any failure the
        // retained key is released before the exception propagates.
        try
        {
            session.Check();
            token.ThrowIfCancellationRequested();
            return session;
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Fails if the session is disposed, if the policy context no longer equals the one captured,
    /// or if the handle's name, read from the native handle, does not validate against the Brave
    /// path and `_key.Name`.
    /// </summary>
    private void Check()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (NativeLocalMachineRegistryPreferenceContext
                .AcquireBrowserPolicy(@"SOFTWARE\Policies\BraveSoftware\Brave") != _context)
            throw new InvalidDataException("Native policy session context changed.");
        NativeLocalMachineRegistryPreferenceContext.ValidateBrowserPolicyKeyName(
            @"SOFTWARE\Policies\BraveSoftware\Brave",
            @"SOFTWARE\Policies\BraveSoftware\Brave",
            _key.Name,
            NativeRegistryKeyNameReader.Read(_key.Handle, CancellationToken.None));
    }

    /// <summary>
    /// The value capture and the container observation both happen between two `Check` calls, so a
    /// read is returned only if context and key identity held throughout. The container is observed
    /// through a fresh 64-bit root, not through the held key.
    /// </summary>
    public ApplicationBrowserPolicyValueRead Read()
    {
        Check();
        var value = ExactRegistryValueStore.Capture(_key, _name);
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        var container = WindowsBrowserPolicyContainerSession.Observe(root, @"SOFTWARE\Policies\BraveSoftware\Brave", _context);
        Check();
        return new ApplicationBrowserPolicyValueRead(_context, value) { Container = container };
    }

    /// <summary>
    /// Order: writability, cancellation, compare with `expected`, cancellation, `entered`, restore,
    /// flush, check. Cancellation is not observed once `entered` has run.
    /// </summary>
    public void Write(
        RegistryValueSnapshot expected,
        RegistryValueSnapshot replacement,
        Action entered,
        CancellationToken token)
    {
        if (!_writable) throw new InvalidOperationException(
            "A read-only policy session cannot write.");
        token.ThrowIfCancellationRequested();
        // `Read` performs its own checks before and after, so the comparison uses a value captured
        // under a verified identity.
        if (!ApplicationBrowserPolicyResourceTransport.Same(Read().Value, expected))
            throw new InvalidDataException("Retained policy value changed before its setter.");
        token.ThrowIfCancellationRequested();
        entered();
        ExactRegistryValueStore.Restore(_key, _name, replacement);
        // Flushing before the final `Check` means the stored value is persisted even when that
        // check then throws.
        _key.Flush();
        Check();
    }

    /// <summary>
    /// Writes a value inside a container this recipe created: the held key must still be that
    /// container, holding only selected names, before and after the write.
    /// </summary>
    public void WriteInContainer(
        RegistryValueSnapshot expected,
        RegistryValueSnapshot replacement,
        ApplicationBrowserPolicyValueContainerBinding container,
        Action entered,
        CancellationToken token)
    {
        // The container binding is validated on both sides of the write, so a container that
        // gained foreign names or changed identity fails either before or after the value is set.
        ApplicationBrowserPolicyResourceTransport.ValidateValueContainer(Read(), _target, container);
        Write(expected, replacement, entered, token);
        ApplicationBrowserPolicyResourceTransport.ValidateValueContainer(Read(), _target, container);
    }

    /// <summary>
    /// A second call returns without touching the key again.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _key.Dispose();
    }


    // Existing reviewed machine Edge policy key holding one exact managed value.
    // One selected read-only or writable handle is retained for the whole session.
    internal static IApplicationBrowserPolicyValueSession OpenEdge(
        ApplicationRegistrySnapshot target,
        LocalMachineRegistryPreferenceContext context,
        bool writable,
        CancellationToken token) =>
        OpenEdgeWithPorts(
            target,
            context,
            writable,
            token,
            NativeLocalMachineRegistryPreferenceContext.AcquireEdgePolicyOriginal,
            OpenEdgeExistingNative);

    /// <summary>
    /// The two delegates replace the native context read and the key open, so this path can run
    /// with substitute implementations. Selection rules are enforced before either delegate is
    /// called.
    /// </summary>
    internal static IApplicationBrowserPolicyValueSession OpenEdgeWithPorts(
        ApplicationRegistrySnapshot target,
        LocalMachineRegistryPreferenceContext context,
        bool writable,
        CancellationToken token,
        Func<bool, LocalMachineRegistryPreferenceContext> readContext,
        Func<string, bool, CancellationToken,
            IApplicationBrowserPolicyExistingValueHandle?> openExisting)
    {
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(openExisting);
        token.ThrowIfCancellationRequested();
        // True only when the context hash matches the selection that includes the updater policy
        // key, which is the only case where the EdgeUpdate path is allowed.
        bool includeUpdater = RequireEdgeExistingSelection(target, context);
        // A new snapshot that carries only these five properties, so the session holds its own
        // instance rather than the caller's object.
        var existing = new ApplicationRegistrySnapshot
        {
            Hive = target.Hive,
            KeyPath = target.KeyPath,
            ValueName = target.ValueName,
            DesiredValue = target.DesiredValue,
            Existed = target.Existed
        };
        // The current context is read with the same updater choice and must equal the caller's
        // before any key is opened.
        RequireEdgeExistingContext(readContext(includeUpdater), context);
        token.ThrowIfCancellationRequested();
        IApplicationBrowserPolicyExistingValueHandle handle =
            openExisting(existing.KeyPath, writable, token)
            ?? throw new InvalidDataException(
                "Existing Edge policy key is absent; this session cannot create it.");
        // From here the session owns `handle` and releases it on dispose.
        var session = new EdgeExistingValueSession(
            existing,
            context,
            writable,
            includeUpdater,
            handle,
            readContext);
        // If the first check fails, the session is disposed. A failure during that cleanup is
        // reported together with the original error in an `AggregateException`; otherwise the
        // original exception is rethrown unchanged.
        try { session.Check(token); return session; }
        catch (Exception original)
        {
            try { session.Dispose(); }
            catch (Exception release)
            { throw new AggregateException(
                    "Edge policy session acquisition and cleanup failed.",
                    original,
                    release); }
            throw;
        }
    }

    /// <summary>
    /// Validates the context, requires Native transport, the 64-bit view and HKLM, then matches
    /// `SelectedKeysSha256` against the two known selection hashes to decide whether the updater
    /// key is in scope. Any other hash is rejected.
    /// </summary>
    private static bool RequireEdgeExistingSelection(
        ApplicationRegistrySnapshot target,
        LocalMachineRegistryPreferenceContext context)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(context);
        context.Validate();
        if (context.Transport != "Native" ||
            context.View != LocalMachineRegistryView.Registry64 ||
            target.Hive != RegistryHive.LocalMachine)
            throw new InvalidDataException(
                "Existing Edge value session requires its exact Native HKLM64 selection.");
        bool includeUpdater;
        if (context.SelectedKeysSha256 == NativeLocalMachineRegistryPreferenceContext
                .EdgePolicyOriginalSelectionHash(
                    false,
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies",
                    @"\REGISTRY\MACHINE\SOFTWARE\Policies"))
            includeUpdater = false;
        else if (context.SelectedKeysSha256 == NativeLocalMachineRegistryPreferenceContext
                .EdgePolicyOriginalSelectionHash(
                    true,
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies",
                    @"\REGISTRY\MACHINE\SOFTWARE\Policies"))
            includeUpdater = true;
        else throw new InvalidDataException(
                "Existing Edge value session has a foreign selected-key context.");
        // The Edge path is always allowed; the EdgeUpdate path is allowed only when
        // `includeUpdater` is true. The name and desired value must be on the reviewed list and
        // must match a recipe row on hive, path, name and desired value.
        if ((target.KeyPath != @"SOFTWARE\Policies\Microsoft\Edge" &&
             (!includeUpdater || target.KeyPath != @"SOFTWARE\Policies\Microsoft\EdgeUpdate")) ||
            !IsReviewedEdgeExistingValue(
                target.KeyPath,
                target.ValueName,
                target.DesiredValue) ||
            !WindowsApplicationOptimizationCatalog.FileRecipeDefinition(
                "apps.optimize-edge").RegistryTargets.Any(row =>
                row.Hive == target.Hive &&
                row.KeyPath == target.KeyPath &&
                row.ValueName == target.ValueName &&
                row.DesiredValue == target.DesiredValue))
            throw new InvalidDataException(
                "Existing Edge value session is outside the exact reviewed policy declarations.");
        return includeUpdater;
    }

    /// <summary>
    /// With `desired` null only the path and name pair is checked, which is how `RequireName` uses
    /// it. Examples: `EfficiencyMode` with 4 or 5 passes and with 3 fails; `UpdateDefault` with 1
    /// fails; any other name fails.
    /// </summary>
    private static bool IsReviewedEdgeExistingValue(
        string path,
        string name,
        int? desired = null) => (path, name) switch
        {
            (@"SOFTWARE\Policies\Microsoft\Edge", "BackgroundModeEnabled") or
            (@"SOFTWARE\Policies\Microsoft\Edge", "StartupBoostEnabled") =>
                desired is null or 0,
            (@"SOFTWARE\Policies\Microsoft\Edge", "EfficiencyModeEnabled") =>
                desired is null or 1,
            (@"SOFTWARE\Policies\Microsoft\Edge", "EfficiencyMode") =>
                desired is null or 4 or 5,
            (@"SOFTWARE\Policies\Microsoft\EdgeUpdate", "UpdateDefault") =>
                desired is null or 0 or 2,
            _ => false
        };

    /// <summary>
    /// A null context means the reader produced nothing. A non-null context is validated first and
    /// then must equal `expected` by value.
    /// </summary>
    private static void RequireEdgeExistingContext(
        LocalMachineRegistryPreferenceContext? current,
        LocalMachineRegistryPreferenceContext expected)
    {
        if (current is null)
            throw new InvalidDataException("Existing Edge policy context was not acquired.");
        current.Validate();
        if (current != expected)
            throw new InvalidDataException("Existing Edge policy session context changed.");
    }

    /// <summary>
    /// Runs the snapshot through a one-target group store as an existing key holding that single
    /// value, and returns the snapshot taken from the validated state. A value that breaks the
    /// target's rules throws here.
    /// </summary>
    private static RegistryValueSnapshot FreezeEdgeExistingSnapshot(
        ApplicationRegistrySnapshot target,
        RegistryValueSnapshot value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var validator = new LocalMachineRegistryPreferenceGroupStore(
            new[] { new LocalMachineRegistryPreferenceTarget(
                target.KeyPath,
                target.ValueName,
                target.DesiredValue) },
            null,
            null,
            null);
        return validator.Validate(new LocalMachineRegistryPreferenceState(
                new[]
                {
                    new LocalMachineRegistryKeyState(
                        target.KeyPath,
                        true,
                        new[]
                        {
                            new LocalMachineRegistryValueState(
                                target.ValueName,
                                value)
                        })
                })).Keys[0].Values[0].Snapshot;
    }

    /// <summary>
    /// Serves only the Edge and EdgeUpdate policy paths, and only in a 64-bit process on a 64-bit
    /// OS. It requests value queries, plus value sets when writable.
    /// </summary>
    private static IApplicationBrowserPolicyExistingValueHandle? OpenEdgeExistingNative(
        string path,
        bool writable,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (path is not @"SOFTWARE\Policies\Microsoft\Edge" and
                not @"SOFTWARE\Policies\Microsoft\EdgeUpdate" ||
            !Environment.Is64BitProcess || !Environment.Is64BitOperatingSystem)
            throw new InvalidDataException(
                "The Native Edge existing-key opener is outside its reviewed 64-bit selection.");
        var check = writable
            ? RegistryKeyPermissionCheck.ReadWriteSubTree
            : RegistryKeyPermissionCheck.ReadSubTree;
        var access = RegistryRights.QueryValues |
            (writable ? RegistryRights.SetValue : 0);
        // Only value queries, and value sets when writable, are requested; no key is created.
        var root = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        // Declared outside the `try` so the catch block can release a key that was opened before
        // cancellation or a later failure.
        RegistryKey? key = null;
        try
        {
            token.ThrowIfCancellationRequested();
            key = root.OpenSubKey(path, check, access);
            token.ThrowIfCancellationRequested();
            // On success both `key` and `root` pass to the handle, which disposes them together.
            if (key is not null)
                return new NativeEdgeExistingValueHandle(path, key, root, writable);
        }
        catch (Exception original)
        {
            try { DisposeEdgeExistingKeys(key, root); }
            catch (Exception release)
            { throw new AggregateException(
                    "Native Edge key acquisition and cleanup failed.",
                    original,
                    release); }
            throw;
        }
        // An absent key releases the root and returns null; `OpenEdgeWithPorts` turns that null
        // into an error.
        root.Dispose();
        return null;
    }

    /// <summary>
    /// Always tries to dispose both keys, leaf first. If only the root fails, its exception is
    /// rethrown; if both fail, they are aggregated; if only the leaf fails, its exception is
    /// rethrown with its original stack trace.
    /// </summary>
    private static void DisposeEdgeExistingKeys(RegistryKey? key, RegistryKey root)
    {
        Exception? leafRelease = null;
        try { key?.Dispose(); } catch (Exception release) { leafRelease = release; }
        try { root.Dispose(); }
        catch (Exception rootRelease)
        {
            if (leafRelease is not null)
                throw new AggregateException(
                    "Native Edge leaf and root cleanup failed.",
                    leafRelease,
                    rootRelease);
            throw;
        }
        if (leafRelease is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(leafRelease)
                .Throw();
    }

    // One retained handle exposes one reviewed value. The context and live native
    // identity are revalidated around every read and write.
    private sealed class EdgeExistingValueSession : IApplicationBrowserPolicyValueSession
    {
        private readonly ApplicationRegistrySnapshot _target;
        private readonly LocalMachineRegistryPreferenceContext _context;
        private readonly bool _writable;
        private readonly bool _includeUpdater;
        private readonly IApplicationBrowserPolicyExistingValueHandle _handle;
        /// <summary>
        /// Called on every `Check` with `_includeUpdater`, so the live context is read again on
        /// each check rather than cached.
        /// </summary>
        private readonly Func<
            bool,
            LocalMachineRegistryPreferenceContext> _readContext;
        private bool _edgeDisposed;

        public EdgeExistingValueSession(
            ApplicationRegistrySnapshot target,
            LocalMachineRegistryPreferenceContext context,
            bool writable,
            bool includeUpdater,
            IApplicationBrowserPolicyExistingValueHandle handle,
            Func<bool, LocalMachineRegistryPreferenceContext> readContext)
        {
            _target = target;
            _context = context;
            _writable = writable;
            _includeUpdater = includeUpdater;
            _handle = handle;
            _readContext = readContext;
        }

        /// <summary>
        /// The context is compared, and the handle is checked for usability, both before and after
        /// the native name read. A change that happens during the name read is therefore still
        /// detected.
        /// </summary>
        internal void Check(CancellationToken token)
        {
            ObjectDisposedException.ThrowIf(_edgeDisposed, this);
            token.ThrowIfCancellationRequested();
            RequireEdgeExistingContext(_readContext(_includeUpdater), _context);
            if (!_handle.IsUsable)
                throw new InvalidDataException("The retained Edge policy handle is unavailable.");
            // `before` is the name the managed key reports; `current` is read from the native
            // handle. Both must validate against the target path for the selected updater scope.
            var before = _handle.ReportedName;
            var current = _handle.ReadNativeName(token);
            NativeLocalMachineRegistryPreferenceContext.ValidateEdgePolicyOriginalKeyName(
                _includeUpdater,
                _target.KeyPath,
                before,
                current);
            if (!_handle.IsUsable)
                throw new InvalidDataException("The retained Edge policy handle became unavailable.");
            RequireEdgeExistingContext(_readContext(_includeUpdater), _context);
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Captures the value and the container between two checks, and passes the value through
        /// the same freezing validation as written values.
        /// </summary>
        private ApplicationBrowserPolicyValueRead Read(CancellationToken token)
        {
            Check(token);
            var value = FreezeEdgeExistingSnapshot(
                _target,
                _handle.CaptureValue(_target.ValueName, token));
            var container = _handle.ReadContainer(_context, token);
            Check(token);
            return new(_context, value) { Container = container };
        }

        public ApplicationBrowserPolicyValueRead Read() => Read(CancellationToken.None);

        public void Write(
            RegistryValueSnapshot expected,
            RegistryValueSnapshot replacement,
            Action entered,
            CancellationToken token)
        {
            if (!_writable)
                throw new InvalidOperationException(
                    "A read-only Edge policy session cannot write.");
            ArgumentNullException.ThrowIfNull(entered);
            // Both snapshots are validated before any registry access, so a malformed expected or
            // replacement value fails before `entered` is called.
            var retainedExpected = FreezeEdgeExistingSnapshot(_target, expected);
            var retainedReplacement = FreezeEdgeExistingSnapshot(_target, replacement);
            token.ThrowIfCancellationRequested();
            if (!ApplicationBrowserPolicyResourceTransport.Same(
                    Read(token).Value,
                    retainedExpected))
                throw new InvalidDataException(
                    "Retained Edge policy value changed before its setter.");
            // An extra identity check between the value comparison and the write narrows the
            // window in which the key could change.
            Check(token);
            token.ThrowIfCancellationRequested();
            // Cancellation is still observed after `entered`, so a cancelled token stops the write
            // even after the caller was notified.
            entered();
            token.ThrowIfCancellationRequested();
            _handle.WriteValue(_target.ValueName, retainedReplacement, token);
            _handle.Flush(token);
            // Runs after the flush, so a context or identity change during the write is reported
            // even though the value is already stored.
            Check(token);
        }

        /// <summary>
        /// Writes a value inside a container this recipe created: the held key must still be that
        /// container, holding only selected names, before and after the write.
        /// </summary>
        public void WriteInContainer(
            RegistryValueSnapshot expected,
            RegistryValueSnapshot replacement,
            ApplicationBrowserPolicyValueContainerBinding container,
            Action entered,
            CancellationToken token)
        {
            // Same before-and-after container validation as the Brave session, using a token-aware
            // read.
            ApplicationBrowserPolicyResourceTransport.ValidateValueContainer(Read(token), _target, container);
            Write(expected, replacement, entered, token);
            ApplicationBrowserPolicyResourceTransport.ValidateValueContainer(Read(token), _target, container);
        }

        public void Dispose()
        {
            if (_edgeDisposed)
                return;
            _edgeDisposed = true;
            _handle.Dispose();
        }
    }

    /// <summary>
    /// Owns both the policy subkey and the 64-bit root it was opened from. The root is kept for
    /// container observation and is released together with the subkey.
    /// </summary>
    private sealed class NativeEdgeExistingValueHandle : IApplicationBrowserPolicyExistingValueHandle
    {
        private readonly string _path;
        private readonly RegistryKey _key;
        private readonly RegistryKey _root;
        private readonly bool _writable;
        private bool _edgeDisposed;

        public NativeEdgeExistingValueHandle(
            string path,
            RegistryKey key,
            RegistryKey root,
            bool writable)
        {
            _path = path;
            _key = key;
            _root = root;
            _writable = writable;
        }

        /// <summary>
        /// False once disposed, or when the underlying safe handle is closed or invalid.
        /// </summary>
        public bool IsUsable => !_edgeDisposed && !_key.Handle.IsClosed && !_key.Handle.IsInvalid;

        public string ReportedName => _key.Name;

        public string ReadNativeName(CancellationToken token) =>
            NativeRegistryKeyNameReader.Read(_key.Handle, token);

        /// <summary>
        /// Rejects names outside the reviewed list for this path, then captures the value with a
        /// round-trip check.
        /// </summary>
        public RegistryValueSnapshot CaptureValue(string name, CancellationToken token)
        {
            RequireName(name);
            token.ThrowIfCancellationRequested();
            var value = ExactRegistryValueStore.CaptureRoundTripChecked(_key, name);
            token.ThrowIfCancellationRequested();
            return value;
        }

        public void WriteValue(
            string name,
            RegistryValueSnapshot replacement,
            CancellationToken token)
        {
            // Refuses writes on a handle opened read-only, even though the key's access rights
            // would also refuse them.
            if (!_writable)
                throw new InvalidOperationException(
                    "A read-only Native Edge key cannot write.");
            RequireName(name);
            token.ThrowIfCancellationRequested();
            ExactRegistryValueStore.Restore(_key, name, replacement);
        }

        public void Flush(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            _key.Flush();
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// The container is observed from the retained root and the stored path, not through the
        /// held subkey.
        /// </summary>
        public ApplicationBrowserPolicyContainerRead ReadContainer(
            LocalMachineRegistryPreferenceContext context,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return WindowsBrowserPolicyContainerSession.Observe(_root, _path, context);
        }

        public void Dispose()
        {
            if (_edgeDisposed)
                return;
            _edgeDisposed = true;
            DisposeEdgeExistingKeys(_key, _root);
        }

        /// <summary>
        /// Passes no desired value, so only the path and name pair is checked, not the value being
        /// written.
        /// </summary>
        private void RequireName(string name)
        {
            if (!IsReviewedEdgeExistingValue(_path, name))
                throw new InvalidDataException(
                    "The Native Edge key operation selected an undeclared value.");
        }
    }
}
