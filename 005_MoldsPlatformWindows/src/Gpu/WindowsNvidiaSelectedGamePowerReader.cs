/*
 * Reads one driver-profile DWORD setting for a selected game executable through an injected
 * reader. It returns an observation stamped with an operation id and start and end times.
 * ReadAsync runs the synchronous Read on the thread pool. Read checks the path, the qualification
 * gate, the scope of the returned data, the application count and the setting's provenance in
 * turn, recording the first failing check as a reason code. Expected failures become an
 * Unavailable observation, and only cancellation of the caller's token propagates. The two clock
 * readings must bracket the application read interval, or the result is downgraded.
 */
using System.Collections.Immutable;
using System.Security;
using Molds.Application.Gpu;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Power;
using static Molds.Platform.Windows.Gpu.WindowsNvidiaDrsFastProbe;

namespace Molds.Platform.Windows.Gpu;

public sealed class WindowsNvidiaSelectedGamePowerReader : INvidiaSelectedGamePowerReader
{
    public const string NativeQualificationPendingReason =
        "Selected-game driver profile inspection requires target-Windows native qualification.";

    private readonly Func<string, IReadOnlyCollection<uint>, CancellationToken, SelectedGameDwordObservation>
        _readSelected;
    private readonly Func<DateTimeOffset> _clock;
    private readonly string? _qualificationPendingReason;

    public string? QualificationPendingReason => _qualificationPendingReason;

    /// <summary>
    /// The public constructor passes the pending reason, so a default-built instance never calls
    /// the native reader and reports READ_QUALIFICATION_PENDING for any non-blank path.
    /// </summary>
    public WindowsNvidiaSelectedGamePowerReader()
        : this(ReadSelectedGameDwords, () => DateTimeOffset.UtcNow, NativeQualificationPendingReason)
    {
    }

