/*
 * Moves an immutable Game Mode process session record through its lifecycle. A session starts as a
 * ready draft and waits for a process. Exact attachment puts it into Monitoring. While monitoring,
 * separate prepare/bind/activate/restore or cancel steps run for process priority, process-default
 * CPU Sets, a network QoS policy and a temporary power plan. It ends as Completed, Cancelled or
 * Failed. The planner holds no state of its own. Each method validates its input, checks
 * preconditions, builds a changed copy with a `with` expression and validates that copy before
 * returning it, so a rejected transition throws and leaves the caller's session untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Molds.Core.Domain;

namespace Molds.Core.Gaming;
public sealed class GameModeProcessSessionPlanner
{
    /// <summary>
    /// Sets PowerRecipePrepared only on a Monitoring session that has a power checkpoint and no
    /// recipe progress at all. That means no bound backups, creation evidence, transitions, entered
    /// stage or recovery, and none of the enabled, changed, restored, deleted, not-attempted or
    /// preserved flags. Once set, PreparePowerPolicy refuses to run again on this session.
    /// </summary>
    public GameModeProcessSession RecordPowerRecipePrepared(GameModeProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        // `PowerTransitions?.Count!=0` is also true when the list is null, because null compared
        // with 0 is unequal, so a missing transition list is rejected like a non-empty one.
        if (session.State!=GameModeProcessSessionState.Monitoring||!session.HasPowerCheckpoint||session.PowerCreationBackup is not null||session.PowerEditsBackup is not null||session.PowerSelectionBackup is not null||session.PowerCreationEvidence is not null||session.PowerTransitions?.Count!=0||session.PowerRecipeLastEnteredStage is not null||
            session.PowerRecipeRecovery is not null||session.PowerPolicyAssignmentNotAttempted||session.PowerPolicyEnabled||
            session.PowerPolicyChanged||session.PowerPolicyRestored||
            session.TemporaryPowerSchemeDeleted||session.PowerPolicyExternalChangePreserved) throw new InvalidOperationException("Only a fresh inactive Core recipe checkpoint can record its preparation path.");
        var updated=session with { PowerRecipePrepared=true };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Marks the power assignment as never attempted, so later recovery recording and
    /// re-preparation both throw. It needs a power checkpoint with nothing enabled, changed,
    /// restored, deleted, entered, recovered, edit- or selection-backed-up, evidenced or
    /// transitioned. The creation backup and State are not checked.
    /// </summary>
    public GameModeProcessSession CancelUnattemptedPowerPolicy(GameModeProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        // As in RecordPowerRecipePrepared, a null PowerTransitions also fails the `?.Count!=0`
        // test.
        if(!session.HasPowerCheckpoint||session.PowerPolicyEnabled||session.PowerPolicyChanged||session.PowerPolicyRestored||session.TemporaryPowerSchemeDeleted||session.PowerRecipeLastEnteredStage is not null||session.PowerRecipeRecovery is not null||session.PowerEditsBackup is not null||session.PowerSelectionBackup is not null||session.PowerCreationEvidence is not null||session.PowerTransitions?.Count!=0) throw new InvalidOperationException("Only a prepared power assignment with positive no-setter evidence can be disarmed.");
        var updated=session with { PowerPolicyAssignmentNotAttempted=true };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Records the recipe stage about to be entered. The first entry must be Creation. Edits and
    /// Selection each need their own backup bound beforehand. A stage may be re-entered, but never
    /// one with a lower enum value than the last, so Creation then Edits then Edits passes, while
    /// Edits then Creation throws. The creation backup, an unrestored inactive power policy and the
    /// absence of recovery are required throughout.
    /// </summary>
    public GameModeProcessSession RecordPowerRecipeEntry(GameModeProcessSession session,GameModePowerRecipeStage stage)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        // `&&` binds tighter than `||`, so the final clause only fires when a previous stage
        // exists and the new stage compares below it.
        if(!Enum.IsDefined(stage)||session.State!=GameModeProcessSessionState.Monitoring||!session.HasUnrestoredPowerPolicy||session.PowerPolicyEnabled||session.PowerRecipeRecovery is not null||session.PowerCreationBackup is null||(stage==GameModePowerRecipeStage.Edits&&session.PowerEditsBackup is null)||(stage==GameModePowerRecipeStage.Selection&&session.PowerSelectionBackup is null)||
            (session.PowerRecipeLastEnteredStage is null&&stage!=GameModePowerRecipeStage.Creation)||session.PowerRecipeLastEnteredStage is { } previousStage&&stage<previousStage) throw new InvalidOperationException("Power recipe entry must follow its actual prepared Core parents in monotonic stage order.");
        var updated=session with { PowerRecipeLastEnteredStage=stage };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Accepts only a session whose last entered stage is exactly Creation, with the creation
    /// backup bound and no recovery yet. It then sets the two sticky change flags,
    /// PowerPolicyChanged and WindowsConfigurationChangesMade.
    /// </summary>
    public GameModeProcessSession RecordPowerRecipeCreated(GameModeProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring||!session.HasUnrestoredPowerPolicy||session.PowerCreationBackup is null||session.PowerRecipeLastEnteredStage!=GameModePowerRecipeStage.Creation||session.PowerRecipeRecovery is not null)
            throw new InvalidOperationException("A recorded creation entry and actual successful creation outcome are required.");
        var updated=session with{PowerPolicyChanged=true,WindowsConfigurationChangesMade=true};
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Stores one recovery observation per recipe stage. The stage selects which bound backup and
    /// which purpose string the step is validated against. A stage's observation can be written
    /// again only with the same Original and the same serialized Report. ReportPersisted may go
    /// from false to true but never back, so repeating an identical step, or one that only adds
    /// persistence, succeeds.
    /// </summary>
    public GameModeProcessSession RecordPowerRecipeRecovery(
        GameModeProcessSession session,GameModePowerRecipeStage stage,GameModePowerRecipeRecoveryStep step)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(step);
        session.Validate();
        // Sessions cancelled through CancelUnattemptedPowerPolicy have nothing to recover, so they
        // are refused here.
        if(!Enum.IsDefined(stage)||!session.HasPowerCheckpoint||session.PowerPolicyAssignmentNotAttempted) throw new InvalidOperationException("A recorded power original is required for its recovery observation.");
        // The default arm is reached only by a defined stage value that has no case here;
        // undefined values were already rejected above.
        var(original,purpose)=stage switch
        {
            GameModePowerRecipeStage.Creation=>(session.PowerCreationBackup,
                "game.power.temporary-plan-creation"),
            GameModePowerRecipeStage.Edits=>(session.PowerEditsBackup,
                "game.power.temporary-plan-edits"),
            GameModePowerRecipeStage.Selection=>(session.PowerSelectionBackup,
                "game.power.temporary-plan-selection"),_=>throw new InvalidDataException(
                    "The power recovery stage is unsupported.")
        };
        // The null-forgiving `!` only silences the compiler; a stage whose backup is unbound still
        // passes null into step.Validate.
        step.Validate(original!,purpose);
        // The first observation starts from an empty recovery record with all three stage slots
        // null.
        var recovery=session.PowerRecipeRecovery??new GameModePowerRecipeRecovery(null,null,null);
        var existing=recovery.Get(stage);
        // Reports are compared by their JSON serialization rather than by reference. Two separate
        // report objects with identical serialized content therefore count as the same
        // observation.
        if(existing is not null&&(existing.Original!=step.Original||JsonSerializer.Serialize(existing.Report)!=JsonSerializer.Serialize(step.Report)||(existing.ReportPersisted&&!step.ReportPersisted))) throw new InvalidDataException("A power recovery observation cannot be replaced or lose its acknowledgement.");
        recovery=stage switch
        {
            GameModePowerRecipeStage.Creation=>recovery with { Creation=step },
            GameModePowerRecipeStage.Edits=>recovery with { Edits=step },
            GameModePowerRecipeStage.Selection=>recovery with { Selection=step },
            _=>throw new InvalidDataException("The power recovery stage is unsupported.")
        };
        // A Selection observation forces PowerPolicyEnabled to false; Creation and Edits
        // observations leave it as it was.
        var updated=session with
        {
            PowerRecipeRecovery=recovery,
            PowerPolicyEnabled=stage!=GameModePowerRecipeStage.Selection&&session.PowerPolicyEnabled
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Binds the backup reference for the Selection stage. It requires Monitoring, an unrestored
    /// and inactive power policy, and an already bound creation backup. Binding an equal reference
    /// again succeeds and returns an equivalent copy; a different reference throws.
    /// </summary>
    public GameModeProcessSession BindPowerSelectionBackup(
        GameModeProcessSession session,BackupReference reference)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(reference);
        session.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring||!session.HasUnrestoredPowerPolicy||session.PowerPolicyEnabled||session.PowerCreationBackup is null) throw new InvalidOperationException("An inactive acquired clone checkpoint is required before binding its selection original.");
        var existing=session.PowerSelectionBackup;
        if(existing is not null&&existing!=reference) throw new InvalidDataException("The power selection original cannot be rebound to another Core parent.");
        var updated=session with { PowerSelectionBackup=reference };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Same rules as BindPowerSelectionBackup, for the Edits stage backup; the creation backup must
    /// be bound first.
    /// </summary>
    public GameModeProcessSession BindPowerEditsBackup(
        GameModeProcessSession session,BackupReference reference)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(reference);
        session.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring||!session.HasUnrestoredPowerPolicy||session.PowerPolicyEnabled||session.PowerCreationBackup is null) throw new InvalidOperationException("An inactive acquired clone checkpoint is required before binding its edit original.");
        var existing=session.PowerEditsBackup;
        if(existing is not null&&existing!=reference) throw new InvalidDataException("The power edit original cannot be rebound to another Core parent.");
        var updated=session with { PowerEditsBackup=reference };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Binds the Creation stage backup, which the other two stage bindings and
    /// RecordPowerRecipeEntry depend on. It needs Monitoring and an unrestored, inactive power
    /// policy. An equal reference can be rebound; a different one throws.
    /// </summary>
    public GameModeProcessSession BindPowerCreationBackup(
        GameModeProcessSession session,BackupReference reference)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(reference);
        session.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring||!session.HasUnrestoredPowerPolicy||session.PowerPolicyEnabled) throw new InvalidOperationException("A pending attached power creation checkpoint is required before binding its Core original.");
        var existing=session.PowerCreationBackup;
        if(existing is not null&&existing!=reference) throw new InvalidDataException("The power creation original cannot be rebound to another Core parent.");
        var updated=session with { PowerCreationBackup=reference };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Maintains an append-only numbered log of power transitions. A DispatchArmed entry is
    /// appended when its Sequence is the current count plus one. A non-armed outcome can then
    /// replace the last entry if that entry is DispatchArmed, has the same Sequence and SameIntent
    /// holds. Example: [] plus 1/Armed gives [1/Armed]; then 1/Outcome gives [1/Outcome]; then
    /// 2/Armed gives [1/Outcome, 2/Armed]; a second 1/Outcome would throw.
    /// </summary>
    public GameModeProcessSession BindPowerTransitionEvidence(
        GameModeProcessSession session,GameModePowerTransitionEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(evidence);
        session.Validate();
        evidence.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring||
            !session.HasUnrestoredPowerPolicy)
            throw new InvalidOperationException("A pending attached power checkpoint is required for transition evidence.");
        // ToArray copies the log, so the in-place replacement of the last element below writes
        // into the copy and not into the list held by the input session.
        var transitions=session.PowerTransitions.ToArray();
        if(evidence.Sequence==transitions.Length+1&&
            evidence.Stage==GameModePowerTransitionStage.DispatchArmed)
            transitions=[.. transitions,evidence];
        else if(transitions.Length!=0&&
            evidence.Sequence==transitions.Length&&
            transitions[^1].Stage==GameModePowerTransitionStage.DispatchArmed&&
            evidence.Stage!=GameModePowerTransitionStage.DispatchArmed&&
            transitions[^1].SameIntent(evidence))
            transitions[^1]=evidence;
        else throw new InvalidDataException("Power transition evidence cannot skip preparation,repeat or replace an attempt.");
        var updated=session with { PowerTransitions=Array.AsReadOnly(transitions) };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Allows exactly two creation evidence writes. The first must be DispatchArmed. The second
    /// must be DuplicateReturnedAndPublicContentMatched for the same prepared attempt. Any further
    /// write throws, because the stored stage is no longer DispatchArmed. It needs Monitoring and a
    /// power checkpoint that is not yet restored.
    /// </summary>
    public GameModeProcessSession BindPowerCreationEvidence(
        GameModeProcessSession session,GameModePowerCreationEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(evidence);
        session.Validate();
        evidence.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring||
            !session.HasPowerCheckpoint||session.PowerPolicyRestored)
            throw new InvalidOperationException("A pending attached power checkpoint is required for creation evidence.");
        var existing=session.PowerCreationEvidence;
        if(existing is not null)
        {
            if(existing.Stage!=GameModePowerCreationStage.DispatchArmed||
                evidence.Stage!=GameModePowerCreationStage.DuplicateReturnedAndPublicContentMatched||
                !existing.SamePreparedAttempt(evidence))
                throw new InvalidDataException("A saved power creation attempt cannot be replaced, repeated or regressed.");
        }
        else if(evidence.Stage!=GameModePowerCreationStage.DispatchArmed)
            throw new InvalidDataException("Duplicate readback requires its previously saved preparation.");
        var updated=session with { PowerCreationEvidence=evidence };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Binds the process priority backup through the shared helper, using the priority predicate
    /// and field.
    /// </summary>
    public GameModeProcessSession BindProcessPriorityBackup(
        GameModeProcessSession session,BackupReference reference)
    {
        return BindProcessPolicyBackup(session,reference,cpuSets:false);
    }

    /// <summary>
    /// Binds the CPU Set backup through the shared helper, using the CPU Set predicate and field.
    /// </summary>
    public GameModeProcessSession BindCpuSetPolicyBackup(
        GameModeProcessSession session,BackupReference reference)
    {
        return BindProcessPolicyBackup(session,reference,cpuSets:true);
    }

    /// <summary>
    /// cpuSets chooses which pending-obligation check and which backup field are used. Otherwise
    /// both paths follow the same rules: Monitoring is required, an equal reference can be rebound,
    /// and a different one throws.
    /// </summary>
    private static GameModeProcessSession BindProcessPolicyBackup(
        GameModeProcessSession session,BackupReference reference,bool cpuSets)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(reference);
        session.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring||
            !(cpuSets
                ?session.HasUnrestoredCpuSetPolicy
                :session.HasUnrestoredPriorityPolicy))
            throw new InvalidOperationException("A pending attached process original is required before binding its Core parent.");
        var existing=cpuSets
            ?session.CpuSetPolicyBackup
            :session.ProcessPriorityBackup;
        if(existing is not null&&existing!=reference)
            throw new InvalidDataException("A process original cannot be rebound to another parent.");
        var updated=cpuSets
            ?session with { CpuSetPolicyBackup=reference }
            :session with { ProcessPriorityBackup=reference };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Takes every requested policy mode straight from the draft, so the mismatch check in the full
    /// overload cannot apply here.
    /// </summary>
    public GameModeProcessSession CreateWaitingSession(GameModeSessionDraft draft,DateTimeOffset createdAtUtc,Guid? sessionId=null)
    {
        ArgumentNullException.ThrowIfNull(draft);
        return CreateWaitingSessionCore(draft,createdAtUtc,draft.PresetId,draft.RequestedCpuSetPolicyMode,draft.RequestedPowerPolicyMode,draft.RequestedNetworkPolicyMode,sessionId);
    }

    /// <summary>
    /// Fills power and network with WindowsManaged. Because the full overload rejects any mode that
    /// differs from the draft, this only succeeds for drafts whose power and network modes are
    /// WindowsManaged.
    /// </summary>
    public GameModeProcessSession CreateWaitingSession(
        GameModeSessionDraft draft,DateTimeOffset createdAtUtc,
        GameModeCpuSetPolicyMode requestedCpuSetPolicyMode,Guid? sessionId=null)
    {
        return CreateWaitingSession(draft,createdAtUtc,requestedCpuSetPolicyMode,
            GameModePowerPolicyMode.WindowsManaged,GameModeNetworkPolicyMode.WindowsManaged,sessionId);
    }

    /// <summary>
    /// Same as above with only network defaulted to WindowsManaged; the draft's network mode must
    /// match.
    /// </summary>
    public GameModeProcessSession CreateWaitingSession(
        GameModeSessionDraft draft,DateTimeOffset createdAtUtc,
        GameModeCpuSetPolicyMode requestedCpuSetPolicyMode,
        GameModePowerPolicyMode requestedPowerPolicyMode,Guid? sessionId=null)
    {
        return CreateWaitingSession(draft,createdAtUtc,requestedCpuSetPolicyMode,requestedPowerPolicyMode,GameModeNetworkPolicyMode.WindowsManaged,sessionId);
    }

    /// <summary>
    /// The explicit modes can only restate the draft's frozen modes. Any difference throws rather
    /// than overriding the snapshot.
    /// </summary>
    public GameModeProcessSession CreateWaitingSession(
        GameModeSessionDraft draft,DateTimeOffset createdAtUtc,
        GameModeCpuSetPolicyMode requestedCpuSetPolicyMode,
        GameModePowerPolicyMode requestedPowerPolicyMode,
        GameModeNetworkPolicyMode requestedNetworkPolicyMode,
        Guid? sessionId=null)
    {
        ArgumentNullException.ThrowIfNull(draft);
        draft.Validate();
        if(draft.RequestedCpuSetPolicyMode!=requestedCpuSetPolicyMode||
            draft.RequestedPowerPolicyMode!=requestedPowerPolicyMode||
            draft.RequestedNetworkPolicyMode!=requestedNetworkPolicyMode)
            throw new InvalidOperationException("The requested Game Mode policies do not match the immutable session-draft snapshot. Prepare a new draft instead of overriding it at monitoring start.");
        return CreateWaitingSessionCore(draft,createdAtUtc,draft.PresetId,requestedCpuSetPolicyMode,requestedPowerPolicyMode,requestedNetworkPolicyMode,sessionId);
    }

    /// <summary>
    /// Builds the first session from a Ready draft. The id comes from the argument or a new Guid.
    /// The executable path is normalized with GetFullPath and the hash is upper-cased. The bundle
    /// intent is stored as a snapshot. The state is WaitingForProcess with RestoreRequired set,
    /// every policy disabled, the timer release NotRecorded and no configuration changes recorded.
    /// </summary>
    private static GameModeProcessSession CreateWaitingSessionCore(
        GameModeSessionDraft draft,DateTimeOffset createdAtUtc,string presetId,
        GameModeCpuSetPolicyMode requestedCpuSetPolicyMode,
        GameModePowerPolicyMode requestedPowerPolicyMode,
        GameModeNetworkPolicyMode requestedNetworkPolicyMode,Guid? sessionId)
    {
        ArgumentNullException.ThrowIfNull(draft);
        draft.Validate();
        if(draft.State!=GameModeSessionDraftState.Ready) throw new InvalidOperationException("Only a ready Game Mode draft can start process supervision.");
        var session=new GameModeProcessSession
        {
            SessionId=sessionId??Guid.NewGuid(),DraftSessionId=draft.SessionId,ProfileId=draft.ProfileId,
            ExecutablePath=Path.GetFullPath(draft.ExecutablePath),ExecutableSha256=draft.ExecutableSha256.ToUpperInvariant(),
            PresetId=presetId,RequestedBundleIntent=draft.RequestedBundleIntent?.Snapshot(),CreatedAtUtc=createdAtUtc,
            State=GameModeProcessSessionState.WaitingForProcess,RestoreRequired=true,
            CpuPolicyEnabled=false,
            TimerPolicyEnabled=false,TimerReleaseState=GameModeTimerReleaseState.NotRecorded,
            TimerReleaseReturnCode=null,NetworkPolicyEnabled=false,PowerPolicyEnabled=false,
            RequestedCpuSetPolicyMode=requestedCpuSetPolicyMode,
            RequestedPowerPolicyMode=requestedPowerPolicyMode,
            RequestedNetworkPolicyMode=requestedNetworkPolicyMode,
            WindowsConfigurationChangesMade=false
        };
        session.Validate();
        return session;
    }

    /// <summary>
    /// Moves WaitingForProcess to Monitoring when the observed executable path matches. It records
    /// the process id, start time and attach time, which MatchesAttachedProcess later compares
    /// against fresh observations.
    /// </summary>
    public GameModeProcessSession AttachExactProcess(
        GameModeProcessSession session,GameModeProcessObservation observation,DateTimeOffset attachedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(observation);
        session.Validate();
        observation.Validate();
        if(session.State!=GameModeProcessSessionState.WaitingForProcess) throw new InvalidOperationException("Only a waiting Game Mode session can attach to a process.");
        if(!MatchesExecutablePath(session,observation.ExecutablePath)) throw new InvalidOperationException("The observed process does not match the exact Game Mode executable path.");
        var updated=session with
        {
            State=GameModeProcessSessionState.Monitoring,ProcessId=observation.ProcessId,ProcessStartTimeUtc=observation.ProcessStartTimeUtc,
            AttachedAtUtc=attachedAtUtc,ExactProcessIdentityVerified=true
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Needs Monitoring and replaces any earlier topology; PrepareCpuSetPolicy also overwrites it
    /// with the topology it is given.
    /// </summary>
    public GameModeProcessSession RecordCpuSetTopology(
        GameModeProcessSession session,GameModeCpuSetTopologySummary topology)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(topology);
        session.Validate();
        topology.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring) throw new InvalidOperationException("CPU Set topology can be recorded only after exact process attachment.");
        var updated=session with { CpuSetTopology=topology };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Records the priority baseline and target for the attached process. RealTime is refused as a
    /// target. Any earlier unrestored priority obligation must be recovered first. Changed is true
    /// only if the classes differ, e.g. Normal to High, while a restore is required even for Normal
    /// to Normal. The backup and scope end are cleared and CpuPolicyEnabled is reset until
    /// activation.
    /// </summary>
    public GameModeProcessSession PrepareProcessPriorityPolicy(
        GameModeProcessSession session,GameModeProcessPriorityClass originalPriority,
        GameModeProcessPriorityClass appliedPriority)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring) throw new InvalidOperationException("Process priority can be prepared only after exact process attachment.");
        if(appliedPriority==GameModeProcessPriorityClass.RealTime) throw new InvalidOperationException("Realtime priority is not permitted by the v0.61 supervised policy.");
        if(session.HasUnrestoredPriorityPolicy) throw new InvalidOperationException("Recover the existing process-priority obligation before preparing another baseline.");
        var updated=session with
        {
            OriginalProcessPriorityClass=originalPriority,
            AppliedProcessPriorityClass=appliedPriority,
            ProcessPriorityRestoreRequired=true,
            ProcessPriorityChanged=originalPriority!=appliedPriority,
            ProcessPriorityRestored=false,
            ProcessPriorityScopeEndReason=null,ProcessPriorityAssignmentNotAttempted=false,
            ProcessPriorityBackup=null,CpuPolicyEnabled=false
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Turns priority on by setting CpuPolicyEnabled. This needs the durable checkpoint, a pending
    /// restore and no recorded scope end, so a priority whose process scope already ended can't be
    /// re-activated.
    /// </summary>
    public GameModeProcessSession ActivateProcessPriorityPolicy(GameModeProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring||!session.HasPriorityCheckpoint||
            !session.ProcessPriorityRestoreRequired||
            session.ProcessPriorityScopeEndReason is not null)
            throw new InvalidOperationException("A durable process-priority checkpoint is required before activation.");
        var updated=session with
        {
            CpuPolicyEnabled=true,
            ProcessPriorityRestored=false
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Returns the input instance itself when no unrestored priority obligation exists, so a
    /// repeated call changes nothing.
    /// </summary>
    public GameModeProcessSession MarkProcessPriorityRestored(GameModeProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if(!session.HasUnrestoredPriorityPolicy) return session;
        var updated=session with { ProcessPriorityRestored=true };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Disarms a prepared priority assignment before its setter runs. Activated or already restored
    /// priorities are refused. State is not checked, so this also applies to recovered sessions.
    /// </summary>
    public GameModeProcessSession CancelUnattemptedProcessPriorityPolicy(GameModeProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if(!session.HasPriorityCheckpoint||session.CpuPolicyEnabled||session.ProcessPriorityRestored)
            throw new InvalidOperationException("Only a prepared, unactivated priority assignment can be disarmed before its setter.");
        var updated=session with { ProcessPriorityRestoreRequired=false,ProcessPriorityAssignmentNotAttempted=true };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Prepares Prefer Performance Cores. It needs Monitoring, that mode requested, no pending CPU
    /// Set obligation and a topology that allows it. Both id lists are de-duplicated and sorted
    /// before comparison, so original [3,1,1] and applied [1,3] both become [1,3] and
    /// CpuSetPolicyChanged is false. The original list may be empty; the applied list may not.
    /// </summary>
    public GameModeProcessSession PrepareCpuSetPolicy(
        GameModeProcessSession session,GameModeCpuSetTopologySummary topology,
        IReadOnlyList<uint> originalDefaultCpuSetIds,
        IReadOnlyList<uint> appliedDefaultCpuSetIds)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(topology);
        ArgumentNullException.ThrowIfNull(originalDefaultCpuSetIds);
        ArgumentNullException.ThrowIfNull(appliedDefaultCpuSetIds);
        session.Validate();
        topology.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring) throw new InvalidOperationException("CPU Sets can be prepared only after exact process attachment.");
        if(session.RequestedCpuSetPolicyMode!=GameModeCpuSetPolicyMode.PreferPerformanceCores)
            throw new InvalidOperationException("Prefer Performance Cores must be explicitly selected before a CPU Set policy can be prepared.");
        if(session.HasUnrestoredCpuSetPolicy)
            throw new InvalidOperationException("Recover the existing CPU Set obligation before preparing another baseline.");
        if(!topology.CanPreferPerformanceCores)
            throw new InvalidOperationException("The detected CPU Set topology cannot safely arm Prefer Performance Cores.");
        var original=originalDefaultCpuSetIds.Distinct().Order().ToArray();
        var applied=appliedDefaultCpuSetIds.Distinct().Order().ToArray();
        if(applied.Length==0)
            throw new InvalidOperationException("The performance-core CPU Set target cannot be empty.");
        var updated=session with
        {
            CpuSetTopology=topology,
            AppliedCpuSetPolicyMode=GameModeCpuSetPolicyMode.PreferPerformanceCores,
            OriginalProcessDefaultCpuSetIds=original,
            AppliedProcessDefaultCpuSetIds=applied,
            CpuSetPolicyRestoreRequired=true,
            CpuSetPolicyChanged=!original.AsSpan().SequenceEqual(applied),
            CpuSetPolicyRestored=false,
            CpuSetScopeEndReason=null,CpuSetAssignmentNotAttempted=false,
            CpuSetPolicyBackup=null,
            CpuSetPolicyEnabled=false
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Sets CpuSetPolicyEnabled once a CPU Set checkpoint exists, a restore is pending and no scope
    /// end is recorded.
    /// </summary>
    public GameModeProcessSession ActivateCpuSetPolicy(GameModeProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring||
            !session.HasCpuSetCheckpoint||!session.CpuSetPolicyRestoreRequired||
            session.CpuSetScopeEndReason is not null)
            throw new InvalidOperationException("A durable process-default CPU Set checkpoint is required before activation.");
        var updated=session with
        {
            CpuSetPolicyEnabled=true,
            CpuSetPolicyRestored=false
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Returns the input unchanged unless a checkpoint exists, a restore is pending and no scope
    /// end is recorded. After MarkCpuSetScopeEnded, this call therefore no longer sets
    /// CpuSetPolicyRestored.
    /// </summary>
    public GameModeProcessSession MarkCpuSetPolicyRestored(GameModeProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if(!session.HasCpuSetCheckpoint||!session.CpuSetPolicyRestoreRequired||
            session.CpuSetScopeEndReason is not null) return session;
        var updated=session with { CpuSetPolicyRestored=true };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Disarms a prepared CPU Set assignment that was never activated or restored by clearing its
    /// restore requirement; State is not checked.
    /// </summary>
    public GameModeProcessSession CancelUnattemptedCpuSetPolicy(GameModeProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if(!session.HasCpuSetCheckpoint||session.CpuSetPolicyEnabled||session.CpuSetPolicyRestored)
            throw new InvalidOperationException("Only a prepared, unactivated CPU Set assignment can be disarmed before its setter.");
        var updated=session with { CpuSetPolicyRestoreRequired=false,CpuSetAssignmentNotAttempted=true };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// The reason is range-checked before the obligation check, so an undefined reason throws even
    /// when there is nothing to end. Without an unrestored priority obligation, the input is
    /// returned unchanged.
    /// </summary>
    public GameModeProcessSession MarkProcessPriorityScopeEnded(
        GameModeProcessSession session,GameModeProcessScopeEndReason reason)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if(!Enum.IsDefined(reason)) throw new ArgumentOutOfRangeException(nameof(reason));
        if(!session.HasUnrestoredPriorityPolicy) return session;
        var updated=session with { ProcessPriorityScopeEndReason=reason };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Same pattern as the priority variant. A recorded reason afterwards blocks
    /// ActivateCpuSetPolicy and turns MarkCpuSetPolicyRestored into a no-op.
    /// </summary>
    public GameModeProcessSession MarkCpuSetScopeEnded(
        GameModeProcessSession session,GameModeProcessScopeEndReason reason)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if(!Enum.IsDefined(reason)) throw new ArgumentOutOfRangeException(nameof(reason));
        if(!session.HasUnrestoredCpuSetPolicy) return session;
        var updated=session with { CpuSetScopeEndReason=reason };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Prepares a QoS target for the supervised executable. Both paths go through GetFullPath and
    /// are compared case-insensitively. Unlike MatchesExecutablePath, this does not require the
    /// target path to be fully qualified, so a relative target resolves against the current
    /// directory. The policy starts disabled, unchanged and not deleted, with a restore pending.
    /// </summary>
    public GameModeProcessSession PrepareNetworkPolicy(
        GameModeProcessSession session,GameModeNetworkQosTarget target)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(target);
        session.Validate();
        target.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring)
            throw new InvalidOperationException("A network policy can be prepared only after exact process attachment.");
        if(session.RequestedNetworkPolicyMode!=GameModeNetworkPolicyMode.MoldsGameTrafficPriority)
            throw new InvalidOperationException("MOLDS Game Traffic Priority must be explicitly selected before a network policy can be prepared.");
        if(!Path.GetFullPath(target.ApplicationPath).Equals(
            Path.GetFullPath(session.ExecutablePath),StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The QoS target must match the exact supervised executable path.");
        var updated=session with
        {
            AppliedNetworkPolicyMode=GameModeNetworkPolicyMode.MoldsGameTrafficPriority,
            AppliedNetworkQosTarget=target,
            NetworkPolicyRestoreRequired=true,
            NetworkPolicyChanged=false,
            NetworkPolicyRestored=false,
            TemporaryNetworkQosPolicyDeleted=false,
            NetworkPolicyEnabled=false
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Accepts a QoS attempt in two steps. A DispatchArmed record comes first, then one non-armed
    /// record for the same intent. The evidence must carry this session's id and its exact prepared
    /// target, and the policy must still be inactive.
    /// </summary>
    public GameModeProcessSession BindNetworkAttemptEvidence(
        GameModeProcessSession session,GameModeNetworkAttemptEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(session);ArgumentNullException.ThrowIfNull(evidence);
        session.Validate();evidence.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring||
            !session.HasUnrestoredNetworkPolicy||session.NetworkPolicyEnabled||
            evidence.SessionId!=session.SessionId||
            evidence.Target!=session.AppliedNetworkQosTarget)
            throw new InvalidDataException("QoS attempt binding requires this attached,prepared and inactive session target.");
        var existing=session.NetworkAttemptEvidence;
        if(existing is null)
        {
            if(evidence.Stage!=GameModeNetworkAttemptStage.DispatchArmed)
                throw new InvalidDataException("QoS outcome requires its existing armed attempt.");
        }
        else if(existing.Stage!=GameModeNetworkAttemptStage.DispatchArmed||
            evidence.Stage==GameModeNetworkAttemptStage.DispatchArmed||
            !existing.SameIntent(evidence))
            throw new InvalidDataException("A QoS attempt cannot be repeated,rebound or regressed.");
        // Only an observed response that reports PolicyCreated as true counts as a change; false
        // or null leaves the flags alone.
        bool changed=evidence.Stage==GameModeNetworkAttemptStage.ResponseObserved&&
            evidence.PolicyCreated==true;
        // The non-short-circuit `|` merges the new result into the existing flags, so once true
        // they stay true.
        var updated=session with
        {
            NetworkAttemptEvidence=evidence,
            NetworkPolicyChanged=session.NetworkPolicyChanged|changed,
            WindowsConfigurationChangesMade=session.WindowsConfigurationChangesMade|changed
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Marks the QoS policy active and counts it as a change. This requires Monitoring and a
    /// network checkpoint.
    /// </summary>
    public GameModeProcessSession ActivateNetworkPolicy(GameModeProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring||!session.HasNetworkCheckpoint)
            throw new InvalidOperationException("A durable temporary Local Computer QoS checkpoint is required before activation.");
        var updated=session with
        {
            NetworkPolicyEnabled=true,NetworkPolicyChanged=true,NetworkPolicyRestored=false,
            TemporaryNetworkQosPolicyDeleted=false,WindowsConfigurationChangesMade=true
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Without a network checkpoint the input is returned unchanged. Otherwise the policy is marked
    /// disabled, restored and deleted. policyChangedDuringAttempt is ORed into NetworkPolicyChanged
    /// and WindowsConfigurationChangesMade, so a change seen during an attempt is recorded even if
    /// activation never happened.
    /// </summary>
    public GameModeProcessSession MarkNetworkPolicyRestored(
        GameModeProcessSession session,bool policyChangedDuringAttempt=false)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if(!session.HasNetworkCheckpoint) return session;
        bool changed=session.NetworkPolicyChanged||policyChangedDuringAttempt;
        var updated=session with
        {
            NetworkPolicyEnabled=false,NetworkPolicyChanged=changed,NetworkPolicyRestored=true,
            TemporaryNetworkQosPolicyDeleted=true,
            WindowsConfigurationChangesMade=session.WindowsConfigurationChangesMade||changed
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Arms the temporary power plan. Any recipe progress already recorded (prepared flag, creation
    /// backup, recovery, entered stage or not-attempted mark) blocks a new preparation. The scheme
    /// GUIDs must be non-empty and distinct. At least one target is needed, and each must appear in
    /// the frozen bundle intent when one exists. No two targets may share a (subgroup, setting)
    /// pair.
    /// </summary>
    public GameModeProcessSession PreparePowerPolicy(
        GameModeProcessSession session,Guid originalSchemeGuid,Guid temporarySchemeGuid,
        IReadOnlyList<GameModePowerSettingTarget> settingTargets)
    {
        ArgumentNullException.ThrowIfNull(session);ArgumentNullException.ThrowIfNull(settingTargets);
        session.Validate();
        // This check runs before the Monitoring check, so a session with recipe progress reports
        // the recovery message whatever its state.
        if(session.PowerRecipePrepared||session.PowerCreationBackup is not null||
            session.PowerRecipeRecovery is not null||session.PowerRecipeLastEnteredStage is not null||
            session.PowerPolicyAssignmentNotAttempted)
            throw new InvalidOperationException("A referenced power creation original requires recovery, not another preparation.");
        if(session.State!=GameModeProcessSessionState.Monitoring) throw new InvalidOperationException("A power policy can be prepared only after exact process attachment.");
        if(session.RequestedPowerPolicyMode!=GameModePowerPolicyMode.MoldsPerformanceAc)
            throw new InvalidOperationException("MOLDS Performance AC must be explicitly selected before a power policy can be prepared.");
        if(originalSchemeGuid==Guid.Empty||temporarySchemeGuid==Guid.Empty||originalSchemeGuid==temporarySchemeGuid)
            throw new ArgumentException("The original and temporary power-scheme identifiers must be distinct and non-empty.");
        var targets=settingTargets.ToArray();
        if(targets.Length==0) throw new InvalidOperationException("At least one supported AC power setting is required before the policy can be armed.");
        foreach(var target in targets)
        {
            ArgumentNullException.ThrowIfNull(target);target.Validate();
            var bundle=session.RequestedBundleIntent;
            // A null RequestedBundleIntent skips this membership test, so any valid target is
            // accepted.
            if(bundle is not null&&!bundle.RequestedPowerTargets.Any(requested=>
                GameModeBundleIdentity.SameTarget(target,requested)))
                throw new InvalidDataException("A prepared Power target differs from the frozen requested intent.");
        }
        // Example: two targets with the same subgroup and setting but different values give 2
        // targets and 1 distinct pair, so preparation throws.
        if(targets.Length!=targets.Select(target=>
            (target.SubgroupGuid,target.SettingGuid)).Distinct().Count())
            throw new InvalidDataException("The prepared power policy contains duplicate setting targets.");
        var updated=session with
        {
            AppliedPowerPolicyMode=GameModePowerPolicyMode.MoldsPerformanceAc,
            OriginalActivePowerSchemeGuid=originalSchemeGuid,
            TemporaryPowerSchemeGuid=temporarySchemeGuid,
            AppliedPowerSettingTargets=targets,
            PreparedPowerSettingTargets=Array.AsReadOnly(targets.ToArray()),
            PowerPolicyRestoreRequired=true,
            PowerPolicyChanged=false,
            PowerPolicyRestored=false,
            TemporaryPowerSchemeDeleted=false,
            PowerPolicyExternalChangePreserved=false,
            PowerPolicyEnabled=false
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Marks the temporary plan active. The verified targets replace AppliedPowerSettingTargets, so
    /// they can only repeat or narrow that list. A null argument reuses the current list; an empty
    /// list throws. Example: applied [A,B] and verified [A] make applied [A], and a later call
    /// verifying [B] then throws because B is no longer in the list.
    /// </summary>
    public GameModeProcessSession ActivatePowerPolicy(
        GameModeProcessSession session,IReadOnlyList<GameModePowerSettingTarget>? verifiedAppliedTargets=null)
    {
        ArgumentNullException.ThrowIfNull(session);session.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring||!session.HasPowerCheckpoint)
            throw new InvalidOperationException("A durable temporary power-plan checkpoint is required before activation.");
        var targets=verifiedAppliedTargets?.ToArray()??session.AppliedPowerSettingTargets.ToArray();
        if(targets.Length==0) throw new InvalidOperationException("At least one AC power target must be verified before the temporary plan is marked active.");
        foreach(var target in targets)
        {
            ArgumentNullException.ThrowIfNull(target);target.Validate();
            // Contains uses the targets' equality, so a verified target must equal a stored one,
            // not just share its subgroup and setting.
            if(!session.AppliedPowerSettingTargets.Contains(target))
                throw new InvalidDataException("A verified power target does not match an exact target in the prepared checkpoint.");
        }
        if(targets.Length!=targets.Select(target=>
            (target.SubgroupGuid,target.SettingGuid)).Distinct().Count())
            throw new InvalidDataException("The verified power policy contains duplicate setting targets.");
        var updated=session with
        {
            AppliedPowerSettingTargets=targets,
            PowerPolicyEnabled=true,
            PowerPolicyChanged=true,
            PowerPolicyRestored=false,
            TemporaryPowerSchemeDeleted=false,
            WindowsConfigurationChangesMade=true
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Without a power checkpoint the input is returned unchanged. Otherwise the plan is marked
    /// restored and the temporary scheme deleted, and the caller's flag is stored as
    /// PowerPolicyExternalChangePreserved.
    /// </summary>
    public GameModeProcessSession MarkPowerPolicyRestored(
        GameModeProcessSession session,bool externalChangePreserved)
    {
        ArgumentNullException.ThrowIfNull(session);session.Validate();
        if(!session.HasPowerCheckpoint) return session;
        var updated=session with
        {
            PowerPolicyRestored=true,
            TemporaryPowerSchemeDeleted=true,
            PowerPolicyExternalChangePreserved=externalChangePreserved
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Needs an open timer request. It records that the request ended with an earlier process and
    /// sets no other release state.
    /// </summary>
    public GameModeProcessSession RecordTimerRequestEndedWithEarlierProcess(GameModeProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if(!session.HasUnrestoredTimerRequest) throw new InvalidOperationException("Only an open timer request can be recorded as ended with its earlier process.");
        var updated=session with { TimerReleaseState=GameModeTimerReleaseState.EndedWithEarlierProcess };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Closes a recovered session as Cancelled once each obligation is resolved. Checks run in
    /// order: timer, priority, CPU Set, network deletion, power plan, and the first open one
    /// throws. No State precondition is checked, so any input state becomes Cancelled if the result
    /// passes Validate.
    /// </summary>
    public GameModeProcessSession CloseRecoveredSession(
        GameModeProcessSession session,DateTimeOffset finishedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Validate();
        if(session.HasUnrestoredTimerRequest) throw new InvalidOperationException("The exact calling-process timer request must be resolved before recovery can close.");
        if(session.HasUnrestoredPriorityPolicy) throw new InvalidOperationException("The process-priority checkpoint must be restored before recovery can close.");
        if(session.HasUnrestoredCpuSetPolicy) throw new InvalidOperationException("The process-default CPU Set checkpoint must be restored before recovery can close.");
        if(session.HasNetworkCheckpoint&&!session.NetworkPolicyRestored) throw new InvalidOperationException("The temporary Local Computer QoS policy must be deleted before recovery can close.");
        if(session.HasUnrestoredPowerPolicy) throw new InvalidOperationException("The temporary power plan must be restored and deleted before recovery can close.");
        var updated=session with
        {
            State=GameModeProcessSessionState.Cancelled,FinishedAtUtc=finishedAtUtc,ExitCode=null,FailureReason=null
        };
        updated.Validate();
        return updated;
    }

    /// <summary>
    /// Forwards unchanged to CloseRecoveredSession, so it applies every obligation check, not only
    /// the priority one.
    /// </summary>
    public GameModeProcessSession CloseRecoveredPrioritySession(GameModeProcessSession session,DateTimeOffset finishedAtUtc)
    {
        return CloseRecoveredSession(session,finishedAtUtc);
    }

    /// <summary>
    /// A process counts as the attached one only if its id, start time and executable path all
    /// match. A later process that reuses the id fails on start time.
    /// </summary>
    public bool MatchesAttachedProcess(GameModeProcessSession session,GameModeProcessObservation observation)
    {
        ArgumentNullException.ThrowIfNull(session);ArgumentNullException.ThrowIfNull(observation);
        session.Validate();observation.Validate();
        return session.ProcessId==observation.ProcessId&&session.ProcessStartTimeUtc==observation.ProcessStartTimeUtc&&
            MatchesExecutablePath(session,observation.ExecutablePath);
    }


    /// <summary>
    /// Only a Monitoring session can complete, which stores the finish time and the possibly null
    /// exit code.
    /// </summary>
    public GameModeProcessSession Complete(GameModeProcessSession session,DateTimeOffset finishedAtUtc,int? exitCode)
    {
        ArgumentNullException.ThrowIfNull(session);session.Validate();
        if(session.State!=GameModeProcessSessionState.Monitoring) throw new InvalidOperationException("Only a monitored Game Mode process session can complete normally.");
        var updated=session with { State=GameModeProcessSessionState.Completed,FinishedAtUtc=finishedAtUtc,ExitCode=exitCode };
        updated.Validate();return updated;
    }
    /// <summary>
    /// Terminal sessions are returned as they are, so repeated cancels do nothing.
    /// WaitingForProcess or Monitoring becomes Cancelled with exit code and failure reason cleared.
    /// </summary>
    public GameModeProcessSession Cancel(GameModeProcessSession session,DateTimeOffset finishedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(session);session.Validate();
        if(session.State is GameModeProcessSessionState.Completed or GameModeProcessSessionState.Cancelled or GameModeProcessSessionState.Failed) return session;
        var updated=session with { State=GameModeProcessSessionState.Cancelled,FinishedAtUtc=finishedAtUtc,ExitCode=null,FailureReason=null };
        updated.Validate();return updated;
    }
    /// <summary>
    /// Rejects a null or whitespace reason and stores it trimmed. No State check is made, so even a
    /// terminal session is turned into Failed if Validate accepts it.
    /// </summary>
    public GameModeProcessSession Fail(GameModeProcessSession session,DateTimeOffset finishedAtUtc,string failureReason)
    {
        ArgumentNullException.ThrowIfNull(session);ArgumentException.ThrowIfNullOrWhiteSpace(failureReason);session.Validate();
        var updated=session with { State=GameModeProcessSessionState.Failed,FinishedAtUtc=finishedAtUtc,ExitCode=null,FailureReason=failureReason.Trim() };
        updated.Validate();return updated;
    }
    /// <summary>
    /// Blank or relative observed paths are rejected before GetFullPath, so they are never resolved
    /// against the current directory. Both sides are then normalized and compared
    /// case-insensitively, e.g. C:\Games\A.exe matches c:\games\a.exe.
    /// </summary>
    private static bool MatchesExecutablePath(GameModeProcessSession session,string observedExecutablePath)
    {
        if(string.IsNullOrWhiteSpace(observedExecutablePath)||!Path.IsPathFullyQualified(observedExecutablePath)) return false;
        return Path.GetFullPath(session.ExecutablePath).Equals(Path.GetFullPath(observedExecutablePath),StringComparison.OrdinalIgnoreCase);
    }
}
