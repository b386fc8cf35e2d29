/*
 * Opens and keeps read-only leases on a quarantine source, its parent directory and the
 * destination's parent directory, then observes the source through those leases. Open validates
 * the scope and captures the ini context, acquires the parent leases before the source lease, and
 * confirms the context is unchanged; every later acquisition and read repeats that comparison
 * through Check. ObserveSource, under a lock, passes ReadDirectory, ReadLeaf and a transport that
 * hands out BorrowedFile wrappers to the tree or single-file acquisition routine. Every lease is
 * recorded in _owned, and Close disposes them in reverse order, collecting disposal errors into
 * ApplicationQuarantineReadSessionFailure. Rename and entered-output requests always throw.
 */
using System.ComponentModel;
using Molds.Core.Contracts;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Raised when acquisition or cleanup fails; carries any observation obtained before the failure,
/// the per-stage failures and whether the first error was a cancellation.
/// </summary>
internal sealed class ApplicationQuarantineReadSessionFailure(ApplicationQuarantineObservation? observation,
    IReadOnlyList<ApplicationQuarantineAcquisitionFailure> failures, bool cancellationObserved = false)
    : IOException("Retained quarantine acquisition or cleanup is incomplete.")
{
    internal ApplicationQuarantineObservation? AcquiredObservation { get; } = observation;

    /// <summary>
    /// ToArray copies the incoming list, so later changes to the caller's list do not show through
    /// this property.
    /// </summary>
    internal IReadOnlyList<ApplicationQuarantineAcquisitionFailure> Failures { get; } =
        Array.AsReadOnly(failures.ToArray());

    internal bool CancellationObserved { get; } = cancellationObserved;
}

internal sealed class ApplicationQuarantineReadSession : IApplicationQuarantineResourceSession
{
    /// <summary>
    /// Built once in the constructor and handed to the validators and the acquisition routines.
    /// </summary>
    private readonly ApplicationQuarantineSnapshot _selection;
    private readonly ApplicationQuarantineReadScope _scope;
    private readonly ApplicationPathPatternReader _paths;
    private readonly Func<CancellationToken, ApplicationIniFileContext> _context;
    /// <summary>
    /// The context captured at construction; Check compares each fresh read against it with the !=
    /// operator.
    /// </summary>
    private readonly ApplicationIniFileContext _expected;
    private readonly Func<string, CancellationToken, IApplicationDirectoryReadLease> _openDirectory;
    private readonly Func<string, CancellationToken, IApplicationPreferenceFileSession> _openFile;
    private readonly IClock _clock;
    private readonly string _sourceParent;
    private readonly string _destinationParent;
    /// <summary>
    /// Set only by Close; once true, Check throws ObjectDisposedException and a second Close
    /// returns an empty list.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Taken by ObserveSource and Dispose; Open and the private helpers run without it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Leases are cached per exact path with ordinal comparison, so paths that differ only in case
    /// get separate leases.
    /// </summary>
    private readonly Dictionary<string, IApplicationDirectoryReadLease> _directories =
        new(StringComparer.Ordinal);

    private readonly Dictionary<string, IApplicationPreferenceFileSession> _files =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Holds every lease in the order it was acquired, including file leases, so that Close can
    /// dispose them in reverse order.
    /// </summary>
    private readonly List<IDisposable> _owned = [];

