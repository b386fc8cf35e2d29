/*
 * Turns a GPU profile detection result, plus flags for GPU presence, a running operation, blocked
 * actions and an optional MAXIMUM card state, into one immutable record of labels, statuses and
 * enable flags for the profile cards. The static projection holds no state, so each call depends
 * only on its arguments and the fixed availability descriptors. The OFF, SMART and MAXIMUM cards
 * are each gated on their own descriptor. SMART and OFF also depend on the detection status and
 * ownership fields. MAXIMUM depends on the separate card state instead.
 */
using Molds.Core.Gpu;
using Molds.Platform.Windows.Gpu;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// Display-ready result of one projection. The selected flags come from the same resolved mode, so
/// at most one of IsOffSelected and IsSmartSelected is true.
/// </summary>
internal sealed record NvidiaProfileFirstReleaseUiState(
    NvidiaProfileUiSelectedMode? SelectedMode,
    string OverallStatus,
    string OverallMessage,
    string OffStatus,
    string SmartStatus,
    string MaximumStatus,
    bool IsOffSelected,
    bool IsSmartSelected,
    bool CanReviewSmart,
    bool CanReviewRestoreOriginal,
    string SmartActionLabel,
    string OffActionLabel,
    string MaximumActionLabel,
    bool IsMaximumEnabled,
    string MaximumReason,
    bool ShowRecoveryWarning);

internal static class NvidiaProfileFirstReleaseUiProjection
{
    /// <summary>
    /// Fixed explanatory text, returned unchanged as MaximumReason whatever the detection status or
    /// card state.
    /// </summary>
    private const string MaximumReason =
        "MAXIMUM applies the MOLDS v3 Competitive recipe to the NVIDIA Base Profile setting by setting (38 settings on laptops, 35 on desktops: maximum performance power, Low Latency Ultra, V-Sync and G-SYNC forced off, Threaded Optimization Auto, shader cache, texture filtering and image extras) and saves each exact original; settings this driver refuses are skipped and named. It is a different configuration from SMART; MOLDS does not relabel SMART as MAXIMUM.";

