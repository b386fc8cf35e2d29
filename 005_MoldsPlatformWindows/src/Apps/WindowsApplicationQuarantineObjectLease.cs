/*
 * Holds one existing file or directory open by handle and re-verifies it before every use, so
 * later reads and a single rename act on the object that was first acquired. Open validates the
 * role, account, path form, drive and observed kind, opens the object with role-dependent access,
 * sharing and flags through the injected API, and then rechecks account, final path and metadata
 * before returning a lease. Reads and the rename re-run Check under _gate; Check compares the
 * account, the handle's final path against _path, and the identity and creation time captured at
 * acquisition. RenameOnce lets a source lease move once beneath a matching parent lease, and
 * ObserveEnteredLocation then accepts either the original or the entered target as the new _path.
 * Borrowed file and directory views send each query through QueryView, which checks the object
 * before and after, and NativeObjectApi is the API implementation that OpenNative uses.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

internal sealed partial class WindowsApplicationQuarantineObjectLease :
    IDisposable
{
    /// <summary>
    /// Handle owned by this lease; it is closed once by Dispose, or by Open itself when validation
    /// after opening fails.
    /// </summary>
    private readonly SafeFileHandle _file;
    private readonly IApplicationQuarantineObjectApi _api;
    /// <summary>
    /// Account value that Open matched against the API's ExecutionSidSha256; RequireActor repeats
    /// that comparison around each check, so running under another account fails.
    /// </summary>
    private readonly string _actor;
    /// <summary>
    /// Path chosen at acquisition, never reassigned; RenameOnce uses it for overlap tests and
    /// ObserveEnteredLocation uses it to recognise an object that did not move.
    /// </summary>
    private readonly string _originalPath;
    private readonly ApplicationQuarantineObjectRole _role;
    /// <summary>
    /// Serialises checks, the rename, the location update and disposal, so _path, _attempted,
    /// _enteredTarget and _closed change together.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Identity and creation time from the initial metadata read; RequireIdentity rejects any later
    /// read where either differs, so a different object reached through the same handle path is
    /// refused.
    /// </summary>
    private readonly WindowsTrustFileIdentity _identity;
    private readonly long _creation;
    /// <summary>
    /// Path the handle's final-path query must match; it starts as the original path and is
    /// replaced only by ObserveEnteredLocation.
    /// </summary>
    private string _path;
    /// <summary>
    /// Set only when the rename receipt reports that the native call was entered;
    /// ObserveEnteredLocation refuses to run without it.
    /// </summary>
    private string? _enteredTarget;
    private bool _closed;
    /// <summary>
    /// Set before the rename call, so a rename that throws still uses up the single attempt.
    /// </summary>
    private bool _attempted;

    /// <summary>
    /// True for every role except SourceFile and ObservationFile; it picks directory or file
    /// metadata reads and decides which borrowed view is allowed.
    /// </summary>
    private bool DirectoryRole => _role is not (
        ApplicationQuarantineObjectRole.SourceFile or
        ApplicationQuarantineObjectRole.ObservationFile);

    /// <summary>
    /// Only these two roles may call RenameOnce.
    /// </summary>
    private bool SourceRole => _role is
        ApplicationQuarantineObjectRole.SourceFile or
        ApplicationQuarantineObjectRole.SourceDirectory;

    /// <summary>
    /// Called only from Open after ValidateInformation has required Identity and Basic to be
    /// present, which is why the null-forgiving reads hold here.
    /// </summary>
    private WindowsApplicationQuarantineObjectLease(
        string path, string actor,
        ApplicationQuarantineObjectRole role, SafeFileHandle file,
        IApplicationQuarantineObjectApi api,
        WindowsTrustFileInformationRead initial)
    {
        _path = _originalPath = path;
        _actor = actor;
        _role = role;
        _file = file;
        _api = api;
        _identity = initial.Identity!.Value;
        _creation = initial.Basic!.Value.CreationTime;
    }

    /// <summary>
    /// Binds Open to the shared NativeObjectApi instance.
    /// </summary>
    internal static WindowsApplicationQuarantineObjectLease OpenNative(
        string path, string actor, ApplicationQuarantineObjectRole role,
        CancellationToken token)
        => Open(
            path, actor, role,
            NativeObjectApi.Instance, token);
    internal static IApplicationQuarantineObjectApi NativeApiForQualification
        => NativeObjectApi.Instance;

    /// <summary>
    /// Performs every check in a fixed order and returns a lease only if all pass; each failure
    /// throws, and once a handle exists any failure disposes it before the exception leaves.
    /// </summary>
    internal static WindowsApplicationQuarantineObjectLease Open(
        string path, string actor, ApplicationQuarantineObjectRole role,
        IApplicationQuarantineObjectApi api, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(api);
        token.ThrowIfCancellationRequested();
        // The path must come back from TryReadFilePath unchanged, so any input the reader would
        // rewrite is rejected rather than adjusted.
        if (!Enum.IsDefined(role) ||
            !Registry.RegistryAccountContextObservation.Hash(actor) ||
            !WindowsTrustVerifier.TryReadFilePath(path, out var nominal) ||
            !string.Equals(path, nominal, StringComparison.Ordinal))
            throw new InvalidDataException(
                "The selected object path,role or execution account is unsupported.");
        // The account is checked before any file system query, again after the token check, and
        // twice after opening, so a change at any stage stops acquisition.
        RequireActor(api, actor, token);
        // The first three characters are taken as the drive root, for example "D:\data\a.txt"
        // gives "D:\"; the query must return 3.
        if (api.DriveType(nominal[..3]) != 3u)
            throw new InvalidDataException(
                "The selected object is not on an observed fixed drive.");
        // The reader gets only the API's attribute query and a child enumerator that throws, so
        // Expand can resolve the named path but never list a directory.
        var observed = new ApplicationPathPatternReader(api.Attributes,
            _ => throw new InvalidOperationException(
                "Object acquisition cannot enumerate children."),
            null);
        var directory = role is not (ApplicationQuarantineObjectRole.SourceFile or
            ApplicationQuarantineObjectRole.ObservationFile);
        // Expand must yield exactly one match, and its observed kind must fit the role: a file for
        // SourceFile and ObservationFile, a directory for every other role.
        if (observed.Expand(nominal, default).Count != 1 ||
            (directory ? !observed.IsDirectory(nominal) : !observed.IsFile(nominal)))
            throw new InvalidDataException(
                "The selected existing object has not been observed in its declared role.");
        api.RequireOrdinaryToken(token);
        RequireActor(api, actor, token);
        const uint Visible = 0x80000000u;
        // Every role requests Visible; source roles and each target-parent role add one more bit,
        // and any other role gets Visible alone.
        var access = role switch
        {
            ApplicationQuarantineObjectRole.SourceFile or
                ApplicationQuarantineObjectRole.SourceDirectory => Visible | 0x00010000u,
            ApplicationQuarantineObjectRole.TargetParentForFile => Visible | 0x00000002u,
            ApplicationQuarantineObjectRole.TargetParentForDirectory =>
                Visible | 0x00000004u,
            _ => Visible
        };
        // Sharing is 0 for the two source roles and ObservationFile and 3 for target parents.
        var sharing = role is ApplicationQuarantineObjectRole.SourceFile or
            ApplicationQuarantineObjectRole.SourceDirectory or
            ApplicationQuarantineObjectRole.ObservationFile
                ? 0u : 3u;
        // Directory roles add one more flag bit to the flags used for files.
        var flags = directory
            ? 0x02000000u | 0x00200000u | 0x00000080u
            : 0x00200000u | 0x00000080u;
        var file = api.OpenExisting(nominal, access, sharing, flags,
            out var error);
        // A null result leaves nothing to dispose, so it throws before the try; an invalid handle
        // is thrown on inside the try so that it gets disposed.
        if (file is null)
            throw new InvalidDataException("Object opener returned no owned handle.");
        try
        {
            if (file.IsInvalid || file.IsClosed)
                throw new Win32Exception(error,
                    "The existing object could not be opened in its selected ordinary role.");
            api.RequireOrdinaryToken(token);
            RequireActor(api, actor, token);
            // The final path is read before and after the metadata read, and both must equal
            // nominal, so a rename between open and read is caught.
            RequirePath(api.FinalPath(file, token), nominal);
            var info = api.Information(file, directory, token);
            ValidateInformation(info, directory);
            var final = api.FinalPath(file, token);
            RequirePath(final, nominal);
            RequireActor(api, actor, token);
            token.ThrowIfCancellationRequested();
            return new WindowsApplicationQuarantineObjectLease(
                nominal, actor, role, file, api, info);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            try { file.Dispose(); }
            catch (Exception cleanup) when (cleanup is not OutOfMemoryException)
            {
                throw new IOException(
                    "Object acquisition and owned handle cleanup both failed.",
                    new AggregateException(exception, cleanup));
            }
            throw;
        }
    }

    /// <summary>
    /// Reads the execution account through the API; it must pass the Hash check and equal actor
    /// exactly, and cancellation is tested on both sides of the read.
    /// </summary>
    private static void RequireActor(
        IApplicationQuarantineObjectApi api, string actor,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var execution = api.ExecutionSidSha256();
        token.ThrowIfCancellationRequested();
        if (!Registry.RegistryAccountContextObservation.Hash(execution) ||
            execution != actor)
            throw new InvalidDataException(
                "Execution account differs from the acquired object context.");
    }

    /// <summary>
    /// The native path must start with "\\?\"; the text after those four characters is normalised
    /// and must equal selected, for example "\\?\C:\q\a" is accepted only for "C:\q\a".
    /// </summary>
    private static void RequirePath(string? native, string selected)
    {
        if (native is null || !native.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            !WindowsTrustVerifier.TryReadFilePath(native[4..], out var observed) ||
            observed != selected)
            throw new InvalidDataException(
                "The retained object no longer has its exact selected nominal path.");
    }

    /// <summary>
    /// Rejects missing or failed metadata: exactly three steps whose information classes come in
    /// the order 18, 1, 0, each with a nonzero result, no error or exception, an intact buffer, and
    /// no pending delete.
    /// </summary>
    private static void ValidateInformation(
        WindowsTrustFileInformationRead info, bool directory)
    {
        if (info is null || info.ValidationError is not null ||
            info.Identity is null || info.Basic is null || info.Standard is null ||
            info.Standard.Value.DeletePending != 0 ||
            info.Steps is null || info.Steps.Count != 3 ||
            !info.Steps.Select(s => s.InformationClass)
                .SequenceEqual([18, 1, 0]) ||
            info.Steps.Any(s => s.NativeResult is null or 0 ||
            s.Win32Error is not null || s.ExceptionType is not null ||
            !s.BufferIntact))
            throw new InvalidDataException(
                "The retained object metadata is incomplete.");
        // Directories must pass OrdinaryDirectory; files must pass
        // ApplicationPreferenceFileUpdate.Require, report no directory flag and have both listed
        // attribute bits clear.
        if (directory)
        {
            if (!WindowsApplicationDirectoryReadSession.OrdinaryDirectory(info))
                throw new InvalidDataException(
                    "The selected object is not an observed ordinary directory.");
        }
        else
        {
            ApplicationPreferenceFileUpdate.Require(info);
            if (info.Standard.Value.Directory != 0 ||
                (info.Basic.Value.Attributes & (0x00040000u | 0x00400000u)) != 0)
                throw new InvalidDataException(
                    "The selected source is not an observed ordinary local file.");
        }
    }

    /// <summary>
    /// Full recheck used before reads and around the rename: disposed state, account, ordinary
    /// token, final path, metadata with identity, final path again and account again, returning the
    /// metadata read in between.
    /// </summary>
    private WindowsTrustFileInformationRead Check(CancellationToken token)
    {
        if (_closed) throw new ObjectDisposedException(
            nameof(WindowsApplicationQuarantineObjectLease));
        RequireActor(_api, _actor, token);
        _api.RequireOrdinaryToken(token);
        RequirePath(_api.FinalPath(_file, token), _path);
        var info = _api.Information(_file, DirectoryRole, token);
        RequireIdentity(info);
        RequirePath(_api.FinalPath(_file, token), _path);
        RequireActor(_api, _actor, token);
        return info;
    }

    /// <summary>
    /// Applies the same completeness rules as acquisition and then requires the unchanged identity
    /// and creation time.
    /// </summary>
    private void RequireIdentity(WindowsTrustFileInformationRead info)
    {
        ValidateInformation(info, DirectoryRole);
        if (info.Identity != _identity ||
            info.Basic!.Value.CreationTime != _creation)
            throw new InvalidDataException(
                "The held object identity or incarnation differs from its acquisition.");
    }

    /// <summary>
    /// Also called on a parent lease by RenameOnce, which takes the parent's lock while still
    /// holding this lease's lock.
    /// </summary>
    internal WindowsTrustFileInformationRead ReadInformation(
        CancellationToken token)
    {
        lock (_gate) return Check(token);
    }

    /// <summary>
    /// Moves this source object under the parent's handle with the given leaf, at most once per
    /// lease, and records the entered target path so ObserveEnteredLocation can later find the
    /// object.
    /// </summary>
    internal ApplicationQuarantineRenameDispatch RenameOnce(
        WindowsApplicationQuarantineObjectLease parent, string leaf,
        WindowsApplicationQuarantineRename.RenameCall call,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(call);
        WindowsApplicationQuarantineRename.ValidateLeaf(leaf);
        token.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // Rejects a lease without a source role, a lease passed as its own parent, and a
            // second attempt.
            if (!SourceRole || ReferenceEquals(this, parent) || _attempted)
                throw new InvalidOperationException(
                    "A selected source can attempt only one rename in this owned phase.");
            var source = Check(token);
            var target = parent.ReadInformation(token);
            var expected = _role == ApplicationQuarantineObjectRole.SourceFile
                ? ApplicationQuarantineObjectRole.TargetParentForFile
                : ApplicationQuarantineObjectRole.TargetParentForDirectory;
            // The parent must have the target role matching this source's kind, the same API
            // instance and account, the same volume serial number and a different identity.
            if (parent._role != expected || !ReferenceEquals(_api, parent._api) ||
                _actor != parent._actor ||
                source.Identity!.Value.VolumeSerialNumber !=
                    target.Identity!.Value.VolumeSerialNumber ||
                source.Identity.Value == target.Identity.Value)
                throw new InvalidDataException(
                    "The selected parent has another role,account,volume or aliases the source.");
            // Overlap is tested case-insensitively: original "C:\a\b" with parent "C:\a" and leaf
            // "b" is equal; parent "C:\a\b" with leaf "x" gives "C:\a\b\x", inside the source;
            // original "C:\a\b\c" lies inside child "C:\a\b"; all three are rejected.
            var child = System.IO.Path.Combine(parent._path, leaf);
            if (child.Equals(_originalPath, StringComparison.OrdinalIgnoreCase) ||
                child.StartsWith(_originalPath + @"\", StringComparison.OrdinalIgnoreCase) ||
                _originalPath.StartsWith(child + @"\", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "The selected rename path aliases or overlaps its source.");
            // Both objects are checked again right before the call, narrowing the time between
            // verification and the native rename.
            Check(token);
            parent.ReadInformation(token); token.ThrowIfCancellationRequested();
            // Marked before the call, so an exception from the rename still leaves the lease
            // spent.
            _attempted = true;
            var receipt = WindowsApplicationQuarantineRename.RenameHeldDirectoryNoReplace(
                _file, parent._file, leaf, call, token);
            if (receipt.NativeCallEntered) _enteredTarget = child;
            return receipt;
        }
    }

    /// <summary>
    /// After an entered rename, finds where the held object now is, accepting only the original
    /// path or the entered target, and adopts that location as _path.
    /// </summary>
    internal ApplicationQuarantineHeldLocation ObserveEnteredLocation(
        CancellationToken token)
    {
        lock (_gate)
        {
            if (_closed) throw new ObjectDisposedException(
                nameof(WindowsApplicationQuarantineObjectLease));
            if (!_attempted || _enteredTarget is null)
                throw new InvalidOperationException(
                    "No entered rename has a selected output scope.");
            RequireActor(_api, _actor, token);
            _api.RequireOrdinaryToken(token);
            var native = _api.FinalPath(_file, token);
            // A final path other than the original or the entered target counts as an unacquired
            // location and throws, leaving _path unchanged.
            if (native is null || !native.StartsWith(@"\\?\", StringComparison.Ordinal) ||
                !WindowsTrustVerifier.TryReadFilePath(native[4..], out var observed) ||
                (observed != _originalPath && observed != _enteredTarget))
                throw new InvalidDataException(
                    "Entered rename has an unacquired output location.");
            var info = _api.Information(_file, DirectoryRole, token);
            RequireIdentity(info);
            // The path is confirmed again after the metadata read, against the location just
            // observed rather than the old _path.
            RequirePath(_api.FinalPath(_file, token), observed);
            RequireActor(_api, _actor, token);
            token.ThrowIfCancellationRequested();
            // From here Check expects the new location; views borrowed earlier keep the old path,
            // and QueryView rejects them.
            _path = observed;
            return new ApplicationQuarantineHeldLocation(observed == _originalPath
                ? ApplicationQuarantineEnteredLocation.SelectedOriginal
                : ApplicationQuarantineEnteredLocation.SelectedTarget, info);
        }
    }

    /// <summary>
    /// Idempotent; a second call returns without touching the handle, and all later checks throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            _file.Dispose();
        }
    }

    public override string ToString() =>
        "Retained quarantine object capability (not mutation admission or native close verification)";

    /// <summary>
    /// The view captures the current _path; with ownsLease set, disposing the view also disposes
    /// this lease.
    /// </summary>
    internal IApplicationPreferenceFileSession BorrowFileReadOnly(
        bool ownsLease = false)
    {
        lock (_gate)
        {
            if (_closed) throw new ObjectDisposedException(
                nameof(WindowsApplicationQuarantineObjectLease));
            if (DirectoryRole) throw new InvalidOperationException(
                "A directory cannot supply a preference-file view.");
            return new FileView(this, _path, ownsLease);
        }
    }

    internal IApplicationDirectoryReadLease BorrowDirectoryReadOnly(
        bool ownsLease = false)
    {
        lock (_gate)
        {
            if (_closed) throw new ObjectDisposedException(
                nameof(WindowsApplicationQuarantineObjectLease));
            if (!DirectoryRole) throw new InvalidOperationException(
                "A file cannot supply a directory view.");
            return new DirectoryView(this, _path, ownsLease);
        }
    }

    /// <summary>
    /// Runs one borrowed query between two full Checks under the lock; the view's path must match
    /// _path both before and after, and the metadata State and creation time must be equal on both
    /// sides.
    /// </summary>
    private T QueryView<T>(string selectedPath, Func<T> query,
        CancellationToken token)
    {
        lock (_gate)
        {
            if (!string.Equals(selectedPath, _path, StringComparison.Ordinal))
                throw new InvalidDataException(
                    "Borrowed view belongs to another selected namespace phase.");
            var before = Check(token);
            var result = query();
            var after = Check(token);
            if (!string.Equals(selectedPath, _path, StringComparison.Ordinal) ||
                before.State != after.State ||
                before.Basic?.CreationTime != after.Basic?.CreationTime)
                throw new InvalidDataException(
                    "Retained object changed across its borrowed read.");
            return result;
        }
    }

    /// <summary>
    /// Shared base for borrowed views: it keeps the owner and the path from borrowing time and
    /// sends every read through the owner's QueryView.
    /// </summary>
    private abstract class ReadView : IDisposable
    {
        private readonly bool _ownsLease;
        private bool _closed;

        protected ReadView(WindowsApplicationQuarantineObjectLease owner,
            string path, bool ownsLease)
        {
            _ownsLease = ownsLease; Owner = owner; Path = path;
        }

        protected WindowsApplicationQuarantineObjectLease Owner { get; }
        protected string Path { get; }

        protected T Read<T>(Func<T> query, CancellationToken token)
        {
            if (_closed) throw new ObjectDisposedException("Borrowed quarantine reader");
            return Owner.QueryView(Path, query, token);
        }

        public void Dispose()
        {
            if (_closed) return;
            _closed = true;
            // Only a view created with ownsLease disposes the owner; otherwise the lease outlives
            // the view.
            if (_ownsLease) Owner.Dispose();
        }
    }

    private sealed class FileView : ReadView, IApplicationPreferenceFileSession,
        IApplicationPreferenceFileStreamsSession,
        IApplicationPreferenceFileSecuritySession
    {
        public FileView(WindowsApplicationQuarantineObjectLease owner,
            string path, bool ownsLease) :
            base(owner, path, ownsLease)
        { }

        /// <summary>
        /// Reads file metadata through the owner's handle and requires the acquired identity,
        /// inside the before and after checks.
        /// </summary>
        public WindowsTrustFileInformationRead ReadInformation(
            CancellationToken token) => Read(() =>
            {
                var result = Owner._api.Information(Owner._file, false, token);
                Owner.RequireIdentity(result); return result;
            }, token);

        public byte[] ReadExactBytes(int length)
        {
            // The unsigned cast makes a negative length wrap to a large value, so only 0 to
            // 4194304 bytes are accepted.
            if ((uint)length > 4194304) throw new ArgumentOutOfRangeException(
                nameof(length));
            return Read(() =>
            {
                // Cancellation is not used for this read; anything shorter than length, or null,
                // throws, and a new copy of the array is returned.
                var bytes = Owner._api.ReadExactBytes(Owner._file, length);
                if (bytes is null || bytes.Length != length)
                    throw new InvalidDataException(
                        "Borrowed file content is incomplete.");
                return bytes.ToArray();
            }, CancellationToken.None);
        }

        public WindowsTrustFileStreamsRead ReadStreams(CancellationToken token)
            => Read(() => Owner._api.Streams(Owner._file, token), token);

        public WindowsTrustFileSecurityRead ReadSecurity(CancellationToken token)
            => Read(() => Owner._api.Security(Owner._file, false, token), token);

        /// <summary>
        /// The view only reads, so the three content-changing members always throw.
        /// </summary>
        public void WriteContent(ReadOnlySpan<byte> content) =>
            throw new InvalidOperationException(
                "Borrowed move capability has no content writer.");

        public void SetLength(int length) =>
            throw new InvalidOperationException(
                "Borrowed move capability has no content resize.");

        public void FlushToDisk() =>
            throw new InvalidOperationException(
                "Borrowed move capability has no content flush.");
    }

    private sealed class DirectoryView : ReadView,
        IApplicationDirectoryReadLease
    {
        public DirectoryView(WindowsApplicationQuarantineObjectLease owner,
            string path, bool ownsLease) :
            base(owner, path, ownsLease)
        { }

        public WindowsTrustFileInformationRead ReadInformation(
            CancellationToken token) => Read(() =>
            {
                var result = Owner._api.Information(Owner._file, true, token);
                Owner.RequireIdentity(result); return result;
            }, token);

        public WindowsTrustFileSecurityRead ReadSecurity(CancellationToken token)
            => Read(() => Owner._api.Security(Owner._file, true, token), token);

        /// <summary>
        /// The parent must be this view's own path, and leaf is a full path that normalises
        /// unchanged and whose directory is exactly parent, for example parent "C:\q" allows
        /// "C:\q\x" but not "C:\q\sub\x".
        /// </summary>
        public WindowsTrustDestinationRead ObserveLeaf(
            string parent, string leaf, CancellationToken token)
        {
            if (!string.Equals(parent, Path, StringComparison.Ordinal) ||
                !WindowsTrustVerifier.TryReadFilePath(leaf, out var printable) ||
                !string.Equals(printable, leaf, StringComparison.Ordinal) ||
                !string.Equals(System.IO.Path.GetDirectoryName(leaf), parent,
                    StringComparison.Ordinal))
                throw new InvalidDataException(
                    "Borrowed directory view cannot query another parent or ambiguous leaf.");
            return Read(() => Owner._api.Leaf(Owner._file, parent, leaf, token), token);
        }
    }

    private sealed partial class NativeObjectApi : IApplicationQuarantineObjectApi
    {
        /// <summary>
        /// One shared stateless instance, used by OpenNative and exposed through
        /// NativeApiForQualification.
        /// </summary>
        internal static NativeObjectApi Instance { get; } = new();
        public uint DriveType(string root) => WindowsTrustVerifier.QueryDriveTypeNative(root);
        public FileAttributes Attributes(string path) => File.GetAttributes(path);
        public string ExecutionSidSha256() =>
            Registry.RegistryAccountContextReader.ReadExecutionSidSha256();
        public void RequireOrdinaryToken(CancellationToken token) =>
            WindowsApplicationDirectoryReadSession.RequireOrdinaryToken(token);

        /// <summary>
        /// Prefixes "\\?\" to the checked path and opens it with creation argument 3; the last
        /// error is captured only when the handle is invalid, otherwise error is 0.
        /// </summary>
        public SafeFileHandle OpenExisting(string path, uint access,
            uint sharing, uint flags, out int error)
        {
            var file = CreateFileW(@"\\?\" + path, access, sharing,
                IntPtr.Zero, 3, flags, IntPtr.Zero);
            error = file.IsInvalid ? Marshal.GetLastPInvokeError() : 0;
            return file;
        }

        /// <summary>
        /// AddRef keeps the handle from closing while its raw value is in use and is released only
        /// if it was added; a missing path or any reported error throws.
        /// </summary>
        public string FinalPath(SafeFileHandle file, CancellationToken token)
        {
            bool held = false;
            try
            {
                file.DangerousAddRef(ref held);
                var path = WindowsTrustVerifier.ReadFinalPath(file.DangerousGetHandle(),
                    WindowsTrustVerifier.QueryFinalPathNative, [], token,
                    out var error);
                if (error is not null || path is null)
                    throw new InvalidDataException(
                        "The retained object path query is incomplete.");
                return path;
            }
            finally { if (held) file.DangerousRelease(); }
        }

        /// <summary>
        /// Uses the same reference hold as FinalPath and picks the directory or file metadata
        /// reader from the flag.
        /// </summary>
        public WindowsTrustFileInformationRead Information(SafeFileHandle file,
            bool directory, CancellationToken token)
        {
            bool held = false;
            try
            {
                file.DangerousAddRef(ref held);
                return directory
                    ? WindowsTrustVerifier.ReadPinnedDirectoryInformation(
                        file.DangerousGetHandle(),
                        WindowsTrustVerifier.QueryFileInformationNative, token)
                    : WindowsTrustVerifier.ReadPinnedFileInformation(
                        file.DangerousGetHandle(),
                        WindowsTrustVerifier.QueryFileInformationNative, token);
            }
            finally { if (held) file.DangerousRelease(); }
        }

        [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW",
            SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
        private static partial SafeFileHandle CreateFileW(string name,
            uint access, uint sharing, IntPtr security, uint creation,
            uint flags, IntPtr template);

        public byte[] ReadExactBytes(SafeFileHandle file, int length) =>
            WindowsApplicationPreferenceFileSession.ReadExactBytesFromHandle(
                file, length);

        public WindowsTrustFileStreamsRead Streams(SafeFileHandle file,
            CancellationToken token) =>
            WindowsTrustVerifier.ObserveHeldFileStreams(file,
                WindowsTrustVerifier.QueryFileInformationNative, token);

        public WindowsTrustFileSecurityRead Security(SafeFileHandle file,
            bool directory, CancellationToken token) =>
            WindowsTrustVerifier.ObserveHeldFileSecurity(file,
                WindowsTrustVerifier.QueryFileInformationNative,
                WindowsTrustVerifier.QueryKernelSecurityNative,
                directory, token);

        public WindowsTrustDestinationRead Leaf(SafeFileHandle file,
            string parent, string leaf, CancellationToken token) =>
            WindowsTrustVerifier.ObserveHeldDestination(file, parent, leaf,
                WindowsTrustVerifier.QueryFileInformationNative,
                WindowsTrustVerifier.QueryFinalPathNative,
                WindowsTrustVerifier.QueryFileAttributesNative, token);
    }
}
