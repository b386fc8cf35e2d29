namespace Molds.Core.Gaming;

/// <summary>
/// Portable post-session evidence generated only after one terminal supervised
/// Game Mode session. It is not inferred from current operating-system state.
/// </summary>
public sealed record GameModeSessionEvidenceReport
{
    /// <summary>The serialized schema version.</summary>
    public int SchemaVersion { get; init; } = 2;

    /// <summary>The stable, non-sensitive evidence identifier.</summary>
    public required Guid ReportId { get; init; }

    /// <summary>The supervised session identifier.</summary>
    public required Guid SessionId { get; init; }

    /// <summary>The persisted profile identifier.</summary>
    public required Guid ProfileId { get; init; }

    /// <summary>The UTC instant when the portable report was generated.</summary>
    public required DateTimeOffset GeneratedAtUtc { get; init; }

    /// <summary>The absolute executable path at launch and disposal time.</summary>
    public required string ExecutablePath { get; init; }

    /// <summary>The canonical executable-byte hash checked at launch and disposal.</summary>
    public required string ExecutableSha256 { get; init; }

    /// <summary>The one-shot preset identifier.</summary>
    public required string PresetId { get; init; }

    /// <summary>The terminal session state.</summary>
    public required GameModeProcessSessionState TerminalState { get; init; }

    /// <summary>The non-reusable process identifier, when assignment succeeded.</summary>
    public int? ProcessId { get; init; }

    /// <summary>The UTC attachment instant, when assignment succeeded.</summary>
    public DateTimeOffset? AttachedAtUtc { get; init; }

    /// <summary>The UTC terminal instant.</summary>
    public required DateTimeOffset FinishedAtUtc { get; init; }

    /// <summary>The monotonic supervised duration, when a process had started.</summary>
    public long? SupervisedDurationMilliseconds { get; init; }

    /// <summary>Whether the exact hashed process was targeted.</summary>
    public required bool ExactProcessIdentityVerified { get; init; }

    /// <summary>Whether the requested priority class was applied.</summary>
    public required bool PriorityPolicyApplied { get; init; }

    /// <summary>
    /// Whether priority-class mutation was blocked before Windows attempted it.
    /// </summary>
    public bool PriorityAssignmentNotAttempted { get; init; }

    /// <summary>Whether the requested calling-process timer request succeeded.</summary>
    public required bool TimerPolicyApplied { get; init; }

    /// <summary>
    /// Molds uses the process-scoped Windows interface; this deliberately does
    /// not extrapolate calling-process state into another game's timer behavior.
    /// </summary>
    public Performance.TimerResolutionRequestScope TimerRequestScope =>
        Performance.TimerResolutionRequestScope.CallingProcess;

    /// <summary>
    /// External game timer alteration is never inferred from Molds' request.
    /// </summary>
    public bool ExternalGameTimerEffectVerified => false;

    /// <summary>Whether the requested process CPU policy was applied.</summary>
    public required bool CpuSetPolicyApplied { get; init; }

    /// <summary>
    /// Whether the user explicitly chose not to attempt a recommended CPU change.
    /// </summary>
    public bool CpuSetAssignmentNotAttempted { get; init; }

    /// <summary>Whether the requested power policy was fully applied.</summary>
    public required bool PowerPolicyApplied { get; init; }

    /// <summary>
    /// Whether legacy changes or partial AC activation were recorded.
    /// </summary>
    public bool PowerLegacyChangeOrActivationRecorded { get; init; }

    /// <summary>
    /// The temporary-scheme creation observation recorded for a future startup
    /// crash, when no verified activation exists yet.
    /// </summary>
    public Gaming.GameModePowerCreationStage? PowerCreationStage { get; init; }

    /// <summary>Whether the requested network policy was fully applied.</summary>
    public required bool NetworkPolicyApplied { get; init; }

    /// <summary>
    /// Whether supported adapter configuration-state changes were reported.
    /// </summary>
    public bool NetworkConfigurationChangesReported { get; init; }

    /// <summary>Whether legacy changes or partial temporary DSCP were recorded.</summary>
    public bool NetworkLegacyChangeOrActivationRecorded { get; init; }

