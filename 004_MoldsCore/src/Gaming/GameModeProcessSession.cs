/*
 * Holds one supervised game-process session as an init-only record that is persisted as JSON. It
 * carries the process identity, the session state, and a checkpoint with restore flags for each
 * policy: timer, priority, CPU Set, power throttling, network QoS and power plan. The
 * HasXCheckpoint and HasUnrestoredX properties derive from those flags whether a baseline was
 * recorded and whether its restore obligation is still open, and HasUnrestoredLivePolicy combines
 * the six obligations. Validate is the entry point. It checks identity and preset consistency,
 * runs the per-policy validators, checks backups against the checkpoints, then applies the rules
 * for each state. Every violation throws, so a record counts as usable only when Validate returns
 * normally.
 */
using System.Text.Json.Serialization;
using Molds.Core.Domain;
using Molds.Core.Performance;

namespace Molds.Core.Gaming;

public sealed partial record GameModeProcessSession
{
    /// <summary>
    /// Validate rejects any value other than 1 before every other check, so a record with another
    /// schema number fails no matter what its other fields hold.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Validate rejects Guid.Empty for this and the next two identifiers. SessionId also fixes the
    /// expected QoS policy name and must equal NetworkAttemptEvidence.SessionId when that evidence
    /// exists.
    /// </summary>
    public required Guid SessionId { get; init; }
    public required Guid DraftSessionId { get; init; }
    public required Guid ProfileId { get; init; }
    /// <summary>
    /// Must be non-blank and fully qualified. The network validator compares it, after
    /// Path.GetFullPath and ignoring case, with the QoS target's ApplicationPath.
    /// </summary>
    public required string ExecutablePath { get; init; }
    /// <summary>
    /// Must be exactly 64 characters, each accepted by Uri.IsHexDigit, so hex digits of either case
    /// pass; a 63-character or 64-character value with a 'g' throws.
    /// </summary>
    public required string ExecutableSha256 { get; init; }
    /// <summary>
    /// "custom" is exempt from the preset check; any other id must equal, ordinally, what
    /// GameModePresetCatalog.DetectPresetId returns for the three requested policy modes.
    /// </summary>
    public string PresetId { get; init; } = "custom";
    /// <summary>
    /// When present, its own Validate runs first, then its preset id and CPU Set, power and network
    /// modes must equal this record's requested fields one for one.
    /// </summary>
    public GameModeBundleIntent? RequestedBundleIntent { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    /// <summary>
    /// Selects which identity and completion fields the switch at the end of Validate allows, and
    /// whether terminal restore rules apply.
    /// </summary>
    public required GameModeProcessSessionState State { get; init; }
    /// <summary>
    /// Must be null while waiting. Monitoring and Completed require a positive value together with
    /// start and attach times and ExactProcessIdentityVerified.
    /// </summary>
    public int? ProcessId { get; init; }
    public DateTimeOffset? ProcessStartTimeUtc { get; init; }
    public DateTimeOffset? AttachedAtUtc { get; init; }
    /// <summary>
    /// Required for Completed, Cancelled and Failed; forbidden while waiting or monitoring.
    /// </summary>
    public DateTimeOffset? FinishedAtUtc { get; init; }
    public int? ExitCode { get; init; }
    /// <summary>
    /// Must be non-blank only for Failed; Monitoring, Completed and Cancelled reject any non-blank
    /// value, and WaitingForProcess does not check it.
    /// </summary>
    public string? FailureReason { get; init; }
    public bool ExactProcessIdentityVerified { get; init; }
    /// <summary>
    /// Defaults to true and Validate throws when it is false, so every record that passes
    /// validation carries true here.
    /// </summary>
    public bool RestoreRequired { get; init; } = true;
    public bool CpuPolicyEnabled { get; init; }
    public bool TimerPolicyEnabled { get; init; }
    /// <summary>
    /// Checked together with TimerReleaseReturnCode by ValidateTimerRelease; when
    /// TimerPolicyEnabled is false, only NotRecorded passes.
    /// </summary>
    public GameModeTimerReleaseState TimerReleaseState { get; init; }
    public uint? TimerReleaseReturnCode { get; init; }
    /// <summary>
    /// A timer request still counts as live when its release failed with a known code or its
    /// completion was never observed; VerifiedReleased, EndedWithEarlierProcess and NotRecorded do
    /// not.
    /// </summary>
    public bool HasUnrestoredTimerRequest => TimerReleaseState is GameModeTimerReleaseState.KnownFailure or GameModeTimerReleaseState.CompletionUnknown;
    /// <summary>
    /// This and the next property are fixed expressions with no setter: the request scope is always
    /// CallingProcess and an effect on the external game is never reported as verified.
    /// </summary>
    public TimerResolutionRequestScope TimerRequestScope => TimerResolutionRequestScope.CallingProcess;
    public bool ExternalGameTimerEffectVerified => false;
    public bool NetworkPolicyEnabled { get; init; }
    /// <summary>
    /// Whenever a network checkpoint exists, both this and the applied mode must be
    /// MoldsGameTrafficPriority; without one, any defined value passes.
    /// </summary>
    public GameModeNetworkPolicyMode RequestedNetworkPolicyMode { get; init; }
    public GameModeNetworkPolicyMode? AppliedNetworkPolicyMode { get; init; }
    /// <summary>
    /// Under a checkpoint its ApplicationPath must resolve to ExecutablePath, DscpValue must be 46,
    /// and PolicyName must be the fixed prefix followed by SessionId in "N" format.
    /// </summary>
    public GameModeNetworkQosTarget? AppliedNetworkQosTarget { get; init; }
    // Redundant provenance for the exact QoS attempt whose scalar fields were
    // projected above. Older sessions and terminal non-attempts have none.
    public GameModeNetworkAttemptEvidence? NetworkAttemptEvidence { get; init; }
    /// <summary>
    /// One of the three conditions of HasNetworkCheckpoint; without it an applied mode or target
    /// does not form a checkpoint, and the validator then rejects them as stray.
    /// </summary>
    public bool NetworkPolicyRestoreRequired { get; init; }
    public bool NetworkPolicyChanged { get; init; }
    public bool NetworkPolicyRestored { get; init; }
    /// <summary>
    /// Must be true whenever NetworkPolicyRestored is true; deletion of the temporary policy is the
    /// proof of restore.
    /// </summary>
    public bool TemporaryNetworkQosPolicyDeleted { get; init; }
    public bool PowerPolicyEnabled { get; init; }
    public GameModePowerPolicyMode RequestedPowerPolicyMode { get; init; }
    public GameModePowerPolicyMode? AppliedPowerPolicyMode { get; init; }
    /// <summary>
    /// Under a power checkpoint this and TemporaryPowerSchemeGuid must both be non-empty and must
    /// differ from each other; without a checkpoint both must be null.
    /// </summary>
    public Guid? OriginalActivePowerSchemeGuid { get; init; }
    public Guid? TemporaryPowerSchemeGuid { get; init; }
    /// <summary>
    /// Nullable but defaults to an empty list; Validate throws ArgumentNullException on null.
    /// Entries must be unique by subgroup and setting, and a power checkpoint needs at least one.
    /// </summary>
    public IReadOnlyList<GameModePowerSettingTarget>? AppliedPowerSettingTargets { get; init; } = [];
    // The exact mutable power and persistent priority/CPU goals prepared before assignment.
    public IReadOnlyList<GameModePowerSettingTarget>? PreparedPowerSettingTargets { get; init; }
    /// <summary>
    /// One of the four conditions of HasPowerCheckpoint; it is not cleared by
    /// PowerPolicyAssignmentNotAttempted, so that flag is consulted separately.
    /// </summary>
    public bool PowerPolicyRestoreRequired { get; init; }
    public bool PowerPolicyChanged { get; init; }
    public bool PowerPolicyRestored { get; init; }
    public bool TemporaryPowerSchemeDeleted { get; init; }
    public bool PowerPolicyExternalChangePreserved { get; init; }
    // Exact per-answer provenance for either the deleted legacy aggregate or
    // a Core-owned transitional parent.
    public GameModePowerCreationEvidence? PowerCreationEvidence { get; init; }
    // Recovery may read legacy parents, but current recipes must not use them.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BackupReference? PowerCreationBackup { get; init; }
    /// <summary>
    /// WhenWritingNull drops these members from written JSON while null; on read a missing member
    /// keeps its null default, so absence and null mean the same thing.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BackupReference? PowerEditsBackup { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BackupReference? PowerSelectionBackup { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameModePowerRecipeRecovery? PowerRecipeRecovery { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameModePowerRecipeStage? PowerRecipeLastEnteredStage { get; init; }
    /// <summary>
    /// WhenWritingDefault drops these flags while false; a missing member reads back as false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool PowerPolicyAssignmentNotAttempted { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool PowerRecipePrepared { get; init; }
    /// <summary>
    /// Defaults to empty. Without a power checkpoint it must be non-null and empty; with one, null
    /// or any entry requires PreparedPowerSettingTargets and passes through ValidateChain.
    /// </summary>
    public IReadOnlyList<GameModePowerTransitionEvidence> PowerTransitions { get; init; } = [];
    public GameModeProcessPriorityClass? OriginalProcessPriorityClass { get; init; }
    public GameModeProcessPriorityClass? AppliedProcessPriorityClass { get; init; }
    public bool ProcessPriorityRestoreRequired { get; init; }
    public bool ProcessPriorityChanged { get; init; }
    public bool ProcessPriorityRestored { get; init; }
    /// <summary>
    /// A non-null end reason closes the priority obligation in HasUnrestoredPriorityPolicy without
    /// a recorded restore.
    /// </summary>
    public GameModeProcessScopeEndReason? ProcessPriorityScopeEndReason { get; init; }
    public bool ProcessPriorityAssignmentNotAttempted { get; init; }
    /// <summary>
    /// Passed to GameModeProcessPolicyBackups.Validate along with whether the priority checkpoint
    /// exists, under its own label.
    /// </summary>
    public BackupReference? ProcessPriorityBackup { get; init; }
    public GameModeCpuSetPolicyMode RequestedCpuSetPolicyMode { get; init; }
    public GameModeCpuSetPolicyMode? AppliedCpuSetPolicyMode { get; init; }
    /// <summary>
    /// Half of HasCpuSetCheckpoint. It is validated whenever present, and Validate rejects it while
    /// the session is still waiting for the process.
    /// </summary>
    public GameModeCpuSetTopologySummary? CpuSetTopology { get; init; }
    /// <summary>
    /// This list and the next must be strictly ascending with no duplicates: [2,4,7] passes, while
    /// [4,2,7] and [2,2,7] throw. Under a checkpoint the applied list must be non-empty.
    /// </summary>
    public IReadOnlyList<uint> OriginalProcessDefaultCpuSetIds { get; init; } = [];
    public IReadOnlyList<uint> AppliedProcessDefaultCpuSetIds { get; init; } = [];
    public bool CpuSetPolicyEnabled { get; init; }
    public bool CpuSetPolicyRestoreRequired { get; init; }
    /// <summary>
    /// Must equal whether the original and applied lists differ; for example, original [] with
    /// applied [4,5] requires true, and [4,5] with [4,5] requires false.
    /// </summary>
    public bool CpuSetPolicyChanged { get; init; }
    public bool CpuSetPolicyRestored { get; init; }
    public GameModeProcessScopeEndReason? CpuSetScopeEndReason { get; init; }
    /// <summary>
    /// Excludes RestoreRequired, Enabled and Restored; exactly one of this flag or
    /// CpuSetPolicyRestoreRequired must be set under a checkpoint.
    /// </summary>
    public bool CpuSetAssignmentNotAttempted { get; init; }
    public BackupReference? CpuSetPolicyBackup { get; init; }
    /// <summary>
    /// Validate requires NetworkPolicyChanged or PowerPolicyChanged alongside it. Without a power
    /// checkpoint a network checkpoint is also needed, and any changed or enabled network or power
    /// policy requires it to be true.
    /// </summary>
    public bool WindowsConfigurationChangesMade { get; init; }
    /// <summary>
    /// The recorded original; a value whose IsValid is false throws, and every throttling outcome
    /// flag below requires it to be present.
    /// </summary>
    public GameModeProcessPowerThrottlingState? OriginalProcessPowerThrottling { get; init; }
    public bool ProcessPowerThrottlingChanged { get; init; }
    public bool ProcessPowerThrottlingRestored { get; init; }
    public GameModeProcessScopeEndReason? ProcessPowerThrottlingScopeEndReason { get; init; }
    public bool ProcessPowerThrottlingExternalChangePreserved { get; init; }
    // The exact recorded inherit/execution-speed values still exist while the
    // session is not terminal. A nonterminal completion result therefore does
    // not certify a restore; terminal states must prove the original payload.
    public bool HasUnrestoredPowerThrottling => OriginalProcessPowerThrottling is not null &&
                                                !ProcessPowerThrottlingRestored &&
                                                ProcessPowerThrottlingScopeEndReason is null &&
                                                !ProcessPowerThrottlingExternalChangePreserved;
    /// <summary>
    /// True only while a priority checkpoint exists, restore is still required, and neither a
    /// restore nor a scope end has been recorded; either of those clears it.
    /// </summary>
    public bool HasUnrestoredPriorityPolicy => HasPriorityCheckpoint && ProcessPriorityRestoreRequired &&
                                               !ProcessPriorityRestored && ProcessPriorityScopeEndReason is null;
    /// <summary>
    /// Both the applied mode and the topology must be present; a topology without an applied mode
    /// is not a checkpoint.
    /// </summary>
    public bool HasCpuSetCheckpoint => AppliedCpuSetPolicyMode is not null && CpuSetTopology is not null;
    /// <summary>
    /// CpuSetAssignmentNotAttempted is not consulted here, but the validator forbids
    /// CpuSetPolicyRestoreRequired alongside it, so a checkpoint that was never assigned already
    /// reads false.
    /// </summary>
    public bool HasUnrestoredCpuSetPolicy => HasCpuSetCheckpoint && CpuSetPolicyRestoreRequired &&
                                             !CpuSetPolicyRestored && CpuSetScopeEndReason is null;
    /// <summary>
    /// All three conditions must hold; an applied mode and target recorded without
    /// NetworkPolicyRestoreRequired do not count.
    /// </summary>
    public bool HasNetworkCheckpoint => AppliedNetworkPolicyMode is not null && AppliedNetworkQosTarget is not null &&
                                        NetworkPolicyRestoreRequired;
    /// <summary>
    /// Only NetworkPolicyRestored closes this obligation; unlike priority and CPU Sets there is no
    /// scope-end reason for QoS.
    /// </summary>
    public bool HasUnrestoredNetworkPolicy => HasNetworkCheckpoint && !NetworkPolicyRestored;
    /// <summary>
    /// All four conditions must hold; a missing original or temporary scheme means no power
    /// checkpoint, and the validator then demands every power field be empty.
    /// </summary>
    public bool HasPowerCheckpoint => AppliedPowerPolicyMode is not null &&
                                      OriginalActivePowerSchemeGuid is not null &&
                                      TemporaryPowerSchemeGuid is not null &&
                                      PowerPolicyRestoreRequired;
    /// <summary>
    /// The not-attempted flag is consulted directly because a checkpoint disarmed before assignment
    /// still has PowerPolicyRestoreRequired set and would otherwise read as an open obligation.
    /// </summary>
    public bool HasUnrestoredPowerPolicy => HasPowerCheckpoint && !PowerPolicyRestored && !PowerPolicyAssignmentNotAttempted;
    /// <summary>
    /// ORs the six obligations that ValidateTerminalRestore checks one by one; a Failed session is
    /// not held to them, so this can still be true after failure.
    /// </summary>
    public bool HasUnrestoredLivePolicy => HasUnrestoredPriorityPolicy || HasUnrestoredCpuSetPolicy ||
                                           HasUnrestoredPowerThrottling || HasUnrestoredNetworkPolicy ||
                                           HasUnrestoredPowerPolicy || HasUnrestoredTimerRequest;

    /// <summary>
    /// Ties every throttling outcome to a valid recorded original. A recorded restore excludes both
    /// a scope end and a preserved external change.
    /// </summary>
    private void ValidatePowerThrottling()
    {
        if (OriginalProcessPowerThrottling is { IsValid: false })
        {
            throw new InvalidDataException(
                "The recorded process power-throttling original is outside the documented state.");
        }
        // Any one of these four outcome flags is enough to require the original.
        if (ProcessPowerThrottlingChanged || ProcessPowerThrottlingRestored ||
            ProcessPowerThrottlingScopeEndReason is not null || ProcessPowerThrottlingExternalChangePreserved)
        {
            if (OriginalProcessPowerThrottling is null)
                throw new InvalidDataException("A process power-throttling outcome needs its recorded original.");
        }
        // A restore excludes both other closing paths, while a scope end together with a preserved
        // external change is not rejected here.
        if (ProcessPowerThrottlingRestored &&
            (ProcessPowerThrottlingScopeEndReason is not null || ProcessPowerThrottlingExternalChangePreserved))
        {
            throw new InvalidDataException(
                "A process power-throttling restore needs a live scope MOLDS still owns.");
        }
        // Enum.IsDefined rejects integer values that name no declared member, such as a number
        // written into the JSON by hand.
        if (ProcessPowerThrottlingScopeEndReason is { } scopeEnd && !Enum.IsDefined(scopeEnd))
            throw new InvalidDataException("The process power-throttling scope end is unsupported.");
    }

    /// <summary>
    /// Runs the checks in a fixed order and throws on the first violation. Identity and preset come
    /// first, then the per-policy validators, backups, the cross-policy Windows-change checks, and
    /// the per-state rules.
    /// </summary>
    public void Validate()
    {
        if (SchemaVersion != 1) throw new InvalidDataException("Unsupported Game Mode process-session schema version.");
        if (SessionId == Guid.Empty || DraftSessionId == Guid.Empty || ProfileId == Guid.Empty)
            throw new ArgumentException("The Game Mode process-session identifiers are required.");
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutableSha256);
        if (!Path.IsPathFullyQualified(ExecutablePath))
            throw new ArgumentException("The Game Mode process-session executable path must be absolute.");
        if (ExecutableSha256.Length != 64 || ExecutableSha256.Any(character => !Uri.IsHexDigit(character)))
            throw new ArgumentException("The Game Mode process-session executable identity is invalid.");
        if (!RestoreRequired)
            throw new InvalidDataException("Every Game Mode process session must retain mandatory restore semantics.");
        ArgumentException.ThrowIfNullOrWhiteSpace(PresetId);
        if (RequestedBundleIntent is { } requestedBundleIntent)
        {
            // Do not let a checksum-valid state file forge an intent which a
            // preset or policy component did not supervise exactly.
            requestedBundleIntent.Validate();
            if (requestedBundleIntent.PresetId != PresetId ||
                requestedBundleIntent.CpuSetPolicyMode != RequestedCpuSetPolicyMode ||
                requestedBundleIntent.PowerPolicyMode != RequestedPowerPolicyMode ||
                requestedBundleIntent.NetworkPolicyMode != RequestedNetworkPolicyMode)
            {
                throw new InvalidDataException("The session bundle intent differs from its requested policy snapshot.");
            }
        }
        // Computed even when PresetId is "custom" but only consulted otherwise; the ordinal
        // comparison means a preset id differing only in case fails.
        var expectedPresetId = GameModePresetCatalog.DetectPresetId(
            RequestedCpuSetPolicyMode,
            RequestedPowerPolicyMode,
            RequestedNetworkPolicyMode);
        if (!PresetId.Equals("custom", StringComparison.Ordinal) &&
            !PresetId.Equals(expectedPresetId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The Game Mode process-session preset does not match its requested policy bundle.");
        }

        // The per-policy validators run before the backup checks because the backup checks read
        // the checkpoint properties whose fields these validators constrain.
        ValidateTimerRelease();
        ValidatePowerThrottling();
        ValidatePriorityPolicy();
        ValidateCpuSetPolicy();
        ValidateNetworkPolicy();
        ValidatePowerPolicy();
        // Each backup is checked against whether its checkpoint exists, under a distinct label for
        // each kind of backup.
        GameModeProcessPolicyBackups.Validate(ProcessPriorityBackup, HasPriorityCheckpoint, "game.process.priority-policy");
        GameModeProcessPolicyBackups.Validate(CpuSetPolicyBackup, HasCpuSetCheckpoint, "game.process.cpu-set-policy");
        GameModeProcessPolicyBackups.Validate(PowerCreationBackup, HasPowerCheckpoint, "game.power.temporary-plan-creation");
        // Edits and selection backups are expected only when a creation backup also exists, so an
        // edits backup without a creation parent is checked against false.
        GameModeProcessPolicyBackups.Validate(
            PowerEditsBackup,
            HasPowerCheckpoint && PowerCreationBackup is not null,
            "game.power.temporary-plan-edits");
        GameModeProcessPolicyBackups.Validate(
            PowerSelectionBackup,
            HasPowerCheckpoint && PowerCreationBackup is not null,
            "game.power.temporary-plan-selection");
        // This covers the forward direction; the network and power validators check the converse,
        // that a changed or enabled policy sets this flag.
        if (WindowsConfigurationChangesMade && !NetworkPolicyChanged && !PowerPolicyChanged)
        {
            // Only the currently possible temporary network/power policies may
            // mutate the Windows configuration. Reject any report
            // which contradicts them instead of certifying a wider broadcast.
            throw new InvalidDataException(
                "The v0.61 Game Mode session recorded a Windows configuration mutation without a temporary QoS or power-policy change.");
        }
        // CpuSetTopology is listed on its own because a topology without an applied mode is not a
        // CPU Set checkpoint, yet it still may not appear before attachment.
        if (State == GameModeProcessSessionState.WaitingForProcess &&
            (TimerPolicyEnabled || CpuPolicyEnabled || CpuSetPolicyEnabled || NetworkPolicyEnabled || PowerPolicyEnabled ||
             HasPriorityCheckpoint || HasCpuSetCheckpoint || HasNetworkCheckpoint || HasPowerCheckpoint ||
             CpuSetTopology is not null || WindowsConfigurationChangesMade))
        {
            // No Core executor may publish a waiting-state checkpoint. Only an
            // exact attached process may make a live policy phase true.
            throw new InvalidDataException(
                "A live Game Mode policy cannot be active before the exact game process is attached.");
        }

        // Only Completed and Cancelled run ValidateTerminalRestore, so a Failed session may still
        // record open obligations, which HasUnrestoredLivePolicy reports.
        switch (State)
        {
            case GameModeProcessSessionState.WaitingForProcess:
                // Any single identity or completion field, or the verified flag, is enough to
                // reject a waiting session.
                if (ProcessId is not null || ProcessStartTimeUtc is not null || AttachedAtUtc is not null ||
                    FinishedAtUtc is not null || ExitCode is not null || ExactProcessIdentityVerified)
                {
                    throw new InvalidDataException("A waiting Game Mode session cannot contain an attached process identity.");
                }

                break;
            case GameModeProcessSessionState.Monitoring:
                ValidateAttachedProcess();
                // ExitCode must still be null while monitoring; a blank FailureReason made only of
                // whitespace is accepted.
                if (FinishedAtUtc is not null || ExitCode is not null || !string.IsNullOrWhiteSpace(FailureReason))
                    throw new InvalidDataException("An active Game Mode process session cannot contain a completion result.");

                break;
            case GameModeProcessSessionState.Completed:
                ValidateAttachedProcess();
                // ExitCode is not required here, so a completed session without an exit code
                // passes.
                if (FinishedAtUtc is null || !string.IsNullOrWhiteSpace(FailureReason))
                    throw new InvalidDataException("A completed Game Mode process session requires a finish time and no failure reason.");
                ValidateTerminalRestore();
                break;
            case GameModeProcessSessionState.Cancelled:
                // ValidateAttachedProcess is not called, so a cancelled session passes whether or
                // not a process identity was ever recorded.
                if (FinishedAtUtc is null || !string.IsNullOrWhiteSpace(FailureReason))
                    throw new InvalidDataException("A cancelled Game Mode process session requires a finish time and no failure reason.");
                ValidateTerminalRestore();
                break;
            case GameModeProcessSessionState.Failed:
                // The terminal restore check is skipped, so a failed session may keep checkpoints
                // whose restore was never confirmed.
                if (FinishedAtUtc is null || string.IsNullOrWhiteSpace(FailureReason))
                    throw new InvalidDataException("A failed Game Mode process session requires a finish time and failure reason.");
                break;
            // Reached for integer values cast into the state enum that match no declared member.
            default:
                throw new InvalidDataException("The Game Mode process-session state is unsupported.");
        }
    }

    /// <summary>
    /// Each release state pins its return code: NotRecorded and CompletionUnknown have none,
    /// VerifiedReleased has 0, KnownFailure has a nonzero code, EndedWithEarlierProcess may have
    /// none or nonzero.
    /// </summary>
    private void ValidateTimerRelease()
    {
        // Any state other than NotRecorded is rejected when the timer policy is disabled.
        if (!Enum.IsDefined(TimerReleaseState) ||
            ((!TimerPolicyEnabled || TimerReleaseState == GameModeTimerReleaseState.NotRecorded) &&
             TimerReleaseState != GameModeTimerReleaseState.NotRecorded) ||
            (TimerReleaseState == GameModeTimerReleaseState.NotRecorded &&
             TimerReleaseReturnCode is not null) ||
            (TimerReleaseState == GameModeTimerReleaseState.VerifiedReleased &&
             TimerReleaseReturnCode != 0) ||
            (TimerReleaseState == GameModeTimerReleaseState.KnownFailure &&
             (TimerReleaseReturnCode is null || TimerReleaseReturnCode == 0)) ||
            (TimerReleaseState == GameModeTimerReleaseState.CompletionUnknown &&
             TimerReleaseReturnCode is not null) ||
            (TimerReleaseState == GameModeTimerReleaseState.EndedWithEarlierProcess &&
             TimerReleaseReturnCode == 0))
        {
            // Examples: KnownFailure with code 0 throws; EndedWithEarlierProcess with a null code
            // passes; VerifiedReleased while TimerPolicyEnabled is false throws, whatever its
            // code.
            throw new InvalidDataException("The timer release state and acquired return code are inconsistent.");
        }
    }

    /// <summary>
    /// Either every CPU Set field is at its empty value or there is a complete Prefer Performance
    /// Cores checkpoint with a consistent baseline and target.
    /// </summary>
    private void ValidateCpuSetPolicy()
    {
        // A scope end may only close an obligation that is still open and was actually attempted;
        // it cannot coexist with a recorded restore.
        if (CpuSetScopeEndReason is { } cpuSetEndReason)
        {
            if (!Enum.IsDefined(cpuSetEndReason) || !HasCpuSetCheckpoint ||
                !CpuSetPolicyRestoreRequired || CpuSetPolicyRestored || CpuSetAssignmentNotAttempted)
            {
                throw new InvalidDataException(
                    "CPU Set scope closure requires a recorded obligation and cannot certify scalar restore or no attempt.");
            }
        }

        // Both modes must be declared members before the checkpoint rules compare them.
        if (!Enum.IsDefined(RequestedCpuSetPolicyMode) ||
            (AppliedCpuSetPolicyMode is { } appliedMode && !Enum.IsDefined(appliedMode)))
        {
            throw new InvalidDataException("The Game Mode CPU Set policy mode is unsupported.");
        }

        // Topology and both ID lists are validated even without a checkpoint, so malformed data
        // fails here rather than in the empty-state check.
        CpuSetTopology?.Validate();
        ValidateCpuSetIds(OriginalProcessDefaultCpuSetIds, nameof(OriginalProcessDefaultCpuSetIds));
        ValidateCpuSetIds(AppliedProcessDefaultCpuSetIds, nameof(AppliedProcessDefaultCpuSetIds));
        // A topology alone passes here; Validate's waiting check rejects it only while the session
        // waits.
        if (!HasCpuSetCheckpoint)
        {
            if (AppliedCpuSetPolicyMode is not null || OriginalProcessDefaultCpuSetIds.Count != 0 ||
                AppliedProcessDefaultCpuSetIds.Count != 0 || CpuSetPolicyEnabled || CpuSetPolicyRestoreRequired ||
                CpuSetPolicyChanged || CpuSetPolicyRestored || CpuSetAssignmentNotAttempted)
            {
                throw new InvalidDataException(
                    "CPU Set policy state requires a complete topology, baseline, target, and restore checkpoint.");
            }

            return;
        }

        // HasCpuSetCheckpoint has already shown the topology is non-null, so the null-forgiving
        // operator relies on that.
        var capacity = CpuSetTopology!;
        // Only PreferPerformanceCores is accepted, for both the requested and the applied mode.
        if (AppliedCpuSetPolicyMode != GameModeCpuSetPolicyMode.PreferPerformanceCores ||
            RequestedCpuSetPolicyMode != GameModeCpuSetPolicyMode.PreferPerformanceCores)
        {
            throw new InvalidDataException(
                "The v0.61 live CPU Set checkpoint must represent the explicit Prefer Performance Cores mode.");
        }

        if (!capacity.CanPreferPerformanceCores)
            throw new InvalidDataException("A performance-core CPU Set checkpoint requires a compatible heterogeneous topology.");
        if (AppliedProcessDefaultCpuSetIds.Count == 0)
            throw new InvalidDataException("The applied performance-core CPU Set target cannot be empty.");
        // Exactly one of RestoreRequired and NotAttempted must be true. Both false throws, both
        // true throws, and NotAttempted with Enabled or Restored throws.
        if ((!CpuSetPolicyRestoreRequired && !CpuSetAssignmentNotAttempted) ||
            (CpuSetAssignmentNotAttempted && (CpuSetPolicyRestoreRequired || CpuSetPolicyEnabled || CpuSetPolicyRestored)))
        {
            throw new InvalidDataException("A CPU Set checkpoint disarmed before assignment cannot claim activation or original restoration.");
        }

        // SequenceEqual is order-sensitive, but ValidateCpuSetIds has already forced both lists
        // into ascending order, so this compares their contents.
        var changedFromRecordedBaseline = !OriginalProcessDefaultCpuSetIds.SequenceEqual(AppliedProcessDefaultCpuSetIds);
        if (CpuSetPolicyChanged != changedFromRecordedBaseline)
            throw new InvalidDataException("The CPU Set changed flag does not match the exact baseline and target assignments.");
        if (CpuSetPolicyEnabled && State == GameModeProcessSessionState.WaitingForProcess)
            throw new InvalidDataException("CPU Sets cannot be enabled before exact process attachment.");
    }

    /// <summary>
    /// Either every network field is empty, or there is a complete checkpoint bound to this
    /// session's executable and identity.
    /// </summary>
    private void ValidateNetworkPolicy()
    {
        if (!Enum.IsDefined(RequestedNetworkPolicyMode) ||
            (AppliedNetworkPolicyMode is { } appliedMode && !Enum.IsDefined(appliedMode)))
        {
            throw new InvalidDataException("The Game Mode network policy mode is unsupported.");
        }

        // Target and attempt evidence validate themselves before the checkpoint test, so malformed
        // values throw even when they would otherwise be rejected as stray.
        AppliedNetworkQosTarget?.Validate();
        NetworkAttemptEvidence?.Validate();
        // Without a checkpoint, any mode, target, evidence or true flag is rejected, including
        // attempt evidence.
        if (!HasNetworkCheckpoint)
        {
            if (AppliedNetworkPolicyMode is not null || AppliedNetworkQosTarget is not null || NetworkPolicyEnabled ||
                NetworkPolicyRestoreRequired || NetworkPolicyChanged || NetworkPolicyRestored ||
                TemporaryNetworkQosPolicyDeleted || NetworkAttemptEvidence is not null)
            {
                throw new InvalidDataException(
                    "Network-policy state requires an exact temporary Local Computer QoS target and restore checkpoint.");
            }

            return;
        }

        // Only MoldsGameTrafficPriority is accepted, for both the requested and the applied mode.
        if (RequestedNetworkPolicyMode != GameModeNetworkPolicyMode.MoldsGameTrafficPriority ||
            AppliedNetworkPolicyMode != GameModeNetworkPolicyMode.MoldsGameTrafficPriority || AppliedNetworkQosTarget is null)
        {
            throw new InvalidDataException(
                "A live v0.61 network checkpoint must represent the explicit MOLDS Game Traffic Priority mode.");
        }

        var target = AppliedNetworkQosTarget;
        // Evidence is optional; when present its SessionId and Target must match this record, with
        // Target compared by !=.
        if (NetworkAttemptEvidence is { } attempt &&
            (attempt.SessionId != SessionId || attempt.Target != target))
        {
            throw new InvalidDataException("QoS attempt provenance is not bound to this exact session target.");
        }

        // A failed or inconsistent QoS command is not active policy. A helper
        // must throw before returning a checkpoint; this also rejects a forged
        // completed session that attempted to encode an unknown outcome.
        if (NetworkPolicyEnabled && NetworkAttemptEvidence is { } enabledAttempt &&
            (enabledAttempt.Stage != GameModeNetworkAttemptStage.ResponseObserved ||
             enabledAttempt.CommandSucceeded != true || enabledAttempt.PolicyCreated != true ||
             enabledAttempt.PolicyExists != true || enabledAttempt.PolicyMatches != true ||
             enabledAttempt.PolicyDeleted != false))
        {
            throw new InvalidDataException(
                "Unknown or rejected QoS results cannot be represented as positive activation.");
        }

        // GetFullPath normalizes segments such as "." and "..", and the comparison ignores case,
        // so paths differing only in letter case match.
        if (!Path.GetFullPath(target.ApplicationPath).Equals(Path.GetFullPath(ExecutablePath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The temporary QoS policy must match the exact supervised executable path.");
        // Only the value 46 is accepted, regardless of the other target fields.
        if (target.DscpValue != 46)
        {
            throw new InvalidDataException(
                "The v0.61 endpoint-marking candidate must use the explicit DSCP 46 benchmark value.");
        }

        // Format "N" renders the Guid as 32 lowercase hex digits without hyphens, and the ordinal
        // comparison makes an uppercase or hyphenated rendering fail.
        if (!target.PolicyName.Equals($"MOLDS-Game-{SessionId:N}", StringComparison.Ordinal))
            throw new InvalidDataException("The temporary QoS policy name must match the exact MOLDS session identity.");
        // This check and the one for enabled below both require WindowsConfigurationChangesMade,
        // covering a policy that changed and one that is active.
        if (NetworkPolicyChanged && !WindowsConfigurationChangesMade)
        {
            throw new InvalidDataException(
                "A changed Game Mode network policy must truthfully record that Windows configuration was temporarily mutated.");
        }
        if (NetworkPolicyEnabled && State == GameModeProcessSessionState.WaitingForProcess)
            throw new InvalidDataException("A Game Mode QoS policy cannot be active before exact process attachment.");
        if (NetworkPolicyEnabled && !WindowsConfigurationChangesMade)
        {
            throw new InvalidDataException(
                "An active temporary QoS policy must truthfully record a Windows configuration change.");
        }
        // A restore without deletion throws, so the restore flag alone never closes the QoS
        // obligation.
        if (NetworkPolicyRestored && !TemporaryNetworkQosPolicyDeleted)
            throw new InvalidDataException("Network-policy restoration is incomplete until the temporary Local Computer QoS policy is deleted.");
    }

    /// <summary>
    /// Either every power field is empty, or there is a complete MoldsPerformanceAc checkpoint
    /// whose targets, recipe stages, backups and evidence agree with one another.
    /// </summary>
    private void ValidatePowerPolicy()
    {
        if (!Enum.IsDefined(RequestedPowerPolicyMode) ||
            (AppliedPowerPolicyMode is { } appliedMode && !Enum.IsDefined(appliedMode)))
        {
            throw new InvalidDataException("The Game Mode power policy mode is unsupported.");
        }
        // A null list throws ArgumentNullException rather than InvalidDataException, so callers
        // catching only the latter will miss it.
        ArgumentNullException.ThrowIfNull(AppliedPowerSettingTargets);
        foreach (var target in AppliedPowerSettingTargets) target.Validate();
        // Duplicates are judged by the subgroup and setting pair alone, so two targets for the
        // same setting with different values still count as duplicates.
        if (AppliedPowerSettingTargets.Count != AppliedPowerSettingTargets
            .Select(target => (target.SubgroupGuid, target.SettingGuid)).Distinct().Count())
        {
            throw new InvalidDataException("The Game Mode power policy contains duplicate setting targets.");
        }
        // Without a checkpoint, every power field must be null, false or empty, and
        // PowerTransitions must be a non-null empty list.
        if (!HasPowerCheckpoint)
        {
            if (AppliedPowerPolicyMode is not null || OriginalActivePowerSchemeGuid is not null ||
                TemporaryPowerSchemeGuid is not null || AppliedPowerSettingTargets.Count != 0 ||
                PreparedPowerSettingTargets is not null || PowerPolicyEnabled || PowerPolicyRestoreRequired ||
                PowerPolicyChanged || PowerPolicyRestored || TemporaryPowerSchemeDeleted ||
                PowerPolicyExternalChangePreserved || PowerCreationEvidence is not null ||
                PowerTransitions is null || PowerTransitions.Count != 0 || PowerRecipeRecovery is not null ||
                PowerRecipeLastEnteredStage is not null || PowerPolicyAssignmentNotAttempted || PowerRecipePrepared)
            {
                throw new InvalidDataException("Power-policy state requires an exact active-plan baseline, temporary-plan target, setting list, and restore checkpoint.");
            }
            if (WindowsConfigurationChangesMade && !HasNetworkCheckpoint)
            {
                // Later alternate-plan or global/timer policies must not
                // make restore or reconciliation infer a change before its
                // positive checkpoint exists. The presently possible QoS and
                // temporary-plan mutations each still have their own guards.
                throw new InvalidDataException(
                    "Windows configuration changes cannot be recorded without a complete Game Mode network or power checkpoint.");
            }

            return;
        }

        // A prepared recipe and legacy creation or transition evidence exclude each other.
        if (PowerRecipePrepared && (PowerCreationEvidence is not null || PowerTransitions is null || PowerTransitions.Count != 0))
        {
            throw new InvalidDataException(
                "Core recipe preparation cannot reinterpret legacy power creation or transition evidence.");
        }

        // Any entered stage needs a creation backup; Edits also needs an edits backup and
        // Selection a selection backup, but Selection does not require an edits backup.
        if (PowerRecipeLastEnteredStage is { } enteredStage &&
            (!Enum.IsDefined(enteredStage) || PowerCreationBackup is null ||
             (enteredStage == GameModePowerRecipeStage.Edits && PowerEditsBackup is null) ||
             (enteredStage == GameModePowerRecipeStage.Selection && PowerSelectionBackup is null)))
        {
            throw new InvalidDataException("The recorded power recipe entry has no corresponding actual Core parent.");
        }

        // Recovery validates against the whole record, so it runs after the stage and backup
        // checks above have constrained the fields it reads.
        PowerRecipeRecovery?.Validate(this);

        // PowerPolicyRestoreRequired stays true here; HasUnrestoredPowerPolicy reads this flag to
        // treat the checkpoint as closed.
        if (PowerPolicyAssignmentNotAttempted)
        {
            if (PowerPolicyEnabled || PowerPolicyChanged || PowerPolicyRestored ||
                TemporaryPowerSchemeDeleted || PowerPolicyExternalChangePreserved ||
                PowerRecipeLastEnteredStage is not null || PowerRecipeRecovery is not null ||
                PowerEditsBackup is not null || PowerSelectionBackup is not null ||
                PowerCreationEvidence is not null || PowerTransitions is null || PowerTransitions.Count != 0)
            {
                throw new InvalidDataException("An unattempted power assignment cannot claim activation, mutation or recovery.");
            }
        }

        // A scalar recovery flag alone is not proof. Require every recorded actual
        // creation, edit and selection parent to have a successful acknowledged
        // recovery report before certifying the original selection or deleting.
        if (PowerPolicyRestored &&
            (PowerCreationBackup is not null || PowerEditsBackup is not null || PowerSelectionBackup is not null) &&
            (PowerRecipeRecovery is null || !PowerRecipeRecovery.CoversRecordedOriginals(this)))
        {
            throw new InvalidDataException(
                "Core power recovery requires every recorded original's successful acknowledged recovery report.");
        }

        // Placed after the recipe checks, so recipe and recovery inconsistencies are reported
        // before a wrong mode.
        if (RequestedPowerPolicyMode != GameModePowerPolicyMode.MoldsPerformanceAc ||
            AppliedPowerPolicyMode != GameModePowerPolicyMode.MoldsPerformanceAc)
        {
            throw new InvalidDataException(
                "A live v0.61 power checkpoint must represent the explicit MOLDS Performance AC mode.");
        }

        // The patterns bind originalScheme and temporaryScheme, which the creation-evidence
        // comparison below reuses.
        if (OriginalActivePowerSchemeGuid is not { } originalScheme || originalScheme == Guid.Empty ||
            TemporaryPowerSchemeGuid is not { } temporaryScheme || temporaryScheme == Guid.Empty ||
            originalScheme == temporaryScheme)
        {
            throw new InvalidDataException("The Game Mode power checkpoint requires distinct non-empty original and temporary scheme identifiers.");
        }
        if (AppliedPowerSettingTargets.Count == 0)
        {
            throw new InvalidDataException("The MOLDS Performance AC power checkpoint must contain at least one verified AC setting target.");
        }
        // Evidence must name the same two schemes and must not start before the session's
        // CreatedAtUtc.
        if (PowerCreationEvidence is { } creationEvidence)
        {
            creationEvidence.Validate();
            if (creationEvidence.OriginalSchemeGuid != originalScheme ||
                creationEvidence.TemporarySchemeGuid != temporaryScheme ||
                creationEvidence.SourceStartedUtc < CreatedAtUtc)
            {
                throw new InvalidDataException("The power creation evidence belongs to another checkpoint or predates this session.");
            }
        }
        // From 1 to 64 entries; an empty list or 65 entries throws.
        if (PreparedPowerSettingTargets is { } preparedTargets)
        {
            if (preparedTargets.Count is < 1 or > 64)
                throw new InvalidDataException("The prepared power selection is incomplete or oversized.");
            // Prepared targets ordinarily include goals which have no AC value
            // acknowledged by powercfg, so validate them as a selection rather
            // than as readbacks requiring the AC editability bit.
            GameModeBundleIdentity.ValidateTargets(preparedTargets);
            // Applied targets must be a subset of the prepared ones: prepared {A,B} with applied
            // {A} passes, while applied {C} throws.
            if (AppliedPowerSettingTargets.Any(applied => !preparedTargets.Contains(applied)))
            {
                throw new InvalidDataException("Verified power targets differ from the original prepared selection.");
            }
        }
        // A null or non-empty transition list needs the prepared selection, which then becomes the
        // reference list passed to ValidateChain.
        if (PowerTransitions is null || PowerTransitions.Count != 0)
        {
            if (PreparedPowerSettingTargets is null)
                throw new InvalidDataException("Recorded power edits require the separately preserved prepared selection.");
        }
        // Recovery needs only the exact legacy creation and edit outcomes. Marker
        // adjacency was started only for fed input, which this session's own
        // executor never reaches.
        GameModePowerTransitionEvidence.ValidateChain(
            PowerCreationEvidence,
            PowerTransitions,
            PreparedPowerSettingTargets ?? AppliedPowerSettingTargets);
        // As with the network policy, both a changed and an enabled power plan must set
        // WindowsConfigurationChangesMade.
        if (PowerPolicyChanged && !WindowsConfigurationChangesMade)
        {
            throw new InvalidDataException(
                "A changed Game Mode power policy must truthfully record that Windows configuration was temporarily mutated.");
        }
        if (PowerPolicyEnabled && State == GameModeProcessSessionState.WaitingForProcess)
            throw new InvalidDataException("A Game Mode power plan cannot be active before exact process attachment.");
        if (PowerPolicyEnabled && !WindowsConfigurationChangesMade)
        {
            throw new InvalidDataException(
                "An active temporary power plan must truthfully record a Windows configuration change.");
        }
        // A restore without deletion of the temporary scheme throws, so the restore flag alone
        // never closes the power obligation.
        if (PowerPolicyRestored && !TemporaryPowerSchemeDeleted)
            throw new InvalidDataException("Power-policy restoration is incomplete until the temporary scheme is deleted.");
    }

    /// <summary>
    /// Terminal states must leave no live obligation; timer, priority, CPU Set, power throttling,
    /// QoS and power are checked in that order and the first failure throws.
    /// </summary>
    private void ValidateTerminalRestore()
    {
        // Core has no remote timerEndPeriod executor. Any request
        // remains explicitly unreleased, omitted because Core was unavailable, or
        // unknown because a still-running MOLDS process must reconcile it.
        if (HasUnrestoredTimerRequest)
            throw new InvalidDataException("A terminal Game Mode session cannot claim a pending timer request was released.");
        // A priority scope end also satisfies this check, as HasUnrestoredPriorityPolicy excludes
        // it.
        if (HasUnrestoredPriorityPolicy)
            throw new InvalidDataException("A terminal Game Mode session must verify process-priority restoration.");
        if (HasUnrestoredCpuSetPolicy)
            throw new InvalidDataException("A terminal Game Mode session must verify process-default CPU Set restoration.");
        if (HasUnrestoredPowerThrottling)
            throw new InvalidDataException("A terminal Game Mode session must verify process power-throttling restoration.");
        // Spelled out rather than using HasUnrestoredNetworkPolicy, but the condition is the same.
        if (HasNetworkCheckpoint && !NetworkPolicyRestored)
            throw new InvalidDataException("A terminal Game Mode session must verify temporary QoS-policy deletion.");
        // A checkpoint flagged as never assigned passes, since HasUnrestoredPowerPolicy excludes
        // it.
        if (HasUnrestoredPowerPolicy)
            throw new InvalidDataException("A terminal Game Mode session must verify power-policy restoration and temporary-plan deletion.");
    }

    /// <summary>
    /// Duplicates are checked before order, so [3,3] reports duplicates; together the two checks
    /// require strictly ascending IDs.
    /// </summary>
    private static void ValidateCpuSetIds(IReadOnlyList<uint> ids, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (ids.Count != ids.Distinct().Count())
            throw new InvalidDataException($"{parameterName} contains duplicate CPU Set IDs.");
        if (!ids.SequenceEqual(ids.Order()))
            throw new InvalidDataException($"{parameterName} must be stored in deterministic ascending order.");
    }

    /// <summary>
    /// The pattern "is not &gt; 0" is true for null, zero and negative ids, so all three fail the
    /// identity check.
    /// </summary>
    private void ValidateAttachedProcess()
    {
        if (ProcessId is not > 0 || ProcessStartTimeUtc is null || AttachedAtUtc is null || !ExactProcessIdentityVerified)
            throw new InvalidDataException("The Game Mode process session requires a verified exact process identity.");
    }
};
