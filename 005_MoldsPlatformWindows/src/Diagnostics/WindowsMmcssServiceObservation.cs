/*
 * Reads the MMCSS service configuration and then its status through two reader functions, and
 * joins both snapshots into one MmcssServiceProfile record. The parameterless Capture supplies the
 * Windows service probe readers, while the other overload takes injected readers. Each snapshot
 * must report the MMCSS service name, compared case-insensitively, or capture stops with
 * InvalidDataException.
 */
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Re-join MMCSS configuration and status snapshots. The configuration read runs
/// before the status read; start times are diagnostic metadata, not an atomic interval.
/// </summary>
public sealed record MmcssServiceProfile(
    DateTimeOffset ConfigurationStartedUtc,
    DateTimeOffset ConfigurationCompletedUtc,
    string ConfigurationStage,
    uint? ConfigurationServiceType,
    uint? StartType,
    int? ConfigurationError,
    string ConfigurationIncompleteReason,
    DateTimeOffset StatusStartedUtc,
    DateTimeOffset StatusCompletedUtc,
    string StatusStage,
    uint? StatusServiceType,
    uint? CurrentState,
    int? StatusError);

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsMmcssServiceObservation
{
    private const string ServiceName = "MMCSS";

    internal static MmcssServiceProfile Capture()
    {
        return Capture(
            WindowsServiceStatusProbe.ReadConfiguration,
            WindowsServiceStatusProbe.ReadObservation);
    }

    /// <summary>
    /// The configuration read completes before the status read begins. If the configuration names
    /// another service, the status reader is never called.
    /// </summary>
    internal static MmcssServiceProfile Capture(
        Func<string, ServiceConfigurationObservation> readConfiguration,
        Func<string, ServiceStatusObservation> readStatus)
    {
        ArgumentNullException.ThrowIfNull(readConfiguration);
        ArgumentNullException.ThrowIfNull(readStatus);

        ServiceConfigurationObservation configuration = readConfiguration(ServiceName);
        if (!string.Equals(configuration.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The MMCSS configuration has a different service identity.");
        }

        ServiceStatusObservation status = readStatus(ServiceName);
        if (!string.Equals(status.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The MMCSS status has a different service identity.");

        // Null configuration or status data becomes null fields rather than an error, so such a
        // snapshot still yields a profile with its stage, error code and timestamps.
        return new(
            configuration.StartedAtUtc,
            configuration.CompletedAtUtc,
            configuration.Stage.ToString(),
            configuration.Configuration?.ServiceType,
            configuration.Configuration?.StartType,
            configuration.ErrorCode,
            configuration.IncompleteReason,
            status.StartedAtUtc,
            status.CompletedAtUtc,
            status.Stage.ToString(),
            status.Status is { } value ? value.ServiceType : null,
            status.Status is { } value2 ? value2.CurrentState : null,
            status.ErrorCode);
    }
}
