/*
 * Serializes machine-wide NVIDIA DRS profile work and sets up the protected on-disk authority root
 * that the work relies on. The gate hands out a disposable lease on a named global mutex, so only
 * one process at a time runs a transaction. The storage helper requires elevation, quarantines an
 * existing root that fails any trust check, then bootstraps a fresh root under a taint file that
 * is removed only after the marker and directory protection verify. Readers later call
 * VerifyAuthorityRootReadOnly or VerifyAuthoritativeFiles before trusting any file, and every
 * marker is written through a temp file that is flushed, protected, then swapped in. Two records
 * carry operation and detection outcomes.
 */
using Molds.Core;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Cross-process lock for DRS transactions; callers dispose the returned lease to release it.
/// </summary>
internal static class WindowsNvidiaProfileOperationGate
{
    /// <summary>
    /// The Global\ prefix puts the mutex in the machine-wide namespace, so processes in different
    /// sessions contend for the same object.
    /// </summary>
    private const string GlobalMutexName = @"Global\MOLDS.NvidiaProfiles.GlobalDrs.Transaction.v1";
    /// <summary>
    /// Normal acquisition polls every 75 ms for up to three minutes; detection gives up after 250
    /// ms, polling every 25 ms.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan DetectTimeout = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMilliseconds(75);
    private static readonly TimeSpan DetectRetryDelay = TimeSpan.FromMilliseconds(25);

    public static string GetDefaultMutexName()
    {
        return GlobalMutexName;
    }

    /// <summary>
    /// Short wait so a status probe fails fast with TimeoutException instead of blocking behind a
    /// running transaction.
    /// </summary>
    public static IDisposable AcquireForDetection(CancellationToken cancellationToken = default)
    {
        return Acquire(cancellationToken, acquisitionTimeout: DetectTimeout, retryDelay: DetectRetryDelay);
    }

    /// <summary>
    /// Polls with a non-blocking WaitOne instead of one long wait, so cancellation is checked on
    /// every attempt. On success the lease owns the mutex handle; on any exception the handle is
    /// closed here.
    /// </summary>
    public static IDisposable Acquire(
        CancellationToken cancellationToken = default,
        string? mutexName = null,
        TimeSpan? acquisitionTimeout = null,
        TimeSpan? retryDelay = null)
    {
        var timeout = acquisitionTimeout ?? DefaultTimeout;
        var delay = retryDelay ?? DefaultRetryDelay;
        var mutex = CreateOrOpenMutex(mutexName ?? GlobalMutexName);
        try
        {
            var deadline = DateTimeOffset.UtcNow + timeout;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // A zero timeout tries once without blocking; true means this thread now owns
                    // the mutex.
                    if (mutex.WaitOne(TimeSpan.Zero))
                    {
                        return new SyncLease(mutex, abandoned: false);
                    }
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex still transfers ownership to this thread, so a lease is
                    // returned and flagged rather than the attempt being retried.
                    return new SyncLease(mutex, abandoned: true);
                }

                // The deadline is checked after an attempt, so even a zero timeout tries once.
                // With 250 ms and 25 ms delays that is about ten attempts.
                if (DateTimeOffset.UtcNow >= deadline)
                {
                    throw new TimeoutException(
                        "The machine-global NVIDIA DRS transaction gate could not be acquired in time.");
                }

                // Sleeps for the retry delay but wakes early on cancellation; the next loop pass
                // then throws OperationCanceledException.
                cancellationToken.WaitHandle.WaitOne(delay);
            }
        }
        catch
        {
            // No lease took ownership of the handle, so it must be closed before rethrowing.
            mutex.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens the mutex if it exists; otherwise creates it with a non-inherited ACL.
    /// </summary>
    private static Mutex CreateOrOpenMutex(string name)
    {
        try { return Mutex.OpenExisting(name); }
        catch (WaitHandleCannotBeOpenedException) { }

        var security = new MutexSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            MutexRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            MutexRights.FullControl,
            AccessControlType.Allow));
        // Authenticated users get only Synchronize and Modify, which is enough to wait on and
        // release the mutex but not to change its ACL.
        security.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            MutexRights.Synchronize | MutexRights.Modify,
            AccessControlType.Allow));
        // If creation is refused, it falls back to opening whatever mutex now holds that name.
        try { return MutexAcl.Create(false, name, out _, security); }
        catch (UnauthorizedAccessException) { return Mutex.OpenExisting(name); }
    }

    /// <summary>
    /// Holds ownership of an acquired mutex. Mutex ownership is thread-affine, so Dispose must run
    /// on the acquiring thread, or ReleaseMutex throws.
    /// </summary>
    private sealed class SyncLease : IDisposable
    {
        private Mutex? _mutex;
        public SyncLease(Mutex mutex, bool abandoned)
        {
            _mutex = mutex ?? throw new ArgumentNullException(nameof(mutex));
            WasAbandoned = abandoned;
        }

        /// <summary>
        /// True when the previous owner ended without releasing, so shared DRS state may have been
        /// left mid-transaction.
        /// </summary>
        public bool WasAbandoned { get; }

        public void Dispose()
        {
            // Swapping the field to null makes a second or concurrent Dispose a no-op instead of a
            // double release.
            var mutex = Interlocked.Exchange(ref _mutex, null);
            if (mutex is null) { return; }
            try { mutex.ReleaseMutex(); }
            finally { mutex.Dispose(); }
        }
    }
}

