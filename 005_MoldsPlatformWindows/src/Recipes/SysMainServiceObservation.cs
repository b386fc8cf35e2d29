/*
 * Reads the SysMain service's configuration and runtime status through two injected delegates,
 * checks that each observation is consistent with itself, and folds both into one read-only
 * detection message. NativeIo connects the delegates to the Windows service probe. Read calls the
 * configuration reader and then the status reader, and checks for cancellation around both calls.
 * Each reader turns a fixed set of platform exceptions into an "unavailable" summary; any other
 * exception propagates. HddReason is a separate check that returns a blocking reason when an HDD
 * is reported.
 */
using System.ComponentModel;
using System.Globalization;
using System.Security;
using Molds.Core.Domain;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Recipes;

internal static partial class SysMainServiceObservation
{
    internal const string Id = "molds.advanced.disable-sysmain";
    internal const string ContextProperty = "molds.sysmain-details-observation";

    /// <summary>
    /// Connects both observation delegates to the Windows service probe; Read only sees the
    /// delegates, so another source can be passed in instead.
    /// </summary>
    internal static SysMainObservationIo NativeIo()
    {
        return new SysMainObservationIo(
            WindowsServiceStatusProbe.ReadConfiguration,
            WindowsServiceStatusProbe.ReadObservation);
    }

    /// <summary>
    /// Matches media type case-insensitively, so "hdd" also counts; an empty disk list gives null,
    /// meaning no block.
    /// </summary>
    internal static string? HddReason(SystemProfile system)
    {
        return system.StorageDisks.Any(disk =>
            string.Equals(disk.MediaType, "HDD", StringComparison.OrdinalIgnoreCase))
            ? "An HDD is reported on this system; SysMain caching can benefit rotational storage, so this control stays unavailable."
            : null;
    }

    internal static TweakDetection Read(
        SysMainObservationIo io,
        CancellationToken cancellationToken)
    {
        // Checks run before, between and after the two reads, so a cancelled token throws
        // OperationCanceledException instead of returning a summary, even when both reads have
        // already finished.
        cancellationToken.ThrowIfCancellationRequested();
        string configurationSummary = ReadConfiguration(io);
        cancellationToken.ThrowIfCancellationRequested();
        string statusSummary = ReadStatus(io);
        cancellationToken.ThrowIfCancellationRequested();
        // The result is always NotApplicable without a fingerprint; this recipe only reports what
        // it observes and never offers a change.
        return TweakDetection.NotApplicable(
            $"SysMain read-only observation. {configurationSummary} {statusSummary} " +
            "Separate reads are not atomic. Reported configuration and runtime status do not prove performance benefit, exact recovery or permission to change the service.");
    }

    private static string ReadConfiguration(SysMainObservationIo io)
    {
        try
        {
            ServiceConfigurationObservation? observation = io.Configuration("SysMain");
            // A success must have a configuration and neither an error code nor an incomplete
            // reason. A failure must have a defined stage, no configuration, and exactly one of an
            // error code or a non-blank reason. For example, a failure with error code 5 and a
            // reason is rejected, and so is a failure with no code and a whitespace reason.
            if (observation is null
                || observation.ServiceName != "SysMain"
                || observation.CompletedAtUtc < observation.StartedAtUtc
                || (observation.ReadSucceeded
                    && (observation.Configuration is null
                        || observation.ErrorCode is not null
                        || observation.IncompleteReason is not null))
                || (!observation.ReadSucceeded
                    && (!Enum.IsDefined(observation.Stage)
                        || observation.Configuration is not null
                        || (observation.ErrorCode is null && string.IsNullOrWhiteSpace(observation.IncompleteReason))
                        || (observation.ErrorCode is not null && observation.IncompleteReason is not null))))
            {
                return "Configuration: incomplete or inconsistent observation; no state inferred.";
            }

            // On failure, ServiceAbsent wins over the stage and error report; a missing error code
            // prints as "not reported".
            string state = observation.ReadSucceeded
                ? $"Start type {observation.Configuration!.Value.StartType.ToString(CultureInfo.InvariantCulture)}; " +
                  $"service type {observation.Configuration.Value.ServiceType.ToString(CultureInfo.InvariantCulture)}; " +
                  $"error control {observation.Configuration.Value.ErrorControl.ToString(CultureInfo.InvariantCulture)}"
                : observation.ServiceAbsent
                    ? "service not present at OpenService (1060)"
                    : $"unavailable at {observation.Stage} (error {observation.ErrorCode?.ToString(CultureInfo.InvariantCulture) ?? "not reported"})";
            // The round-trip "O" format keeps the exact start and end instants of the read window.
            return $"Configuration [{observation.StartedAtUtc:O} — {observation.CompletedAtUtc:O}]: {state}.";
        }
        catch (Exception exception) when (IsReadFailure(exception))
        {
            return $"Configuration: unavailable ({exception.GetType().Name}); no state inferred.";
        }
    }

    private static string ReadStatus(SysMainObservationIo io)
    {
        try
        {
            ServiceStatusObservation? observation = io.Status("SysMain");
            // A success must carry a status and no error code; a failure must carry a defined stage
            // and no status.
            if (observation is null
                || observation.ServiceName != "SysMain"
                || observation.CompletedAtUtc < observation.StartedAtUtc
                || (observation.ReadSucceeded
                    && (observation.Status is null || observation.ErrorCode is not null))
                || (!observation.ReadSucceeded
                    && (!Enum.IsDefined(observation.Stage) || observation.Status is not null)))
            {
                return "Status: incomplete or inconsistent observation; no state inferred.";
            }

            // Unlike configuration, a failed status read passes validation without an error code
            // or reason. A RawState outside 1 to 7 prints as "unknown state" followed by the
            // value, or with nothing after it when RawState is null.
            string state = observation.ReadSucceeded
                ? observation.RawState switch
                {
                    1 => "stopped",
                    2 => "start pending",
                    3 => "stop pending",
                    4 => "running",
                    5 => "continue pending",
                    6 => "pause pending",
                    7 => "paused",
                    var raw => "unknown state " + raw?.ToString(CultureInfo.InvariantCulture),
                }
                : observation.ServiceAbsent
                    ? "service not present at OpenService (1060)"
                    : $"unavailable at {observation.Stage} (error {observation.ErrorCode?.ToString(CultureInfo.InvariantCulture) ?? "not reported"})";
            return $"Status [{observation.StartedAtUtc:O} — {observation.CompletedAtUtc:O}]: {state}.";
        }
        catch (Exception exception) when (IsReadFailure(exception))
        {
            return $"Status: unavailable ({exception.GetType().Name}); no state inferred.";
        }
    }

    /// <summary>
    /// Treats Win32, access, security, missing-DLL, missing-entry-point and unsupported-platform
    /// exceptions as expected read failures.
    /// </summary>
    private static bool IsReadFailure(Exception exception)
    {
        return exception is Win32Exception or InvalidOperationException
            or UnauthorizedAccessException or SecurityException
            or DllNotFoundException or EntryPointNotFoundException
            or PlatformNotSupportedException;
    }
}
