/*
 * Holds the outcome of preparing a shared-base NIP file for an NVIDIA smart transaction, plus two
 * flat records of test observations. The result class has a private constructor, so instances come
 * only from the Prepared and Failure factories. Prepared copies the plan's identity fields from a
 * compiled plan and its size, hash and profile name from a serialization result. Failure leaves
 * every identity field empty and carries only a status and detail text. Whichever factory builds
 * an instance, the authority and readiness properties are fixed at false.
 */
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Bundles one preparation result with its optional state document, three profile snapshots, the
/// observed file names and one pass flag for each check.
/// </summary>
internal sealed record NvidiaSmartPreImportTestObservation(
    NvidiaSmartPreImportPreparationResult Result,
    WindowsNvidiaProfileService.ProfileStateDocument? State,
    NvidiaProfileStateSnapshot Original,
    NvidiaProfileStateSnapshot Desired,
    NvidiaProfileStateSnapshot Expected,
    IReadOnlyList<string> CurrentFileNames,
    bool StateWrittenLast,
    bool ExactProtectedFilesObserved,
    bool SnapshotParsersPassed,
    bool PlanVerified,
    bool LiveExportParsed,
    bool AdversarialEvidencePreserved,
    bool ReparseTargetPreserved,
    bool TestRootsCleaned);

/// <summary>
/// Flags showing whether an operation lease refused foreign use and disposal, refused a same-thread
/// dispose while active, stayed bound, and could be released and acquired again.
/// </summary>
internal sealed record NvidiaSmartOperationAuthorityTestObservation(
    bool ForeignUseRejected,
    bool ForeignDisposeRejected,
    bool SameThreadDisposeWhileActiveRejected,
    bool LeaseRemainedBound,
    bool ReleasedAndReacquired);

internal sealed class NvidiaSmartTransactionNipPreparationResult
{
    /// <summary>
    /// Private so that the two factories below are the only way to set these fields together.
    /// </summary>
    private NvidiaSmartTransactionNipPreparationResult(
        NvidiaSmartTransactionNipPreparationStatus status,
        NvidiaProfilePlanId? planId,
        string? canonicalPlanId,
        NvidiaProfileRequestedTier? requestedTier,
        NvidiaProfileDeviceClass? deviceClass,
        string? definitionId,
        string? contentFingerprintSha256,
        int nipByteLength,
        string? nipSha256,
        int settingCount,
        string? profileName,
        string? preparedNipPath,
        bool exactProtectedPlanStoreVerified,
        bool sharedContent,
        string detail)
    {
        Status = status;
        PlanId = planId;
        CanonicalPlanId = canonicalPlanId;
        RequestedTier = requestedTier;
        DeviceClass = deviceClass;
        DefinitionId = definitionId;
        ContentFingerprintSha256 = contentFingerprintSha256;
        NipByteLength = nipByteLength;
        NipSha256 = nipSha256;
        SettingCount = settingCount;
        ProfileName = profileName;
        PreparedNipPath = preparedNipPath;
        ExactProtectedPlanStoreVerified = exactProtectedPlanStoreVerified;
        SharedContent = sharedContent;
        Detail = detail;
    }

    public NvidiaSmartTransactionNipPreparationStatus Status { get; }

    /// <summary>
    /// Success needs all three conditions. Prepared sets the verified flag to true, so its results
    /// succeed whenever the path is non-null. Failure sets that flag to false, so its results never
    /// succeed, even if they are given the Prepared status.
    /// </summary>
    public bool Succeeded => Status == NvidiaSmartTransactionNipPreparationStatus.Prepared &&
        PreparedNipPath is not null &&
        ExactProtectedPlanStoreVerified;

    public NvidiaProfilePlanId? PlanId { get; }

    public string? CanonicalPlanId { get; }

    public NvidiaProfileRequestedTier? RequestedTier { get; }

    public NvidiaProfileDeviceClass? DeviceClass { get; }

    public string? DefinitionId { get; }

    public string? ContentFingerprintSha256 { get; }

    public int NipByteLength { get; }

    public string? NipSha256 { get; }

    public int SettingCount { get; }

    public string? ProfileName { get; }

    /// <summary>
    /// A fixed name that does not depend on PreparedNipPath or on the plan.
    /// </summary>
    public string PlanFileName => "molds-smart-shared-base.nip";

    public string? PreparedNipPath { get; }

    public bool ExactProtectedPlanStoreVerified { get; }

    public bool SharedContent { get; }

    /// <summary>
    /// This flag and the nine that follow are constant false for every instance, whichever factory
    /// built it.
    /// </summary>
    public bool MaximumCustomerTierReady => false;

    public bool NpiImportAuthorized => false;

    public bool DrsMutationAuthorized => false;

    public bool OwnershipCreated => false;

    public bool BaselineCaptured => false;

    public bool ExpectedFullPostStateCreated => false;

    public bool HasExecutionAuthority => false;

    public bool HasMutationAuthority => false;

    public bool ProductionReady => false;

    public bool CustomerApplyAuthorized => false;

    public string Detail { get; }

    /// <summary>
    /// Plan identity and setting count come from compiledPlan, while byte length, hash and profile
    /// name come from serialized. The protected-store and shared-content flags are set to true, and
    /// the detail is empty.
    /// </summary>
    internal static NvidiaSmartTransactionNipPreparationResult Prepared(
        NvidiaProfileCompiledPlan compiledPlan,
        NvidiaNipProfileSerializationResult serialized,
        string preparedNipPath)
    {
        return new NvidiaSmartTransactionNipPreparationResult(
            NvidiaSmartTransactionNipPreparationStatus.Prepared,
            compiledPlan.PlanId,
            compiledPlan.CanonicalPlanId,
            compiledPlan.RequestedTier,
            compiledPlan.DeviceClass,
            compiledPlan.DefinitionId,
            compiledPlan.ContentFingerprintSha256,
            serialized.NipByteLength,
            serialized.NipSha256,
            compiledPlan.SettingCount,
            serialized.ProfileName,
            preparedNipPath,
            true,
            true,
            string.Empty);
    }

    /// <summary>
    /// All identity fields become null, the counts become 0 and both flags become false, so detail
    /// is the only content describing the failure.
    /// </summary>
    internal static NvidiaSmartTransactionNipPreparationResult Failure(
        NvidiaSmartTransactionNipPreparationStatus status,
        string detail)
    {
        return new NvidiaSmartTransactionNipPreparationResult(
            status,
            null,
            null,
            null,
            null,
            null,
            null,
            0,
            null,
            0,
            null,
            null,
            false,
            false,
            detail);
    }
}
