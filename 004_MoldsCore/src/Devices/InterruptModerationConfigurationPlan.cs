/*
 * Pairs the original and desired interrupt moderation observations with hashes of their context,
 * resource and states.
 */
namespace Molds.Core.Devices;

public sealed record InterruptModerationConfigurationPlan(
    InterruptModerationConfigurationObservation Original,
    InterruptModerationConfigurationObservation Desired,
    string ContextSha256,
    string ResourceSha256,
    string OriginalStateSha256,
    string DesiredStateSha256);
