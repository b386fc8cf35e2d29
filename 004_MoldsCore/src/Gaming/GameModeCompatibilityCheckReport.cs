/*
 * Defines the saved result of a read-only compatibility pre-flight, with a Validate method that
 * checks the record is consistent with itself and throws on the first rule it breaks. Validate
 * works in a fixed order. It checks the schema, identifiers and timestamps, then the nested
 * identity and collector objects, then that the state is terminal and the run was read-only. Next
 * it checks that topology and telemetry capture refer to the same executable, process and time
 * window. Last come the rules that tie State to the two permission flags and to the issues.
 * MatchesExecutableIdentity compares the saved path and hash with a profile's without throwing.
 */
using System.IO;

namespace Molds.Core.Gaming;

/// <summary>Durable result of a user-initiated, read-only compatibility pre-flight.</summary>
public sealed record GameModeCompatibilityCheckReport
{
    /// <summary>
    /// Validate accepts only 1, so a report carrying any other value fails at the very first check.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public required Guid CheckId { get; init; }
    public required Guid ProfileId { get; init; }
    public required GameExecutableIdentitySnapshot ExecutableIdentity { get; init; }
    public required DateTimeOffset StartedAtUtc { get; init; }
    public required DateTimeOffset FinishedAtUtc { get; init; }
    public required GameModeCompatibilityState State { get; init; }
    public required string Title { get; init; }
    public required string Summary { get; init; }
    public required bool CanRunSupervisedSession { get; init; }
    public required bool CanRunBenchmark { get; init; }
    public required bool WindowsConfigurationChangesMade { get; init; }
    public required GameModeFrameTelemetryCollectorStatus CollectorStatus { get; init; }
    public GameModeProcessTopologyEvidence? ProcessTopology { get; init; }
    public GameModeFrameTelemetryCaptureReport? TelemetryCapture { get; init; }
    /// <summary>
    /// The empty-array default does not stop an initializer from setting null, which is why
    /// Validate tests for null before iterating.
    /// </summary>
    public IReadOnlyList<GameModeCompatibilityIssue> Issues { get; init; } = Array.Empty<GameModeCompatibilityIssue>();

