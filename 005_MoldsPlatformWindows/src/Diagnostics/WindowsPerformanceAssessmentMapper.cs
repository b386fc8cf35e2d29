/*
 * Converts a post-tweak audit and a system profile into the flat input that the assessment engine
 * reads. Where the audit holds both a stored setting and its raw registry value, the resolvers
 * re-derive the setting through the auditor's interpreters. They keep the setting only when both
 * agree; otherwise they return null, Unknown or Invalid. MMCSS readings that are duplicated or of
 * an unexpected kind become explanatory text instead of values.
 */
using Molds.Core.Assessment;
using Molds.Core.Domain;
using Molds.Core.Recovery;

namespace Molds.Platform.Windows.Diagnostics;

public static class WindowsPerformanceAssessmentMapper
{
    /// <summary>
    /// Throws if the audit or the profile is null. The kernel feature-settings override and its
    /// mask are each resolved into a value plus a read status, so the engine can see why a value is
    /// missing.
    /// </summary>
    public static PerformanceAssessmentInput Map(PostTweakAuditReport audit, SystemProfile systemProfile)
    {
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(systemProfile);
        KernelMitigationProfile kernel = audit.KernelMitigations;
        InputQueueAcquisition kernelPolicy = WindowsPostTweakAuditor.ResolveKernelPolicy(kernel.FeatureSettingsOverride, kernel.FeatureSettingsOverrideReadStatus, kernel.FeatureSettingsOverrideValueKind, kernel.FeatureSettingsOverrideReadError);
        InputQueueAcquisition kernelPolicyMask = WindowsPostTweakAuditor.ResolveKernelPolicy(kernel.FeatureSettingsOverrideMask, kernel.FeatureSettingsOverrideMaskReadStatus, kernel.FeatureSettingsOverrideMaskValueKind, kernel.FeatureSettingsOverrideMaskReadError);
        // RawAuditComplete needs the overall audit and the kernel probe to report "Succeeded" and
        // KernelMitigationReadComplete to hold. BootConfiguration is keyed by element
        // case-insensitively, so two tracked settings whose elements differ only in case make
        // ToDictionary throw.
        return new PerformanceAssessmentInput
        {
            LogicalProcessorCount = systemProfile.LogicalProcessorCount,
            RawAuditComplete = audit.Status.Equals("Succeeded", StringComparison.Ordinal)
                && kernel.ProbeStatus.Equals("Succeeded", StringComparison.Ordinal)
                && WindowsPostTweakAuditor.KernelMitigationReadComplete(kernel),
            BootConfiguration = audit.BootConfiguration.TrackedExplicitSettings
                .ToDictionary(setting => setting.Element, setting => setting.Value, StringComparer.OrdinalIgnoreCase),
            TdrPolicy = ResolveTdrPolicy(audit.GpuTimeoutDetection),
            TdrValues = ToDictionary(audit.GpuTimeoutDetection.ExplicitValues),
            Win32PrioritySeparation = ResolveWin32PrioritySeparation(audit.SchedulerAndGaming),
            SystemResponsiveness = ResolveSystemResponsiveness(audit.SchedulerAndGaming),
            NetworkThrottlingIndex = ResolveNetworkThrottlingIndex(audit.SchedulerAndGaming),
            GlobalTimerResolutionRequests = audit.SchedulerAndGaming.GlobalTimerResolutionRequests,
            HardwareAcceleratedGpuSchedulingMode = audit.SchedulerAndGaming.HardwareAcceleratedGpuSchedulingMode,
            AutoGameModeEnabled = audit.SchedulerAndGaming.AutoGameModeEnabled,
            FullscreenOptimizationBehavior = audit.SchedulerAndGaming.FullscreenOptimizationBehavior,
            MmcssGamesTaskValues = MapMmcssGamesTaskValues(audit.SchedulerAndGaming.MmcssGamesTaskValues),
            EnableLua = audit.UserAccountControl.EnableLua,
            SmartScreenEnabled = ResolveSmartScreen(audit.SmartScreen),
            FeatureSettingsOverride = kernelPolicy.Value,
            FeatureSettingsOverrideReadStatus = kernelPolicy.Status,
            FeatureSettingsOverrideMask = kernelPolicyMask.Value,
            FeatureSettingsOverrideMaskReadStatus = kernelPolicyMask.Status,
            HvciEnabled = audit.CoreIsolationRegistry.HvciEnabled,
            VirtualizationBasedSecurityStatus = audit.DeviceGuard.VirtualizationBasedSecurityStatus,
            SecurityServicesRunning = audit.DeviceGuard.SecurityServicesRunning
        };
    }

