/*
 * Immutable records capture registry values, services and scheduled tasks, each tagged with a
 * surface id and display name. One lockdown state record groups them into three read-only lists.
 * Nullable members such as StartType, StateCode and Enabled can hold no value.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Privacy;

internal sealed record CompatibilityTelemetryRegistryState(
    string SurfaceId,
    string DisplayName,
    string KeyPath,
    string ValueName,
    int DesiredDword,
    bool KeyExisted,
    RegistryValueSnapshot Snapshot);

internal sealed record CompatibilityTelemetryServiceState(
    string SurfaceId,
    string DisplayName,
    string ServiceName,
    bool Exists,
    int? StartType,
    int? StateCode,
    RegistryValueSnapshot DelayedAutoStart);

internal sealed record CompatibilityTelemetryTaskState(
    string SurfaceId,
    string DisplayName,
    string TaskPath,
    bool Exists,
    bool? Enabled)
{
    /// <summary>
    /// When this is null, JSON serialization writes no RegistrationXml property at all, rather than
    /// writing an explicit null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RegistrationXml { get; init; }
}

internal sealed record CompatibilityTelemetryLockdownState(
    IReadOnlyList<CompatibilityTelemetryRegistryState> RegistryValues,
    IReadOnlyList<CompatibilityTelemetryServiceState> Services,
    IReadOnlyList<CompatibilityTelemetryTaskState> Tasks);
