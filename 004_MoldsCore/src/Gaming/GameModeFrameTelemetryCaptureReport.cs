/*
 * Holds the saved outcome of one frame-telemetry capture, tying the measured executable, the
 * collector and the raw CSV (each by absolute path and SHA-256) to a session, profile and preset.
 * Validate enforces the rules a stored report must meet. The success state decides whether a
 * metric summary and, under schema 2, integrity evidence must be present or absent. The two
 * computed flags read that same state to say whether the metrics count or the sample must be taken
 * again. ObserveMatchingSessionAfterCapture validates first, then returns a copy whose bundle
 * binding records whether a later monitoring session matched this capture.
 */
using System.Text.Json;

namespace Molds.Core.Gaming;

public sealed record GameModeFrameTelemetryCaptureReport
{
    /// <summary>
    /// Can be null at run time despite the initializer, so Validate and
    /// ObserveMatchingSessionAfterCapture both guard for that.
    /// </summary>
    public GameModeBundleCaptureBinding BundleBinding { get; init; } = null!;

    /// <summary>
    /// Stays 1 when not set, so such a report is read as legacy schema 1 and may not carry
    /// integrity evidence.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public required Guid CaptureId { get; init; }

    public required Guid SessionId { get; init; }

    public required Guid ProfileId { get; init; }

    public required string PresetId { get; init; }

    public required string ExecutablePath { get; init; }

    public required string ExecutableSha256 { get; init; }

    public required int ProcessId { get; init; }

    public required DateTimeOffset ProcessStartTimeUtc { get; init; }

    public required DateTimeOffset StartedAtUtc { get; init; }

    public required DateTimeOffset FinishedAtUtc { get; init; }

    public required GameModeFrameTelemetryCollectorKind CollectorKind { get; init; }

    public required string CollectorVersion { get; init; }

    public required string CollectorExecutablePath { get; init; }

    public required string RawCsvPath { get; init; }

    public required string RawCsvSha256 { get; init; }

    public required bool ExactProcessFilterApplied { get; init; }

    public required bool DroppedFramesExcluded { get; init; }

    public required GameModeFrameTelemetryCaptureState State { get; init; }

    public GameModeFrameTelemetrySummary? Summary { get; init; }

    /// <summary>
    /// Required for a successful schema-2 report and forbidden in every other case; its quality
    /// drives both computed flags.
    /// </summary>
    public GameModeFrameTelemetryIntegrityEvidence? Integrity { get; init; }

    public required string Message { get; init; }

    /// <summary>
    /// True for a successful sample with a metric summary that is either a legacy schema-1 report or a
    /// schema-2 report whose integrity quality is accepted, with or without a warning.
    /// </summary>
    public bool HasMeasuredFrameMetrics =>
        State == GameModeFrameTelemetryCaptureState.Succeeded &&
        Summary is not null &&
        (SchemaVersion == 1 ||
        Integrity?.Quality is
            GameModeFrameTelemetryCaptureQuality.AcceptedClean or
            GameModeFrameTelemetryCaptureQuality.AcceptedWithWarning);

    /// <summary>
    /// True only for a successful report whose integrity quality is rejected.
    /// </summary>
    public bool RequiresRepeat => State == GameModeFrameTelemetryCaptureState.Succeeded &&
        Integrity?.Quality == GameModeFrameTelemetryCaptureQuality.Rejected;

    public void Validate()
    {
        GameModeFrameTelemetryCaptureRequest.ValidateBinding(
            BundleBinding,
            SessionId,
            ProfileId,
            ProcessId,
            ProcessStartTimeUtc,
            PresetId);
        // If the binding is null, the lifted comparison yields false, so this check is skipped
        // rather than thrown.
        if (BundleBinding?.SessionObservedAtUtc > StartedAtUtc)
        {
            throw new InvalidDataException("Capture configuration evidence must precede frame acquisition.");
        }
        if (SchemaVersion is not 1 and not 2)
            throw new InvalidDataException("Unsupported Game Mode frame-telemetry schema version.");
        if (CaptureId == Guid.Empty || SessionId == Guid.Empty || ProfileId == Guid.Empty)
            throw new ArgumentException("Frame telemetry report identifiers are required.");
        ArgumentException.ThrowIfNullOrWhiteSpace(PresetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutableSha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(CollectorVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(CollectorExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(RawCsvPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(RawCsvSha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(Message);

        if (!Path.IsPathFullyQualified(ExecutablePath) ||
            !Path.IsPathFullyQualified(CollectorExecutablePath) ||
            !Path.IsPathFullyQualified(RawCsvPath))
        {
            throw new InvalidDataException("Frame telemetry report paths must be absolute.");
        }

        // Each hash must be exactly 64 hex characters in either case, so a 63-character value or
        // one with a 0x prefix fails.
        if (ExecutableSha256.Length != 64 || ExecutableSha256.Any(character => !Uri.IsHexDigit(character)) ||
            RawCsvSha256.Length != 64 || RawCsvSha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("Frame telemetry report SHA-256 values are invalid.");
        }

        // Equal start and finish times pass, so a zero-length capture window is allowed; only a
        // finish before the start fails.
        if (ProcessId <= 0 || FinishedAtUtc < StartedAtUtc)
            throw new InvalidDataException("Frame telemetry process or timestamp data is invalid.");
        if (!ExactProcessFilterApplied)
            throw new InvalidDataException("A saved frame telemetry report must prove exact PID filtering.");

        if (State == GameModeFrameTelemetryCaptureState.Succeeded)
        {
            if (!DroppedFramesExcluded)
            {
                throw new InvalidDataException(
                    "A successful frame telemetry sample must exclude dropped presents from the measured frame cadence.");
            }
            // A present summary is validated before the null check, while a null summary skips
            // validation and then throws below.
            Summary?.Validate();
            if (Summary is null)
                throw new InvalidDataException("A successful frame telemetry report requires a metric summary.");
            if (SchemaVersion == 2)
            {
                Integrity?.Validate();
                if (Integrity is null)
                    throw new InvalidDataException("A schema-2 frame telemetry report requires frame-sample integrity evidence.");
            }
            else if (Integrity is not null)
            {
                throw new InvalidDataException("A legacy schema-1 frame telemetry report cannot carry schema-2 integrity evidence.");
            }
        }
        else if (Summary is not null || Integrity is not null)
        {
            throw new InvalidDataException("A non-success frame telemetry report cannot contain accepted metrics or integrity evidence.");
        }
    }

    public GameModeFrameTelemetryCaptureReport ObserveMatchingSessionAfterCapture(
        GameModeProcessSession? session)
    {
        // Validating first means an invalid report throws before any copy is made; with a null
        // binding, the same instance comes back unchanged.
        Validate();
        return BundleBinding is null
            ? this
            : this with
            {
                BundleBinding = BundleBinding with
                {
                    MatchingMonitoringSessionObservedAfterCapture =
                        session is not null &&
                        BundleBinding.MatchesMonitoringSession(session) &&
                        Path.GetFullPath(session.ExecutablePath).Equals(
                            Path.GetFullPath(ExecutablePath),
                            StringComparison.OrdinalIgnoreCase) &&
                        session.ExecutableSha256.Equals(ExecutableSha256, StringComparison.OrdinalIgnoreCase)
                }
            };
    }
}