    /// <summary>
    /// Returns Unknown unless the probe succeeded and the interpreted explicit values are not
    /// Unknown. With no evidence from explicit values, the stored policy is returned as is. With
    /// evidence, the derived and stored policies must match exactly, or the result is Unknown.
    /// </summary>
    internal static string ResolveTdrPolicy(GpuTimeoutDetectionProfile profile)
    {
        if (!string.Equals(profile.ProbeStatus, "Succeeded", StringComparison.Ordinal))
        {
            return "Unknown";
        }

        string derived = WindowsPostTweakAuditor.InterpretTdrPolicy(profile.ExplicitValues, out bool hasEvidence);
        if (derived == "Unknown")
        {
            return "Unknown";
        }

        if (!hasEvidence)
        {
            return profile.DetectionAndRecoveryPolicy;
        }
        return derived == profile.DetectionAndRecoveryPolicy ? derived : "Unknown";
    }

    /// <summary>
    /// A stored number with no raw registry value passes through unchanged. With a raw value, the
    /// reinterpreted number must equal the stored one. For example, stored 38 with a raw value
    /// interpreting to 38 gives 38, while a raw value interpreting to 2 gives null. When both are
    /// null they compare equal and null is returned.
    /// </summary>
    internal static uint? ResolveWin32PrioritySeparation(SchedulerAndGamingProfile profile)
    {
        if (profile.Win32PrioritySeparationValue is null)
        {
            return profile.Win32PrioritySeparation;
        }

        uint? derived = WindowsPostTweakAuditor.InterpretWin32PrioritySeparation(profile.Win32PrioritySeparationValue);
        return derived == profile.Win32PrioritySeparation ? derived : null;
    }

    /// <summary>
    /// Applies the same stored-versus-raw cross-check as ResolveWin32PrioritySeparation to the
    /// network throttling index.
    /// </summary>
    internal static uint? ResolveNetworkThrottlingIndex(SchedulerAndGamingProfile profile)
    {
        if (profile.NetworkThrottlingIndexValue is null)
        {
            return profile.NetworkThrottlingIndex;
        }

        uint? derived = WindowsPostTweakAuditor.InterpretNetworkThrottlingIndex(profile.NetworkThrottlingIndexValue);
        return derived == profile.NetworkThrottlingIndex ? derived : null;
    }