    private ApplicationQuarantineReadSession(string source, string destination,
        ApplicationQuarantineReadScope scope, ApplicationPathPatternReader paths,
        Func<CancellationToken, ApplicationIniFileContext> context,
        Func<string, CancellationToken, IApplicationDirectoryReadLease> openDirectory,
        Func<string, CancellationToken, IApplicationPreferenceFileSession> openFile,
        IClock clock, CancellationToken token)
    {
        _selection = new ApplicationQuarantineSnapshot
        {
            OriginalPath = source, QuarantinePath = destination, IsDirectory = scope.IsDirectory
        };

        _scope = scope; _paths = paths; _context = context; _openDirectory = openDirectory;
        _openFile = openFile; _clock = clock;
        // Validation runs before the parents are derived and before the context is read, so a
        // rejected scope never calls the context factory.
        scope.Validate();
        if (scope.IsDirectory)
        {
            ApplicationQuarantineTreeOriginal.ValidateRoots(_selection);
        }
        else
        {
            ApplicationQuarantineFileOriginal.ValidatePaths(_selection);
        }

        // GetDirectoryName returns null for a root path, so a root source or destination is
        // rejected here.
        _sourceParent = Path.GetDirectoryName(source) ??
                        throw new InvalidDataException("Selected source parent is missing.");
        _destinationParent = Path.GetDirectoryName(destination) ??
                             throw new InvalidDataException("Selected destination parent is missing.");

        _expected = ReadContext(token);
    }

    internal static ApplicationQuarantineReadSession Open(string source, string destination,
        ApplicationQuarantineReadScope scope, ApplicationPathPatternReader paths,
        Func<CancellationToken, ApplicationIniFileContext> context,
        Func<string, CancellationToken, IApplicationDirectoryReadLease> openDirectory,
        Func<string, CancellationToken, IApplicationPreferenceFileSession> openFile,
        IClock clock, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(paths); ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(openDirectory); ArgumentNullException.ThrowIfNull(openFile);
        ArgumentNullException.ThrowIfNull(clock); token.ThrowIfCancellationRequested();
        // Construction sits outside the try because nothing is owned yet, so constructor failures
        // propagate unwrapped.
        ApplicationQuarantineReadSession session = new(source, destination, scope, paths, context,
            openDirectory, openFile, clock, token);
        try
        {
            // Parents are opened before the source. If the source and destination share a parent,
            // the second call returns the cached lease and acquires nothing new.
            session.Directory(session._sourceParent, token);
            session.Directory(session._destinationParent, token);
            if (scope.IsDirectory)
            {
                session.Directory(source, token);
            }
            else
            {
                session.File(source, token);
            }

            // The final Check confirms that the context stayed the same while all the leases were
            // being opened.
            session.Check(token); return session;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // CloseFailure disposes whatever was acquired before the failure; OutOfMemoryException
            // is not caught here and skips that cleanup.
            throw session.CloseFailure("Open", error, null);
        }
    }

    internal static ApplicationQuarantineReadSession OpenNativeReadOnly(string source, string destination,
        ApplicationQuarantineReadScope scope, Func<CancellationToken, ApplicationIniFileContext> context,
        IClock clock, CancellationToken token)
    {
        // Path attributes and enumeration come from System.IO. The file factory checks the token
        // first because OpenExistingReadOnly is called without one.
        return Open(source, destination, scope, new ApplicationPathPatternReader(System.IO.File.GetAttributes,
                System.IO.Directory.EnumerateFileSystemEntries), context,
            (path, ct) => WindowsApplicationDirectoryReadSession.OpenExistingReadOnly(path, ct),
            (path, ct) =>
            {
                ct.ThrowIfCancellationRequested(); return WindowsApplicationPreferenceFileSession.OpenExistingReadOnly(path);
            }, clock, token);
    }

    private ApplicationIniFileContext ReadContext(CancellationToken token)
    {
        // Cancellation is checked both before and after the factory call, and a null context is
        // rejected rather than compared.
        token.ThrowIfCancellationRequested();
        ApplicationIniFileContext context = _context(token) ??
                                            throw new InvalidDataException("Read phase context is missing.");
        ApplicationIniFileBinding.ValidateContext(context); token.ThrowIfCancellationRequested(); return context;
    }

    private void Check(CancellationToken token)
    {
        if (_closed) throw new ObjectDisposedException(nameof(ApplicationQuarantineReadSession));
        if (ReadContext(token) != _expected)
            throw new InvalidDataException("Retained read phase context changed.");
    }

    private bool WithinSource(string path)
    {
        // Only directory scope has descendants. The trailing backslash keeps a sibling such as
        // C:\a\bc from matching source C:\a\b, and the source path itself never matches.
        return _scope.IsDirectory && path.StartsWith(_selection.OriginalPath + "\\", StringComparison.Ordinal);
    }

