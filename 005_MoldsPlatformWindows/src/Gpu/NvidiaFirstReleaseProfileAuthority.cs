using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Names the first-release detection backend that produced a profile detection.
/// </summary>
public enum NvidiaFirstReleaseProfileDetectionBackend
{
    /// <summary>No complete backend was selected.</summary>
    None,

    /// <summary>The exact current known-type candidate matched a currently supported backend.</summary>
    CurrentKnownTypeCandidate,

    /// <summary>A safe Resizable BAR candidate matched a supported backend whose known-type value was empty.</summary>
    ResizableCandidateFallback
}

/// <summary>
/// Names the first-release NVIDIA profile states after merging SMART results with supported Molds history.
/// </summary>
public enum NvidiaFirstReleaseProfileDetectionStatus
{
    /// <summary>NVIDIA is unavailable or unmanaged.</summary>
    NvidiaUnavailable,

    /// <summary>Detection could not complete safely.</summary>
    DetectionUnavailable,

    /// <summary>Managed controls match the original-state sentinel.</summary>
    OriginalUnowned,

    /// <summary>Managed controls match expected SMART values but current ownership is not proven.</summary>
    SmartMatchedExternally,

    /// <summary>Molds currently owns values matching an expected SMART internal plan.</summary>
    SmartActiveRestorable,

    /// <summary>Molds currently owns supported values that are not an expected SMART plan but a supported original or old profile can be restored.</summary>
    LegacyActiveRestorable,

    /// <summary>Values changed outside Molds ownership and SMART activation is blocked.</summary>
    ChangedExternally,

    /// <summary>Molds footprints or unknown values require fail-closed recovery handling.</summary>
    RecoveryRequired
}

/// <summary>
/// Combines read-only SMART NVIDIA state with supported Molds historical state for future detection callers.
/// </summary>
/// <param name="Smart">The first-release SMART detection authority.</param>
/// <param name="MoldsHistoricalState">The previously resolved supported Molds original/profile authority.</param>
/// <param name="DetectionCompleted">Whether managed NVIDIA detection completed rather than failing closed.</param>
public sealed record NvidiaFirstReleaseProfileSurfaceResult(
    NvidiaFirstReleaseProfileDetectionResult Smart,
    NvidiaProfileDetectionResult MoldsHistoricalState,
    bool DetectionCompleted)
{
    /// <summary>
    /// Gets the surface used when no compatible NVIDIA display adapter is detected.
    /// </summary>
    public static NvidiaFirstReleaseProfileSurfaceResult NvidiaUnavailable()
    {
        // These values must satisfy the NvidiaUnavailable row of ValidateAuthorityShape: every
        // flag false and no plan id. Otherwise the factory itself would throw. DetectionCompleted
        // is true because finding no compatible adapter counts as a finished detection. Detection
        // that could not complete uses the DetectionUnavailable status instead.
        return new NvidiaFirstReleaseProfileSurfaceResult(
            new NvidiaFirstReleaseProfileDetectionResult(
                NvidiaFirstReleaseProfileDetectionStatus.NvidiaUnavailable,
                smartValuesMatch: false,
                isMoldsOwned: false,
                isSmartOwnedActive: false,
                activeSmartPlanId: null,
                canApplySmart: false,
                canRestoreOriginal: false,
                requiresRestoreBeforeSmart: false,
                recoveryRequired: false,
                detectionBackend: NvidiaFirstReleaseProfileDetectionBackend.None,
                sanitizedDetailCode: "NvidiaNotDetected"),
            new NvidiaProfileDetectionResult(
                IsActive: false,
                CanRestore: false,
                StatusLabel: "Unavailable",
                Message: "No compatible NVIDIA display adapter was detected."),
            DetectionCompleted: true);
    }
}