    /// <summary>The exact CPU policy requested by the preset.</summary>
    public required GameModeCpuSetPolicyMode RequestedCpuSetPolicyMode { get; init; }

    /// <summary>
    /// The requested CPU policy only when Windows accepted its assignment.
    /// </summary>
    public GameModeCpuSetPolicyMode? AppliedCpuSetPolicyMode { get; init; }

    /// <summary>The exact power policy requested by the preset.</summary>
    public required GameModePowerPolicyMode RequestedPowerPolicyMode { get; init; }

    /// <summary>
    /// The power scheme applied by verified activation. Partial or unobservable
    /// temporary-scheme activation claims no applied mode.
    /// </summary>
    public GameModePowerPolicyMode? AppliedPowerPolicyMode { get; init; }

    /// <summary>The exact network policy requested by the preset.</summary>
    public required GameModeNetworkPolicyMode RequestedNetworkPolicyMode { get; init; }

    /// <summary>
    /// The network policy applied by verified activation. Partial QoS state
    /// does not present its DSCP trigger as an applied network policy.
    /// </summary>
    public GameModeNetworkPolicyMode? AppliedNetworkPolicyMode { get; init; }

    /// <summary>The verified process priority present before session changes.</summary>
    public GameModeProcessPriorityClass? OriginalProcessPriorityClass { get; init; }

    /// <summary>The verified priority observed while the session owned the process.</summary>
    public GameModeProcessPriorityClass? AppliedProcessPriorityClass { get; init; }

    /// <summary>The process default CPU Set identifiers observed after assignment.</summary>
    public IReadOnlyList<uint> AppliedProcessDefaultCpuSetIds { get; init; } = [];

    /// <summary>The temporary high-performance GUID passed to activation.</summary>
    public Guid? TemporaryPowerSchemeGuid { get; init; }

    /// <summary>The number of AC settings observed while Game Mode was active.</summary>
    public int AppliedPowerTargetCount { get; init; }

    /// <summary>The number of confirmed target settings captured for the scheme.</summary>
    public int? PreparedPowerTargetCount { get; init; }

    /// <summary>The ProfileId-derived service-owned Win32_QosPolicy name.</summary>
    public string? TemporaryNetworkQosPolicyName { get; init; }

    /// <summary>The DSCP value submitted to the hardware adapter.</summary>
    public int? NetworkDscpValue { get; init; }

    /// <summary>Whether every owned change was already restored or never made.</summary>
    public required bool RestoreVerified { get; init; }

    /// <summary>Whether the recorded priority was restored or never changed.</summary>
    public required bool ProcessPriorityRestored { get; init; }

    /// <summary>
    /// How the process-priority dispatch ownership scope ended. When the owner
    /// is gone, convergence is reported separately by rehydration.
    /// </summary>
    public Gaming.GameModeProcessScopeEndReason? ProcessPriorityScopeEndReason { get; init; }

    /// <summary>Whether process CPU affinity was completely restored.</summary>
    public required bool CpuSetPolicyRestored { get; init; }

    /// <summary>How the process-CPU dispatch ownership scope ended.</summary>
    public Gaming.GameModeProcessScopeEndReason? CpuSetScopeEndReason { get; init; }

    /// <summary>Whether the previous power scheme was restored.</summary>
    public required bool PowerPolicyRestored { get; init; }

    /// <summary>Whether the service-created temporary scheme was deleted.</summary>
    public required bool TemporaryPowerSchemeDeleted { get; init; }

    /// <summary>Whether pre-existing absent/enabled network states were restored.</summary>
    public required bool NetworkPolicyRestored { get; init; }

    /// <summary>Whether the service-owned Windows QoS policy was deleted.</summary>
    public required bool TemporaryNetworkQosPolicyDeleted { get; init; }

    /// <summary>
    /// Whether any Windows configuration change remains. Schema 1 restoration
    /// compatibility is preserved; a known owner rehydration owns it otherwise.
    /// </summary>
    public required bool WindowsConfigurationChangesMade { get; init; }

    /// <summary>Runtime result state.</summary>
    public required GameModePerformanceMeasurementState PerformanceMeasurementState { get; init; }

