/*
 * Turns the evidence from a pre-flight run into a compatibility report and validates that report
 * before returning it. Evaluate picks one verdict from a chain of tests in a fixed order, so an
 * earlier condition wins over later evidence: an identity failure, then a process-topology failure
 * with no topology, then an unavailable collector, then a suspected rendering transfer, then
 * accepted telemetry, and otherwise Limited. Each branch sets the state, title, summary and both
 * permission flags, and adds one issue, except the clean Compatible case, which adds none.
 * CreateCancelled builds a fixed Cancelled report. Both methods end with report.Validate, so a
 * combination that breaks the report's rules throws instead of being returned.
 */
using System.IO;

namespace Molds.Core.Gaming;

public sealed class GameModeCompatibilityPlanner
{
    /// <summary>
    /// The topology and capture are not checked here directly. report.Validate at the end validates
    /// them and cross-checks them against the request's identity and time window.
    /// </summary>
    public GameModeCompatibilityCheckReport Evaluate(
        GameModeCompatibilityCheckRequest request,
        DateTimeOffset startedAtUtc,
        DateTimeOffset finishedAtUtc,
        GameModeFrameTelemetryCollectorStatus collectorStatus,
        GameModeProcessTopologyEvidence? topology,
        GameModeFrameTelemetryCaptureReport? telemetryCapture,
        string? failureReason = null,
        GameModeCompatibilityIssueKind? failureKind = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(collectorStatus);
        request.Validate();
        collectorStatus.Validate();
        // Rejects values cast into the enum outside its defined members, such as
        // (GameModeCompatibilityIssueKind)999. A null failureKind passes.
        if (failureKind.HasValue && !Enum.IsDefined(typeof(GameModeCompatibilityIssueKind), failureKind.Value))
        {
            throw new InvalidDataException("The compatibility failure kind is invalid.");
        }
        var issues = new List<GameModeCompatibilityIssue>();
        GameModeCompatibilityState state;
        string title;
        string summary;
        bool canRunSession;
        bool canRunBenchmark;

        // This branch is tested first, so an identity failure overrides every other input,
        // including an accepted telemetry capture.
        if (failureKind == GameModeCompatibilityIssueKind.Identity)
        {
            state = GameModeCompatibilityState.Failed;
            title = "IDENTITY REVALIDATION REQUIRED";
            summary = "The executable identity changed while the pre-flight was starting. MOLDS will not supervise or benchmark this target until the game profile is revalidated.";
            canRunSession = false;
            canRunBenchmark = false;
            issues.Add(CreateIssue(
                GameModeCompatibilityIssueKind.Identity,
                "identity-changed-during-preflight",
                failureReason ?? "The executable identity changed during the compatibility pre-flight.",
                blocksBenchmark: true,
                blocksSession: true));
        }
        else if (failureKind == GameModeCompatibilityIssueKind.ProcessTopology && topology is null)
        {
            // A ProcessTopology failure ends here only when no topology was collected. With a
            // topology present, the run falls through to the later branches.
            state = GameModeCompatibilityState.Unsupported;
            title = "UNSUPPORTED PROCESS TOPOLOGY";
            summary = "MOLDS could not select one unambiguous exact process safely. Close duplicate game instances or select the real rendering executable before retrying.";
            canRunSession = false;
            canRunBenchmark = false;
            issues.Add(CreateIssue(
                GameModeCompatibilityIssueKind.ProcessTopology,
                "ambiguous-exact-process",
                failureReason ?? "The exact rendering process could not be identified unambiguously.",
                blocksBenchmark: true,
                blocksSession: true));
        }
        else if (!collectorStatus.IsAvailable)
        {
            // This branch comes before the rendering-transfer test, so with the collector
            // unavailable, a topology that flags a transfer still yields Limited with sessions
            // allowed.
            state = GameModeCompatibilityState.Limited;
            title = "LIMITED COMPATIBILITY";
            summary = "The exact executable identity is valid, but PresentMon is unavailable. Supervised Game Mode sessions remain available; benchmark guidance is disabled until frame telemetry is installed.";
            canRunSession = true;
            canRunBenchmark = false;
            issues.Add(CreateIssue(
                GameModeCompatibilityIssueKind.TelemetryUnavailable,
                "presentmon-unavailable",
                collectorStatus.StatusMessage,
                blocksBenchmark: true,
                blocksSession: false));
        }
        else if (topology is not null && topology.RenderingTransferSuspected)
        {
            // Reached only when the collector is available and the topology reports a suspected
            // rendering transfer.
            state = GameModeCompatibilityState.Unsupported;
            title = "UNSUPPORTED PROCESS TOPOLOGY";
            summary = "The selected executable did not produce reliable frames and child-process evidence suggests rendering may have transferred to another process. MOLDS will not apply policies to an unverified target.";
            canRunSession = false;
            canRunBenchmark = false;
            issues.Add(CreateIssue(
                GameModeCompatibilityIssueKind.ProcessTopology,
                "rendering-transfer-suspected",
                topology.TopologySummary,
                blocksBenchmark: true,
                blocksSession: true));
        }
        else if (telemetryCapture is {
                // This pattern repeats the Compatible requirement in the report's Validate, so a
                // report built in this branch meets it. A null topology makes the trailing test
                // false and sends the run to the else branch.
                SchemaVersion: 2,
                HasMeasuredFrameMetrics: true,
                Integrity.Quality: GameModeFrameTelemetryCaptureQuality.AcceptedClean or GameModeFrameTelemetryCaptureQuality.AcceptedWithWarning
            } && topology?.ExactSelectedProcessProducedFrames == true)
        {
            state = GameModeCompatibilityState.Compatible;
            title = "BENCHMARK COMPATIBLE";
            // Integrity is non-null here because the branch pattern matched its Quality, so the
            // null-conditional always reaches Quality.
            summary = telemetryCapture.Integrity?.Quality == GameModeFrameTelemetryCaptureQuality.AcceptedWithWarning
                ? "Exact-process supervision and frame telemetry were confirmed. The pre-flight completed with a preserved telemetry warning; review the diagnostic before benchmarking."
                : "Exact-process supervision, foreground ownership, a stable dominant swap chain, and frame telemetry were confirmed for this executable identity.";
            canRunSession = true;
            canRunBenchmark = true;
            // Only a warning-quality capture adds an issue, and it blocks nothing, which keeps the
            // benchmark approval within Validate's rule against benchmark-blocking issues.
            if (telemetryCapture.Integrity is { Quality: GameModeFrameTelemetryCaptureQuality.AcceptedWithWarning } integrity)
            {
                issues.Add(CreateIssue(
                    GameModeCompatibilityIssueKind.TelemetryIntegrity,
                    "telemetry-warning",
                    integrity.Reason,
                    blocksBenchmark: false,
                    blocksSession: false));
            }
        }
        else
        {
            // Catches every remaining case, for example a null capture, a schema-1 capture, a
            // quality that was not accepted, or a topology whose exact process produced no frames.
            state = GameModeCompatibilityState.Limited;
            title = "LIMITED COMPATIBILITY";
            summary = "The exact game process was verified, but reliable benchmark telemetry was not confirmed. Supervised sessions remain available; repeat the pre-flight in an active gameplay scene before using benchmark guidance.";
            canRunSession = true;
            canRunBenchmark = false;
            // The message comes from the trimmed failureReason, then the capture's Message, then
            // the fixed text. For example, a failureReason of "   " is skipped in favour of the
            // capture's message.
            var issueMessage = string.IsNullOrWhiteSpace(failureReason)
                ? telemetryCapture?.Message ?? "The compatibility sample did not produce accepted exact-process frame evidence."
                : failureReason.Trim();
            issues.Add(CreateIssue(
                GameModeCompatibilityIssueKind.Retryable,
                "telemetry-not-confirmed",
                issueMessage,
                blocksBenchmark: true,
                blocksSession: false));
        }

        // WindowsConfigurationChangesMade is set to false here because Validate rejects any report
        // that records a Windows change.
        var report = new GameModeCompatibilityCheckReport
        {
            CheckId = request.CheckId,
            ProfileId = request.ProfileId,
            ExecutableIdentity = request.ExecutableIdentity,
            StartedAtUtc = startedAtUtc,
            FinishedAtUtc = finishedAtUtc,
            State = state,
            Title = title,
            Summary = summary,
            CanRunSupervisedSession = canRunSession,
            CanRunBenchmark = canRunBenchmark,
            WindowsConfigurationChangesMade = false,
            CollectorStatus = collectorStatus,
            ProcessTopology = topology,
            TelemetryCapture = telemetryCapture,
            Issues = issues,
        };
        // A capture whose session, profile, executable, process or time window disagrees with the
        // request throws InvalidDataException here, so no report is returned for it.
        report.Validate();
        return report;
    }