/// <summary>
/// Describes the first-release NVIDIA profile surface using SMART presentational plan identities.
/// Historical Molds-owned state resolves that identity back to the supported original/profile restore contract.
/// </summary>
public sealed record NvidiaFirstReleaseProfileDetectionResult
{
    /// <summary>
    /// Creates a detection result after validating that its authority fields are consistent.
    /// </summary>
    /// <param name="status">Merged profile/history state.</param>
    /// <param name="smartValuesMatch">True only when managed controls match expected SMART values.</param>
    /// <param name="isMoldsOwned">True when current values match any Molds-owned state, including SMART.</param>
    /// <param name="isSmartOwnedActive">True only when values match an internal SMART presentational plan.</param>
    /// <param name="activeSmartPlanId">The SMART presentational plan identity when internally owned, otherwise null.</param>
    /// <param name="canApplySmart">Whether SMART or its recovery action is actionable.</param>
    /// <param name="canRestoreOriginal">Whether original/History/restore-point handling is supported.</param>
    /// <param name="requiresRestoreBeforeSmart">Whether supported Molds history must restore before SMART can apply.</param>
    /// <param name="recoveryRequired">Whether a manual/fail-closed recovery path is required.</param>
    /// <param name="detectionBackend">The backend that produced the detection: current known-type, Resizable BAR fallback, or none.</param>
    /// <param name="sanitizedDetailCode">Stable diagnostics-safe detail code.</param>
    public NvidiaFirstReleaseProfileDetectionResult(
        NvidiaFirstReleaseProfileDetectionStatus status,
        bool smartValuesMatch,
        bool isMoldsOwned,
        bool isSmartOwnedActive,
        NvidiaProfilePlanId? activeSmartPlanId,
        bool canApplySmart,
        bool canRestoreOriginal,
        bool requiresRestoreBeforeSmart,
        bool recoveryRequired,
        NvidiaFirstReleaseProfileDetectionBackend detectionBackend,
        string sanitizedDetailCode)
    {
        // Null is accepted here. Any non-SMART plan id is rejected first with
        // ArgumentOutOfRangeException, before the shape check could report it as a contradiction.
        // The shape check still decides whether null or a SMART id fits the given status.
        if (activeSmartPlanId is not null &&
            activeSmartPlanId is not (NvidiaProfilePlanId.SmartDesktop or NvidiaProfilePlanId.SmartLaptop))
        {
            throw new ArgumentOutOfRangeException(
                nameof(activeSmartPlanId),
                activeSmartPlanId,
                "Only an internal SMART plan may be exposed by first-release detection.");
        }

        // A blank detail code would leave diagnostics with nothing stable to key on. Null throws
        // ArgumentNullException, and empty or whitespace throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(sanitizedDetailCode);
        // Validation runs before any property is assigned, so a contradictory result is never
        // constructed. The properties are get-only, so a `with` expression cannot set them either,
        // and every instance keeps a shape accepted here.
        ValidateAuthorityShape(
            status,
            smartValuesMatch,
            isMoldsOwned,
            isSmartOwnedActive,
            activeSmartPlanId,
            canApplySmart,
            canRestoreOriginal,
            requiresRestoreBeforeSmart,
            recoveryRequired);

        // SanitizedDetailCode is stored as passed, without trimming. DetectionBackend is not
        // checked against status, so any backend may accompany any state.
        Status = status;
        SmartValuesMatch = smartValuesMatch;
        IsMoldsOwned = isMoldsOwned;
        IsSmartOwnedActive = isSmartOwnedActive;
        ActiveSmartPlanId = activeSmartPlanId;
        CanApplySmart = canApplySmart;
        CanRestoreOriginal = canRestoreOriginal;
        RequiresRestoreBeforeSmart = requiresRestoreBeforeSmart;
        RecoveryRequired = recoveryRequired;
        DetectionBackend = detectionBackend;
        SanitizedDetailCode = sanitizedDetailCode;
    }

    /// <summary>Merged profile/history state.</summary>
    public NvidiaFirstReleaseProfileDetectionStatus Status { get; }

    /// <summary>True only when managed controls match expected SMART values.</summary>
    public bool SmartValuesMatch { get; }

    /// <summary>True when current values match any Molds-owned state, including SMART.</summary>
    public bool IsMoldsOwned { get; }

    /// <summary>True only when values match an internal SMART presentational plan.</summary>
    public bool IsSmartOwnedActive { get; }

    /// <summary>The SMART presentational plan identity when internally owned, otherwise null.</summary>
    public NvidiaProfilePlanId? ActiveSmartPlanId { get; }

    /// <summary>Whether SMART or its recovery action is actionable.</summary>
    public bool CanApplySmart { get; }

    /// <summary>Whether original/History/restore-point handling is supported.</summary>
    public bool CanRestoreOriginal { get; }

    /// <summary>Whether supported Molds history must restore before SMART can apply.</summary>
    public bool RequiresRestoreBeforeSmart { get; }