    private IApplicationDirectoryReadLease Directory(string path, CancellationToken token)
    {
        Check(token);
        // Only the two parents, the source root in directory scope, and descendants of the source
        // are accepted.
        if (!path.Equals(_sourceParent, StringComparison.Ordinal) &&
            !path.Equals(_destinationParent, StringComparison.Ordinal) &&
            (!_scope.IsDirectory || !path.Equals(_selection.OriginalPath, StringComparison.Ordinal)) &&
            !WithinSource(path)) throw new InvalidDataException("Directory read is outside the selected source and parents.");
        // A cached lease is returned before the bound check, so repeated requests for the same
        // path never count against the limit.
        if (_directories.TryGetValue(path, out IApplicationDirectoryReadLease? existing)) return existing;
        // The bound is MaxDirectories plus 2 for the two parents. For example, MaxDirectories 10
        // allows 12 leases, and a scope without TreeLimits allows 2.
        if (_directories.Count >= (_scope.TreeLimits?.MaxDirectories ?? 0) + 2)
            throw new InvalidDataException("Retained directory readers exceed the declared phase bound.");
        IApplicationDirectoryReadLease lease = _openDirectory(path, token) ??
                                               throw new InvalidDataException("Directory reader was not acquired.");
        // The check is against every owned lease, including file leases, so a factory that returns
        // the same object twice is rejected.
        if (_owned.Any(item => ReferenceEquals(item, lease)))
            throw new InvalidDataException("A directory factory repeated an already-owned lease.");
        // The lease is owned before it is registered, so Close disposes it even if a later step
        // throws.
        _owned.Add(lease);
        _directories.Add(path, lease);
        Check(token); return lease;
    }

    private IApplicationPreferenceFileSession File(string path, CancellationToken token)
    {
        Check(token);
        // In directory scope a file must lie strictly below the source; in file scope it must
        // equal the source path exactly.
        if (_scope.IsDirectory ? !WithinSource(path) : !path.Equals(_selection.OriginalPath, StringComparison.Ordinal))
            throw new InvalidDataException("File read is outside the selected source.");
        if (_files.TryGetValue(path, out IApplicationPreferenceFileSession? existing)) return existing;
        // Without TreeLimits the bound is 1, which is the single file in file scope.
        if (_files.Count >= (_scope.TreeLimits?.MaxFiles ?? 1))
            throw new InvalidDataException("Retained file readers exceed the declared phase bound.");
        IApplicationPreferenceFileSession lease = _openFile(path, token) ??
                                                  throw new InvalidDataException("File reader was not acquired.");
        if (_owned.Any(item => ReferenceEquals(item, lease)))
            throw new InvalidDataException("A file factory repeated an already-owned lease.");
        // The lease is owned before the capability check, so a lease rejected below is still
        // disposed by Close.
        _owned.Add(lease);
        _files.Add(path, lease);
        // The lease must implement both the streams interface and the security interface, or it is
        // refused.
        if (lease is not IApplicationPreferenceFileStreamsSession ||
            lease is not IApplicationPreferenceFileSecuritySession)
            throw new NotSupportedException("Retained quarantine files require explicit stream and security readers.");
        Check(token); return lease;
    }

    private ApplicationDirectoryObservation ReadDirectory(string path, CancellationToken token)
    {
        IApplicationDirectoryReadLease lease = Directory(path, token);
        // Information is read before and after the security read, so a change in state or creation
        // time during the read is detected.
        WindowsTrustFileInformationRead information = lease.ReadInformation(token);
        WindowsTrustFileSecurityRead security = lease.ReadSecurity(token);
        WindowsTrustFileInformationRead after = lease.ReadInformation(token); Check(token);
        // A null state is rejected even when both reads agree.
        if (information.State is null || information.State != after.State ||
            information.Basic?.CreationTime != after.Basic?.CreationTime)
            throw new InvalidDataException("Retained directory metadata changed across its read.");
        return new ApplicationDirectoryObservation(_expected, information) { Security = security };
    }

