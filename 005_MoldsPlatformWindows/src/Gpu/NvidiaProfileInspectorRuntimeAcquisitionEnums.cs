/*
 * Declares the failpoints and statuses for acquiring the Profile Inspector runtime, from reading
 * the archive and license through materialization, promotion to a canonical store, provenance and
 * final verification.
 */
namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// None is the first member and so the default value.
/// </summary>
internal enum NvidiaProfileInspectorRuntimeAcquisitionFailpoint
{
    None,
    AfterArchiveRead,
    AfterLicenseRead,
    BeforeMaterialization,
    AfterMaterialization,
    BeforeCanonicalMove,
    AfterCanonicalMove,
    BeforeProvenance,
    AfterProvenance,
    BeforeFinalVerification
}

/// <summary>
/// The statuses follow the same stages as the failpoints, and add existing-store handling, cleanup
/// residue and an injected failpoint.
/// </summary>
internal enum NvidiaProfileInspectorRuntimeAcquisitionStatus
{
    ExistingCanonicalStoreReady,
    Acquired,
    ExistingStoreCannotBeQuarantined,
    ExistingProvenanceCannotBeCleared,
    ArchiveDownloadFailed,
    ArchiveLengthMismatch,
    LicenseDownloadFailed,
    LicenseLengthMismatch,
    DistributionVerificationFailed,
    StagingMaterializationFailed,
    StagingReceiptMismatch,
    CanonicalDestinationCollision,
    CanonicalPromotionFailed,
    CanonicalVerificationFailed,
    ProvenanceWriteFailed,
    FinalVerificationFailed,
    CleanupFailedProtectedResidue,
    TestFailpointInjected
}