    /// <summary>Whether a manual/fail-closed recovery path is required.</summary>
    public bool RecoveryRequired { get; }

    /// <summary>The backend that produced the detection: current known-type, Resizable BAR fallback, or none.</summary>
    public NvidiaFirstReleaseProfileDetectionBackend DetectionBackend { get; }

    /// <summary>Stable diagnostics-safe detail code.</summary>
    public string SanitizedDetailCode { get; }

    /// <summary>
    /// Checks that the flags and plan id form the exact combination allowed for the given status.
    /// It throws ArgumentException on any mismatch. For example, OriginalUnowned with
    /// canRestoreOriginal true is refused, since nothing is Molds-owned to restore.
    /// </summary>
    private static void ValidateAuthorityShape(
        NvidiaFirstReleaseProfileDetectionStatus status,
        bool smartValuesMatch,
        bool isMoldsOwned,
        bool isSmartOwnedActive,
        NvidiaProfilePlanId? activeSmartPlanId,
        bool canApplySmart,
        bool canRestoreOriginal,
        bool requiresRestoreBeforeSmart,
        bool recoveryRequired)
    {
        // Each status fixes every authority flag, so callers can branch on Status alone.
        // LegacyActiveRestorable, ChangedExternally and RecoveryRequired leave smartValuesMatch
        // free, because those states can arise whether or not the controls happen to equal SMART
        // values. Only OriginalUnowned allows applying SMART. Only LegacyActiveRestorable demands
        // a restore first. Only SmartActiveRestorable carries a plan id. A status value outside
        // the enum falls to false and is rejected.
        var isExpected = status switch
        {
            NvidiaFirstReleaseProfileDetectionStatus.NvidiaUnavailable or
            NvidiaFirstReleaseProfileDetectionStatus.DetectionUnavailable =>
                !smartValuesMatch && !isMoldsOwned && !isSmartOwnedActive && activeSmartPlanId is null &&
                !canApplySmart && !canRestoreOriginal && !requiresRestoreBeforeSmart && !recoveryRequired,

            NvidiaFirstReleaseProfileDetectionStatus.OriginalUnowned =>
                !smartValuesMatch && !isMoldsOwned && !isSmartOwnedActive && activeSmartPlanId is null &&
                canApplySmart && !canRestoreOriginal && !requiresRestoreBeforeSmart && !recoveryRequired,

            NvidiaFirstReleaseProfileDetectionStatus.SmartMatchedExternally =>
                smartValuesMatch && !isMoldsOwned && !isSmartOwnedActive && activeSmartPlanId is null &&
                !canApplySmart && !canRestoreOriginal && !requiresRestoreBeforeSmart && !recoveryRequired,

            NvidiaFirstReleaseProfileDetectionStatus.SmartActiveRestorable =>
                smartValuesMatch && isMoldsOwned && isSmartOwnedActive && activeSmartPlanId is
                    NvidiaProfilePlanId.SmartDesktop or NvidiaProfilePlanId.SmartLaptop &&
                !canApplySmart && canRestoreOriginal && !requiresRestoreBeforeSmart && !recoveryRequired,

            NvidiaFirstReleaseProfileDetectionStatus.LegacyActiveRestorable =>
                isMoldsOwned && !isSmartOwnedActive && activeSmartPlanId is null &&
                !canApplySmart && canRestoreOriginal && requiresRestoreBeforeSmart && !recoveryRequired,

            NvidiaFirstReleaseProfileDetectionStatus.ChangedExternally =>
                !isMoldsOwned && !isSmartOwnedActive && activeSmartPlanId is null &&
                !canApplySmart && !canRestoreOriginal && !requiresRestoreBeforeSmart && !recoveryRequired,

            NvidiaFirstReleaseProfileDetectionStatus.RecoveryRequired =>
                !isMoldsOwned && !isSmartOwnedActive && activeSmartPlanId is null &&
                !canApplySmart && !canRestoreOriginal && !requiresRestoreBeforeSmart && recoveryRequired,

            _ => false
        };

        // The exception names the status parameter because a combination is only contradictory
        // relative to the status it was paired with.
        if (!isExpected)
        {
            throw new ArgumentException(
                "The first-release NVIDIA detection result contains contradictory authority fields.",
                nameof(status));
        }
    }
}