    /// <summary>
    /// Builds a fixed Cancelled verdict that stores no telemetry capture. It keeps supervised
    /// sessions allowed, while its single Information issue blocks only the benchmark, which
    /// matches CanRunBenchmark being false.
    /// </summary>
    public GameModeCompatibilityCheckReport CreateCancelled(
        GameModeCompatibilityCheckRequest request,
        DateTimeOffset startedAtUtc,
        DateTimeOffset finishedAtUtc,
        GameModeFrameTelemetryCollectorStatus collectorStatus,
        GameModeProcessTopologyEvidence? topology)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(collectorStatus);
        request.Validate();
        collectorStatus.Validate();
        topology?.Validate();
        var report = new GameModeCompatibilityCheckReport
        {
            CheckId = request.CheckId,
            ProfileId = request.ProfileId,
            ExecutableIdentity = request.ExecutableIdentity,
            StartedAtUtc = startedAtUtc,
            FinishedAtUtc = finishedAtUtc,
            State = GameModeCompatibilityState.Cancelled,
            Title = "COMPATIBILITY CHECK CANCELLED",
            Summary = "The read-only compatibility pre-flight was cancelled. No Game Mode policy or Windows configuration change was applied.",
            CanRunSupervisedSession = true,
            CanRunBenchmark = false,
            WindowsConfigurationChangesMade = false,
            CollectorStatus = collectorStatus,
            ProcessTopology = topology,
            TelemetryCapture = null,
            Issues =
            [
                CreateIssue(
                    GameModeCompatibilityIssueKind.Information,
                    "cancelled",
                    "Run the compatibility pre-flight again before relying on benchmark guidance.",
                    blocksBenchmark: true,
                    blocksSession: false)
            ],
        };
        report.Validate();
        return report;
    }

    /// <summary>
    /// Each issue is validated as it is created, so a bad code or message fails at its source
    /// before the report itself is validated.
    /// </summary>
    private static GameModeCompatibilityIssue CreateIssue(
        GameModeCompatibilityIssueKind kind,
        string code,
        string message,
        bool blocksBenchmark,
        bool blocksSession)
    {
        var issue = new GameModeCompatibilityIssue
        {
            Kind = kind,
            Code = code,
            Message = message,
            BlocksBenchmark = blocksBenchmark,
            BlocksSupervisedSession = blocksSession,
        };
        issue.Validate();
        return issue;
    }
}
