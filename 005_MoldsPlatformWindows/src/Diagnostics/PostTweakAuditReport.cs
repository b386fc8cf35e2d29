/*
 * Immutable records hold the result of a post-tweak audit. PostTweakAuditReport gathers an overall
 * status and one profile for each audited area, and WcmPowerPolicyProfile records a single
 * registry value probe with its timing, outcome and error details. An object initializer must set
 * every required profile; the three optional profiles stay null unless set.
 */
using System;
using System.Collections.Generic;

namespace Molds.Platform.Windows.Diagnostics
{
    public sealed record PostTweakAuditReport
    {
        public required string Status { get; init; }

        public required BootConfigurationProfile BootConfiguration { get; init; }

        public required GpuTimeoutDetectionProfile GpuTimeoutDetection { get; init; }

        public required SchedulerAndGamingProfile SchedulerAndGaming { get; init; }

        public required UacConfigurationProfile UserAccountControl { get; init; }

        public required SmartScreenConfigurationProfile SmartScreen { get; init; }

        public required KernelMitigationProfile KernelMitigations { get; init; }

        public required CoreIsolationRegistryProfile CoreIsolationRegistry { get; init; }

        public required DmaProtectionPolicyProfile DmaProtectionPolicy { get; init; }

        public required DeviceGuardProfile DeviceGuard { get; init; }

        public required TpmProfile Tpm { get; init; }

        public required SystemDriveEncryptionProfile SystemDriveEncryption { get; init; }

        public DeliveryOptimizationPolicyProfile DeliveryOptimizationPolicy { get; init; }

        public IReadOnlyList<SettingsPageVisibilityPolicyProfile> SettingsPageVisibilityPolicies { get; init; }

        public WcmPowerPolicyProfile ConnectedStandbyRadioPolicy { get; init; }

        /// <summary>
        /// Defaults to false when the initializer omits it; nothing here derives it from the nested
        /// profiles' own flags.
        /// </summary>
        public bool WindowsConfigurationChangesMade { get; init; }
    }

    public sealed record WcmPowerPolicyProfile(
        string Scope,
        string View,
        string KeyPath,
        string ValueName,
        DateTimeOffset StartedAtUtc,
        DateTimeOffset EndedAtUtc,
        string ProbeStatus,
        bool? KeyPresent,
        bool? ValuePresent,
        string ValueKind,
        uint? ConfiguredDword,
        bool? RadioPowerManagementDisabledRequested,
        string Summary,
        string ErrorKind,
        int? NativeErrorCode)
    {
        /// <summary>
        /// Fixed at false and not a positional parameter, so with-expressions and deconstruction
        /// neither change nor expose it.
        /// </summary>
        public bool WindowsConfigurationChangesMade => false;
    }

    /// <summary>
    /// The record keeps the list reference it is given, so a null or mutable list passed in is held
    /// as is.
    /// </summary>
    public sealed record BootConfigurationProfile(
        string ProbeStatus,
        IReadOnlyList<BootConfigurationSetting> TrackedExplicitSettings);
}
