/*
 * Holds a hard-coded record of one passed acceptance run and derives a yes/no gate for customer
 * backend integration from it. The static Evidence instance is built from the class's own
 * constants. The CustomerBackendIntegrationPermitted property re-reads that instance, compares
 * each string field with its constant and requires every boolean to hold its expected value.
 * Nothing is read at run time, so the gate changes only when the constants or the Evidence literal
 * are edited.
 */
using System;

namespace Molds.Core.Gpu;

/// <summary>
/// Flat snapshot of one acceptance result. The gate below requires RecoveryRequired,
/// RecoveryExecutionUsed and UniversalHardwareGuarantee to be false and the other ten flags to be
/// true.
/// </summary>
public sealed record NvidiaSmartLiveMutationAcceptanceEvidence(
    int SchemaVersion,
    NvidiaSmartLiveMutationAcceptanceStatus Status,
    string AcceptedCheckpoint,
    string FirstReleaseScopeFingerprint,
    string CanaryContractFingerprint,
    string SanitizedReportSha256,
    string EmptyStderrSha256,
    bool CompleteCycle,
    bool AutomaticPlanSelectionVerified,
    bool PreconditionMutationVerified,
    bool SmartProductApplyVerified,
    bool ProductRestoreVerified,
    bool NaturalSafetyRestoreVerified,
    bool ProductionCurrentAbsentAfterCycle,
    bool CanaryEvidenceAbsentAfterCycle,
    bool RecoveryRequired,
    bool RecoveryExecutionUsed,
    bool PreparedMutationBoundaryVerified,
    bool CustomerBackendIntegrationPermitted,
    bool UniversalHardwareGuarantee);

public static class NvidiaSmartLiveMutationAcceptancePolicy
{
    /// <summary>
    /// The gate compares these ordinally, so case matters: a lower-case copy of any of these hex
    /// strings would fail.
    /// </summary>
    public const string AcceptedCheckpoint = "1ba72b5bec0bbd96f0333d81c7537f04da0806bd";
    public const string FirstReleaseScopeFingerprint = "073ADDFA838F9277FB87535FF91AAF04B5D580A053CC209AD2FAB5A76FA15446";
    public const string CanaryContractFingerprint = "50AA61AA2B608C2326C9B9938072B64677484D7EC7D1DDF63B7D64379B02E2E6";
    public const string SanitizedReportSha256 = "629420BF95522CC94E5A4F9AB8656DFF50A3CFF88F9F7A763E4C604B43A198DB";
    public const string EmptyStderrSha256 = "E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855";

    /// <summary>
    /// Created once, when the type is initialised. Changing any argument here, such as
    /// RecoveryRequired to true or SchemaVersion to 2, makes the gate below return false.
    /// </summary>
    public static NvidiaSmartLiveMutationAcceptanceEvidence Evidence { get; } = new(
        SchemaVersion: 1,
        Status: NvidiaSmartLiveMutationAcceptanceStatus.Passed,
        AcceptedCheckpoint: AcceptedCheckpoint,
        FirstReleaseScopeFingerprint: FirstReleaseScopeFingerprint,
        CanaryContractFingerprint: CanaryContractFingerprint,
        SanitizedReportSha256: SanitizedReportSha256,
        EmptyStderrSha256: EmptyStderrSha256,
        CompleteCycle: true,
        AutomaticPlanSelectionVerified: true,
        PreconditionMutationVerified: true,
        SmartProductApplyVerified: true,
        ProductRestoreVerified: true,
        NaturalSafetyRestoreVerified: true,
        ProductionCurrentAbsentAfterCycle: true,
        CanaryEvidenceAbsentAfterCycle: true,
        RecoveryRequired: false,
        RecoveryExecutionUsed: false,
        PreparedMutationBoundaryVerified: true,
        CustomerBackendIntegrationPermitted: true,
        UniversalHardwareGuarantee: false);

    /// <summary>
    /// The record's own CustomerBackendIntegrationPermitted flag is only one of the conditions
    /// checked here; this property is the combined result.
    /// </summary>
    public static bool CustomerBackendIntegrationPermitted
    {
        get
        {
            NvidiaSmartLiveMutationAcceptanceEvidence evidence = Evidence;
            // Stops at the first mismatch; with the current Evidence every term holds, so the
            // result is true.
            return evidence.SchemaVersion == 1
                && evidence.Status == NvidiaSmartLiveMutationAcceptanceStatus.Passed
                && evidence.AcceptedCheckpoint.Equals(AcceptedCheckpoint, StringComparison.Ordinal)
                && evidence.FirstReleaseScopeFingerprint.Equals(FirstReleaseScopeFingerprint, StringComparison.Ordinal)
                && evidence.CanaryContractFingerprint.Equals(CanaryContractFingerprint, StringComparison.Ordinal)
                && evidence.SanitizedReportSha256.Equals(SanitizedReportSha256, StringComparison.Ordinal)
                && evidence.EmptyStderrSha256.Equals(EmptyStderrSha256, StringComparison.Ordinal)
                && evidence.CompleteCycle
                && evidence.AutomaticPlanSelectionVerified
                && evidence.PreconditionMutationVerified
                && evidence.SmartProductApplyVerified
                && evidence.ProductRestoreVerified
                && evidence.NaturalSafetyRestoreVerified
                && evidence.ProductionCurrentAbsentAfterCycle
                && evidence.CanaryEvidenceAbsentAfterCycle
                && !evidence.RecoveryRequired
                && !evidence.RecoveryExecutionUsed
                && evidence.PreparedMutationBoundaryVerified
                && evidence.CustomerBackendIntegrationPermitted
                && !evidence.UniversalHardwareGuarantee;
        }
    }
}