    private ApplicationQuarantineDestinationObservation ReadLeaf(string path, CancellationToken token)
    {
        // The leaf is observed through its parent's lease, so the parent must be one of the
        // directories that Directory accepts.
        string parent = Path.GetDirectoryName(path) ??
                        throw new InvalidDataException("Selected leaf parent is missing.");
        IApplicationDirectoryReadLease lease = Directory(parent, token);
        WindowsTrustFileSecurityRead before = lease.ReadSecurity(token);
        // Security is read on both sides of the leaf observation, and both reads go into the
        // result so that a change can be detected.
        WindowsTrustDestinationRead destination = lease.ObserveLeaf(parent, path, token);
        WindowsTrustFileSecurityRead after = lease.ReadSecurity(token); Check(token);
        return new ApplicationQuarantineDestinationObservation(_expected, destination, before, after);
    }

    public ApplicationQuarantineObservation ObserveSource(CancellationToken token)
    {
        lock (_gate)
        {
            ApplicationQuarantineObservation? acquired = null;
            try
            {
                Check(token);
                // The transport reads its context through ReadContext, hands out borrowed files,
                // and refuses to create an update factory.
                ApplicationIniSessionResourceTransport files = new(ReadContext, (path, ct) =>
                {
                    IApplicationPreferenceFileSession file = File(path, ct);
                    // The callback reruns the session Check, so every read through a borrowed file
                    // fails once the session is closed or the context changes.
                    return new BorrowedFile(file, () =>
                    {
                        Check(ct);
                    });
                }, (_, _) => throw new InvalidOperationException("The retained read phase has no update factory."));
                // Directory scope walks the tree within TreeLimits; file scope observes the single
                // file and its namespace.
                ApplicationQuarantineObservation observed = _scope.IsDirectory
                    ? ApplicationQuarantineTreeOriginal.AcquireWithSourceParent(_selection, _paths, ReadDirectory,
                        files, ReadLeaf, ReadLeaf, _clock, _scope.TreeLimits, token)
                    : ApplicationQuarantineFileOriginal.AcquireWithNamespace(_selection, files, ReadLeaf, ReadLeaf,
                        _clock, token); acquired = observed; Check(token);
                // An incomplete observation closes the session at once. If that cleanup succeeds,
                // the observation is still returned, but the session is now closed.
                if (!observed.IsComplete)
                {
                    var cleanup = Close();
                    if (cleanup.Count != 0) throw new ApplicationQuarantineReadSessionFailure(observed, cleanup);
                }

                return observed;
            }
            catch (ApplicationQuarantineReadSessionFailure)
            {
                // This failure was raised after Close had already run, so it is rethrown as is
                // instead of being closed and wrapped again.
                throw;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // If acquisition had already returned, the observation is attached to the wrapped
                // failure.
                throw CloseFailure("Observe", error, acquired);
            }
        }
    }

    public ApplicationQuarantineRenameDispatch RenameToSelectedLeafNoReplace()
    {
        throw new InvalidOperationException("A retained read-only quarantine session cannot rename resources.");
    }

    public ApplicationQuarantineObservation ObserveEnteredOutput(CancellationToken token)
    {
        throw new InvalidOperationException("This read-only session has no entered mutation output.");
    }