    /// <summary>The exact immutable controlled-analysis capture.</summary>
    public Guid? FrameTelemetryCaptureId { get; init; }

    /// <summary>The validated collector identity.</summary>
    public string? FrameTelemetryCollector { get; init; }

    /// <summary>The number of valid recorded presents.</summary>
    public int? FrameTelemetryFrameCount { get; init; }

    /// <summary>The calculated average frames per second.</summary>
    public double? AverageFps { get; init; }

    /// <summary>The 95th percentile observed interval, in milliseconds.</summary>
    public double? P95FrameTimeMilliseconds { get; init; }

    /// <summary>The 99th percentile observed interval, in milliseconds.</summary>
    public double? P99FrameTimeMilliseconds { get; init; }

    /// <summary>The content-addressed raw CSV hash used by calculations.</summary>
    public string? FrameTelemetryRawCsvSha256 { get; init; }

    /// <summary>Conservative persisted conclusion from controlled analysis.</summary>
    public required string PerformanceConclusion { get; init; }

    /// <summary>Validates the public evidence contract and internal consistency.</summary>
    public void Validate()
    {
        // Both schema versions are accepted so that older reports still validate; version 1 has
        // extra limits on telemetry below.
        if (SchemaVersion is not 1 and not 2)
            throw new InvalidDataException("Unsupported Game Mode session-evidence schema version.");
        // An empty GUID would make the report impossible to tie to its session or profile.
        if (ReportId == Guid.Empty || SessionId == Guid.Empty || ProfileId == Guid.Empty)
            throw new ArgumentException("Game Mode session-evidence identifiers are required.");
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutableSha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(PresetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(PerformanceConclusion);
        // Rejects relative and drive-relative paths, so the recorded path cannot depend on the
        // working directory when it is read back.
        if (!Path.IsPathFullyQualified(ExecutablePath))
            throw new InvalidDataException("The evidence executable path must be absolute.");
        // The hash must be exactly 64 hex characters, which is 32 bytes shown as hex.
        // Uri.IsHexDigit accepts both upper and lower case, so case is not normalized here.
        if (ExecutableSha256.Length != 64 || ExecutableSha256.Any(character => !Uri.IsHexDigit(character)))
            throw new InvalidDataException("The evidence executable SHA-256 is invalid.");
        // Evidence describes a finished session only; any non-terminal state is rejected.
        if (TerminalState is not (
            GameModeProcessSessionState.Completed or
            GameModeProcessSessionState.Cancelled or
            GameModeProcessSessionState.Failed))
            throw new InvalidDataException("Session evidence can be generated only for a terminal Game Mode session.");
        // Equal instants are allowed, so a report may be generated at the very instant the session
        // finished.
        if (GeneratedAtUtc < FinishedAtUtc)
            throw new InvalidDataException("Session evidence cannot be generated before the session finished.");
        // A report is only persisted once restore closure is verified; a report without it is
        // rejected rather than saved.
        if (!RestoreVerified)
            throw new InvalidDataException("A saved Game Mode evidence report requires verified restore closure.");
        // "Not attempted" and "applied" exclude each other for both priority and CPU assignment;
        // && binds tighter than ||, so each pair is checked on its own.
        if (PriorityAssignmentNotAttempted && PriorityPolicyApplied
            || CpuSetAssignmentNotAttempted && CpuSetPolicyApplied)
        {
            throw new InvalidDataException("An unattempted process assignment cannot be reported as applied.");
        }
        // A creation stage is only meaningful with the temporary scheme it describes, so it needs
        // a defined stage value and a non-empty scheme GUID.
        if (PowerCreationStage is { } powerCreationStage
            && (!Enum.IsDefined(powerCreationStage)
                || TemporaryPowerSchemeGuid is null
                || TemporaryPowerSchemeGuid == Guid.Empty))
        {
            throw new InvalidDataException(
                "A creation observation requires its exact temporary power checkpoint.");
        }

        // Power consistency is checked only when a prepared target count was recorded; with no
        // prepared count, the applied count and applied mode are not cross-checked at all.
        if (PreparedPowerTargetCount is { } preparedTargets)
        {
            // Applied targets must fall between zero and the prepared count, e.g. 3 prepared
            // allows 0 to 3 applied. An unapplied power policy must show zero targets and no
            // applied mode. An applied one must show at least one target and exactly
            // MoldsPerformanceAc.
            if (preparedTargets < 0
                || AppliedPowerTargetCount < 0
                || AppliedPowerTargetCount > preparedTargets
                || (!PowerPolicyApplied
                    && (AppliedPowerTargetCount != 0 || AppliedPowerPolicyMode is not null))
                || (PowerPolicyApplied
                    && (AppliedPowerTargetCount == 0 || AppliedPowerPolicyMode != GameModePowerPolicyMode.MoldsPerformanceAc))
                || (PowerCreationStage == GameModePowerCreationStage.DispatchArmed
                    && PowerPolicyApplied))
            {
                throw new InvalidDataException(
                    "Prepared power scope,creation observations and verified activation are distinct report states.");
            }
        }

        // A recorded scope end reason stands in for scalar restoration, so it must be a defined
        // enum value and cannot be combined with a restored flag or with an assignment that was
        // never attempted.
        if ((ProcessPriorityScopeEndReason is { } priorityReason
                && (!Enum.IsDefined(priorityReason) || ProcessPriorityRestored || PriorityAssignmentNotAttempted))
            || (CpuSetScopeEndReason is { } cpuSetReason
                && (!Enum.IsDefined(cpuSetReason) || CpuSetPolicyRestored || CpuSetAssignmentNotAttempted)))
        {
            throw new InvalidDataException(
                "Ended process scope is distinct from scalar restore or an unattempted assignment.");
        }
        // Null is allowed here because the duration is only known once a process has started.
        if (SupervisedDurationMilliseconds is < 0)
            throw new InvalidDataException("The supervised duration cannot be negative.");
        // Checked explicitly because a deserialized enum can hold any underlying integer value.
        if (!Enum.IsDefined(
            typeof(GameModePerformanceMeasurementState),
            PerformanceMeasurementState))
            throw new InvalidDataException("The performance-measurement state is unsupported.");
        // Schema 1 reports came before frame telemetry, so they may only carry the NotMeasured
        // state.
        if (SchemaVersion is 1
            && PerformanceMeasurementState != GameModePerformanceMeasurementState.NotMeasured)
        {
            throw new InvalidDataException("Schema version 1 evidence cannot contain frame telemetry.");
        }
        // A captured frame sample needs schema 2 or later and every telemetry field filled in. "is
        // not > 0" rejects both null and non-positive values in one test.
        if (PerformanceMeasurementState == GameModePerformanceMeasurementState.FrameSampleCaptured
            && (SchemaVersion is < 2
                || FrameTelemetryCaptureId is null
                || string.IsNullOrWhiteSpace(FrameTelemetryCollector)
                || FrameTelemetryFrameCount is not > 0
                || AverageFps is not > 0
                || P95FrameTimeMilliseconds is not > 0
                || P99FrameTimeMilliseconds is not > 0
                || string.IsNullOrWhiteSpace(FrameTelemetryRawCsvSha256)))
        {
            throw new InvalidDataException("Frame-sample evidence is incomplete.");
        }
        // Runs only after the completeness check above, so the three metrics are known non-null
        // here; that check's "> 0" lets positive infinity through, which is why finiteness is
        // tested separately.
        if (PerformanceMeasurementState == GameModePerformanceMeasurementState.FrameSampleCaptured
            && (!double.IsFinite(AverageFps!.Value)
                || !double.IsFinite(P95FrameTimeMilliseconds!.Value)
                || !double.IsFinite(P99FrameTimeMilliseconds!.Value)))
        {
            throw new InvalidDataException("Frame-sample evidence metrics must be finite values.");
        }
        // Applies the same rule as the executable hash: exactly 64 hex characters, in either case.
        if (PerformanceMeasurementState == GameModePerformanceMeasurementState.FrameSampleCaptured
            && (FrameTelemetryRawCsvSha256!.Length != 64
                || FrameTelemetryRawCsvSha256.Any(character => !Uri.IsHexDigit(character))))
        {
            throw new InvalidDataException("The frame telemetry raw CSV SHA-256 is invalid.");
        }
    }
}
