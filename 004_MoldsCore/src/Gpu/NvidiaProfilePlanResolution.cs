/*
 * Immutable record of one plan-resolution outcome: requested tier, chosen plan, eligibility,
 * blocking state, warnings and capabilities, plus derived properties computed on each read.
 */
using System.Collections.Generic;

namespace Molds.Core.Gpu;

public sealed record NvidiaProfilePlanResolution(
    NvidiaProfileRequestedTier RequestedTier,
    NvidiaProfilePlanId? SelectedPlanId,
    NvidiaProfileDeviceClass DeviceClass,
    bool IsEligible,
    bool IsBlocked,
    NvidiaProfilePlanBlockingReason BlockingReason,
    string? BlockingDetail,
    NvidiaProfilePlanWarning Warnings,
    NvidiaProfilePlanCapabilities Capabilities)
{
    /// <summary>
    /// Null when no plan was selected; the null-conditional then skips ToCanonicalId.
    /// </summary>
    public string? SelectedCanonicalPlanId =>
        SelectedPlanId?.ToCanonicalId();

    public bool IsSmartRecommendedTier =>
        RequestedTier == NvidiaProfileRequestedTier.Smart;

    /// <summary>
    /// Rebuilt by the resolver from Warnings on every access, not cached.
    /// </summary>
    public IReadOnlyList<string> WarningDetails =>
        NvidiaProfilePlanResolver.DescribeWarnings(Warnings);
}