/// <summary>
/// Creates, verifies and writes the ACL-protected authority root and the marker files that
/// establish its provenance.
/// </summary>
internal static class WindowsNvidiaProfileProtectedStorage
{
    private const string AuthorityMarkerFileName = ".profile-authority-v1";
    private const string BootstrapTaintFileName = ".profile-authority-bootstrap-taint";

    /// <summary>
    /// Suffix of a hidden marker that sits beside a tool root rather than inside it.
    /// </summary>
    private const string ToolProvenanceSuffix = ".canonical-provenance-v1";

    private static readonly SecurityIdentifier AdministratorsSid =
        new(WellKnownSidType.BuiltinAdministratorsSid, domainSid: null);

    /// <summary>
    /// Used only to open a directory handle without following a reparse point.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        FileShare dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    private const uint ReadControl = 0x00020000;
    private const uint WriteDac = 0x00040000;
    private const uint WriteOwner = 0x00080000;
    private const uint OpenExisting = 3;
    /// <summary>
    /// Backup semantics are required to open a directory. Open-reparse-point opens the link itself
    /// rather than its target.
    /// </summary>
    private const uint FileFlagBackupSemantics = 0x02000000;
    private const uint FileFlagOpenReparsePoint = 0x00200000;

    public static NvidiaProfileStorageBootstrapDisposition EnsureAuthorityRoot(string root)
    {
        return EnsureAuthorityRoot(root, beforeCleanPostcondition: null);
    }

    /// <summary>
    /// The hook runs after the marker is written but before the tainted-window check, letting a
    /// caller act on the root inside that window.
    /// </summary>
    internal static NvidiaProfileStorageBootstrapDisposition EnsureAuthorityRoot(
        string root,
        Action<string>? beforeCleanPostcondition)
    {
        RequireAdministrator();
        string full = Path.GetFullPath(root);
        string parent = Path.GetDirectoryName(full) ??
                        throw new InvalidOperationException("The NVIDIA profile authority root has no parent.");
        // The parent must be secured first; otherwise the root could be renamed or replaced
        // through an unprotected parent.
        if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(parent, out string parentFailure))
        {
            throw new UnauthorizedAccessException(parentFailure);
        }

        bool recovered = false;
        // An existing root is moved aside, never deleted, if any check fails: it is a reparse
        // point, it holds a leftover taint from an unfinished bootstrap, its marker is missing or
        // unprotected, or its "current" folder is untrusted.
        if (Directory.Exists(full))
        {
            string marker = Path.Combine(full, AuthorityMarkerFileName);
            string taint = Path.Combine(full, BootstrapTaintFileName);
            if (IsReparsePoint(full) ||
                File.Exists(taint) ||
                !File.Exists(marker) ||
                !WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(full, out _) ||
                !WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(marker, out _) ||
                HasUntrustedCurrentAuthority(full))
            {
                QuarantineUntrustedAuthorityRoot(full, parent);
                recovered = true;
            }
        }

        // Recreates the root after a quarantine; this is a no-op when a trusted root already
        // exists.
        Directory.CreateDirectory(full);
        // The handle is held for the rest of the method with read-only sharing, so other opens
        // that ask for write or delete access are refused while bootstrap runs.
        using var pinnedDirectory = OpenDirectoryWithoutFollowingReparsePoints(full);
        // Rechecked after pinning, because the path could have been swapped for a link between
        // creation and open.
        if (IsReparsePoint(full))
        {
            throw new UnauthorizedAccessException("The NVIDIA profile authority root resolved to a reparse point.");
        }

        string marker2 = Path.Combine(full, AuthorityMarkerFileName);
        string taint2 = Path.Combine(full, BootstrapTaintFileName);
        // Bootstrap runs only when no marker exists, either on a fresh root or after a quarantine.
        if (!File.Exists(marker2))
        {
            // The taint is written first, so a crash at any later step leaves it behind and the
            // next run quarantines the half-built root.
            WriteDurableProtectedText(taint2, $"bootstrap={DateTimeOffset.UtcNow:O}");
            if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(full, out string rootFailure))
            {
                throw new UnauthorizedAccessException(rootFailure);
            }