    /// <summary>
    /// Computes each card's flags first, then the status text, then the action labels. The labels
    /// read those flags, so the order matters. Missing MAXIMUM data is tolerated and shows that
    /// card as unavailable.
    /// </summary>
    public static NvidiaProfileFirstReleaseUiState Project(
        NvidiaFirstReleaseProfileDetectionResult detection,
        bool hasNvidiaGpu,
        bool operationBusy,
        bool actionsBlocked = false,
        NvidiaMaximumCardState? maximum = null)
    {
        // Only detection is checked; every later step reads its fields.
        ArgumentNullException.ThrowIfNull(detection);

        // The policy is consulted only for SMART authorization; OFF and MAXIMUM rely on their
        // descriptors alone.
        var policy = NvidiaProfileFirstReleaseAvailability.Policy;
        var smart = NvidiaProfileFirstReleaseAvailability.GetDescriptor(NvidiaProfilePublicMode.Smart);
        var restore = NvidiaProfileFirstReleaseAvailability.GetDescriptor(NvidiaProfilePublicMode.Off);
        var maxDescriptor = NvidiaProfileFirstReleaseAvailability.GetDescriptor(NvidiaProfilePublicMode.Maximum);
        // The Maximum card is available precisely when its v3 descriptor is visible,
        // selectable and customer-authorized (the fail-closed card state).
        var maximumCardAvailable = maxDescriptor.Visible
            && maxDescriptor.Selectable
            && maxDescriptor.CustomerApplyAuthorized
            && maxDescriptor.Availability == NvidiaProfileModeAvailability.AvailableThroughBaseProfileSettings;
        // The property pattern is false when maximum is null, so a missing card state can never
        // enable MAXIMUM.
        var maximumEnabled = maximumCardAvailable
            && hasNvidiaGpu
            && !operationBusy
            && !actionsBlocked
            && maximum is { CanAct: true };
        // Busy and blocked flags do not affect this status. Example: card available, GPU present,
        // IsOn true and IsOwned false gives "Current · set outside MOLDS".
        var maximumStatus = !maximumCardAvailable || !hasNvidiaGpu || maximum is null
            ? "Unavailable"
            : maximum.IsOn
                ? maximum.IsOwned ? "Current · MOLDS-owned" : "Current · set outside MOLDS"
                : "Ready to review";
        // The null-forgiving access holds because maximumEnabled is true only when maximum matched
        // { CanAct: true }. A disabled card that is on still reads "Current", for example while an
        // operation runs.
        var maximumActionLabel = !maximumEnabled
            ? maximum?.IsOn == true ? "Current" : "Not available"
            : maximum!.IsOn ? (maximum.IsOwned ? "Restore Original" : "Reset to driver default") : "Review and apply";
        var selectedMode = ResolveSelectedMode(detection, hasNvidiaGpu);
        var isOffSelected = selectedMode == NvidiaProfileUiSelectedMode.Off;
        var isSmartSelected = selectedMode == NvidiaProfileUiSelectedMode.Smart;
        // SMART review is offered only from the unowned original state with no active plan. Every
        // other status, including an external match, falls through to the label chain below.
        var canReviewSmart = hasNvidiaGpu
            && !operationBusy
            && !actionsBlocked
            && policy.CustomerApplyAuthorized
            && smart.Availability == NvidiaProfileModeAvailability.Available
            && smart.Visible
            && smart.Selectable
            && smart.CustomerApplyAuthorized
            && detection.Status == NvidiaFirstReleaseProfileDetectionStatus.OriginalUnowned
            && !detection.IsMoldsOwned
            && !detection.IsSmartOwnedActive
            && detection.ActiveSmartPlanId is null
            && detection.CanApplySmart;
        // Restore is allowed in exactly two statuses. SMART-active needs a SMART plan id and no
        // restore prerequisite. A previous profile needs the prerequisite set. All other statuses,
        // including changed and recovery states, yield false.
        var restoreVisibleForCurrentState = detection.Status switch
        {
            NvidiaFirstReleaseProfileDetectionStatus.SmartActiveRestorable
                => detection.IsMoldsOwned && detection.IsSmartOwnedActive
                    && detection.ActiveSmartPlanId is NvidiaProfilePlanId.SmartDesktop or NvidiaProfilePlanId.SmartLaptop
                    && !detection.RequiresRestoreBeforeSmart,
            NvidiaFirstReleaseProfileDetectionStatus.LegacyActiveRestorable
                => detection.IsMoldsOwned && !detection.IsSmartOwnedActive
                    && detection.ActiveSmartPlanId is null
                    && detection.RequiresRestoreBeforeSmart,
            _ => false,
        };
        // Both the descriptor and the detection must agree that restoring the original is
        // possible, on top of the GPU and busy gates.
        var canReviewRestoreOriginal = hasNvidiaGpu
            && !operationBusy
            && !actionsBlocked
            && restore.Visible
            && restore.RestoreOriginalWhenOwned
            && restoreVisibleForCurrentState
            && detection.CanRestoreOriginal;

        // One switch supplies all four texts, so they stay consistent with each other. The discard
        // arm covers every status not listed, including values added later.
        var (overall, message, off, smartStatus) = detection.Status switch
        {
            NvidiaFirstReleaseProfileDetectionStatus.OriginalUnowned => (
                "OFF / Original · Current",
                "No MOLDS-owned NVIDIA profile is active.",
                "Current · No MOLDS ownership",
                "Ready to review"),
            NvidiaFirstReleaseProfileDetectionStatus.SmartMatchedExternally => (
                "OFF / Original · Current",
                "The approved SMART value is already matched externally. MOLDS did not create ownership or a Restore Original point.",
                "Current · No MOLDS ownership",
                "Already matched externally"),
            NvidiaFirstReleaseProfileDetectionStatus.LegacyActiveRestorable => (
                "Previous MOLDS NVIDIA profile",
                "Previous MOLDS NVIDIA profile · Restore Original required before SMART can be applied.",
                "Restore Original available",
                "Restore Original required"),
            NvidiaFirstReleaseProfileDetectionStatus.SmartActiveRestorable => (
                "SMART · Current",
                "The exact MOLDS-owned SMART state is active and Restore Original is available.",
                "Restore Original available",
                "Current · MOLDS-owned"),
            NvidiaFirstReleaseProfileDetectionStatus.ChangedExternally => (
                "Changed externally",
                "The NVIDIA global profile no longer matches the state MOLDS applied. Automatic actions are blocked to protect the newer state.",
                "Automatic restore blocked",
                "Unavailable while state differs"),
            NvidiaFirstReleaseProfileDetectionStatus.RecoveryRequired => (
                "Recovery review required",
                "Protected NVIDIA ownership is incomplete or inconsistent. Use Restore Center or the accepted recovery path before another profile action.",
                "Recovery review required",
                "Recovery review required"),
            NvidiaFirstReleaseProfileDetectionStatus.NvidiaUnavailable => (
                "NVIDIA unavailable",
                "No compatible NVIDIA display adapter was detected.",
                "Unavailable",
                "Unavailable"),
            _ => (
                "Detection unavailable",
                "MOLDS could not verify the NVIDIA profile state read-only. No action is authorized.",
                "Detection unavailable",
                "Detection unavailable")
        };

        // Only the headline changes while busy. The message and per-card statuses keep describing
        // the detected state.
        if (operationBusy)
        {
            overall = "NVIDIA profile operation in progress";
        }

        // An available restore takes precedence over showing OFF as current.
        var offActionLabel = canReviewRestoreOriginal
            ? "Restore Original"
            : isOffSelected ? "Current" : "Unavailable";

        // Checked in order. Example: SmartMatchedExternally with a GPU present fails
        // canReviewSmart and resolves to Off rather than Smart, so the label is "Already matched".
        var smartActionLabel = canReviewSmart
            ? "Review and apply"
            : isSmartSelected
                ? "Current"
                : detection.Status == NvidiaFirstReleaseProfileDetectionStatus.SmartMatchedExternally
                    ? "Already matched"
                    : detection.RequiresRestoreBeforeSmart ? "Restore first" : "Unavailable";

        // Raised for the two statuses whose message directs the user away from automatic actions.
        var showRecoveryWarning = detection.Status
            is NvidiaFirstReleaseProfileDetectionStatus.ChangedExternally
            or NvidiaFirstReleaseProfileDetectionStatus.RecoveryRequired;

        return new NvidiaProfileFirstReleaseUiState(
            selectedMode,
            overall,
            message,
            off,
            smartStatus,
            maximumStatus,
            isOffSelected,
            isSmartSelected,
            canReviewSmart,
            canReviewRestoreOriginal,
            smartActionLabel,
            offActionLabel,
            maximumActionLabel,
            maximumEnabled,
            MaximumReason,
            showRecoveryWarning);
    }

