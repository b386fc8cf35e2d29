/*
 * Builds the read-only status text and enable flags for the Game Mode panel from shared view-model
 * state: the current process session, the recovery journal, the session draft, the selected
 * profile with its identity assessment, and the last preset benchmark result. Each label getter
 * runs its checks in a fixed order and returns at the first match, so earlier checks outrank later
 * ones. HasPendingGameModeRecovery and PendingGameModeTimerReleaseLabel are reused across several
 * getters. The setters for the busy, running and identity-checking flags raise change
 * notifications for the computed members that read those flags.
 */
using System.IO;
using Molds.Contracts.Presentation;
using Molds.Core.Gaming;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Priority status. Without a priority checkpoint (including when no session exists) it
    /// describes the pre-attachment or guard state. With a checkpoint, final facts (refused, scope
    /// ended, restored) take precedence over the live session state, so a refused or ended
    /// assignment is never shown as active.
    /// </summary>
    public string GameModeCpuPolicyLabel
    {
        get
        {
            // The field is read once into a local so every check in this getter uses the same
            // session reference.
            var session = _gameModeProcessSession;
            // `?.` with `!= true` sends both a null session and a session without a priority
            // checkpoint into this branch.
            if (session?.HasPriorityCheckpoint != true)
            {
                if (!AreGameModeProcessPoliciesAvailable)
                {
                    return "Unavailable · qualified process transaction and recovery transport required";
                }

                // The property pattern never matches null, so a null session with policies
                // available falls through to the "Armed" text. For example, a session with the
                // timer policy enabled, state Completed and no priority checkpoint gets "Not
                // applied".
                if (session is
                    {
                        TimerPolicyEnabled: true,
                        State: GameModeProcessSessionState.Monitoring
                            or GameModeProcessSessionState.Completed
                            or GameModeProcessSessionState.Cancelled
                    })
                {
                    return "Not applied · process priority was left untouched by the Realtime safety guard";
                }

                return "Armed · Above Normal target after exact process verification; existing Realtime is never adopted";
            }

            // From here the session is non-null, because HasPriorityCheckpoint had to be true to
            // skip the branch above.
            var originalPriority = session.OriginalProcessPriorityClass;
            var appliedPriority = session.AppliedProcessPriorityClass;
            if (session.ProcessPriorityAssignmentNotAttempted)
            {
                return "Not applied · assignment was refused before any priority write; original not restored";
            }

            // `is { } endReason` matches any non-null end reason and binds it. An ended scope is
            // reported before the Restored flag is consulted.
            if (session.ProcessPriorityScopeEndReason is { } endReason)
            {
                return $"Ended · process scope ({endReason}); original priority not verified";
            }

            if (session.ProcessPriorityRestored)
            {
                return $"Restored · original {originalPriority} priority verified";
            }

            // Only two guarded cases are handled. Any other state, or a guard that fails, falls
            // through to the recovery and Prepared checks below.
            switch (session.State)
            {
                // Active requires the running flag and the enabled CPU policy.
                // ProcessPriorityChanged chooses between "a new priority was written" and "the
                // original already met the target and was kept".
                case GameModeProcessSessionState.Monitoring
                    when IsGameModeProcessSessionRunning && session.CpuPolicyEnabled && !session.ProcessPriorityRestored:
                    return session.ProcessPriorityChanged
                        ? $"Active · {appliedPriority} priority for exact PID {session.ProcessId} · original {originalPriority} saved"
                        : $"Active · original {originalPriority} already meets the safe target and is preserved";
                case GameModeProcessSessionState.Failed when session.HasUnrestoredPriorityPolicy:
                    return $"Recovery required · original {originalPriority} priority restore is pending";
            }

            // Unrestored priority is reported as needing recovery once recovery is pending or the
            // session is no longer running. Otherwise the checkpoint is described as only
            // prepared.
            if (session.HasUnrestoredPriorityPolicy && (HasPendingGameModeRecovery || !IsGameModeProcessSessionRunning))
            {
                return $"Recovery required · verify original {originalPriority} priority before closure";
            }

            return $"Prepared · original {originalPriority}, temporary target {appliedPriority}";
        }
    }

    /// <summary>
    /// CPU Set status, layered like the priority label: no session, then no topology, then no
    /// checkpoint, then final facts, then live state, then recovery or Prepared.
    /// </summary>
    public string GameModeCpuSetPolicyLabel
    {
        get
        {
            var session = _gameModeProcessSession;
            if (session is null)
            {
                // "Unavailable" is reported only when "prefer-performance" is selected. Any other
                // selection gets the Windows Managed text whether or not process policies are
                // available.
                if (!AreGameModeProcessPoliciesAvailable
                    && SelectedGameModeCpuSetPolicy.Value.Equals("prefer-performance", StringComparison.Ordinal))
                {
                    return "Unavailable · qualified process transaction and recovery transport required";
                }

                if (!SelectedGameModeCpuSetPolicy.Value.Equals("prefer-performance", StringComparison.Ordinal))
                {
                    return "Windows Managed · topology will be inspected without changing CPU Sets";
                }

                return "Selected · topology and exact process-default CPU Set baseline will be inspected after attachment";
            }

            var topology = session.CpuSetTopology;
            if (topology is null)
            {
                // Without topology, the wording depends on whether the session is still waiting
                // for the process or has moved past that state.
                if (session.State != GameModeProcessSessionState.WaitingForProcess)
                {
                    return FormatCpuSetPolicyMode(session.RequestedCpuSetPolicyMode) + " · topology not yet available";
                }

                return "Requested · " + FormatCpuSetPolicyMode(session.RequestedCpuSetPolicyMode) + " · no CPU Set mutation before attachment";
            }

            // For example, 16 logical processors, 2 efficiency classes and 8 in the highest class
            // give "16 logical processors · 2 efficiency classes · 8 in highest class".
            var topologySummary =
                $"{topology.LogicalProcessorCount} logical processors · {topology.EfficiencyClassCount} efficiency classes · {topology.PerformanceClassLogicalProcessorCount} in highest class";
            // Without a CPU Set checkpoint, a non-WindowsManaged request was not applied. The
            // topology's UnavailableReason is shown, with a fixed fallback when it is null.
            if (!session.HasCpuSetCheckpoint)
            {
                if (session.RequestedCpuSetPolicyMode != GameModeCpuSetPolicyMode.WindowsManaged)
                {
                    return "Not applied · " + (topology.UnavailableReason ?? "no compatible performance-class candidate") + " · " + topologySummary;
                }

                return "Windows Managed · " + topologySummary + " · hard affinity unchanged";
            }

            // A refused write comes before the ended-scope and restored checks, matching the order
            // used by the priority label.
            if (session.CpuSetAssignmentNotAttempted)
            {
                return "Not applied · assignment was refused before any CPU Set write; original not restored";
            }

            if (session.CpuSetScopeEndReason is { } endReason)
            {
                return $"Ended · process scope ({endReason}); original CPU Set assignment not verified";
            }

            if (session.CpuSetPolicyRestored)
            {
                return "Restored · original CPU Sets [" + FormatCpuSetIds(session.OriginalProcessDefaultCpuSetIds) + "] verified";
            }

            switch (session.State)
            {
                // Active is shown only while the session is running with the CPU Set policy
                // enabled, and it lists the applied process-default CPU Set IDs.
                case GameModeProcessSessionState.Monitoring
                    when IsGameModeProcessSessionRunning && session.CpuSetPolicyEnabled:
                    return "Active · Prefer Performance Cores · CPU Sets [" + FormatCpuSetIds(session.AppliedProcessDefaultCpuSetIds) + "] · hard affinity unchanged";
                case GameModeProcessSessionState.Failed when session.HasUnrestoredCpuSetPolicy:
                    return "Recovery required · original CPU Sets [" + FormatCpuSetIds(session.OriginalProcessDefaultCpuSetIds) + "] restore is pending";
            }

            // The same recovery rule as the priority label: the recovery text appears when
            // recovery is pending or the session has stopped running.
            if (session.HasUnrestoredCpuSetPolicy && (HasPendingGameModeRecovery || !IsGameModeProcessSessionRunning))
            {
                return "Recovery required · verify the original process-default CPU Set assignment before closure";
            }

            // Fallthrough case. It shows the applied IDs as the target while the session has a
            // checkpoint but is not yet active.
            return "Prepared · target CPU Sets [" + FormatCpuSetIds(session.AppliedProcessDefaultCpuSetIds) + "]";
        }
    }

    /// <summary>
    /// Timer status. A pending release problem from PendingGameModeTimerReleaseLabel overrides
    /// everything. Recorded release states come next, then historical sessions without a recorded
    /// release, then live states.
    /// </summary>
    public string GameModeTimerPolicyLabel
    {
        get
        {
            if (PendingGameModeTimerReleaseLabel is { } pendingLabel)
            {
                return pendingLabel;
            }

            var session = _gameModeProcessSession;
            // With a null session, the `?.` comparison yields null, which never equals the enum
            // value, so a null session skips both release-state checks.
            if (session?.TimerReleaseState == GameModeTimerReleaseState.VerifiedReleased)
            {
                return "Released · the recorded MOLDS timer request returned success; external game timer precision remains unverified";
            }

            if (session?.TimerReleaseState == GameModeTimerReleaseState.EndedWithEarlierProcess)
            {
                return EndedTimerRequestLabel;
            }

            // A terminal session with the timer enabled and no recorded release is labelled as
            // unrecorded, so the terminal state alone is never presented as proof of release.
            if (session is
                {
                    TimerPolicyEnabled: true,
                    TimerReleaseState: GameModeTimerReleaseState.NotRecorded,
                    State: GameModeProcessSessionState.Completed
                        or GameModeProcessSessionState.Cancelled
                        or GameModeProcessSessionState.Failed
                })
            {
                return "Timer release completion not recorded · historical session state is not release evidence";
            }

            // The switch below is reached only when the session's timer policy is enabled or the
            // journal records the timer policy as applied. With neither (including no session and
            // no journal), the label stays "Armed".
            if (session?.TimerPolicyEnabled != true && _gameModeRecoveryJournal?.TimerPolicyApplied != true)
            {
                return "Armed · MOLDS request follows game lifetime · game effect unverified";
            }

            // `session?.State` is null for a null session, so no case matches and the
            // pending-recovery fallback decides.
            switch (session?.State)
            {
                // Monitoring counts as active only while the running flag is set. A Monitoring
                // session that is not running falls through to the fallback.
                case GameModeProcessSessionState.Monitoring when IsGameModeProcessSessionRunning:
                    return "Active · MOLDS timer request · game timer precision unverified";
                case GameModeProcessSessionState.Completed:
                    return "Released · target process exited and zero MOLDS timer requests remain";
                case GameModeProcessSessionState.Cancelled:
                    return "Released · monitoring cancelled and zero MOLDS timer requests remain";
                case GameModeProcessSessionState.Failed:
                    return "Release attempted · review the session status before starting another session";
            }

            // Fallback when no case matched: pending recovery means the earlier process's lease is
            // gone; otherwise no lease is active.
            return HasPendingGameModeRecovery
                ? "Recovery required · previous MOLDS process ended, so its timer lease is no longer active"
                : "Released · no supervised timer lease is currently active";
        }
    }

    /// <summary>
    /// Power-plan status. With no session, the selected policy is checked before availability, so
    /// "Unavailable" appears only when "molds-performance-ac" is selected.
    /// </summary>
    public string GameModePowerPolicyLabel
    {
        get
        {
            var session = _gameModeProcessSession;
            if (session is null)
            {
                if (!SelectedGameModePowerPolicy.Value.Equals("molds-performance-ac", StringComparison.Ordinal))
                {
                    return "Windows Managed · active power scheme remains unchanged";
                }

                if (!AreGameModePowerPoliciesAvailable)
                {
                    return "Unavailable · power-plan recovery validation pending; Windows-managed power remains active";
                }

                return "Requested · AC-only temporary plan remains subject to fresh preparation and recovery checks";
            }

            // Without a power checkpoint nothing was changed. The text separates a WindowsManaged
            // request, an unavailable feature, and a request that either failed after attachment
            // or is still waiting.
            if (!session.HasPowerCheckpoint)
            {
                if (session.RequestedPowerPolicyMode == GameModePowerPolicyMode.WindowsManaged)
                {
                    return "Windows Managed · no power-plan mutation armed";
                }

                if (!AreGameModePowerPoliciesAvailable)
                {
                    return "Unavailable · this build leaves power-plan management to Windows; the request was not applied";
                }

                // Any state other than WaitingForProcess without a checkpoint means preparation
                // did not produce one, so the request is reported as not applied.
                return session.State != GameModeProcessSessionState.WaitingForProcess
                    ? "Not applied · external power or supported AC settings were unavailable"
                    : "Requested · no power-plan mutation before exact attachment";
            }

            switch (session.State)
            {
                // Active lists the temporary scheme and the number of applied AC setting targets.
                // It needs the running flag and an unrestored policy.
                case GameModeProcessSessionState.Monitoring
                    when IsGameModeProcessSessionRunning && !session.PowerPolicyRestored:
                    return $"Active · MOLDS Performance AC · temporary scheme {session.TemporaryPowerSchemeGuid} · {session.AppliedPowerSettingTargets.Count} verified AC targets";
                // Restored texts apply only to Completed or Cancelled sessions.
                // PowerPolicyExternalChangePreserved chooses between "external selection kept" and
                // "original scheme active".
                case GameModeProcessSessionState.Completed or GameModeProcessSessionState.Cancelled
                    when session.PowerPolicyRestored:
                    return session.PowerPolicyExternalChangePreserved
                        ? "Restored · external power-plan selection preserved and temporary MOLDS scheme deleted"
                        : $"Restored · original scheme {session.OriginalActivePowerSchemeGuid} active and temporary MOLDS scheme deleted";
                // Failed with an unrestored power policy names both the original scheme to restore
                // and the temporary scheme to delete.
                case GameModeProcessSessionState.Failed when session.HasUnrestoredPowerPolicy:
                    return $"Recovery required · restore scheme {session.OriginalActivePowerSchemeGuid} and delete temporary scheme {session.TemporaryPowerSchemeGuid}";
            }

            // Remaining cases, such as a Failed session already restored or Monitoring while not
            // running, depend only on whether recovery is pending.
            return HasPendingGameModeRecovery
                ? "Recovery required · verify power-plan restore and temporary-plan deletion before closure"
                : $"Prepared · temporary scheme {session.TemporaryPowerSchemeGuid} armed before mutation";
        }
    }

    /// <summary>
    /// QoS network status. It follows the same order as the power label, and the null-session case
    /// depends only on whether "molds-game-traffic-priority" is selected.
    /// </summary>
    public string GameModeNetworkPolicyLabel
    {
        get
        {
            var session = _gameModeProcessSession;
            if (session is null)
            {
                if (!SelectedGameModeNetworkPolicy.Value.Equals("molds-game-traffic-priority", StringComparison.Ordinal))
                {
                    return "Windows Managed · no temporary QoS policy or adapter changes";
                }

                return "Selected · exact-path Local Computer QoS checkpoint will be prepared after process attachment";
            }

            // Without a network checkpoint, a non-WindowsManaged request has either not been
            // applied (after attachment) or is still waiting for exact attachment.
            if (!session.HasNetworkCheckpoint)
            {
                if (session.RequestedNetworkPolicyMode == GameModeNetworkPolicyMode.WindowsManaged)
                {
                    return "Windows Managed · no QoS policy armed";
                }

                return session.State != GameModeProcessSessionState.WaitingForProcess
                    ? "Not applied · Policy-based QoS was unavailable or the verified candidate could not be created; Windows handling remains active"
                    : "Requested · no QoS mutation before exact process attachment";
            }

            // The applied QoS target is read once and supplies the policy name and DSCP value for
            // several texts below.
            var qosTarget = session.AppliedNetworkQosTarget;
            switch (session.State)
            {
                case GameModeProcessSessionState.Monitoring when IsGameModeProcessSessionRunning:
                    // While running, an unrestored policy is Configured or Prepared depending on
                    // NetworkPolicyEnabled. A restored one is reported as not active, and
                    // NetworkPolicyChanged records whether a temporary rule had been created and
                    // then removed.
                    if (!session.NetworkPolicyRestored)
                    {
                        return session.NetworkPolicyEnabled
                            ? $"Configured · {qosTarget.PolicyName} · Local Computer store · exact executable · TCP+UDP · DSCP {qosTarget.DscpValue}"
                            : "Prepared · local QoS policy configuration is not yet verified";
                    }

                    return session.NetworkPolicyChanged
                        ? "Not active · a temporary QoS rule was created during the attempt and is now verified absent; Windows traffic handling remains active"
                        : "Not applied · Policy-based QoS was unavailable and no temporary rule was created; Windows traffic handling remains active";
                // The Restored and Recovery-required texts are limited to terminal states whose
                // guard holds. Other combinations use the fallback.
                case GameModeProcessSessionState.Completed or GameModeProcessSessionState.Cancelled
                    when session.NetworkPolicyRestored:
                    return "Restored · temporary Local Computer QoS policy " + qosTarget.PolicyName + " absence verified";
                case GameModeProcessSessionState.Failed when session.HasUnrestoredNetworkPolicy:
                    return "Recovery required · delete temporary Local Computer QoS policy " + qosTarget.PolicyName;
            }

            // The fallback repeats the target details so a prepared, not yet active policy still
            // shows what would be created.
            return HasPendingGameModeRecovery
                ? "Recovery required · verify temporary QoS-policy deletion before closure"
                : $"Prepared · {qosTarget.PolicyName} · exact path · TCP+UDP · DSCP {qosTarget.DscpValue} · no adapter changes";
        }
    }

    /// <summary>
    /// Overall restore guidance. A pending timer problem comes first, then a historical session
    /// without a recorded timer release, then pending recovery, and only then the per-state
    /// summary.
    /// </summary>
    public string GameModeRestorePolicyLabel
    {
        get
        {
            if (PendingGameModeTimerReleaseLabel is { } pendingLabel)
            {
                return pendingLabel;
            }

            var session = _gameModeProcessSession;
            if (session is
                {
                    TimerPolicyEnabled: true,
                    TimerReleaseState: GameModeTimerReleaseState.NotRecorded,
                    State: GameModeProcessSessionState.Completed
                        or GameModeProcessSessionState.Cancelled
                        or GameModeProcessSessionState.Failed
                })
            {
                return "Timer release completion was not recorded for this historical session. Other recorded policy recovery remains separate; a terminal session state does not verify timer release.";
            }

            if (HasPendingGameModeRecovery)
            {
                return "Recovery journal is armed. Close the interrupted session before starting another Game Mode operation.";
            }

            // The field is read again after the recovery check. The checks above only read state.
            session = _gameModeProcessSession;
            if (session is null)
            {
                // With no session, a prepared draft gets its own message. Otherwise the default
                // label from GameModeFoundation is used.
                return _gameModeSessionDraft is not null
                    ? "Restore remains mandatory; the current draft contains zero Windows mutations"
                    : GameModeFoundation.RestorePolicyLabel;
            }

            switch (session.State)
            {
                case GameModeProcessSessionState.Monitoring:
                    return "Timer release, exact priority/CPU Set restore, temporary Local Computer QoS deletion, original power-plan restore, and temporary-plan deletion are bound to exit, cancellation, failure, and recovery";
                case GameModeProcessSessionState.Completed:
                    return "Process exit observed; timer released, process-scoped policies restored or ended, temporary QoS policy deleted, and the temporary power plan restored/deleted";
                case GameModeProcessSessionState.Cancelled:
                    return "Monitoring stopped without terminating the game; timer released, original priority/CPU Sets restored, temporary QoS policy deleted, and the temporary power plan restored/deleted";
                // Failed is matched only when a live policy is still unrestored.
                // WaitingForProcess, and a Failed session with nothing unrestored, fall through to
                // the generic text.
                case GameModeProcessSessionState.Failed when session.HasUnrestoredLivePolicy:
                    return "Recovery remains mandatory because priority, CPU Set, QoS-policy, or power-plan restoration was not verified";
            }

            return "Restore remains mandatory; temporary policies must end with verified priority/CPU Set restore, QoS-policy deletion, power restore, temporary-plan deletion, and zero timer requests";
        }
    }

    public string GameModeSetupStatus
    {
        get => _gameModeSetupStatus;
        // The setter is private, so the status can only be changed from inside the view model.
        private set => SetProperty(ref _gameModeSetupStatus, value);
    }

    public bool IsGameModeSetupBusy
    {
        get => _isGameModeSetupBusy;
        private set
        {
            // Dependents are notified only when SetProperty reports a change. The listed computed
            // properties read IsGameModeSetupBusy, so they are raised explicitly here together
            // with the command states.
            if (SetProperty(ref _isGameModeSetupBusy, value))
            {
                RaiseGameModeCommandStates();
                OnPropertyChanged(nameof(GameModeSetupButtonLabel));
                OnPropertyChanged(nameof(CanSelectGameModeProfile));
                OnPropertyChanged(nameof(CanSelectGameModeCpuPolicy));
            }
        }
    }

    public bool IsGameModeProcessSessionRunning
    {
        get => _isGameModeProcessSessionRunning;
        private set
        {
            // When the running flag changes, the computed members listed here, all of which read
            // it, are raised, followed by the broader command-state and Game Mode property
            // refreshes.
            if (SetProperty(ref _isGameModeProcessSessionRunning, value))
            {
                OnPropertyChanged(nameof(IsGameModeProcessSessionIdle));
                OnPropertyChanged(nameof(GameModeMonitorButtonLabel));
                OnPropertyChanged(nameof(SelectedGameModeCpuSetPolicy));
                OnPropertyChanged(nameof(GameModeSelectedCpuSetPolicyDescription));
                OnPropertyChanged(nameof(CanCancelGameModeMonitoring));
                OnPropertyChanged(nameof(CanCloseApplication));
                OnPropertyChanged(nameof(CanSelectGameModeCpuPolicy));
                RaiseGameModeCommandStates();
                RaiseGameModeProperties();
            }
        }
    }

    public bool IsGameModeProcessSessionIdle => !IsGameModeProcessSessionRunning;

    /// <summary>
    /// Profile selection needs every blocking activity to be idle: the session, setup, recovery,
    /// preset benchmark and compatibility check.
    /// </summary>
    public bool CanSelectGameModeProfile =>
        IsGameModeProcessSessionIdle
        && !IsGameModeSetupBusy
        && !HasPendingGameModeRecovery
        && !IsGameModePresetBenchmarkActive
        && !IsGameModeCompatibilityCheckRunning;

    public bool HasGameModeProfiles => GameModeProfiles.Count > 0;

    public bool HasSelectedGameProfile => SelectedGameProfile is not null;

    public bool HasPreparedGameModeSession => _gameModeSessionDraft is not null;

    public bool HasGameModeProcessSession => _gameModeProcessSession is not null;

    /// <summary>
    /// This is always false while a session is running. After running stops, it is true when the
    /// journal requires recovery or the current session still holds an unrestored live policy. Many
    /// labels and gates depend on it.
    /// </summary>
    public bool HasPendingGameModeRecovery =>
        !IsGameModeProcessSessionRunning
        && (_gameModeRecoveryJournal?.RequiresRecovery == true
            || _gameModeProcessSession?.HasUnrestoredLivePolicy == true);

    public bool CanAttemptGameModeRecovery => HasPendingGameModeRecovery;

    /// <summary>
    /// Besides the general gates, this returns false in one case only: a session whose sole
    /// outstanding item is its timer request, when the runner reports it cannot recover that
    /// request. Any other unrestored policy still allows dispatch.
    /// </summary>
    public bool CanDispatchGameModeRecovery
    {
        get
        {
            if (!HasPendingGameModeRecovery || IsGameModeSetupBusy || IsGameModeProcessSessionRunning)
            {
                return false;
            }

            var session = _gameModeProcessSession;
            return session is null
                || !session.HasUnrestoredTimerRequest
                || session.HasUnrestoredPriorityPolicy
                || session.HasUnrestoredCpuSetPolicy
                || session.HasUnrestoredNetworkPolicy
                || session.HasUnrestoredPowerPolicy
                || _gameModeProcessSessionRunner.CanRecoverTimerRequest(session);
        }
    }

    /// <summary>
    /// Returns null unless the session holds an unrestored timer request. A known failure gets text
    /// that depends on whether the runner can recover the request. Any other release state is
    /// treated as unknown and is not retried.
    /// </summary>
    private string? PendingGameModeTimerReleaseLabel
    {
        get
        {
            var session = _gameModeProcessSession;
            if (session is null || !session.HasUnrestoredTimerRequest)
            {
                return null;
            }

            if (session.TimerReleaseState == GameModeTimerReleaseState.KnownFailure)
            {
                if (!_gameModeProcessSessionRunner.CanRecoverTimerRequest(session))
                {
                    return $"Timer release failed (code {session.TimerReleaseReturnCode}). Its held request is unavailable here; recovery material is preserved and other recorded policies may still recover.";
                }

                return $"Timer release failed (code {session.TimerReleaseReturnCode}). Only the same MOLDS instance holding this request can retry; other recorded policies recover independently.";
            }

            return "Timer release completion is unknown. The request will not be retried from an unknown result; recovery material is preserved and other recorded policies may still recover.";
        }
    }

    public string GameModeRecoveryJournalLabel
    {
        get
        {
            // Maps the journal state to text. A null journal gets its own message, and any state
            // not listed falls to the default text.
            var journal = _gameModeRecoveryJournal;
            if (journal is null)
            {
                return "No recovery journal armed";
            }

            switch (journal.State)
            {
                case GameModeRecoveryJournalState.RecoveryRequired:
                    return $"Recovery required · {journal.Entries.Count} checkpoints preserved";
                case GameModeRecoveryJournalState.Recovered:
                    // The property pattern fails on a null session, so Recovered without a session
                    // gets the verified-restore text.
                    return _gameModeProcessSession is
                        {
                            TimerPolicyEnabled: true,
                            TimerReleaseState: GameModeTimerReleaseState.NotRecorded
                        }
                        ? "Previous session recovered · timer release completion not recorded"
                        : "Previous session recovered · timer inactive and priority/CPU Set restore verified";
                case GameModeRecoveryJournalState.Completed:
                    return "Session journal closed after verified process exit";
                case GameModeRecoveryJournalState.Cancelled:
                    return "Session journal closed after monitoring cancellation";
                case GameModeRecoveryJournalState.Failed:
                    return "Session journal closed after a supervised failure";
                case GameModeRecoveryJournalState.Armed:
                    return "Baseline and mandatory restore checkpoint armed";
                case GameModeRecoveryJournalState.WaitingForProcess:
                    return "Waiting checkpoint persisted before process attachment";
                case GameModeRecoveryJournalState.Monitoring:
                    return "Exact process checkpoint persisted";
                default:
                    return "Recovery journal state unavailable";
            }
        }
    }

    public bool CanCancelGameModeMonitoring => IsGameModeProcessSessionRunning;

    public string GameModeProfilePathLabel => SelectedGameProfile?.ExecutablePath ?? "No executable selected";

    public bool IsGameModeIdentityChecking
    {
        get => _isGameModeIdentityChecking;
        private set
        {
            if (SetProperty(ref _isGameModeIdentityChecking, value))
            {
                RaiseGameModeProperties();
            }
        }
    }

    /// <summary>
    /// True only when a profile is selected and an assessment exists with kind Unchanged. A missing
    /// assessment counts as not current.
    /// </summary>
    public bool IsSelectedGameModeIdentityCurrent =>
        SelectedGameProfile is not null
        && _selectedGameIdentityAssessment?.Kind == GameExecutableIdentityChangeKind.Unchanged;

    /// <summary>
    /// Short identity state. A missing profile outranks an in-progress check, which outranks the
    /// stored assessment title.
    /// </summary>
    public string GameModeIdentityStateLabel
    {
        get
        {
            if (SelectedGameProfile is null)
            {
                return "NO GAME SELECTED";
            }

            if (IsGameModeIdentityChecking)
            {
                return "CHECKING IDENTITY";
            }

            return _selectedGameIdentityAssessment?.Title ?? "IDENTITY NOT CHECKED";
        }
    }

    /// <summary>
    /// Longer identity text, using the same precedence as the short state label, with the
    /// assessment summary as the normal case.
    /// </summary>
    public string GameModeIdentitySummaryLabel
    {
        get
        {
            if (SelectedGameProfile is null)
            {
                return "Add a game to get started. MOLDS remembers its exact file so it can recognize it later.";
            }

            if (IsGameModeIdentityChecking)
            {
                return "Checking that this is the same game file MOLDS saved.";
            }

            return _selectedGameIdentityAssessment?.Summary ?? "The game file hasn't been checked since MOLDS started.";
        }
    }

    /// <summary>
    /// Confirming a new identity requires the assessment to allow it and every other Game Mode
    /// activity, including pending recovery, to be idle.
    /// </summary>
    public bool CanConfirmSelectedGameIdentity =>
        SelectedGameProfile is not null
        && _selectedGameIdentityAssessment?.CanConfirmNewIdentity == true
        && !IsGameModeIdentityChecking
        && !IsGameModeSetupBusy
        && !IsGameModeProcessSessionRunning
        && !HasPendingGameModeRecovery
        && !IsGameModePresetBenchmarkActive
        && !IsGameModeCompatibilityCheckRunning;

    public string GameModeIdentityActionLabel =>
        _selectedGameIdentityAssessment?.Kind == GameExecutableIdentityChangeKind.LikelyGameUpdate
            ? "Confirm game update"
            : "Confirm this game file";

    /// <summary>
    /// Benchmark evidence is linked first by executable path. Only a path match goes on to the
    /// stricter identity check, which tells current evidence apart from legacy evidence.
    /// </summary>
    public string GameModeIdentityBenchmarkEvidenceLabel
    {
        get
        {
            var profile = SelectedGameProfile;
            var benchmarkResult = _lastGameModePresetBenchmarkResult;
            if (profile is null || benchmarkResult is null || !LatestBenchmarkMatchesExecutablePath(profile))
            {
                return "No saved benchmark evidence is linked to this selected executable identity.";
            }

            if (!benchmarkResult.MatchesExecutableIdentity(profile))
            {
                return "Legacy evidence · the executable identity changed, so the previous recommendation cannot be applied to this build.";
            }

            return "Saved benchmark evidence matches the current executable identity.";
        }
    }

    /// <summary>
    /// Compares normalised full paths, ignoring case. For example, "C:\Games\X\..\X\game.exe" and
    /// "c:\games\x\game.exe" both resolve to the same path and match. Relative paths resolve
    /// against the current directory, and GetFullPath throws on an empty or invalid path.
    /// </summary>
    private bool LatestBenchmarkMatchesExecutablePath(GameModeProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var benchmarkResult = _lastGameModePresetBenchmarkResult;
        if (benchmarkResult is null)
        {
            return false;
        }

        return Path.GetFullPath(benchmarkResult.ExecutablePath)
            .Equals(Path.GetFullPath(profile.ExecutablePath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Badge precedence: pending recovery first, then profile and identity states when there is no
    /// session, then a direct mapping of the session state.
    /// </summary>
    public string GameModeSessionBadgeLabel
    {
        get
        {
            if (HasPendingGameModeRecovery)
            {
                return "RECOVERY REQUIRED";
            }

            var session = _gameModeProcessSession;
            if (session is null)
            {
                if (SelectedGameProfile is null)
                {
                    return "SESSION INACTIVE";
                }

                if (IsGameModeIdentityChecking)
                {
                    return "CHECKING IDENTITY";
                }

                if (!IsSelectedGameModeIdentityCurrent)
                {
                    // The switch works on a nullable kind. A null assessment or any kind not
                    // listed gets "IDENTITY REVIEW".
                    return _selectedGameIdentityAssessment?.Kind switch
                    {
                        GameExecutableIdentityChangeKind.LikelyGameUpdate => "UPDATE DETECTED",
                        GameExecutableIdentityChangeKind.SecurityReviewRequired => "SECURITY REVIEW",
                        GameExecutableIdentityChangeKind.ExecutableMissing => "EXECUTABLE MISSING",
                        _ => "IDENTITY REVIEW",
                    };
                }

                return HasPreparedGameModeSession ? "DRAFT READY" : "PROFILE READY";
            }

            // A Cancelled session shows RECOVERED when the journal reports Recovered. Any state
            // value not listed shows "SESSION INACTIVE".
            return session.State switch
            {
                GameModeProcessSessionState.WaitingForProcess => "WAITING",
                GameModeProcessSessionState.Monitoring => "MONITORING",
                GameModeProcessSessionState.Completed => "COMPLETE",
                GameModeProcessSessionState.Cancelled =>
                    _gameModeRecoveryJournal?.State == GameModeRecoveryJournalState.Recovered ? "RECOVERED" : "CANCELLED",
                GameModeProcessSessionState.Failed => "FAILED",
                _ => "SESSION INACTIVE",
            };
        }
    }
}
