using System.Security.Cryptography;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Writes a verified NVIDIA Profile Inspector runtime bundle into a fresh protected staging
/// directory: create-only directory and files, each file written through to disk, protected and
/// read back against the manifest, then the whole store proven exact. Any failure after the
/// staging directory exists removes it again, or reports protected residue.
/// </summary>
internal static class NvidiaProfileInspectorProtectedBundleMaterializer
{
    internal enum TestOnlyMaterializationFailpoint
    {
        None,
    }

    /// <summary>
    /// Production entry: the bundle must match the pinned production manifest and the staging root
    /// must lie strictly below the versioned production staging folder.
    /// </summary>
    internal static NvidiaProfileInspectorProtectedMaterializationResult MaterializePinnedBundle(
        NvidiaProfileInspectorDistributionResult distribution,
        string stagingRoot)
    {
        var stagingParent = Path.Combine(
            WindowsNvidiaProfileInspectorTrust.GetMachineTrustRoot(),
            "Gpu",
            "Staging",
            "NvidiaProfileInspector",
            NvidiaProfileInspectorDistributionTrust.Version);
        return Materialize(distribution, NvidiaProfileInspectorDistributionTrust.Manifest, stagingRoot, stagingParent);
    }

    /// <summary>
    /// Test entry with a synthetic manifest; staging must lie below the machine test root.
    /// </summary>
    internal static NvidiaProfileInspectorProtectedMaterializationResult MaterializeVerifiedBundleForTests(
        NvidiaProfileInspectorDistributionResult distribution,
        NvidiaProfileInspectorDistributionManifest manifest,
        string stagingRoot,
        TestOnlyMaterializationFailpoint failpoint)
    {
        // An undefined value cast into the enum is rejected before any filesystem work.
        if (!Enum.IsDefined(failpoint))
        {
            return NvidiaProfileInspectorProtectedMaterializationResult.Failed(
                NvidiaProfileInspectorMaterializationStatus.UnsafeDestination);
        }

        var testParent = Path.Combine(WindowsNvidiaProfileInspectorTrust.GetMachineTrustRoot(), "Gpu", "Tests");
        return Materialize(distribution, manifest, stagingRoot, testParent);
    }

    private static NvidiaProfileInspectorProtectedMaterializationResult Materialize(
        NvidiaProfileInspectorDistributionResult distribution,
        NvidiaProfileInspectorDistributionManifest manifest,
        string stagingRoot,
        string allowedParent)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Only a successful, complete bundle without debug symbols is accepted.
        if (distribution is not { Succeeded: true, Bundle: { IsComplete: true, DebugSymbolsIncluded: false } bundle })
        {
            return NvidiaProfileInspectorProtectedMaterializationResult.Failed(
                NvidiaProfileInspectorMaterializationStatus.InvalidDistributionResult);
        }

        // The bundle must be exactly the manifest's runtime file list, in manifest order.
        if (bundle.Files.Count != manifest.RuntimeFiles.Count ||
            !bundle.Files.Zip(manifest.RuntimeFiles).All(static pair =>
                pair.First.FileName.Equals(pair.Second.FileName, StringComparison.Ordinal) &&
                pair.First.ByteLength == pair.Second.ByteLength &&
                pair.First.Sha256.Equals(pair.Second.Sha256, StringComparison.Ordinal)) ||
            !NvidiaProfileInspectorDistributionTrust.ComputeCanonicalContentFingerprint(manifest)
                .Equals(manifest.CanonicalContentFingerprintSha256, StringComparison.Ordinal))
        {
            // Also reached when the manifest's stored fingerprint differs from the recomputed one.
            return NvidiaProfileInspectorProtectedMaterializationResult.Failed(
                NvidiaProfileInspectorMaterializationStatus.ProductionManifestMismatch);
        }