            WriteDurableProtectedText(marker2, "MOLDS NVIDIA global DRS authority provenance v1");
            beforeCleanPostcondition?.Invoke(full);
            string failure = string.Empty;
            // A fresh root must not yet contain "current"; if it does, something wrote into it
            // during the window.
            if (Directory.Exists(Path.Combine(full, "current")) ||
                !VerifyAuthorityRootWhileTainted(full, out failure))
            {
                throw new UnauthorizedAccessException(
                    string.IsNullOrWhiteSpace(failure)
                        ? "NVIDIA profile authority appeared during the tainted bootstrap window."
                        : failure);
            }

            // Deleting the taint is the last step, and only after it does
            // VerifyAuthorityRootReadOnly accept the root.
            File.Delete(taint2);
        }

        // Runs on every path, so an already-trusted root is rechecked each time as well.
        if (!VerifyAuthorityRootReadOnly(full, out string finalFailure))
        {
            throw new UnauthorizedAccessException(finalFailure);
        }

        // UntrustedAuthorityQuarantined means an earlier root was quarantined; Ready covers both a fresh root
        // and an existing trusted one.
        return recovered
            ? NvidiaProfileStorageBootstrapDisposition.UntrustedAuthorityQuarantined
            : NvidiaProfileStorageBootstrapDisposition.Ready;
    }

    /// <summary>
    /// The mirror of the read-only check: it requires the taint to be present, because it runs
    /// inside the bootstrap window.
    /// </summary>
    private static bool VerifyAuthorityRootWhileTainted(string root, out string failure)
    {
        failure = string.Empty;
        string marker = Path.Combine(root, AuthorityMarkerFileName);
        if (!File.Exists(Path.Combine(root, BootstrapTaintFileName)) ||
            !WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(root, out failure) ||
            !WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(marker, out failure))
        {
            return false;
        }

        // Exact ordinal match against the text the writer stores, so even a trailing newline makes
        // the marker invalid.
        if (!File.ReadAllText(marker, Encoding.UTF8)
                .Equals("MOLDS NVIDIA global DRS authority provenance v1", StringComparison.Ordinal))
        {
            failure = "NVIDIA profile authority provenance marker is invalid.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Needs no elevation. It fails when the taint exists or the marker is missing, then checks
    /// directory and marker protection, then the marker text.
    /// </summary>
    public static bool VerifyAuthorityRootReadOnly(string root, out string failure)
    {
        failure = string.Empty;
        string marker = Path.Combine(root, AuthorityMarkerFileName);
        if (File.Exists(Path.Combine(root, BootstrapTaintFileName)) || !File.Exists(marker))
        {
            failure = "NVIDIA profile authority provenance is incomplete or tainted.";
            return false;
        }

        if (!WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(root, out failure) ||
            !WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(marker, out failure))
        {
            return false;
        }

        return File.ReadAllText(marker, Encoding.UTF8)
            .Equals("MOLDS NVIDIA global DRS authority provenance v1", StringComparison.Ordinal);
    }

    public static bool VerifyAuthoritativeFiles(
        string authorityRoot,
        IReadOnlyList<string> paths,
        out string failure)
    {
        if (!VerifyAuthorityRootReadOnly(authorityRoot, out failure))
        {
            return false;
        }

        // The trailing separator stops sibling folders from matching. For example, root
        // C:\A\GlobalDrs must not accept C:\A\GlobalDrs-ForensicQuarantine\x.
        string expectedRoot = Path.GetFullPath(authorityRoot).TrimEnd(Path.DirectorySeparatorChar)
                              + Path.DirectorySeparatorChar;
        foreach (string path in paths)
        {
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(expectedRoot, StringComparison.OrdinalIgnoreCase) ||
                !WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(full, out failure))
            {
                // A failed prefix check leaves failure empty, so the generic message is
                // substituted.
                failure = string.IsNullOrWhiteSpace(failure)
                    ? "An NVIDIA profile authority file is outside the protected root."
                    : failure;
                return false;
            }
        }

        // An empty path list passes once the root itself verifies.
        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// The text is written as UTF-8 without a BOM. The existing file is swapped only after the new
    /// bytes are flushed to disk, so readers see either the old or the new content.
    /// </summary>
    public static void WriteDurableProtectedText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A hidden, GUID-named sibling; for example, "marker" becomes ".marker.<32 hex
        // digits>.tmp". CreateNew fails rather than reuse an existing file.
        string temp = Path.Combine(Path.GetDirectoryName(path)!,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temp, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                Options = FileOptions.WriteThrough
            }))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            WindowsNvidiaProfileInspectorTrust.ProtectMachineFile(temp);
            if (File.Exists(path))
            {
                // Replace needs an existing destination and Move needs an absent one, hence the
                // branch.
                File.Replace(temp, path, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temp, path);
            }
            // Protection is applied again to the final name, so the result is protected whichever
            // branch ran.
            WindowsNvidiaProfileInspectorTrust.ProtectMachineFile(path);
        }
        finally
        {
            // After success the temp name no longer exists; this only removes leftovers from a
            // failed write.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    public static string GetCanonicalToolProvenancePath(string toolRoot)
    {
        // For example, tool root C:\T\NPI maps to C:\T\.NPI.canonical-provenance-v1.
        return Path.Combine(
            Path.GetDirectoryName(toolRoot)!,
            "." + Path.GetFileName(toolRoot) + ToolProvenanceSuffix);
    }

    /// <summary>
    /// The marker text is read only after the file is shown to be protected, because &amp;&amp;
    /// short-circuits.
    /// </summary>
    public static bool IsCanonicalToolStoreProvenanceTrusted(string toolRoot)
    {
        string marker = GetCanonicalToolProvenancePath(toolRoot);
        return WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(
                   marker,
                   out _) &&
               File.ReadAllText(marker, Encoding.UTF8)
                   .Equals("MOLDS verified NPI canonical store provenance v1", StringComparison.Ordinal);
    }

    public static void MarkCanonicalToolStoreProvisioned(string toolRoot)
    {
        WriteDurableProtectedText(
            GetCanonicalToolProvenancePath(toolRoot),
            "MOLDS verified NPI canonical store provenance v1");
    }

    /// <summary>
    /// A missing marker is a no-op.
    /// </summary>
    public static void ClearCanonicalToolStoreProvenance(string toolRoot)
    {
        string marker = GetCanonicalToolProvenancePath(toolRoot);
        if (File.Exists(marker))
        {
            File.Delete(marker);
        }
    }

    /// <summary>
    /// Moves the whole root into a protected sibling folder. The millisecond UTC stamp plus a GUID
    /// keeps repeated quarantines from colliding, and because the parent is shared, the move stays
    /// on one volume.
    /// </summary>
    private static void QuarantineUntrustedAuthorityRoot(string root, string parent)
    {
        string quarantineRoot = Path.Combine(parent, "GlobalDrs-ForensicQuarantine");
        if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(
                quarantineRoot,
                out string failure))
        {
            throw new UnauthorizedAccessException(failure);
        }

        string destination = Path.Combine(
            quarantineRoot,
            $"GlobalDrs.untrusted.{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}.{Guid.NewGuid():N}");
        Directory.Move(root, destination);
    }

    /// <summary>
    /// An absent or empty "current" is trusted. A link, an unprotected folder, entries without
    /// state.json, any subdirectory, or any unprotected file makes it untrusted.
    /// </summary>
    private static bool HasUntrustedCurrentAuthority(string authorityRoot)
    {
        string current = Path.Combine(authorityRoot, "current");
        if (!Directory.Exists(current))
        {
            return false;
        }

        if (IsReparsePoint(current) ||
            !WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(current, out _))
        {
            return true;
        }

        string[] entries = Directory.EnumerateFileSystemEntries(current, "*", SearchOption.TopDirectoryOnly).ToArray();
        if (entries.Length != 0 && !File.Exists(Path.Combine(current, "state.json")))
        {
            return true;
        }

        return entries.Any(path =>
            Directory.Exists(path) ||
            !WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(path, out _));
    }

    private static SafeFileHandle OpenDirectoryWithoutFollowingReparsePoints(string path)
    {
        var handle = CreateFileW(
            path,
            ReadControl | WriteDac | WriteOwner,
            FileShare.Read,
            IntPtr.Zero,
            OpenExisting,
            FileFlagBackupSemantics | FileFlagOpenReparsePoint,
            IntPtr.Zero);
        if (handle.IsInvalid)
        {
            // The last Win32 error is captured immediately so that no other call can overwrite it.
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        return handle;
    }

    private static bool IsReparsePoint(string path)
    {
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    /// <summary>
    /// Checks the current token's role, so an administrator running unelevated under UAC fails
    /// here.
    /// </summary>
    private static void RequireAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            throw new UnauthorizedAccessException(
                "NVIDIA profile authority storage requires the elevated transaction worker.");
        }
    }
}

/// <summary>
/// Outcome of a profile operation, including whether the inspector was found and whether a restore
/// is possible.
/// </summary>
public sealed record NvidiaProfileOperationResult(
    bool Succeeded,
    bool InspectorFound,
    bool CanRestore,
    string Message);

/// <summary>
/// Detection status reported with a display label and message.
/// </summary>
public sealed record NvidiaProfileDetectionResult(
    bool IsActive,
    bool CanRestore,
    string StatusLabel,
    string Message);