    /// <summary>
    /// Returns a value only together with Acquired status, and Acquired only with a value. A probe
    /// that did not succeed yields Unavailable whatever the stored fields say.
    /// </summary>
    internal static (uint? Value, InputQueueReadStatus Status) ResolveSystemResponsivenessRead(SchedulerAndGamingProfile profile)
    {
        if (!string.Equals(profile.ProbeStatus, "Succeeded", StringComparison.Ordinal))
        {
            return (null, InputQueueReadStatus.Unavailable);
        }

        RegistryValueProfile? acquiredValue = profile.SystemResponsivenessValue;
        uint? acquired = profile.SystemResponsiveness;
        InputQueueReadStatus? acquiredStatus = profile.SystemResponsivenessReadStatus;
        // No raw value: a stored number is trusted only if no status was recorded, and with no
        // number the recorded status is mapped, with Acquired or unknown statuses becoming
        // Invalid since success without a value is contradictory.
        if (acquiredValue is null)
        {
            if (!acquired.HasValue)
            {
                return acquiredStatus is null
                    ? (null, InputQueueReadStatus.Unknown)
                    : acquiredStatus.Value switch
                    {
                        InputQueueReadStatus.Unknown => (null, InputQueueReadStatus.Unknown),
                        InputQueueReadStatus.Acquired => (null, InputQueueReadStatus.Invalid),
                        InputQueueReadStatus.Absent => (null, InputQueueReadStatus.Absent),
                        InputQueueReadStatus.Invalid => (null, InputQueueReadStatus.Invalid),
                        InputQueueReadStatus.Unavailable => (null, InputQueueReadStatus.Unavailable),
                        _ => (null, InputQueueReadStatus.Invalid)
                    };
            }

            // A stored number together with any recorded status counts as contradictory and
            // becomes Invalid, even when that status is Acquired.
            return acquiredStatus.HasValue
                ? (null, InputQueueReadStatus.Invalid)
                : (acquired, InputQueueReadStatus.Acquired);
        }
        uint? derived = WindowsPostTweakAuditor.InterpretSystemResponsiveness(acquiredValue);
        // The raw value must interpret to a number equal to the stored one, and the status must
        // not claim Absent. For example, raw 20 against stored 20 passes, while raw 20 against
        // stored 10 or null gives Invalid.
        if (!(derived.HasValue
            && derived == acquired
            && acquiredStatus != InputQueueReadStatus.Absent))
        {
            return (null, InputQueueReadStatus.Invalid);
        }

        // A non-success status overrides an otherwise matching value; undefined enum values are
        // folded into Invalid.
        if (acquiredStatus is { } status && status is not InputQueueReadStatus.Acquired)
        {
            return (null, Enum.IsDefined(status) ? status : InputQueueReadStatus.Invalid);
        }

        return (derived, InputQueueReadStatus.Acquired);
    }

    internal static uint? ResolveSystemResponsiveness(SchedulerAndGamingProfile profile)
    {
        // Drops the read status, so the Unknown, Absent, Invalid and Unavailable outcomes all
        // collapse to null.
        return ResolveSystemResponsivenessRead(profile).Value;
    }

    /// <summary>
    /// Groups values by name case-insensitively, keyed by the first occurrence's spelling. Take(2)
    /// tells a single occurrence from a duplicate without counting the whole group, so "Priority"
    /// and "priority" together become one Ambiguous entry. Priority, BackgroundPriority and Clock
    /// Rate must have kind DWord, and Scheduling Category must have kind String. A null value or a
    /// wrong kind yields the Uninterpreted text, while other names pass any non-null value through.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> MapMmcssGamesTaskValues(
        IEnumerable<RegistryValueProfile> values)
    {
        return values
            .GroupBy(value => value.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group =>
            {
                RegistryValueProfile[] occurrences = group.Take(2).ToArray();
                if (occurrences.Length != 1)
                {
                    return "Ambiguous duplicate acquired field; see raw audit";
                }

                RegistryValueProfile value = occurrences[0];
                string? requiredKind = value.Name switch
                {
                    var name when name.Equals("Priority", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("BackgroundPriority", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("Clock Rate", StringComparison.OrdinalIgnoreCase) => "DWord",
                    var name when name.Equals("Scheduling Category", StringComparison.OrdinalIgnoreCase) => "String",
                    _ => null
                };
                return value.Value is null
                    || (requiredKind is not null && !string.Equals(value.Kind, requiredKind, StringComparison.Ordinal))
                    ? $"Uninterpreted acquired field (kind={value.Kind}); see raw audit"
                    : value.Value;
            }, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike the MMCSS mapping, this does not flag names that differ only in case; the first
    /// occurrence's value wins.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ToDictionary(IEnumerable<RegistryValueProfile> values)
    {
        return values
            .GroupBy(value => value.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any explicit off signal wins: PolicyEnabled false, WebContentEvaluation false, or
    /// ExplorerState "Off" in any case gives false. Otherwise, any true flag or any other non-null
    /// ExplorerState gives true. With no signal at all the result is null.
    /// </summary>
    private static bool? ResolveSmartScreen(SmartScreenConfigurationProfile profile)
    {
        bool disabled = profile.PolicyEnabled is false
            || profile.WebContentEvaluation is false
            || string.Equals(profile.ExplorerState, "Off", StringComparison.OrdinalIgnoreCase);
        return disabled ? false
            : profile.PolicyEnabled is true || profile.WebContentEvaluation is true || profile.ExplorerState is not null
                ? true
                : null;
    }
}
