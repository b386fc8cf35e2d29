/*
 * Records how a runtime acquisition ended: a status, six step flags, the path of the inspector,
 * and a fixed message for each status. Three factories set the flags. Existing covers a store
 * already in place, Acquired covers a full acquisition, and Failed covers any other outcome with
 * step flags the caller chooses. The path survives only when final verification passed. Succeeded
 * needs one of the two success statuses, that flag and a non-null path together. Several
 * capability flags are fixed at false whatever the status.
 */
namespace Molds.Platform.Windows.Gpu;

internal sealed class NvidiaProfileInspectorRuntimeAcquisitionResult
{
    private NvidiaProfileInspectorRuntimeAcquisitionResult(
        NvidiaProfileInspectorRuntimeAcquisitionStatus status,
        bool usedExistingCanonicalStore,
        bool distributionVerified,
        bool protectedStagingMaterialized,
        bool canonicalStorePromoted,
        bool canonicalProvenanceMarked,
        bool finalCanonicalVerificationPassed,
        string inspectorPath)
    {
        Status = status;
        UsedExistingCanonicalStore = usedExistingCanonicalStore;
        DistributionVerified = distributionVerified;
        ProtectedStagingMaterialized = protectedStagingMaterialized;
        CanonicalStorePromoted = canonicalStorePromoted;
        CanonicalProvenanceMarked = canonicalProvenanceMarked;
        FinalCanonicalVerificationPassed = finalCanonicalVerificationPassed;
        // This ties the path to final verification. Failed always passes false here, so a failed
        // result never exposes a path.
        InspectorPath = finalCanonicalVerificationPassed ? inspectorPath : null;
    }

    public NvidiaProfileInspectorRuntimeAcquisitionStatus Status { get; }
    /// <summary>
    /// This reads as (Status is ExistingCanonicalStoreReady or Acquired) &amp;&amp; the two checks,
    /// since 'is' binds tighter than '&amp;&amp;'. Example: Acquired(null) gives status Acquired
    /// and a passed final check, yet Succeeded is false because the path is null.
    /// </summary>
    public bool Succeeded => Status is
        NvidiaProfileInspectorRuntimeAcquisitionStatus.ExistingCanonicalStoreReady
        or NvidiaProfileInspectorRuntimeAcquisitionStatus.Acquired
        && FinalCanonicalVerificationPassed
        && InspectorPath is not null;
    public bool UsedExistingCanonicalStore { get; }
    public bool DistributionVerified { get; }
    public bool ProtectedStagingMaterialized { get; }
    public bool CanonicalStorePromoted { get; }
    public bool CanonicalProvenanceMarked { get; }
    public bool FinalCanonicalVerificationPassed { get; }
    public string InspectorPath { get; }
    /// <summary>
    /// These six properties return false for every instance; nothing passed to the constructor or
    /// the factories changes them.
    /// </summary>
    public bool LegacyApplyEnabled => false;
    public bool SmartApplyEnabled => false;
    public bool CustomerApplyAuthorized => false;
    public bool ProductionReady => false;
    public bool NpiProcessLaunched => false;
    public bool DrsOperationExecuted => false;
    /// <summary>
    /// Each listed status maps to a fixed sentence. Any status value without its own arm falls
    /// through to the generic fail-closed message.
    /// </summary>
    public string Detail => Status switch
    {
        NvidiaProfileInspectorRuntimeAcquisitionStatus.ExistingCanonicalStoreReady =>
            "The exact protected canonical NVIDIA Profile Inspector store was already available.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.Acquired =>
            "The pinned NVIDIA Profile Inspector runtime was verified and promoted to the protected canonical store.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.ExistingStoreCannotBeQuarantined =>
            "The existing canonical store could not be safely quarantined.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.ExistingProvenanceCannotBeCleared =>
            "The existing canonical provenance marker could not be safely cleared.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.ArchiveDownloadFailed =>
            "The pinned NVIDIA Profile Inspector archive could not be read.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.ArchiveLengthMismatch =>
            "The pinned NVIDIA Profile Inspector archive length was not exact.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.LicenseDownloadFailed =>
            "The pinned NVIDIA Profile Inspector source license could not be read.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.LicenseLengthMismatch =>
            "The pinned NVIDIA Profile Inspector source license length was not exact.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.DistributionVerificationFailed =>
            "The pinned NVIDIA Profile Inspector distribution failed verification.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.StagingMaterializationFailed =>
            "The verified runtime bundle could not be materialized in protected staging.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.StagingReceiptMismatch =>
            "The protected staging receipt did not match the verified runtime bundle.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.CanonicalDestinationCollision =>
            "The canonical destination was no longer empty.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.CanonicalPromotionFailed =>
            "The protected staging store could not be promoted atomically.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.CanonicalVerificationFailed =>
            "The promoted canonical store failed exact verification.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.ProvenanceWriteFailed =>
            "Canonical provenance could not be written and verified.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.FinalVerificationFailed =>
            "The final canonical verification failed.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.CleanupFailedProtectedResidue =>
            "Protected runtime acquisition residue requires review.",
        NvidiaProfileInspectorRuntimeAcquisitionStatus.TestFailpointInjected =>
            "The test-only runtime acquisition failpoint was reached.",
        _ => "The NVIDIA Profile Inspector runtime acquisition failed closed."
    };

