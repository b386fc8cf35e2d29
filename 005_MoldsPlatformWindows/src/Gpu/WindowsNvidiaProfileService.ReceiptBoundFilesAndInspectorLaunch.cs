/*
 * Helpers that bind filesystem objects to creation receipts, check and delete exactly those
 * objects, run the elevated inspector launch, and gate profile detection. A receipt records a
 * volume serial, file index and creation time for each created directory or file, together with
 * the bytes it was meant to hold. Every check or delete reopens the path by handle without
 * following reparse points, compares that identity, and only then reads, rewrites or marks the
 * open handle for deletion, so a swapped path is refused instead of acted on. Cleanup removes
 * artifacts first, then the workspace directory, then the transaction directory, and finally
 * confirms both paths are absent.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Xml;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Security;
using static Molds.Platform.Windows.Gpu.WindowsNvidiaProfileNative;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// Returns true only when everything the receipt owns is gone, or when it owns nothing; any
    /// mismatch, failed delete or expected I/O exception returns false and leaves the rest in
    /// place.
    /// </summary>
    private static bool TryCleanupIncompleteTransactionWorkspace(
        NvidiaTransactionWorkspaceCreationReceipt receipt)
    {
        try
        {
            if (!receipt.HasOwnedState)
                return true;
            if (!ReceiptOwnsExactWorkspaceLayout(receipt))
                return false;
            if (!ReceiptOwnsExactWorkspaceLayout(receipt))
                return false;

            // Artifacts are deleted newest first. A write that never completed may have left only
            // a leading part of its bytes, so prefix matching is allowed for it.
            foreach (var artifact in receipt.Artifacts.AsEnumerable().Reverse())
            {
                if (artifact.Identity is not { } artifactIdentity ||
                    !ReceiptWorkspaceArtifactMatches(artifact, receipt.WorkspaceRoot) ||
                    !TryDeleteReceiptBoundFile(artifact.Path, artifactIdentity, artifact.ExpectedBytes, !artifact.WriteCompleted))
                    return false;
            }
            // The workspace must be removed before the transaction root, because a directory
            // delete only succeeds once the directory is empty.
            if (receipt.WorkspaceRootCreated &&
                (receipt.WorkspaceRootIdentity is not { } workspaceIdentity ||
                !TryDeleteReceiptBoundDirectory(
                    receipt.WorkspaceRoot,
                    workspaceIdentity,
                    receipt.WorkspaceRootProtected)))
                return false;
            if (receipt.TransactionRootCreated &&
                (receipt.TransactionRootIdentity is not { } transactionIdentity ||
                !TryDeleteReceiptBoundDirectory(
                    receipt.TransactionRoot,
                    transactionIdentity,
                    receipt.TransactionRootProtected)))
                return false;
            // Unknown presence, for example when access is denied, counts as failure, just like
            // Present.
            return GetSmartPathPresence(receipt.TransactionRoot) == SmartPathPresence.Absent &&
                GetSmartPathPresence(receipt.WorkspaceRoot) == SmartPathPresence.Absent;
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Confirms the on-disk tree is exactly what the receipt created: the transaction root is the
    /// only owned child under the protected transactions root, the workspace is the only entry
    /// inside it, and the workspace holds exactly the receipt's artifacts. For example, with two
    /// artifacts recorded and three entries found, a stray file makes this return false.
    /// </summary>
    private static bool ReceiptOwnsExactWorkspaceLayout(
        NvidiaTransactionWorkspaceCreationReceipt receipt)
    {
        // Without a protected, non-reparse transactions root or a created transaction root, the
        // layout is acceptable only if the receipt has no owned state to clean.
        if (!Directory.Exists(receipt.TransactionsRoot) ||
            IsReparsePoint(receipt.TransactionsRoot) ||
            !WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(
                receipt.TransactionsRoot,
                out _) ||
            !receipt.TransactionRootCreated)
            return !receipt.HasOwnedState;

        if (!IsDirectChild(receipt.TransactionRoot, receipt.TransactionsRoot) ||
            receipt.TransactionRootIdentity is not { } transactionIdentity ||
            !ReceiptBoundDirectoryMatches(
                receipt.TransactionRoot,
                transactionIdentity,
                receipt.TransactionRootProtected))
            return false;

        var transactionEntries = Directory.EnumerateFileSystemEntries(
            receipt.TransactionRoot,
            "*",
            SearchOption.TopDirectoryOnly)
            .ToArray();
        // A receipt that stopped before creating the workspace must leave an empty transaction
        // root and record no artifacts.
        if (!receipt.WorkspaceRootCreated)
            return transactionEntries.Length == 0 && receipt.Artifacts.Count == 0;

        // The enumerated full path is compared with the receipt's workspace path, ignoring case,
        // so any extra sibling makes the count differ from one.
        if (transactionEntries.Length != 1 ||
            !transactionEntries[0].Equals(
                receipt.WorkspaceRoot,
                StringComparison.OrdinalIgnoreCase) ||
            !IsDirectChild(receipt.WorkspaceRoot, receipt.TransactionRoot) ||
            receipt.WorkspaceRootIdentity is not { } workspaceIdentity ||
            !ReceiptBoundDirectoryMatches(
                receipt.WorkspaceRoot,
                workspaceIdentity,
                receipt.WorkspaceRootProtected))
            return false;

        var entries = Directory.EnumerateFileSystemEntries(
            receipt.WorkspaceRoot,
            "*",
            SearchOption.TopDirectoryOnly)
            .ToArray();
        // Counts must match and each entry must correspond to a verified artifact, so no extra
        // file can remain unaccounted for.
        return entries.Length == receipt.Artifacts.Count &&
            entries.All(entry => receipt.Artifacts.Any(
                artifact =>
                    artifact.Path.Equals(entry, StringComparison.OrdinalIgnoreCase) &&
                    ReceiptWorkspaceArtifactMatches(
                        artifact,
                        receipt.WorkspaceRoot)));
    }

    /// <summary>
    /// An artifact passes when it is a regular non-reparse file that sits directly in the workspace
    /// and still has the recorded identity and content. The protection ACL is only required once
    /// protection was recorded as completed.
    /// </summary>
    private static bool ReceiptWorkspaceArtifactMatches(
        NvidiaTransactionWorkspaceCreatedArtifact artifact,
        string workspaceRoot)
    {
        if (!IsDirectChild(artifact.Path, workspaceRoot) ||
            artifact.Identity is not { } identity ||
            !File.Exists(artifact.Path) ||
            Directory.Exists(artifact.Path) ||
            IsReparsePoint(artifact.Path) ||
            (artifact.ProtectionCompleted &&
                !WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(
                    artifact.Path,
                    out _)))
            return false;
        return ReceiptBoundFileMatches(
            artifact.Path,
            identity,
            artifact.ExpectedBytes,
            allowExpectedPrefix: !artifact.WriteCompleted);
    }

    /// <summary>
    /// Creates a new directory and never adopts an existing one. The callback runs before the
    /// identity is captured, so the caller still records ownership if the capture throws afterward.
    /// </summary>
    private static NvidiaSmartFileSystemIdentity CreateDirectoryCreateOnly(
        string path,
        Action? markCreated = null)
    {
        if (CreateDirectoryNative(path, IntPtr.Zero))
        {
            markCreated?.Invoke();
            return CaptureSmartPathIdentity(path, true);
        }

        var error = Marshal.GetLastWin32Error();
        // Win32 error 183 means the path already exists, which is reported as a collision and not
        // as a general failure.
        if (error == 183)
            throw new NvidiaCreateOnlyDirectoryCollisionException(path);
        throw new Win32Exception(
            error,
            "The protected create-only directory could not be created: " + path);
    }

    /// <summary>
    /// Returns the captured identity when this call created the directory. It returns null when the
    /// directory already existed and passed verification, which tells the caller it does not own
    /// it. The parent is protected first, so the new child is created under a protected ACL.
    /// </summary>
    private static NvidiaSmartFileSystemIdentity? EnsureProtectedTestPurposeRoot(
        string purposeRoot,
        Action markCreated)
    {
        ArgumentNullException.ThrowIfNull(markCreated);
        var normalized = Path.GetFullPath(purposeRoot);
        var parent = Path.GetDirectoryName(normalized) ??
            throw new InvalidDataException(
                "The test-purpose directory has no bounded parent.");
        if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(
                parent,
                out var parentFailure))
            throw new UnauthorizedAccessException(parentFailure);

        if (CreateDirectoryNative(normalized, IntPtr.Zero))
        {
            markCreated();
            var identity = CaptureSmartPathIdentity(normalized, true);
            // After creation the directory is protected, and then the identity is matched again,
            // so a replacement that appeared between creation and protection is rejected.
            if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(
                    normalized,
                    out var protectionFailure) ||
                !ReceiptBoundDirectoryMatches(normalized, identity, true))
                throw new UnauthorizedAccessException(protectionFailure);
            return identity;
        }

        var error = Marshal.GetLastWin32Error();
        switch (error)
        {
            // Errors 80 and 183 both mean the path already exists. The existing directory is
            // accepted only if it is protected and is not a reparse point.
            case 80:
                break;
            case 183:
                break;
            default:
                throw new Win32Exception(
                    error,
                    "The protected test-purpose directory could not be created: " +
                        normalized);
        }

        if (!WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(
                normalized,
                out var failure) ||
            IsReparsePoint(normalized))
            throw new UnauthorizedAccessException(failure);
        return null;
    }

    /// <summary>
    /// Deletes the purpose root only if this process created it, using the identity that creation
    /// returned. A directory that was not created must not carry an identity.
    /// </summary>
    private static void DeleteEmptyProtectedTestPurposeRoot(
        string purposeRoot,
        bool created,
        NvidiaSmartFileSystemIdentity? identity)
    {
        if (!created)
        {
            if (identity is not null)
                throw new InvalidOperationException(
                    "A non-owned test-purpose directory carried an ownership identity.");
            return;
        }

        // Created but without an identity happens when the callback ran and the capture then
        // failed. That is tolerated only if the directory is already gone.
        if (identity is not { } identityValue)
        {
            if (GetSmartPathPresence(purposeRoot) == SmartPathPresence.Absent)
                return;
            throw new IOException(
                "The test-purpose directory was created without a bound filesystem identity.");
        }

        if (!TryDeleteReceiptBoundDirectory(
                purposeRoot,
                identityValue,
                requireProtected: true))
            throw new IOException(
                "The exact test-purpose directory could not be removed by its creation receipt.");
    }

    private static NvidiaSmartStatePaths CreateProductionSmartStatePaths()
    {
        return CreateSmartStatePaths(GetProfilesRoot(), isProduction: true);
    }

    /// <summary>
    /// The authority root is normalized, and the five state files are placed directly under its
    /// "current" subdirectory.
    /// </summary>
    private static NvidiaSmartStatePaths CreateSmartStatePaths(
        string authorityRoot,
        bool isProduction)
    {
        var current = Path.Combine(authorityRoot, "current");
        return new NvidiaSmartStatePaths(
            Path.GetFullPath(authorityRoot),
            current,
            Path.Combine(current, "previous-base-profile.nip"),
            Path.Combine(current, "desired-plan.nip"),
            Path.Combine(current, "expected-full-post-state.nip"),
            Path.Combine(current, "applied-base-profile.nip"),
            Path.Combine(current, "state.json"),
            isProduction);
    }

    /// <summary>
    /// Ordinal comparison, so the match is exact and case-sensitive.
    /// </summary>
    private static bool IsSmartStateProfileId(string profileId)
    {
        return string.Equals(profileId, SmartDesktopProfileId, StringComparison.Ordinal) ||
            string.Equals(profileId, SmartLaptopProfileId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts only "smart-" followed by 32 hex digits in Guid "N" format: 6 + 32 = 38 characters.
    /// For example, "smart-" plus a 32-digit Guid passes, while a hyphenated Guid makes the string
    /// 42 long and fails.
    /// </summary>
    private static bool TryParseSmartTransactionId(string transactionId)
    {
        return transactionId != null &&
            transactionId.Length == 38 &&
            transactionId.StartsWith("smart-", StringComparison.Ordinal) &&
            Guid.TryParseExact(
                transactionId[6..],
                "N",
                out _);
    }

    /// <summary>
    /// Tri-state probe. GetAttributes succeeds for both files and directories, missing-path
    /// exceptions mean Absent, and other expected failures such as access denied give Unknown.
    /// Exceptions outside the expected set propagate.
    /// </summary>
    private static SmartPathPresence GetSmartPathPresence(string path)
    {
        try
        {
            File.GetAttributes(path);
            return SmartPathPresence.Present;
        }
        catch (Exception exception)
            when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return SmartPathPresence.Absent;
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            return SmartPathPresence.Unknown;
        }
    }

    /// <summary>
    /// Compares the normalized parent of the path with the normalized parent argument, ignoring
    /// case. For example, C:\a\b\c is a direct child of C:\a\b, but C:\a\b\c\d is not.
    /// </summary>
    private static bool IsDirectChild(string path, string parent)
    {
        return string.Equals(
            Path.GetDirectoryName(Path.GetFullPath(path)),
            Path.GetFullPath(parent),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Throws if the path does not exist, because GetAttributes is used directly.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    /// <summary>
    /// Throws at the stage that matches the configured one, so a test can stop preparation at a
    /// chosen point.
    /// </summary>
    private static void InjectSmartFailpoint(
        NvidiaSmartPreImportPreparationFailpoint configured,
        NvidiaSmartPreImportPreparationFailpoint current)
    {
        if (configured == current)
            throw new NvidiaSmartPreImportFailpointException(current);
    }

    /// <summary>
    /// Builds a failed preparation result for a known authority: every persisted and verified flag
    /// is false, and only the identifiers and plan fingerprint are filled in.
    /// </summary>
    private static NvidiaSmartPreImportPreparationResult Failure(
        NvidiaSmartPreImportPreparationStatus status,
        NvidiaSmartPlanAuthority authority,
        string transactionId,
        string detail)
    {
        return NvidiaSmartPreImportPreparationResult.Create(
            status,
            authority.ProfileId,
            authority.PlanId,
            transactionId,
            "C0D4BDA2B95793E4D2A06995FFCDE7EB137BA206E1CD49A3DF9EB303571A7CAD",
            originalProfileSha256: null,
            desiredProfileSha256: null,
            expectedProfileSha256: null,
            planFingerprint: authority.Desired.Fingerprint,
            stateLifecycle: null,
            baselinePersisted: false,
            desiredPersisted: false,
            expectedPersisted: false,
            statePersisted: false,
            exactProtectedStateVerified: false,
            workspaceRetained: false,
            detail: detail);
    }

    /// <summary>
    /// Used when no authority could be resolved, so all identifiers and hashes are null.
    /// </summary>
    private static NvidiaSmartPreImportPreparationResult InvalidResolution(string detail)
    {
        return NvidiaSmartPreImportPreparationResult.Create(
            NvidiaSmartPreImportPreparationStatus.InvalidResolution,
            profileId: null,
            planId: null,
            transactionId: null,
            profileSha256: null,
            originalProfileSha256: null,
            desiredProfileSha256: null,
            expectedProfileSha256: null,
            planFingerprint: null,
            stateLifecycle: null,
            baselinePersisted: false,
            desiredPersisted: false,
            expectedPersisted: false,
            statePersisted: false,
            exactProtectedStateVerified: false,
            workspaceRetained: false,
            detail: detail);
    }

    /// <summary>
    /// Exceptions in this set are turned into false, Unknown or failure results by the callers.
    /// Anything else, such as a NullReferenceException, propagates. EndOfStreamException is
    /// included as an IOException.
    /// </summary>
    private static bool IsSmartExpectedFailure(Exception exception)
    {
        return exception is
            IOException or UnauthorizedAccessException or InvalidOperationException or
            InvalidDataException or CryptographicException or Win32Exception or
            System.Security.SecurityException or JsonException or XmlException or
            ArgumentException or NotSupportedException or TimeoutException;
    }

    /// <summary>
    /// Opens the path with wide sharing only to read attributes, so it does not disturb other
    /// holders of the path while capturing identity.
    /// </summary>
    private static NvidiaSmartFileSystemIdentity CaptureSmartPathIdentity(
        string path,
        bool expectedDirectory,
        bool expectedReparsePoint = false)
    {
        using var handle = OpenSmartPathHandle(
            path,
            expectedDirectory,
            SmartReadAttributes,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        return CaptureSmartHandleIdentity(handle, expectedDirectory, expectedReparsePoint);
    }

    /// <summary>
    /// Rejects a wrong object type, a wrong reparse state, a file with more than one hard link, and
    /// a zero file index. Any of these would make the identity ambiguous.
    /// </summary>
    private static NvidiaSmartFileSystemIdentity CaptureSmartHandleIdentity(
        SafeFileHandle handle,
        bool expectedDirectory,
        bool expectedReparsePoint = false)
    {
        if (!SmartGetFileInformationByHandle(
                handle,
                out var information))
            throw new Win32Exception(Marshal.GetLastWin32Error());

        var isDirectory = (information.FileAttributes & FileAttributes.Directory) != 0;
        var isReparsePoint = (information.FileAttributes & FileAttributes.ReparsePoint) != 0;
        if (isDirectory != expectedDirectory ||
            isReparsePoint != expectedReparsePoint ||
            !expectedDirectory && information.NumberOfLinks != 1 ||
            information.FileIndexHigh == 0 && information.FileIndexLow == 0)
            throw new InvalidDataException(
                "The protected receipt path changed filesystem object type.");
        // FILETIME halves are joined through uint, so a low part with its top bit set does not
        // sign-extend. For example, high 1 and low 5 give 0x100000005.
        var creationTime = ((long)(uint)information.CreationTime.dwHighDateTime << 32) |
            (uint)information.CreationTime.dwLowDateTime;
        return new NvidiaSmartFileSystemIdentity(
            information.VolumeSerialNumber,
            information.FileIndexHigh,
            information.FileIndexLow,
            creationTime);
    }

    /// <summary>
    /// Calls CreateFileW with OPEN_EXISTING (3) and FILE_FLAG_OPEN_REPARSE_POINT, so links are
    /// opened themselves and not followed. Directories also get FILE_FLAG_BACKUP_SEMANTICS, which
    /// is required to open a directory handle. The caller owns and disposes the returned handle.
    /// </summary>
    private static SafeFileHandle OpenSmartPathHandle(
        string path,
        bool directory,
        uint desiredAccess,
        FileShare share)
    {
        var handle = SmartCreateFileW(
            path,
            desiredAccess,
            share,
            IntPtr.Zero,
            3u,
            0x00200000u | (directory ? 0x02000000u : 0u),
            IntPtr.Zero);
        if (handle.IsInvalid)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return handle;
    }

    /// <summary>
    /// Checks the ACL, then the identity through the same handle that reads the content. Content
    /// must equal the expected bytes, or be a leading part of them when allowed. A file longer than
    /// expected throws in the read and returns false.
    /// </summary>
    private static bool ReceiptBoundFileMatches(
        string path,
        NvidiaSmartFileSystemIdentity identity,
        byte[] expectedBytes,
        bool allowExpectedPrefix)
    {
        try
        {
            if (!WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(
                    path,
                    out _))
                return false;
            using var handle = OpenSmartReceiptFile(
                path,
                NvidiaSmartReceiptFileAccess.Read);
            if (CaptureSmartHandleIdentity(handle.SafeFileHandle, false) != identity)
                return false;
            var actual = ReadSmartReceiptBytes(
                handle,
                expectedBytes.Length);
            // With a prefix allowed, an interrupted write works as in this example: 10 bytes
            // expected and 4 present, and those 4 equal the first 4 expected, so it matches. An
            // empty file also matches.
            return actual.AsSpan().SequenceEqual(expectedBytes) ||
                allowExpectedPrefix &&
                actual.Length <= expectedBytes.Length &&
                expectedBytes.AsSpan(0, actual.Length).SequenceEqual(actual);
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            return false;
        }
    }

    private static bool ReceiptBoundDirectoryMatches(
        string path,
        NvidiaSmartFileSystemIdentity identity,
        bool requireProtected)
    {
        try
        {
            if (requireProtected &&
                !WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(
                    path,
                    out _))
                return false;
            // FileShare.Read keeps others from writing to or deleting the directory while its
            // identity is compared.
            using var handle = OpenSmartPathHandle(
                path,
                true,
                SmartReadAttributes,
                FileShare.Read);
            return CaptureSmartHandleIdentity(handle, true) == identity;
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Read access plus read-attributes is the base. Replace adds write and gets a read-write
    /// stream, and Delete adds DELETE. Once the FileStream is built it owns the handle; the handle
    /// is disposed here only if construction fails.
    /// </summary>
    private static FileStream OpenSmartReceiptFile(
        string path,
        NvidiaSmartReceiptFileAccess access)
    {
        var desiredAccess = 0x80000080u;
        if (access == NvidiaSmartReceiptFileAccess.Replace)
            desiredAccess |= SmartGenericWrite;
        else if (access == NvidiaSmartReceiptFileAccess.Delete)
            desiredAccess |= SmartDeleteAccess;
        var handle = OpenSmartPathHandle(path, false, desiredAccess, FileShare.Read);
        try
        {
            return new FileStream(
                handle,
                access == NvidiaSmartReceiptFileAccess.Replace
                    ? FileAccess.ReadWrite
                    : FileAccess.Read,
                4096,
                false);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads the whole file, whose length must be within both the caller's maximum and the global
    /// artifact bound. Position is reset so the read also works after a write on the same stream.
    /// The loop handles short reads and throws if the file ends early.
    /// </summary>
    private static byte[] ReadSmartReceiptBytes(
        FileStream stream,
        int maximumLength)
    {
        if (maximumLength < 0 ||
            maximumLength > SmartMaximumReceiptArtifactBytes ||
            stream.Length < 0 ||
            stream.Length > maximumLength ||
            stream.Length > int.MaxValue)
            throw new InvalidDataException(
                "The protected receipt artifact length is outside its exact bound.");
        var actual = new byte[(int)stream.Length];
        stream.Position = 0;
        var offset = 0;
        while (offset < actual.Length)
        {
            var read = stream.Read(actual, offset, actual.Length - offset);
            if (read == 0)
                throw new EndOfStreamException(
                    "The protected receipt artifact ended during handle-bound read-back.");
            offset += read;
        }
        return actual;
    }

    /// <summary>
    /// Throws instead of returning false. The identity and the bytes come from one handle, so they
    /// describe the same object.
    /// </summary>
    private static byte[] CaptureExactProtectedFileBytesAndIdentity(
        string path,
        int maximumLength,
        out NvidiaSmartFileSystemIdentity identity)
    {
        if (!WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(path, out _))
            throw new UnauthorizedAccessException(
                "The protected receipt artifact ACL is not authoritative.");
        using var handle = OpenSmartReceiptFile(path, NvidiaSmartReceiptFileAccess.Read);
        identity = CaptureSmartHandleIdentity(handle.SafeFileHandle, false);
        return ReadSmartReceiptBytes(handle, maximumLength);
    }

    /// <summary>
    /// Verifies identity and content on a handle that already has delete access, then marks that
    /// handle delete-on-close. The file goes away when the using block disposes it, and is then
    /// confirmed absent.
    /// </summary>
    private static bool TryDeleteReceiptBoundFile(
        string path,
        NvidiaSmartFileSystemIdentity identity,
        byte[] expectedBytes,
        bool allowExpectedPrefix)
    {
        try
        {
            if (!WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(
                    path,
                    out _))
                return false;
            using (var handle = OpenSmartReceiptFile(
                path,
                NvidiaSmartReceiptFileAccess.Delete))
            {
                if (CaptureSmartHandleIdentity(handle.SafeFileHandle, false) != identity)
                    return false;
                var actual = ReadSmartReceiptBytes(
                    handle,
                    expectedBytes.Length);
                if (!actual.AsSpan().SequenceEqual(expectedBytes) &&
                    (!allowExpectedPrefix ||
                    actual.Length > expectedBytes.Length ||
                    !expectedBytes.AsSpan(0, actual.Length).SequenceEqual(actual)))
                    return false;
                MarkSmartHandleForDeletion(handle.SafeFileHandle);
            }
            return GetSmartPathPresence(path) == SmartPathPresence.Absent;
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes only an empty directory whose identity matches. The open handle with FileShare.Read
    /// keeps its identity fixed between the check and the delete mark.
    /// </summary>
    private static bool TryDeleteReceiptBoundDirectory(
        string path,
        NvidiaSmartFileSystemIdentity identity,
        bool requireProtected)
    {
        try
        {
            if (requireProtected &&
                !WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(
                    path,
                    out _))
                return false;
            const uint DeleteRead = 0x00010080u;
            using (var handle = OpenSmartPathHandle(
                path,
                true,
                DeleteRead,
                FileShare.Read))
            {
                if (CaptureSmartHandleIdentity(handle, true) != identity ||
                    Directory.EnumerateFileSystemEntries(path, "*", SearchOption.TopDirectoryOnly).Any())
                    return false;
                MarkSmartHandleForDeletion(handle);
            }
            return GetSmartPathPresence(path) == SmartPathPresence.Absent;
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes a directory reparse point itself, never its target, because it is opened without
    /// following the link. No emptiness check is made, since the listed contents would belong to
    /// the target.
    /// </summary>
    private static bool TryDeleteReceiptBoundDirectoryLink(
        string path,
        NvidiaSmartFileSystemIdentity identity)
    {
        try
        {
            const uint DeleteRead = 0x00010080u;
            using (var handle = OpenSmartPathHandle(
                       path,
                       true,
                       DeleteRead,
                       FileShare.Read))
            {
                if (CaptureSmartHandleIdentity(handle, true, true) != identity)
                    return false;
                MarkSmartHandleForDeletion(handle);
            }
            return GetSmartPathPresence(path) == SmartPathPresence.Absent;
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Rewrites a protected file in place only after its identity and exact current bytes are
    /// confirmed. It truncates, writes, flushes to disk, and then checks the identity and read-back
    /// again through the same handle.
    /// </summary>
    private static void ReplaceReceiptBoundFile(
        string path,
        NvidiaSmartFileSystemIdentity identity,
        byte[] expectedBytes,
        byte[] replacementBytes)
    {
        if (!WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(path, out _))
            throw new InvalidDataException(
                "The test fixture refused to replace an unprotected file.");
        using var handle = OpenSmartReceiptFile(path, NvidiaSmartReceiptFileAccess.Replace);
        if (CaptureSmartHandleIdentity(handle.SafeFileHandle, false) != identity ||
            !ReadSmartReceiptBytes(handle, expectedBytes.Length).AsSpan().SequenceEqual(expectedBytes))
            throw new InvalidDataException(
                "The test fixture refused to replace a different filesystem object.");
        handle.Position = 0;
        handle.SetLength(0);
        handle.Write(replacementBytes);
        handle.Flush(true);
        if (CaptureSmartHandleIdentity(handle.SafeFileHandle, false) != identity ||
            !ReadSmartReceiptBytes(handle, replacementBytes.Length).AsSpan().SequenceEqual(replacementBytes))
            throw new CryptographicException(
                "The handle-bound test replacement failed exact read-back.");
    }

    /// <summary>
    /// SetFileInformationByHandle with class 4 (FileDispositionInfo) sets delete-on-close. The
    /// object is removed once the last handle to it closes.
    /// </summary>
    private static void MarkSmartHandleForDeletion(SafeFileHandle handle)
    {
        var information = new NvidiaSmartFileDispositionInformation
        {
            DeleteFile = true,
        };
        if (!SmartSetFileInformationByHandle(
                handle,
                4,
                ref information,
                (uint)Marshal.SizeOf<NvidiaSmartFileDispositionInformation>()))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Delegates to the elevated worker. Expected failures become a result with every flag false
    /// and the exception message appended.
    /// </summary>
    public NvidiaProfileOperationResult LaunchInspector()
    {
        try
        {
            return WindowsNvidiaProfileTransactionWorker
                .InvokeElevatedInteractiveInspector();
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return new NvidiaProfileOperationResult(
                false,
                false,
                false,
                "The elevated Inspector workspace was not started: " +
                    exception.Message);
        }
    }

    /// <summary>
    /// Runs inside the elevated worker. Gate and lock are held from the running-instance check
    /// until the inspector exits, so profile transactions wait while it is open. The result is
    /// written for the request before the wait, so the caller learns the outcome without waiting
    /// for the window to close.
    /// </summary>
    internal NvidiaProfileOperationResult
        ExecuteElevatedInteractiveInspectorAndWriteLaunchResult(string requestId)
    {
        NvidiaProfileTransactionWorkspace? workspace = null;
        Process? process = null;
        var durablyReported = false;
        try
        {
            using var operation = WindowsNvidiaProfileOperationGate.Acquire();
            lock (InspectorOperationSync)
            {
                EnsureProfileAuthorityStorage();
                // If another inspector instance is already running, the workspace copy would not
                // be the one shown, so nothing is launched.
                if (IsCanonicalInspectorProcessRunning())
                {
                    var already = new NvidiaProfileOperationResult(
                        false,
                        false,
                        false,
                        "An existing NVIDIA Profile Inspector instance is already " +
                            "running. MOLDS did not claim that its verified " +
                            "workspace was opened.");
                    WriteWorkerResult(requestId, "inspect", already);
                    return already;
                }

                var source = EnsureManagedInspector();
                if (source is null)
                {
                    var failure = new NvidiaProfileOperationResult(
                        false,
                        false,
                        false,
                        "The official NVIDIA Profile Inspector could not be " +
                            "acquired or failed integrity verification.");
                    WriteWorkerResult(requestId, "inspect", failure);
                    return failure;
                }

                // Each launch gets a fresh workspace named with a new Guid, and the inspector runs
                // from that workspace copy.
                workspace = CreateTransactionWorkspace(
                    source,
                    $"inspect-{Guid.NewGuid():N}");
                process = StartInteractiveInspector(workspace.InspectorPath);
                var opened = WaitForInteractiveInspectorHandshake(
                    process,
                    workspace.InspectorPath);
                var result = opened
                    ? new NvidiaProfileOperationResult(
                        true,
                        true,
                        false,
                        "Opened verified NVIDIA Profile Inspector 3.0.2.1. MOLDS profile " +
                            "transactions will wait until it closes.")
                    : new NvidiaProfileOperationResult(
                        false,
                        false,
                        false,
                        "The verified workspace process did not prove that its own " +
                            "Inspector UI opened; an existing single-instance owner may " +
                            "have intercepted launch.");
                WriteWorkerResult(requestId, "inspect", result);
                // Once set, the catch block does not write a second, conflicting result for the
                // same request.
                durablyReported = true;
                if (!process.HasExited)
                    process.WaitForExit();
                return result;
            }
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            var failure = new NvidiaProfileOperationResult(
                false,
                false,
                false,
                "NVIDIA Profile Inspector could not be opened (" +
                    exception.GetType().Name + ").");
            // A failure result is written only if no result was written yet. Errors while writing
            // it are swallowed, so the failure is still returned.
            if (!durablyReported)
            {
                try
                {
                    WriteWorkerResult(requestId, "inspect", failure);
                }
                catch (Exception writeException) when (IsExpectedFailure(writeException))
                {
                }
            }
            // The gate and lock are already released here, but the process is still awaited, so
            // the finally block disposes the workspace only after the inspector has closed.
            if (process is not null && !process.HasExited)
                process.WaitForExit();
            return failure;
        }
        finally
        {
            process?.Dispose();
            workspace?.Dispose();
        }
    }

    /// <summary>
    /// Single-profile form: the result is read from the dictionary by the same id.
    /// </summary>
    public NvidiaProfileDetectionResult Detect(string profileId)
    {
        return DetectMany([profileId])[profileId];
    }

    /// <summary>
    /// Detection takes the gate's detection mode and the inspector lock. If either is unavailable
    /// with an expected exception, the backend is marked as gate-unavailable and deferred results
    /// are returned instead of throwing.
    /// </summary>
    public IReadOnlyDictionary<string, NvidiaProfileDetectionResult> DetectMany(
        IReadOnlyList<string> profileIds)
    {
        try
        {
            using var operation = WindowsNvidiaProfileOperationGate
                .AcquireForDetection();
            lock (InspectorOperationSync)
                return DetectManyCore(profileIds);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            LastDetectionBackend = "NvidiaProfileGateUnavailable";
            return CreateDeferredDetectionResults(profileIds, exception);
        }
    }
}
