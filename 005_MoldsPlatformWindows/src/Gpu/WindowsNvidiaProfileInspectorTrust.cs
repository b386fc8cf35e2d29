using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Machine-scope trust for NVIDIA profile artifacts: the protected MOLDS machine root under
/// ProgramData, protected ACLs (SYSTEM and Administrators own and write, Users only read), tool
/// stores whose file set is exact, and verified file leases held open while the Inspector runs.
/// A protected path is never a reparse point, so nothing here follows a link to another location.
/// </summary>
internal static class WindowsNvidiaProfileInspectorTrust
{
    private static readonly SecurityIdentifier SystemSid = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier AdministratorsSid = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier UsersSid = new(WellKnownSidType.BuiltinUsersSid, null);

    /// <summary>
    /// TrustedInstaller may hold write rights on machine paths; it is as trusted as SYSTEM.
    /// </summary>
    private static readonly SecurityIdentifier TrustedInstallerSid =
        new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    /// <summary>
    /// Any of these rights lets the holder change, replace or re-permission the object.
    /// </summary>
    private const FileSystemRights MutatingRights =
        FileSystemRights.WriteData |
        FileSystemRights.AppendData |
        FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.WriteAttributes |
        FileSystemRights.Delete |
        FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.ChangePermissions |
        FileSystemRights.TakeOwnership;

    /// <summary>
    /// ProgramData\MoldsTweaksSuite; every NVIDIA profile, tool and test root lies below it.
    /// </summary>
    public static string GetMachineTrustRoot() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MoldsTweaksSuite");

