/*
 * Holds the immutable outcome of staging the runtime bundle into a protected directory, created
 * only through Materialized or Failed. Materialized records the staging root and a fingerprint,
 * stores each file's name, byte length and SHA-256 hash as parallel read-only lists, and marks the
 * store verified. Failed carries no root, no files and an empty fingerprint, plus a message chosen
 * from the status. Every authority and readiness flag is fixed at false, so even a successful
 * result grants no execution or mutation rights.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Molds.Platform.Windows.Gpu;

internal sealed class NvidiaProfileInspectorProtectedMaterializationResult
{
    /// <summary>
    /// All three lists are projected from the same file sequence in the same order, so index i in
    /// each one describes the same file.
    /// </summary>
    private readonly ReadOnlyCollection<string> _fileNames;
    private readonly ReadOnlyCollection<long> _byteLengths;
    private readonly ReadOnlyCollection<string> _sha256Hashes;

    private NvidiaProfileInspectorProtectedMaterializationResult(
        NvidiaProfileInspectorMaterializationStatus status,
        NvidiaProfileInspectorCleanupDisposition cleanupDisposition,
        string? stagingRoot,
        IReadOnlyList<NvidiaProfileInspectorRuntimeFileDefinition> files,
        string distributionFingerprint,
        bool exactProtectedStoreVerified,
        string detail)
    {
        Status = status;
        CleanupDisposition = cleanupDisposition;
        StagingRoot = stagingRoot;
        // ToArray copies the projected values, so later changes to the caller's list do not alter
        // this result.
        _fileNames = Array.AsReadOnly(files.Select(file => file.FileName).ToArray());
        _byteLengths = Array.AsReadOnly(files.Select(file => file.ByteLength).ToArray());
        _sha256Hashes = Array.AsReadOnly(files.Select(file => file.Sha256).ToArray());
        DistributionFingerprint = distributionFingerprint;
        ExactProtectedStoreVerified = exactProtectedStoreVerified;
        Detail = detail;
    }

    public NvidiaProfileInspectorMaterializationStatus Status { get; }
    /// <summary>
    /// Only the Materialized status counts as success; every other status is a failure, whatever
    /// its cleanup disposition.
    /// </summary>
    public bool Succeeded => Status == NvidiaProfileInspectorMaterializationStatus.Materialized;
    public NvidiaProfileInspectorCleanupDisposition CleanupDisposition { get; }
    public string? StagingRoot { get; }
    /// <summary>
    /// Always 0 for a Failed result, because it passes an empty file array.
    /// </summary>
    public int RuntimeFileCount => _fileNames.Count;
    public IReadOnlyList<string> FileNames => _fileNames;
    public IReadOnlyList<long> ByteLengths => _byteLengths;
    public IReadOnlyList<string> Sha256Hashes => _sha256Hashes;
    public string DistributionFingerprint { get; }
    public bool ExactProtectedStoreVerified { get; }
    /// <summary>
    /// These flags return false regardless of status, so no result of this type grants promotion,
    /// integration or apply permission.
    /// </summary>
    public bool CanonicalStorePromoted => false;
    public bool CanonicalProvenanceMarked => false;
    public bool ServiceIntegrated => false;
    public bool LegacyApplyEnabledByThisStage => false;
    public bool HasExecutionAuthority => false;
    public bool HasMutationAuthority => false;
    public bool ProductionReady => false;
    public bool CustomerApplyAuthorized => false;
    public string Detail { get; }

    internal static NvidiaProfileInspectorProtectedMaterializationResult Materialized(
        string stagingRoot,
        IReadOnlyList<NvidiaProfileInspectorRuntimeFileDefinition> files,
        string distributionFingerprint)
    {
        // Success always pairs NotRequired cleanup with a verified protected store and a fixed
        // message.
        return new NvidiaProfileInspectorProtectedMaterializationResult(
            NvidiaProfileInspectorMaterializationStatus.Materialized,
            NvidiaProfileInspectorCleanupDisposition.NotRequired,
            stagingRoot,
            files,
            distributionFingerprint,
            exactProtectedStoreVerified: true,
            "The verified NVIDIA Profile Inspector runtime bundle was materialized in an exact protected staging store.");
    }

    /// <summary>
    /// Cleanup defaults to NotRequired unless the caller passes another disposition. For example,
    /// Failed(FileWriteFailed) gives a null StagingRoot, RuntimeFileCount 0, an empty fingerprint
    /// and the file-write message.
    /// </summary>
    internal static NvidiaProfileInspectorProtectedMaterializationResult Failed(
        NvidiaProfileInspectorMaterializationStatus status,
        NvidiaProfileInspectorCleanupDisposition cleanupDisposition = NvidiaProfileInspectorCleanupDisposition.NotRequired)
    {
        return new NvidiaProfileInspectorProtectedMaterializationResult(
            status,
            cleanupDisposition,
            stagingRoot: null,
            files: Array.Empty<NvidiaProfileInspectorRuntimeFileDefinition>(),
            distributionFingerprint: string.Empty,
            exactProtectedStoreVerified: false,
            GetFailureDetail(status));
    }

    /// <summary>
    /// Maps each listed failure status to a fixed message; any unlisted status, including
    /// Materialized if passed here, falls through to the generic message.
    /// </summary>
    private static string GetFailureDetail(NvidiaProfileInspectorMaterializationStatus status)
    {
        return status switch
        {
            NvidiaProfileInspectorMaterializationStatus.InvalidDistributionResult =>
                "The NVIDIA Profile Inspector distribution result is not a complete verified runtime bundle.",
            NvidiaProfileInspectorMaterializationStatus.ProductionManifestMismatch =>
                "The NVIDIA Profile Inspector runtime bundle is not bound to the pinned production manifest.",
            NvidiaProfileInspectorMaterializationStatus.UnsafeDestination =>
                "The NVIDIA Profile Inspector staging destination is outside the protected staging policy.",
            NvidiaProfileInspectorMaterializationStatus.DestinationAlreadyExists =>
                "The NVIDIA Profile Inspector staging destination already exists.",
            NvidiaProfileInspectorMaterializationStatus.DirectoryProtectionFailed =>
                "The NVIDIA Profile Inspector staging directory could not be created and protected.",
            NvidiaProfileInspectorMaterializationStatus.FileWriteFailed =>
                "An NVIDIA Profile Inspector staging file could not be written durably.",
            NvidiaProfileInspectorMaterializationStatus.FileProtectionFailed =>
                "An NVIDIA Profile Inspector staging file could not be protected.",
            NvidiaProfileInspectorMaterializationStatus.FileVerificationFailed =>
                "An NVIDIA Profile Inspector staging file failed exact verification.",
            NvidiaProfileInspectorMaterializationStatus.ExactStoreVerificationFailed =>
                "The NVIDIA Profile Inspector staging directory failed exact protected-store verification.",
            NvidiaProfileInspectorMaterializationStatus.CleanupFailedProtectedResidue =>
                "A failed NVIDIA Profile Inspector staging operation left protected residue for review.",
            _ => "The NVIDIA Profile Inspector protected staging operation failed.",
        };
    }
}