    /// <summary>
    /// Returns null when no card should appear selected: either no GPU is present or the detection
    /// is not a clean off or owned-SMART state.
    /// </summary>
    private static NvidiaProfileUiSelectedMode? ResolveSelectedMode(
        NvidiaFirstReleaseProfileDetectionResult detection,
        bool hasNvidiaGpu)
    {
        // Without a GPU nothing is selected, whatever the detection reports.
        if (!hasNvidiaGpu)
        {
            return null;
        }

        // An external match creates no ownership, so it is shown as OFF, the same as the untouched
        // original.
        if (detection.Status is NvidiaFirstReleaseProfileDetectionStatus.OriginalUnowned
            or NvidiaFirstReleaseProfileDetectionStatus.SmartMatchedExternally)
        {
            return NvidiaProfileUiSelectedMode.Off;
        }

        // The `is SmartDesktop or SmartLaptop` pattern binds only to ActiveSmartPlanId, so either plan
        // id counts as SMART. Any other combination, such as a changed or previous-profile state,
        // leaves no mode selected.
        var activeSmart = detection.Status == NvidiaFirstReleaseProfileDetectionStatus.SmartActiveRestorable
            && detection.IsMoldsOwned
            && detection.IsSmartOwnedActive
            && detection.ActiveSmartPlanId is NvidiaProfilePlanId.SmartDesktop or NvidiaProfilePlanId.SmartLaptop;
        // Smart is chosen only when status, ownership flags and plan id all agree. A SMART status
        // with inconsistent flags leaves nothing selected.
        return activeSmart
            ? NvidiaProfileUiSelectedMode.Smart
            : null;
    }
}