        string root;
        string parent;
        try
        {
            // Trailing separators are trimmed so the prefix test and GetDirectoryName see one
            // canonical form; otherwise "x\" would report "x" as its own parent.
            root = Path.GetFullPath(stagingRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var allowed = Path.GetFullPath(allowedParent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            parent = Path.GetDirectoryName(root) ?? string.Empty;
            // Checked on the raw input because GetFullPath would silently resolve a relative path
            // against the current directory. Appending the separator keeps a sibling such as
            // "Staging2" from passing the prefix test and rejects the allowed folder itself. Case
            // is ignored as it is for Windows paths.
            if (!Path.IsPathFullyQualified(stagingRoot) ||
                !root.StartsWith(allowed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                parent.Length == 0)
            {
                return NvidiaProfileInspectorProtectedMaterializationResult.Failed(
                    NvidiaProfileInspectorMaterializationStatus.UnsafeDestination);
            }

            // A directory that already exists is rejected because CreateDirectory would otherwise
            // succeed silently and reuse foreign content.
            if (Directory.Exists(root) || File.Exists(root))
            {
                return NvidiaProfileInspectorProtectedMaterializationResult.Failed(
                    NvidiaProfileInspectorMaterializationStatus.DestinationAlreadyExists);
            }
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return NvidiaProfileInspectorProtectedMaterializationResult.Failed(
                NvidiaProfileInspectorMaterializationStatus.UnsafeDestination);
        }

        var created = false;
        // Status is advanced before each step, so the catch below reports the step that threw. The
        // initial value covers protecting the parent.
        var status = NvidiaProfileInspectorMaterializationStatus.DirectoryProtectionFailed;
        try
        {
            if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(parent, out _))
            {
                return NvidiaProfileInspectorProtectedMaterializationResult.Failed(status);
            }

            Directory.CreateDirectory(root);
            // Set only after creation succeeds, so a failure to create never deletes a directory
            // this call did not make.
            created = true;
            if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(root, out _))
            {
                return FailedAfterCreation(root, status);
            }

            foreach (var file in bundle.Files)
            {
                var path = Path.Combine(root, file.FileName);
                status = NvidiaProfileInspectorMaterializationStatus.FileWriteFailed;
                // CreateNew throws if the file exists, so a bundle listing the same FileName twice
                // fails here as FileWriteFailed and the directory is discarded.
                using (var stream = new FileStream(path, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    Options = FileOptions.WriteThrough,
                }))
                {
                    stream.Write(file.GetBytes());
                    stream.Flush(flushToDisk: true);
                }

                status = NvidiaProfileInspectorMaterializationStatus.FileProtectionFailed;
                // Protection is confirmed by a separate check rather than assumed from the call.
                WindowsNvidiaProfileInspectorTrust.ProtectMachineFile(path);
                if (!WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(path, out _))
                {
                    return FailedAfterCreation(root, status);
                }

                status = NvidiaProfileInspectorMaterializationStatus.FileVerificationFailed;
                // The file is read back after protection, so the hash covers the bytes on disk
                // under their final ACL.
                using var readBack = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Convert.ToHexString yields uppercase hex, and the comparison is ordinal, so
                // manifest hashes must be uppercase.
                if (readBack.Length != file.ByteLength ||
                    !Convert.ToHexString(SHA256.HashData(readBack)).Equals(file.Sha256, StringComparison.Ordinal))
                {
                    return FailedAfterCreation(root, status);
                }
            }

            status = NvidiaProfileInspectorMaterializationStatus.ExactStoreVerificationFailed;
            var requiredFiles = manifest.RuntimeFiles
                .Select(static file => new NvidiaProfileInspectorRequiredFile(file.FileName, file.Sha256))
                .ToArray();
            // The exact file set is checked against the manifest, so any extra file in the store
            // fails verification.
            if (!WindowsNvidiaProfileInspectorTrust.IsProtectedToolStore(
                    root,
                    requiredFiles,
                    out _,
                    requireExactFileSet: true,
                    requireProtectedAcl: true))
            {
                return FailedAfterCreation(root, status);
            }

            return NvidiaProfileInspectorProtectedMaterializationResult.Materialized(
                root,
                manifest.RuntimeFiles,
                manifest.CanonicalContentFingerprintSha256);
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return created
                ? FailedAfterCreation(root, status)
                : NvidiaProfileInspectorProtectedMaterializationResult.Failed(status);
        }
    }

    /// <summary>
    /// A successful discard keeps the step's status. A failed discard replaces it with
    /// CleanupFailedProtectedResidue.
    /// </summary>
    private static NvidiaProfileInspectorProtectedMaterializationResult FailedAfterCreation(
        string root,
        NvidiaProfileInspectorMaterializationStatus status)
    {
        return WindowsNvidiaProfileInspectorTrust.TryDiscardExistingToolStore(root, out _)
            ? NvidiaProfileInspectorProtectedMaterializationResult.Failed(
                status,
                NvidiaProfileInspectorCleanupDisposition.Removed)
            : NvidiaProfileInspectorProtectedMaterializationResult.Failed(
                NvidiaProfileInspectorMaterializationStatus.CleanupFailedProtectedResidue,
                NvidiaProfileInspectorCleanupDisposition.ProtectedResidue);
    }

    /// <summary>
    /// Exceptions outside this list are not caught by Materialize and propagate to the caller.
    /// </summary>
    private static bool IsExpectedFailure(Exception exception) =>
        exception is IOException or
            UnauthorizedAccessException or
            ArgumentException or
            NotSupportedException or
            InvalidOperationException or
            CryptographicException or
            System.Security.SecurityException;
}