    /// <summary>
    /// Existing sets UsedExistingCanonicalStore, provenance and final verification to true. It
    /// leaves distribution verification, staging and promotion false. A null path here still gives
    /// status ExistingCanonicalStoreReady, but Succeeded rejects it.
    /// </summary>
    internal static NvidiaProfileInspectorRuntimeAcquisitionResult Existing(string inspectorPath)
        => new(
            NvidiaProfileInspectorRuntimeAcquisitionStatus.ExistingCanonicalStoreReady,
            usedExistingCanonicalStore: true,
            distributionVerified: false,
            protectedStagingMaterialized: false,
            canonicalStorePromoted: false,
            canonicalProvenanceMarked: true,
            finalCanonicalVerificationPassed: true,
            inspectorPath);

    /// <summary>
    /// Acquired sets every step flag to true and UsedExistingCanonicalStore to false. As with
    /// Existing, Succeeded still depends on the path being non-null.
    /// </summary>
    internal static NvidiaProfileInspectorRuntimeAcquisitionResult Acquired(string inspectorPath)
        => new(
            NvidiaProfileInspectorRuntimeAcquisitionStatus.Acquired,
            usedExistingCanonicalStore: false,
            distributionVerified: true,
            protectedStagingMaterialized: true,
            canonicalStorePromoted: true,
            canonicalProvenanceMarked: true,
            finalCanonicalVerificationPassed: true,
            inspectorPath);

    /// <summary>
    /// The step flags default to false, so a caller names only the steps it reports as done, e.g.
    /// Failed(CanonicalVerificationFailed, distributionVerified: true,
    /// protectedStagingMaterialized: true, canonicalStorePromoted: true). Final verification and
    /// UsedExistingCanonicalStore are always false and the path is always null, so Succeeded is
    /// false for any status passed in.
    /// </summary>
    internal static NvidiaProfileInspectorRuntimeAcquisitionResult Failed(
        NvidiaProfileInspectorRuntimeAcquisitionStatus status,
        bool distributionVerified = false,
        bool protectedStagingMaterialized = false,
        bool canonicalStorePromoted = false,
        bool canonicalProvenanceMarked = false)
        => new(
            status,
            usedExistingCanonicalStore: false,
            distributionVerified,
            protectedStagingMaterialized,
            canonicalStorePromoted,
            canonicalProvenanceMarked,
            finalCanonicalVerificationPassed: false,
            inspectorPath: null);
}
