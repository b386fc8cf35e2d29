/*
 * Builds a read-only evidence report for one finished Game Mode session, but only after the
 * session and its recovery journal pass every check. Create first has each input validate itself,
 * then requires a terminal session and a closed journal with verified restore. It then matches the
 * two by session, profile, executable path and hash, and does the same for any frame telemetry
 * sample. Only then does it merge session flags with journal observations into one report,
 * validate that report and return it.
 */
using System;
using System.IO;
using System.Linq;

namespace Molds.Core.Gaming;

/// <summary>
/// Creates immutable evidence only after a Game Mode session and its recovery
/// journal have both reached a verified terminal state.
/// </summary>
public sealed class GameModeSessionEvidenceReportFactory
{
    /// <summary>
    /// Every failed check throws InvalidOperationException and nothing is returned. generatedAtUtc
    /// is copied as given. ReportId is a new Guid on each call, so two calls with the same inputs
    /// give different reports.
    /// </summary>
    public GameModeSessionEvidenceReport Create(
        GameModeProcessSession session,
        GameModeRecoveryJournal journal,
        DateTimeOffset generatedAtUtc,
        GameModeFrameTelemetryCaptureReport? frameTelemetry = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(journal);
        // Each object checks its own consistency first, so the cross-checks below compare values
        // that are already well formed.
        session.Validate();
        journal.Validate();

        // Completed, Cancelled and Failed are the only states accepted here; a session still
        // running or attaching has no finish time or restore outcome to report.
        if (session.State is not (GameModeProcessSessionState.Completed or GameModeProcessSessionState.Cancelled
            or GameModeProcessSessionState.Failed))
        {
            throw new InvalidOperationException("Only a terminal Game Mode process session can produce evidence.");
        }
        // All three conditions are required. A journal that is terminal but has no verified
        // restore or no close time is rejected.
        if (!journal.IsTerminal || !journal.RestoreVerified || journal.ClosedAtUtc is null)
        {
            throw new InvalidOperationException(
                "The recovery journal must be terminal with verified restore before evidence is saved.");
        }
        // Paths are compared after Path.GetFullPath and without regard to case, so
        // "C:\Games\.\a.exe" matches "c:\games\a.exe". Hashes also ignore case, and the report
        // later stores the hash in upper case.
        if (journal.SessionId != session.SessionId || journal.ProfileId != session.ProfileId ||
            !Path.GetFullPath(journal.ExecutablePath).Equals(
                Path.GetFullPath(session.ExecutablePath), StringComparison.OrdinalIgnoreCase) ||
            !journal.ExecutableSha256.Equals(session.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The terminal recovery journal does not match the Game Mode process session.");
        }

        // A session in a terminal state can still lack a finish time, and that case throws here.
        // finishedAt is needed later for the supervised duration.
        var finishedAt = session.FinishedAtUtc ?? throw new InvalidOperationException(
            "The terminal Game Mode process session does not contain a finish time.");
        if (frameTelemetry is not null)
        {
            frameTelemetry.Validate();
            // A sample is accepted only if it has measured metrics and a summary, and if it
            // matches the session's ID, profile, process ID, preset, path and hash. PresetId is
            // compared ordinally and so is case-sensitive, unlike the path and hash.
            if (!frameTelemetry.HasMeasuredFrameMetrics || frameTelemetry.Summary is null ||
                frameTelemetry.SessionId != session.SessionId ||
                frameTelemetry.ProfileId != session.ProfileId ||
                frameTelemetry.ProcessId != session.ProcessId ||
                !frameTelemetry.PresetId.Equals(session.PresetId, StringComparison.Ordinal) ||
                !Path.GetFullPath(frameTelemetry.ExecutablePath).Equals(
                    Path.GetFullPath(session.ExecutablePath), StringComparison.OrdinalIgnoreCase) ||
                !frameTelemetry.ExecutableSha256.Equals(
                    session.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The frame telemetry sample does not match the terminal Game Mode process session.");
            }
        }

        // Power counts as applied if the session enabled it or the journal saw it activate. When
        // neither is true, AppliedPowerPolicyMode is null and AppliedPowerTargetCount is 0, even
        // if the session holds values for them.
        var powerEffectRecorded = session.PowerPolicyEnabled || journal.PowerActivationObserved;
        // Duration is finish time minus attach time in whole milliseconds: attached 10:00:00.000
        // and finished 10:00:02.500 gives 2500. A finish before the attach clamps to 0, and a
        // session never attached gives null. Each "Restored" or "Deleted" flag is true when no
        // checkpoint of that kind existed, because there was nothing to undo.
        // PreparedPowerTargetCount is null when a power checkpoint exists but no prepared targets
        // were recorded. The Summary! in the conclusion is safe to dereference because the
        // telemetry check above rejects a null Summary.
        var evidence = new GameModeSessionEvidenceReport
        {
            ReportId = Guid.NewGuid(), SessionId = session.SessionId, ProfileId = session.ProfileId,
            GeneratedAtUtc = generatedAtUtc, ExecutablePath = Path.GetFullPath(session.ExecutablePath),
            ExecutableSha256 = session.ExecutableSha256.ToUpperInvariant(),
            PresetId = session.PresetId, TerminalState = session.State, ProcessId = session.ProcessId,
            AttachedAtUtc = session.AttachedAtUtc, FinishedAtUtc = finishedAt,
            SupervisedDurationMilliseconds = session.AttachedAtUtc is null ? null :
                Math.Max(0, (long)(finishedAt - session.AttachedAtUtc.Value).TotalMilliseconds),
            ExactProcessIdentityVerified = session.ExactProcessIdentityVerified,
            PriorityPolicyApplied = session.CpuPolicyEnabled || journal.ProcessPriorityActivationObserved,
            PriorityAssignmentNotAttempted = session.ProcessPriorityAssignmentNotAttempted,
            TimerPolicyApplied = journal.TimerPolicyApplied,
            CpuSetPolicyApplied = session.CpuSetPolicyEnabled || journal.CpuSetActivationObserved,
            CpuSetAssignmentNotAttempted = session.CpuSetAssignmentNotAttempted,
            PowerPolicyApplied = powerEffectRecorded,
            PowerLegacyChangeOrActivationRecorded = journal.PowerPolicyApplied,
            PowerCreationStage = session.PowerCreationEvidence?.Stage,
            NetworkPolicyApplied = session.NetworkPolicyEnabled || journal.NetworkActivationObserved,
            NetworkConfigurationChangesReported = session.NetworkPolicyChanged,
            NetworkLegacyChangeOrActivationRecorded = journal.NetworkPolicyApplied,
            RequestedCpuSetPolicyMode = session.RequestedCpuSetPolicyMode,
            AppliedCpuSetPolicyMode = session.AppliedCpuSetPolicyMode,
            RequestedPowerPolicyMode = session.RequestedPowerPolicyMode,
            AppliedPowerPolicyMode = powerEffectRecorded ? session.AppliedPowerPolicyMode : null,
            RequestedNetworkPolicyMode = session.RequestedNetworkPolicyMode,
            AppliedNetworkPolicyMode = session.AppliedNetworkPolicyMode,
            OriginalProcessPriorityClass = session.OriginalProcessPriorityClass,
            AppliedProcessPriorityClass = session.AppliedProcessPriorityClass,
            AppliedProcessDefaultCpuSetIds = session.AppliedProcessDefaultCpuSetIds.ToArray(),
            TemporaryPowerSchemeGuid = session.TemporaryPowerSchemeGuid,
            AppliedPowerTargetCount = powerEffectRecorded ? session.AppliedPowerSettingTargets.Count : 0,
            PreparedPowerTargetCount = session.HasPowerCheckpoint ? session.PreparedPowerSettingTargets?.Count : 0,
            TemporaryNetworkQosPolicyName = session.AppliedNetworkQosTarget?.PolicyName,
            NetworkDscpValue = session.AppliedNetworkQosTarget?.DscpValue,
            RestoreVerified = journal.RestoreVerified,
            ProcessPriorityRestored = !session.HasPriorityCheckpoint || session.ProcessPriorityRestored,
            ProcessPriorityScopeEndReason = session.ProcessPriorityScopeEndReason,
            CpuSetPolicyRestored = !session.HasCpuSetCheckpoint || session.CpuSetPolicyRestored,
            CpuSetScopeEndReason = session.CpuSetScopeEndReason,
            PowerPolicyRestored = !session.HasPowerCheckpoint || session.PowerPolicyRestored,
            TemporaryPowerSchemeDeleted = !session.HasPowerCheckpoint || session.TemporaryPowerSchemeDeleted,
            NetworkPolicyRestored = !session.HasNetworkCheckpoint || session.NetworkPolicyRestored,
            TemporaryNetworkQosPolicyDeleted = !session.HasNetworkCheckpoint || session.TemporaryNetworkQosPolicyDeleted,
            WindowsConfigurationChangesMade = journal.WindowsConfigurationChangesMade,
            PerformanceMeasurementState = frameTelemetry is null
                ? GameModePerformanceMeasurementState.NotMeasured
                : GameModePerformanceMeasurementState.FrameSampleCaptured,
            FrameTelemetryCaptureId = frameTelemetry?.CaptureId,
            FrameTelemetryCollector = frameTelemetry?.CollectorKind.ToString(),
            FrameTelemetryFrameCount = frameTelemetry?.Summary?.FrameCount,
            AverageFps = frameTelemetry?.Summary?.AverageFps,
            P95FrameTimeMilliseconds = frameTelemetry?.Summary?.P95FrameTimeMilliseconds,
            P99FrameTimeMilliseconds = frameTelemetry?.Summary?.P99FrameTimeMilliseconds,
            FrameTelemetryRawCsvSha256 = frameTelemetry?.RawCsvSha256,
            PerformanceConclusion = frameTelemetry is null
                ? "Session mechanics and verified restoration were recorded. FPS, frame-time, " +
                  "input-latency, and network-performance improvement were not measured by this report."
                : $"One exact-PID PresentMon frame sample was captured ({frameTelemetry.Summary!.AverageFps:F1} FPS " +
                  $"average, p95 {frameTelemetry.Summary.P95FrameTimeMilliseconds:F2} ms, p99 " +
                  $"{frameTelemetry.Summary.P99FrameTimeMilliseconds:F2} ms). This single sample is not a baseline/" +
                  "candidate comparison and does not prove a performance improvement.",
        };
        // The finished report checks its own rules, so a combination of fields it does not allow
        // throws here instead of being returned.
        evidence.Validate();
        return evidence;
    }
}
