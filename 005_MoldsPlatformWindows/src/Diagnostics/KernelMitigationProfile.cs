/*
 * Immutable record pairing a probe status with three nullable settings. Init-only properties add a
 * read status, value kind and read error for each setting.
 */
using Molds.Core.Recovery;

namespace Molds.Platform.Windows.Diagnostics;

public sealed record KernelMitigationProfile(
    string ProbeStatus,
    uint? FeatureSettingsOverride,
    uint? FeatureSettingsOverrideMask,
    bool? DisableExceptionChainValidation)
{
    /// <summary>
    /// Init-only, so these per-setting details can only be filled through an object initializer
    /// next to the positional constructor.
    /// </summary>
    public InputQueueReadStatus FeatureSettingsOverrideReadStatus { get; init; }
    public string? FeatureSettingsOverrideValueKind { get; init; }
    public string? FeatureSettingsOverrideReadError { get; init; }
    public InputQueueReadStatus FeatureSettingsOverrideMaskReadStatus { get; init; }
    public string? FeatureSettingsOverrideMaskValueKind { get; init; }
    public string? FeatureSettingsOverrideMaskReadError { get; init; }
    public InputQueueReadStatus DisableExceptionChainValidationReadStatus { get; init; }
    public string? DisableExceptionChainValidationValueKind { get; init; }
    public string? DisableExceptionChainValidationReadError { get; init; }
    /// <summary>
    /// A uint kept beside the bool? DisableExceptionChainValidation, so both forms of that setting
    /// can be carried.
    /// </summary>
    public uint? DisableExceptionChainValidationRawValue { get; init; }
}