    /// <summary>
    /// A null qualificationPendingReason lets Read call readSelected; the clock must return a
    /// non-default time for any read to succeed.
    /// </summary>
    internal WindowsNvidiaSelectedGamePowerReader(
        Func<string, IReadOnlyCollection<uint>, CancellationToken, SelectedGameDwordObservation> readSelected,
        Func<DateTimeOffset> clock,
        string? qualificationPendingReason = null)
    {
        _qualificationPendingReason = qualificationPendingReason;
        _readSelected = readSelected ?? throw new ArgumentNullException(nameof(readSelected));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public Task<NvidiaSelectedGamePowerObservation> ReadAsync(
        string executablePath,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Read(executablePath, cancellationToken), cancellationToken);

    private NvidiaSelectedGamePowerObservation Read(
        string executablePath,
        CancellationToken token)
    {
        const uint PreferredPowerSettingId = 274197361u;
        const uint MaximumApplicationCount = 256u;
        token.ThrowIfCancellationRequested();
        var operationId = Guid.NewGuid();
        var start = default(DateTimeOffset);
        var end = default(DateTimeOffset);
        DateTimeOffset? applicationStart = null;
        DateTimeOffset? applicationEnd = null;
        var status = NvidiaSelectedGamePowerReadStatus.Unavailable;
        NvidiaDwordSettingProvenance? preferred = null;
        int? count = null;
        string? unavailable = null;
        try
        {
            // A default clock value throws here and is caught below. Because start stays default,
            // the interval check later replaces the reason with ACQUISITION_INTERVAL_UNAVAILABLE.
            start = _clock().ToUniversalTime();
            if (start == default)
            {
                throw new InvalidDataException("Acquisition time is unknown.");
            }
            token.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                // A blank path reports SelectionRequired with no reason code and makes no reader
                // call.
                status = NvidiaSelectedGamePowerReadStatus.SelectionRequired;
            }
            else if (QualificationPendingReason is not null)
            {
                unavailable = "READ_QUALIFICATION_PENDING";
            }
            else
            {
                var selected = _readSelected(
                    executablePath,
                    Array.AsReadOnly(new[] { PreferredPowerSettingId }),
                    token);
                token.ThrowIfCancellationRequested();
                if (selected is null || !selected.HasCorrelatedSelectedData)
                {
                    unavailable = "SELECTED_OBSERVATION_UNAVAILABLE";
                }
                else if (
                    selected.SelectedIds.Length != 1
                    || selected.SelectedIds[0] != PreferredPowerSettingId
                    || !string.Equals(
                        selected.Application.RequestedPath,
                        executablePath,
                        StringComparison.Ordinal)
                    || !string.Equals(
                        selected.File.Inspection.ExecutablePath,
                        executablePath,
                        StringComparison.Ordinal))
                {
                    unavailable = "SELECTED_SCOPE_MISMATCH";
                }
                else if (
                    selected.Application.Profile.ApplicationCount is 0 or > MaximumApplicationCount
                    || selected.Application.Profile.ApplicationCount
                        != (ulong)selected.Application.Applications.Length)
                {
                    unavailable = "APPLICATION_COUNT_UNAVAILABLE";
                }
                else if (!TryDescribeSelectedApplicationDword(
                             selected.Application,
                             PreferredPowerSettingId,
                             out var provenance)
                         || provenance is null
                         || provenance.SettingId != PreferredPowerSettingId)
                {
                    unavailable = "PREFERRED_POWER_DWORD_UNAVAILABLE";
                }
                else
                {
                    preferred = provenance;
                    // The checked cast cannot overflow because the count was bounded to 256 above.
                    count = checked((int)selected.Application.Profile.ApplicationCount);
                    applicationStart = selected.ApplicationReadStartedAtUtc;
                    applicationEnd = selected.ApplicationReadCompletedAtUtc;
                    status = NvidiaSelectedGamePowerReadStatus.Observed;
                }
            }
        }
        catch (OperationCanceledException)
            when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error) when (IsReadFailure(error))
        {
            // The exception type name becomes the reason code, and any partial result is cleared.
            unavailable = error.GetType().Name;
            status = NvidiaSelectedGamePowerReadStatus.Unavailable;
            preferred = null;
            count = null;
        }
        // The end time is read in its own try, so a failure here still yields an observation.
        try
        {
            end = _clock().ToUniversalTime();
        }
        catch (OperationCanceledException)
            when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error) when (IsReadFailure(error))
        {
            unavailable = "ACQUISITION_CLOCK_UNAVAILABLE";
            status = NvidiaSelectedGamePowerReadStatus.Unavailable;
            preferred = null;
            count = null;
        }
        token.ThrowIfCancellationRequested();
        // An Observed result requires start <= application start <= application end <= end. For
        // example, start at 0 s, an application read from 1 s to 2 s and end at 3 s passes, while
        // an application end at 4 s fails.
        var applicationIntervalInvalid =
            status == NvidiaSelectedGamePowerReadStatus.Observed
            && (applicationStart is not { } observedApplicationStart
                || applicationEnd is not { } observedApplicationEnd
                || observedApplicationStart < start
                || observedApplicationEnd < observedApplicationStart
                || end < observedApplicationEnd);
        // This check also applies to SelectionRequired results and earlier failures, overwriting
        // their status and reason when the outer clock readings are missing or reversed.
        if (start == default || end == default || end < start
            || applicationIntervalInvalid)
        {
            unavailable = "ACQUISITION_INTERVAL_UNAVAILABLE";
            status = NvidiaSelectedGamePowerReadStatus.Unavailable;
            preferred = null;
            count = null;
        }
        return new NvidiaSelectedGamePowerObservation(
            operationId, start, end, status, preferred, count, unavailable);
    }

    /// <summary>
    /// Exceptions outside this list are not caught and propagate out of Read.
    /// </summary>
    private static bool IsReadFailure(Exception error) =>
        error is ArgumentException or InvalidOperationException or InvalidDataException
            or IOException or UnauthorizedAccessException or SecurityException
            or System.Runtime.InteropServices.ExternalException or DllNotFoundException
            or EntryPointNotFoundException or BadImageFormatException or OverflowException
            or TimeoutException or OperationCanceledException;
}
