/*
 * Bundles a preview of NVIDIA profile plan resolution: resolver evidence, optional smart and
 * maximum inputs and resolutions, the preferred and recommended tier and plan, and the
 * recommendation, preview and authority values.
 */
using Molds.Core.Gpu;

namespace Molds.Application.Presentation;

public sealed record NvidiaProfilePlanPreview(
    NvidiaProfilePlanResolverEvidence ResolverEvidence,
    NvidiaProfilePlanResolverInput? SmartResolverInput,
    NvidiaProfilePlanResolverInput? MaximumResolverInput,
    NvidiaProfilePlanResolution? SmartResolution,
    NvidiaProfilePlanResolution? MaximumResolution,
    NvidiaProfileRequestedTier PreferredTier,
    NvidiaProfileRequestedTier? RecommendedTier,
    NvidiaProfilePlanId? RecommendedPlanId,
    NvidiaProfilePlanRecommendationStatus RecommendationStatus,
    NvidiaProfilePlanPreviewStatus PreviewStatus,
    NvidiaProfilePlanPreviewAuthority Authority)
{
    /// <summary>
    /// Always false for every instance, whatever Authority or the status values hold.
    /// </summary>
    public bool HasApplyAuthority => false;
}