    public void Validate()
    {
        if (SchemaVersion != 1)
        {
            throw new InvalidDataException("Unsupported Game Mode compatibility-report schema version.");
        }
        // A default DateTimeOffset counts as unset. A finish equal to the start passes, and only a
        // finish earlier than the start is rejected.
        if (CheckId == Guid.Empty || ProfileId == Guid.Empty
            || StartedAtUtc == default || FinishedAtUtc == default || FinishedAtUtc < StartedAtUtc)
        {
            throw new InvalidDataException("The Game Mode compatibility-report identity or timestamps are invalid.");
        }
        // The null checks run before the nested Validate calls, so a missing member raises
        // ArgumentNullException instead of failing inside a member call.
        ArgumentNullException.ThrowIfNull(ExecutableIdentity);
        ArgumentNullException.ThrowIfNull(CollectorStatus);
        ExecutableIdentity.Validate();
        CollectorStatus.Validate();
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(Summary);
        // Enum.IsDefined catches out-of-range values cast into the enum; NotChecked is defined but is
        // not a terminal verdict, so it is refused as well.
        if (!Enum.IsDefined(typeof(GameModeCompatibilityState), State) || State == GameModeCompatibilityState.NotChecked)
        {
            throw new InvalidDataException("A saved Game Mode compatibility report requires a terminal state.");
        }
        if (WindowsConfigurationChangesMade)
        {
            throw new InvalidDataException(
                "The Game Mode compatibility pre-flight must remain read-only and cannot record a Windows configuration change.");
        }
        ProcessTopology?.Validate();
        TelemetryCapture?.Validate();
        // Both paths are normalized with Path.GetFullPath and compared ignoring case, so for
        // example "C:\Games\x.exe" and "c:\games\.\X.EXE" count as the same executable.
        if (ProcessTopology is not null
            && !Path.GetFullPath(ProcessTopology.ExactExecutablePath)
                .Equals(Path.GetFullPath(ExecutableIdentity.ExecutablePath), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The compatibility topology does not match the saved executable identity.");
        }
        var capture = TelemetryCapture;
        if (capture is not null)
        {
            // The capture window must lie inside the report window, and matching endpoints are
            // accepted.
            if (capture.StartedAtUtc < StartedAtUtc || capture.FinishedAtUtc > FinishedAtUtc)
            {
                throw new InvalidDataException(
                    "The compatibility telemetry capture falls outside the saved pre-flight time window.");
            }
            // The capture's SessionId must equal CheckId, and its preset must be exactly
            // "compatibility-preflight" (case-sensitive). Hash strings that differ only in letter
            // case still match.
            if (capture.SessionId != CheckId
                || capture.ProfileId != ProfileId
                || !capture.PresetId.Equals("compatibility-preflight", StringComparison.Ordinal)
                || !Path.GetFullPath(capture.ExecutablePath)
                    .Equals(Path.GetFullPath(ExecutableIdentity.ExecutablePath), StringComparison.OrdinalIgnoreCase)
                || !capture.ExecutableSha256.Equals(ExecutableIdentity.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The compatibility telemetry capture does not match the pre-flight identity.");
            }
            // The process id and its start time are compared together, because an id alone can be
            // reused by a later process. This check applies only when a topology is present.
            if (ProcessTopology is not null
                && (capture.ProcessId != ProcessTopology.ExactProcessId
                    || capture.ProcessStartTimeUtc != ProcessTopology.ExactProcessStartTimeUtc))
            {
                throw new InvalidDataException(
                    "The compatibility telemetry capture does not match the exact process topology.");
            }
        }
        if (Issues is null)
        {
            throw new InvalidDataException("Game Mode compatibility issues cannot be null.");
        }
        foreach (var issue in Issues)
        {
            issue.Validate();
        }
        // Together with the Compatible block below, this makes CanRunBenchmark true exactly when
        // State is Compatible, and either way CanRunSupervisedSession must also be true.
        if (CanRunBenchmark)
        {
            if (!CanRunSupervisedSession || State != GameModeCompatibilityState.Compatible)
            {
                throw new InvalidDataException(
                    "Benchmark compatibility requires a compatible supervised-session result.");
            }
        }
        if (State == GameModeCompatibilityState.Compatible)
        {
            // If Integrity is null, the property pattern fails, so a capture without integrity
            // evidence can never back a Compatible verdict.
            if (!CanRunBenchmark
                || !CanRunSupervisedSession
                || ProcessTopology is not { ExactSelectedProcessProducedFrames: true }
                || TelemetryCapture is not { SchemaVersion: 2, HasMeasuredFrameMetrics: true, Integrity.Quality: GameModeFrameTelemetryCaptureQuality.AcceptedClean or GameModeFrameTelemetryCaptureQuality.AcceptedWithWarning })
            {
                throw new InvalidDataException(
                    "A compatible Game Mode report requires schema-2 accepted exact-process frame telemetry with integrity evidence.");
            }
        }
        // The benchmark flag is already excluded for every state except Compatible, so this rule
        // adds only the ban on session approval.
        if (State == GameModeCompatibilityState.Unsupported && CanRunSupervisedSession)
        {
            throw new InvalidDataException(
                "An unsupported process topology cannot be approved for supervised Game Mode sessions.");
        }
        if (State == GameModeCompatibilityState.Failed && (CanRunSupervisedSession || CanRunBenchmark))
        {
            throw new InvalidDataException("A failed compatibility check cannot approve a Game Mode session or benchmark.");
        }
        // An issue marked BlocksBenchmark contradicts a benchmark approval, whatever the Kind of
        // that issue.
        if (CanRunBenchmark && Issues.Any(static issue => issue.BlocksBenchmark))
        {
            throw new InvalidDataException(
                "A benchmark-compatible report cannot contain a benchmark-blocking issue.");
        }
    }

    /// <summary>
    /// Returns true only when both the normalized path (ignoring case) and the Sha256 (ignoring
    /// case) equal the profile's. Unlike Validate, it returns false on a mismatch and does not
    /// throw.
    /// </summary>
    public bool MatchesExecutableIdentity(GameModeProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Path.GetFullPath(ExecutableIdentity.ExecutablePath)
                .Equals(Path.GetFullPath(profile.ExecutablePath), StringComparison.OrdinalIgnoreCase)
            && ExecutableIdentity.Sha256.Equals(profile.ExecutableSha256, StringComparison.OrdinalIgnoreCase);
    }
}
