/*
 * Immutable records describing the outcome of a device power audit. A DevicePowerAuditReport
 * gathers per-adapter power and advanced-setting results, each with a recommendation, plus
 * wake-capable devices and free-form observations, alongside a system context and an overall
 * status.
 */
using Molds.Core.Devices;

namespace Molds.Platform.Windows.Diagnostics;

public sealed record NetworkAdapterPowerAuditItem
{
    public required string Name { get; init; }

    public required string InterfaceDescription { get; init; }

    public required string Status { get; init; }

    public string? LinkSpeed { get; init; }

    /// <summary>
    /// The probe status is required, while the five setting values below are nullable, so a status
    /// can be recorded even when a setting is left null.
    /// </summary>
    public required string PowerManagementProbeStatus { get; init; }

    public string? AllowComputerToTurnOffDevice { get; init; }

    public string? SelectiveSuspend { get; init; }

    public string? DeviceSleepOnDisconnect { get; init; }

    public string? WakeOnMagicPacket { get; init; }

    public string? WakeOnPattern { get; init; }

    public required string AdvancedPropertyProbeStatus { get; init; }

    /// <summary>
    /// Both counts are required, but nothing in this record ties the recognized count to the total
    /// or to the size of AdvancedSettings.
    /// </summary>
    public required int AdvancedPropertyTotalCount { get; init; }

    public required int AdvancedPropertyRecognizedCount { get; init; }

    /// <summary>
    /// Defaults to an empty list when an initializer omits it.
    /// </summary>
    public IReadOnlyList<NetworkAdapterAdvancedSettingAuditItem> AdvancedSettings { get; init; } = [];

    public required DevicePowerRecommendation Recommendation { get; init; }

    public required string Assessment { get; init; }

    public required bool CandidateForFutureTransactionalTweak { get; init; }
}

public sealed record WakeDeviceAuditItem
{
    public required string Name { get; init; }

    /// <summary>
    /// Required but nullable, so callers must set it explicitly and can use null to mean unknown
    /// rather than false.
    /// </summary>
    public required bool? WakeArmed { get; init; }

    public required bool? WakeProgrammable { get; init; }
}

public sealed record DevicePowerObservation
{
    public required string Id { get; init; }

    public required string Decision { get; init; }

    public required string Assessment { get; init; }
}

public sealed record DevicePowerAuditReport
{
    public required string Status { get; init; }

    public required DevicePowerSystemContext SystemContext { get; init; }

    public IReadOnlyList<NetworkAdapterPowerAuditItem> NetworkAdapters { get; init; } = [];

    public IReadOnlyList<WakeDeviceAuditItem> WakeDevices { get; init; } = [];

    public IReadOnlyList<DevicePowerObservation> Observations { get; init; } = [];

    /// <summary>
    /// Required, so every report has to state explicitly whether any Windows configuration was
    /// changed.
    /// </summary>
    public required bool WindowsConfigurationChangesMade { get; init; }
}
