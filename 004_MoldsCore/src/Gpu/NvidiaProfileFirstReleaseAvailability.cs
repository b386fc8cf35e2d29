namespace Molds.Core.Gpu;

/// <summary>
/// Owns the approved first-release scope and the per-mode availability descriptors.
/// </summary>
public static class NvidiaProfileFirstReleaseAvailability
{
    /// <summary>
    /// Compared as an exact string, so any change to this value, including letter case, makes it a
    /// different gate.
    /// </summary>
    public const string Stage14AGateFingerprint = "0856D220EF87EC2A60B74675B92DD77E9CEED8D561EFEB5A3EADB1333C5D336F";
    public const string MaximumUnavailableReasonCode = "NoSafeDistinctGlobalMaximumCandidate";
    public const string MaximumUnavailableCompilationDetail = "The NVIDIA MAXIMUM profile is applied setting by setting to the Base Profile, so no MAXIMUM NIP plan is compiled.";
    public const string MaximumBaseProfileControlId = "nvidia.drs.maximum-profile";

    /// <summary>
    /// Only SMART's evidence and backend permission come from the live-mutation policy; the other
    /// requirement flags here are fixed at false while the release stays production-ready.
    /// </summary>
    public static NvidiaProfileFirstReleasePolicy Policy { get; } = new(
        SchemaVersion: 1,
        Scope: NvidiaProfileFirstReleaseScope.OffSmartAndBaseProfileMaximum,
        Stage14AGateFingerprint: Stage14AGateFingerprint,
        SmartLiveMutationAcceptance: NvidiaSmartLiveMutationAcceptancePolicy.Evidence,
        MaximumDeferredToFutureLab: false,
        SwitchingRequiredForFirstRelease: false,
        MaximumAcLossMonitorRequiredForFirstRelease: false,
        ProductionReady: true,
        CustomerApplyAuthorized: NvidiaSmartLiveMutationAcceptancePolicy.CustomerBackendIntegrationPermitted);

    /// <summary>
    /// OFF is always available and never compiles a NIP plan. Its unnamed flags are positional, so
    /// reordering the descriptor's parameters silently changes what they mean.
    /// </summary>
    private static readonly NvidiaProfileModeAvailabilityDescriptor OffDescriptor = new(
        NvidiaProfilePublicMode.Off,
        NvidiaProfileModeAvailability.Available,
        Visible: true,
        Selectable: true,
        InternalCompilationAuthorized: false,
        false,
        false,
        false,
        false,
        false,
        false,
        true,
        true,
        false,
        false,
        UnavailableReasonCode: string.Empty);

    /// <summary>
    /// SMART's selectability and its customer-apply flag follow the backend-integration
    /// permission, and SMART alone compiles a NIP plan. The restore flag is true only when both
    /// product restore and natural safety restore were verified.
    /// </summary>
    private static readonly NvidiaProfileModeAvailabilityDescriptor SmartDescriptor = new(
        NvidiaProfilePublicMode.Smart,
        NvidiaProfileModeAvailability.Available,
        Visible: true,
        Selectable: NvidiaSmartLiveMutationAcceptancePolicy.CustomerBackendIntegrationPermitted,
        InternalCompilationAuthorized: true,
        true,
        true,
        true,
        NvidiaSmartLiveMutationAcceptancePolicy.Evidence.SmartProductApplyVerified,
        NvidiaSmartLiveMutationAcceptancePolicy.Evidence.ProductRestoreVerified && NvidiaSmartLiveMutationAcceptancePolicy.Evidence.NaturalSafetyRestoreVerified,
        NvidiaSmartLiveMutationAcceptancePolicy.CustomerBackendIntegrationPermitted,
        true,
        true,
        false,
        false,
        UnavailableReasonCode: string.Empty);

    // MAXIMUM is applied setting by setting to the Base Profile; no MAXIMUM NIP plan
    // is compiled.
    private static readonly NvidiaProfileModeAvailabilityDescriptor MaximumDescriptor = new(
        NvidiaProfilePublicMode.Maximum,
        NvidiaProfileModeAvailability.AvailableThroughBaseProfileSettings,
        Visible: true,
        Selectable: true,
        InternalCompilationAuthorized: false,
        true,
        false,
        false,
        false,
        false,
        true,
        true,
        true,
        true,
        false,
        UnavailableReasonCode: string.Empty);

    /// <summary>
    /// Every mode maps to an available descriptor with an empty reason code. Values outside the
    /// three modes throw rather than fall back to a default.
    /// </summary>
    public static NvidiaProfileModeAvailabilityDescriptor GetDescriptor(NvidiaProfilePublicMode mode) =>
        mode switch
        {
            NvidiaProfilePublicMode.Off => OffDescriptor,
            NvidiaProfilePublicMode.Smart => SmartDescriptor,
            NvidiaProfilePublicMode.Maximum => MaximumDescriptor,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unsupported NVIDIA public mode."),
        };

    /// <summary>
    /// Desktop and laptop plans of one tier resolve to the same public mode, so they inherit that
    /// mode's authorization. Unknown plan identities throw.
    /// </summary>
    public static NvidiaProfilePublicMode GetModeForPlan(NvidiaProfilePlanId planId) =>
        planId switch
        {
            NvidiaProfilePlanId.SmartDesktop or NvidiaProfilePlanId.SmartLaptop => NvidiaProfilePublicMode.Smart,
            NvidiaProfilePlanId.MaximumDesktop or NvidiaProfilePlanId.MaximumLaptop => NvidiaProfilePublicMode.Maximum,
            _ => throw new ArgumentOutOfRangeException(nameof(planId), planId, "Unsupported NVIDIA profile plan identity."),
        };

    /// <summary>
    /// Throws for any plan that GetModeForPlan does not map, rather than returning false.
    /// </summary>
    public static bool IsInternalCompilationAuthorized(NvidiaProfilePlanId planId) =>
        GetDescriptor(GetModeForPlan(planId)).InternalCompilationAuthorized;
}