    /// <summary>
    /// Exposes a retained lease to the transport with read-only access, and routes every read
    /// through the session's Check.
    /// </summary>
    private sealed class BorrowedFile(IApplicationPreferenceFileSession actual, Action check)
        : IApplicationPreferenceFileSession, IApplicationPreferenceFileStreamsSession,
            IApplicationPreferenceFileSecuritySession
    {
        private bool _closed;

        private void Check()
        {
            // The wrapper's own closed flag is checked first, then the session's callback.
            if (_closed) throw new ObjectDisposedException(nameof(BorrowedFile)); check();
        }

        public WindowsTrustFileInformationRead ReadInformation(CancellationToken token)
        {
            Check(); token.ThrowIfCancellationRequested(); return actual.ReadInformation(token);
        }

        public byte[] ReadExactBytes(int length)
        {
            Check();
            return actual.ReadExactBytes(length);
        }

        public WindowsTrustFileStreamsRead ReadStreams(CancellationToken token)
        {
            Check();
            // Capabilities are resolved on each call by casting the underlying lease, and a
            // NotSupportedException is thrown if the cast fails.
            return (actual as IApplicationPreferenceFileStreamsSession ??
                    throw new NotSupportedException("Stream reader capability is missing.")).ReadStreams(token);
        }

        public WindowsTrustFileSecurityRead ReadSecurity(CancellationToken token)
        {
            Check();
            return (actual as IApplicationPreferenceFileSecuritySession ??
                    throw new NotSupportedException("Security reader capability is missing.")).ReadSecurity(token);
        }

        public void WriteContent(ReadOnlySpan<byte> content)
        {
            throw new InvalidOperationException("Borrowed read-only file has no writer.");
        }

        public void SetLength(int length)
        {
            throw new InvalidOperationException("Borrowed read-only file has no resize capability.");
        }

        public void FlushToDisk()
        {
            throw new InvalidOperationException("Borrowed read-only file has no flush capability.");
        }

        /// <summary>
        /// Marks only the wrapper as closed; the underlying lease stays owned by the session and is
        /// disposed by Close.
        /// </summary>
        public void Dispose() { _closed = true; }
    }

    private static ApplicationQuarantineAcquisitionFailure Failure(string stage, Exception error)
    {
        // The native code comes from Win32Exception when possible. Otherwise an HResult whose
        // upper 16 bits are 32775 gives its low 16 bits; for example, 0x80070005 shifts to 32775
        // and gives 5.
        return new ApplicationQuarantineAcquisitionFailure(stage, error.GetType().Name, error.HResult,
            error is Win32Exception native ? native.NativeErrorCode :
            error.HResult >>> 16 == 32775 ? error.HResult & 0xFFFF : null);
    }

    private List<ApplicationQuarantineAcquisitionFailure> Close()
    {
        // Repeated calls do nothing, which makes both Dispose and the close inside ObserveSource
        // safe to reach twice.
        if (_closed) return new List<ApplicationQuarantineAcquisitionFailure>();
        _closed = true; List<ApplicationQuarantineAcquisitionFailure> failures = [];
        // Leases are disposed newest first, and a failing Dispose is recorded without stopping the
        // rest.
        for (int index = _owned.Count - 1; index >= 0; index--)
            try { _owned[index].Dispose(); }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                failures.Add(Failure("Close", error));
            }

        // All three collections are cleared so that closed leases cannot be returned from the
        // caches.
        _owned.Clear(); _files.Clear(); _directories.Clear(); return failures;
    }

    private Exception CloseFailure(string stage, Exception original, ApplicationQuarantineObservation? read)
    {
        List<ApplicationQuarantineAcquisitionFailure> cleanup = Close();
        // A cancellation with clean cleanup passes through unchanged. Otherwise the original error
        // is listed first and the cleanup errors follow.
        if (original is OperationCanceledException && cleanup.Count == 0) return original;
        List<ApplicationQuarantineAcquisitionFailure> all = [Failure(stage, original)]; all.AddRange(cleanup);
        return new ApplicationQuarantineReadSessionFailure(read, Array.AsReadOnly(all.ToArray()),
            original is OperationCanceledException);
    }

    public void Dispose()
    {
        // If any lease fails to dispose, the session is still marked closed, and a second Dispose
        // does nothing.
        lock (_gate)
        {
            var failures = Close();
            if (failures.Count != 0) throw new ApplicationQuarantineReadSessionFailure(null, failures);
        }
    }
}

/// <summary>
/// Pairs a file's stream observation with security reads taken before and after it.
/// </summary>
internal sealed record ApplicationIniFileSecurityObservation(
    ApplicationIniFileStreamsObservation Streams,
    WindowsTrustFileSecurityRead Before,
    WindowsTrustFileSecurityRead After);