    /// <summary>
    /// Creates the directory when missing and gives it the protected machine ACL, then proves the
    /// result. An existing reparse point or file at the path is refused, never replaced.
    /// </summary>
    public static bool TryEnsureProtectedMachineDirectory(string path, out string failure)
    {
        try
        {
            var full = Path.GetFullPath(path);
            if (File.Exists(full))
            {
                failure = "A file occupies the protected NVIDIA machine directory path '" + full + "'.";
                return false;
            }

            if (Directory.Exists(full) && IsReparsePoint(full))
            {
                failure = "The protected NVIDIA machine directory '" + full + "' is a reparse point.";
                return false;
            }

            var directory = Directory.CreateDirectory(full);
            if (IsReparsePoint(full))
            {
                failure = "The protected NVIDIA machine directory '" + full + "' resolved to a reparse point.";
                return false;
            }

            directory.SetAccessControl(CreateDirectorySecurity());
            return TryVerifyProtectedMachineDirectory(full, out failure);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            failure = "The protected NVIDIA machine directory could not be established: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Read-only proof: a real directory whose ACL is protected, owned by Administrators or
    /// SYSTEM, and writable by no other identity.
    /// </summary>
    public static bool TryVerifyProtectedMachineDirectory(string path, out string failure)
    {
        try
        {
            var full = Path.GetFullPath(path);
            if (!Directory.Exists(full))
            {
                failure = "The protected NVIDIA machine directory '" + full + "' is missing.";
                return false;
            }

            if (IsReparsePoint(full))
            {
                failure = "The protected NVIDIA machine directory '" + full + "' is a reparse point.";
                return false;
            }

            return SecurityIsProtected(new DirectoryInfo(full).GetAccessControl(), full, out failure);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            failure = "The protected NVIDIA machine directory could not be verified: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Gives an existing regular file the protected machine ACL. A reparse point is refused.
    /// </summary>
    public static void ProtectMachineFile(string path)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full) || IsReparsePoint(full))
        {
            throw new UnauthorizedAccessException(
                "The NVIDIA machine file '" + full + "' is missing or is a reparse point and cannot be protected.");
        }

        new FileInfo(full).SetAccessControl(CreateFileSecurity());
    }

    /// <summary>
    /// Read-only proof: a regular file (not a reparse point) whose ACL is protected, owned by
    /// Administrators or SYSTEM, and writable by no other identity.
    /// </summary>
    public static bool IsProtectedMachineFile(string path, out string failure)
    {
        try
        {
            var full = Path.GetFullPath(path);
            if (!File.Exists(full))
            {
                failure = "The protected NVIDIA machine file '" + full + "' is missing.";
                return false;
            }

            if (IsReparsePoint(full))
            {
                failure = "The protected NVIDIA machine file '" + full + "' is a reparse point.";
                return false;
            }

            return SecurityIsProtected(new FileInfo(full).GetAccessControl(), full, out failure);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            failure = "The protected NVIDIA machine file could not be verified: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Proves a tool store: every required file is present as a regular file; with
    /// requireExactFileSet nothing else (no extra file, no subdirectory) is present; with
    /// requireProtectedAcl the root and every file carry the protected machine ACL. Hashes are
    /// left to the callers, which check them on their own handles.
    /// </summary>
    public static bool IsProtectedToolStore(
        string root,
        IReadOnlyList<NvidiaProfileInspectorRequiredFile> requiredFiles,
        out string reason,
        bool requireExactFileSet,
        bool requireProtectedAcl)
    {
        ArgumentNullException.ThrowIfNull(requiredFiles);
        try
        {
            var full = Path.GetFullPath(root);
            if (!Directory.Exists(full) || IsReparsePoint(full))
            {
                reason = "The NVIDIA tool store '" + full + "' is missing or is a reparse point.";
                return false;
            }

            if (requireProtectedAcl && !TryVerifyProtectedMachineDirectory(full, out reason))
            {
                return false;
            }

            if (requiredFiles.Count == 0 ||
                requiredFiles.Select(static file => file.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != requiredFiles.Count)
            {
                reason = "The NVIDIA tool store required-file list is empty or repeats a name.";
                return false;
            }

            foreach (var requiredFile in requiredFiles)
            {
                var path = Path.Combine(full, requiredFile.Name);
                if (!File.Exists(path) || IsReparsePoint(path))
                {
                    reason = "The NVIDIA tool store is missing '" + requiredFile.Name + "'.";
                    return false;
                }

                if (requireProtectedAcl && !IsProtectedMachineFile(path, out reason))
                {
                    return false;
                }
            }

            if (requireExactFileSet)
            {
                var required = requiredFiles.Select(static file => file.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in Directory.EnumerateFileSystemEntries(full, "*", SearchOption.TopDirectoryOnly))
                {
                    if (Directory.Exists(entry) || !required.Contains(Path.GetFileName(entry)))
                    {
                        reason = "The NVIDIA tool store contains the unexpected entry '" + Path.GetFileName(entry) + "'.";
                        return false;
                    }
                }
            }

            reason = string.Empty;
            return true;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            reason = "The NVIDIA tool store could not be verified: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Protects the store root and its required files and then proves the store. With
    /// protectMutablePaths every other regular file in the store is protected too; with
    /// retainMutableStatePaths false such files are not kept as accepted state, so an exact file
    /// set then refuses them.
    /// </summary>
    public static bool TryEnsureProtectedToolStore(
        string root,
        IReadOnlyList<NvidiaProfileInspectorRequiredFile> requiredFiles,
        out string reason,
        bool protectMutablePaths,
        bool requireExactFileSet,
        bool retainMutableStatePaths)
    {
        ArgumentNullException.ThrowIfNull(requiredFiles);
        try
        {
            var full = Path.GetFullPath(root);
            if (!TryEnsureProtectedMachineDirectory(full, out reason))
            {
                return false;
            }

            var required = requiredFiles.Select(static file => file.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var requiredFile in requiredFiles)
            {
                var path = Path.Combine(full, requiredFile.Name);
                if (!File.Exists(path) || IsReparsePoint(path))
                {
                    reason = "The NVIDIA tool store is missing '" + requiredFile.Name + "'.";
                    return false;
                }

                ProtectMachineFile(path);
            }

            foreach (var entry in Directory.EnumerateFileSystemEntries(full, "*", SearchOption.TopDirectoryOnly))
            {
                if (required.Contains(Path.GetFileName(entry)))
                {
                    continue;
                }

                if (Directory.Exists(entry) || IsReparsePoint(entry))
                {
                    reason = "The NVIDIA tool store contains the unexpected entry '" + Path.GetFileName(entry) + "'.";
                    return false;
                }

                if (protectMutablePaths)
                {
                    ProtectMachineFile(entry);
                }

                if (!retainMutableStatePaths && requireExactFileSet)
                {
                    reason = "The NVIDIA tool store contains the unexpected mutable file '" + Path.GetFileName(entry) + "'.";
                    return false;
                }
            }

            return IsProtectedToolStore(full, requiredFiles, out reason, requireExactFileSet, requireProtectedAcl: true);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            reason = "The NVIDIA tool store could not be protected: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Deletes an existing store directory without following links: a reparse point inside is
    /// removed as a link, never entered. Returns true only once the path is gone.
    /// </summary>
    public static bool TryDiscardExistingToolStore(string root, out string reason)
    {
        try
        {
            var full = Path.GetFullPath(root);
            if (!Directory.Exists(full) && !File.Exists(full))
            {
                reason = string.Empty;
                return true;
            }

            if (!Directory.Exists(full))
            {
                reason = "The NVIDIA tool store path '" + full + "' is not a directory.";
                return false;
            }

            if (IsReparsePoint(full))
            {
                Directory.Delete(full, recursive: false);
            }
            else
            {
                DeleteTreeWithoutFollowingLinks(full);
            }

            if (Directory.Exists(full) || File.Exists(full))
            {
                reason = "The NVIDIA tool store '" + full + "' is still present after discard.";
                return false;
            }

            reason = string.Empty;
            return true;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            reason = "The NVIDIA tool store could not be discarded: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Opens the import file once, denying writers and deleters, proves its protection, length and
    /// SHA-256 on that same handle, and hands the open handle to the lease, so the bytes the
    /// Inspector imports are the bytes that were checked.
    /// </summary>
    public static VerifiedNvidiaProfileInspectorImportLease PrepareVerifiedImportLease(
        string importPath,
        string expectedSha256,
        long? expectedLength)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(importPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedSha256);
        var full = Path.GetFullPath(importPath);
        if (!IsProtectedMachineFile(full, out var failure))
        {
            throw new UnauthorizedAccessException(failure);
        }

        var stream = new FileStream(full, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.Read,
            Options = FileOptions.SequentialScan,
        });
        try
        {
            var length = stream.Length;
            if (length <= 0 || (expectedLength.HasValue && length != expectedLength.Value))
            {
                throw new InvalidDataException("The NVIDIA import file length does not match its exact authority.");
            }

            var actual = Convert.ToHexString(SHA256.HashData(stream));
            if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new CryptographicException("The NVIDIA import file failed SHA-256 verification.");
            }

            stream.Position = 0;
            return new VerifiedNvidiaProfileInspectorImportLease(full, actual, length, stream);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens every required file of the store, denying writers and deleters, and checks its
    /// SHA-256 on that handle. With enforceCanonicalContract the store must also be exact and
    /// protected; with enforceCanonicalProductContract it must be the canonical versioned tool
    /// store with trusted provenance. The handles stay open inside the returned launch.
    /// </summary>
    public static VerifiedNvidiaProfileInspectorLaunch PrepareVerifiedLaunch(
        string directory,
        IReadOnlyList<NvidiaProfileInspectorRequiredFile> requiredFiles,
        bool enforceCanonicalContract,
        bool enforceCanonicalProductContract,
        string expectedExecutableFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(requiredFiles);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedExecutableFileName);
        var root = Path.GetFullPath(directory);
        if (!requiredFiles.Any(file => file.Name.Equals(expectedExecutableFileName, StringComparison.OrdinalIgnoreCase)) ||
            !expectedExecutableFileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("The NVIDIA Profile Inspector executable is not part of its verified file set.");
        }

        if (enforceCanonicalProductContract)
        {
            var canonicalRoot = Path.Combine(GetMachineTrustRoot(), "Gpu", "Tools", "NvidiaProfileInspector", NvidiaProfileInspectorDistributionTrust.Version);
            if (!root.TrimEnd(Path.DirectorySeparatorChar).Equals(
                    Path.GetFullPath(canonicalRoot).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase) ||
                !WindowsNvidiaProfileProtectedStorage.IsCanonicalToolStoreProvenanceTrusted(root))
            {
                throw new UnauthorizedAccessException("The NVIDIA Profile Inspector is not the canonical provisioned tool store.");
            }
        }

        if (enforceCanonicalContract &&
            !IsProtectedToolStore(root, requiredFiles, out var reason, requireExactFileSet: true, requireProtectedAcl: true))
        {
            throw new UnauthorizedAccessException(reason);
        }

        var handles = new List<FileStream>(requiredFiles.Count);
        try
        {
            foreach (var requiredFile in requiredFiles)
            {
                var path = Path.Combine(root, requiredFile.Name);
                var stream = new FileStream(path, new FileStreamOptions
                {
                    Mode = FileMode.Open,
                    Access = FileAccess.Read,
                    Share = FileShare.Read,
                    Options = FileOptions.SequentialScan,
                });
                handles.Add(stream);
                if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(requiredFile.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new CryptographicException("The NVIDIA Profile Inspector file '" + requiredFile.Name + "' failed SHA-256 verification.");
                }
            }

            return new VerifiedNvidiaProfileInspectorLaunch(Path.Combine(root, expectedExecutableFileName), handles);
        }
        catch
        {
            foreach (var handle in handles)
            {
                handle.Dispose();
            }

            throw;
        }
    }

    /// <summary>
    /// Walks relativePath below root one component at a time and never follows a reparse point:
    /// meeting one fails the probe. A missing component gives exists = false; the final component
    /// must be a regular file on a fixed volume.
    /// </summary>
    public static bool TryFindFixedFileWithoutFollowingReparsePoints(
        string root,
        string relativePath,
        out bool exists,
        out string error)
    {
        exists = false;
        try
        {
            var current = Path.GetFullPath(root);
            var volume = Path.GetPathRoot(current);
            if (string.IsNullOrWhiteSpace(volume) || new DriveInfo(volume).DriveType != DriveType.Fixed)
            {
                error = "The probe root is not on a fixed local volume.";
                return false;
            }

            if (Path.IsPathRooted(relativePath))
            {
                error = "The probe path must be relative to its root.";
                return false;
            }

            if (!Directory.Exists(current))
            {
                error = string.Empty;
                return true;
            }

            if (IsReparsePoint(current))
            {
                error = "The probe root '" + current + "' is a reparse point.";
                return false;
            }

            var parts = relativePath.Split(
                [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                StringSplitOptions.RemoveEmptyEntries);
            for (var index = 0; index < parts.Length; index++)
            {
                if (parts[index] is "." or "..")
                {
                    error = "The probe path must not leave its root.";
                    return false;
                }

                current = Path.Combine(current, parts[index]);
                var last = index == parts.Length - 1;
                if (!File.Exists(current) && !Directory.Exists(current))
                {
                    error = string.Empty;
                    return true;
                }

                if (IsReparsePoint(current))
                {
                    error = "The probe path component '" + current + "' is a reparse point.";
                    return false;
                }

                if (last)
                {
                    if (!File.Exists(current))
                    {
                        error = "The probe target '" + current + "' is not a regular file.";
                        return false;
                    }

                    exists = true;
                    error = string.Empty;
                    return true;
                }

                if (!Directory.Exists(current))
                {
                    error = string.Empty;
                    return true;
                }
            }

            error = "The probe path is empty.";
            return false;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            exists = false;
            error = exception.Message;
            return false;
        }
    }

    private static void DeleteTreeWithoutFollowingLinks(string directory)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.TopDirectoryOnly))
        {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.Directory) != 0)
            {
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    Directory.Delete(entry, recursive: false);
                }
                else
                {
                    DeleteTreeWithoutFollowingLinks(entry);
                }
            }
            else
            {
                if ((attributes & FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(entry, attributes & ~FileAttributes.ReadOnly);
                }

                File.Delete(entry);
            }
        }

        Directory.Delete(directory, recursive: false);
    }

    private static DirectorySecurity CreateDirectorySecurity()
    {
        var security = new DirectorySecurity();
        security.SetOwner(AdministratorsSid);
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        security.AddAccessRule(new FileSystemAccessRule(SystemSid, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(AdministratorsSid, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(UsersSid, FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    private static FileSecurity CreateFileSecurity()
    {
        var security = new FileSecurity();
        security.SetOwner(AdministratorsSid);
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(SystemSid, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(AdministratorsSid, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(UsersSid, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
        return security;
    }

    private static bool SecurityIsProtected(FileSystemSecurity security, string path, out string failure)
    {
        if (!security.AreAccessRulesProtected)
        {
            failure = "The ACL of '" + path + "' inherits from its parent.";
            return false;
        }

        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner ||
            !(owner.Equals(AdministratorsSid) || owner.Equals(SystemSid) || owner.Equals(TrustedInstallerSid)))
        {
            failure = "'" + path + "' is not owned by Administrators or SYSTEM.";
            return false;
        }

        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow ||
                rule.IdentityReference is not SecurityIdentifier sid ||
                sid.Equals(SystemSid) || sid.Equals(AdministratorsSid) || sid.Equals(TrustedInstallerSid))
            {
                continue;
            }

            if ((rule.FileSystemRights & MutatingRights) != 0)
            {
                failure = "'" + path + "' grants write access to " + sid.Value + ".";
                return false;
            }
        }

        failure = string.Empty;
        return true;
    }

    private static bool IsReparsePoint(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static bool IsExpectedFailure(Exception exception) =>
        exception is IOException or
            UnauthorizedAccessException or
            ArgumentException or
            NotSupportedException or
            InvalidOperationException or
            System.Security.SecurityException or
            IdentityNotMappedException or
            PrivilegeNotHeldException;
}
