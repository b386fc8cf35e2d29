/*
 * Builds the execution contracts a UI shows for an operation's progress and outcome, starting from
 * four fixed step lists held in static arrays. Each factory method projects one list into new step
 * records with a `with` expression and sets every step's state from the stage reached or the final
 * status. It then wraps the steps in an ExecutionExperienceContract and calls Validate before
 * returning it. Preview methods go through the Contract helper and mark the result as
 * preview-only. The General action, General restore and network benchmark methods map a
 * transaction report, restore report, benchmark progress or benchmark result onto overall state,
 * step states, counts and labels.
 */
using Molds.Application.Experiments.Network;
using Molds.Contracts.Presentation;
using Molds.Core.Domain;

namespace Molds.Application.Presentation;

/// <summary>
/// Holds no instance state: every method reads only its arguments and the static step templates.
/// Projection creates new step records, so the shared arrays stay unchanged between calls.
/// </summary>
public sealed class ExecutionExperienceFactory
{
    /// <summary>
    /// Five preview steps, where only "apply" is a mutation stage. Array order sets the progression
    /// in CreateSuccessfulPreview. The failure previews match steps by Id string, so renaming an Id
    /// moves that step into the Pending default branch.
    /// </summary>
    private static readonly ExecutionStepContract[] PreviewSteps =
    [
        Step("preflight", "Preflight checks", "Validate the selected items, permissions, and recovery readiness before execution.", false),
        Step("backup", "Create recovery backup", "Capture the exact previous state before any supported change is allowed.", false),
        Step("apply", "Apply selected settings", "Execute only approved internal tweak IDs through the future elevated host.", true),
        Step("verify", "Verify target state", "Confirm every supported setting reached the intended state before commit.", false),
        Step("persist", "Save restore information", "Persist the transaction manifest and exact-state recovery references outside the app folder.", false)
    ];

    /// <summary>
    /// Eight benchmark steps whose positions must line up with NetworkStageIndex (0 to 7).
    /// Reordering them would make CreateNetworkEeeProgress mark the wrong step Active. The outcome
    /// methods match these Ids by string. Apply, candidate sampling and restore are the mutation
    /// stages.
    /// </summary>
    private static readonly ExecutionStepContract[] NetworkEeeSteps =
    [
        Step("eee-preflight", "Validate adapter and recovery readiness", "Require Administrator permission, external power, one active physical adapter, a default gateway, and standardized *EEE=1.", false),
        Step("eee-baseline", "Collect enabled-state samples", "Collect five repeated latency, jitter, and delivery-rate samples while EEE remains enabled.", false),
        Step("eee-apply", "Apply temporary disabled candidate", "Create and verify an exact-state backup, then temporarily configure *EEE=0 on the session-bound adapter.", true),
        Step("eee-candidate", "Collect disabled-state samples", "Repeat the same five samples on the same adapter, gateway, route, and measurement settings.", true),
        Step("eee-restore", "Restore exact original state", "Restore the backed-up *EEE value even when measurement is cancelled or another stage fails.", true),
        Step("eee-verify", "Verify restoration", "Require three stable reads with *EEE=1 and confirm the benchmark target still routes through the same adapter.", false),
        Step("eee-analyze", "Analyze measured results", "Compare required metrics and reject the candidate when any required metric regresses.", false),
        Step("eee-persist", "Save evidence report", "Persist the session, integrity hash, recommendation, transaction reference, and restoration evidence outside the app folder.", false)
    ];

    /// <summary>
    /// Five General action steps. Index 0 becomes Active in CreateGeneralSafeActionProgress and
    /// Failed when the outcome is Blocked. BuildGeneralSafeActionOutcomeSteps matches the other
    /// states by Id.
    /// </summary>
    private static readonly ExecutionStepContract[] GeneralSafeActionSteps =
    [
        Step(
            "general-preflight",
            "Confirm supported action",
            "Re-detect the current state, require the General Safe Actions allowlist, and reject active Game Mode, benchmark, or recovery work.",
            false),
        Step(
            "general-backup",
            "Capture exact original state",
            "Persist and verify the exact current-user state before any supported setting is changed.",
            false),
        Step(
            "general-apply",
            "Apply one approved setting",
            "Apply only the single explicitly confirmed General action.",
            true),
        Step(
            "general-verify",
            "Verify target state",
            "Read the setting again and require the intended state before the transaction can succeed.",
            false),
        Step(
            "general-persist",
            "Save transaction and restore reference",
            "Persist the transaction report and exact backup reference outside the application version folder.",
            false)
    ];

    /// <summary>
    /// Three restore steps that CreateGeneralRestoreOutcome addresses by position: index 0 fails
    /// when blocked, and indexes 0 and 1 complete while index 2 fails when recovery is required.
    /// </summary>
    private static readonly ExecutionStepContract[] GeneralRestoreSteps =
    [
        Step(
            "restore-load",
            "Verify transaction backup",
            "Load the selected transaction report and verify the backup integrity and tweak identity.",
            false),
        Step(
            "restore-ownership",
            "Check current ownership",
            "Restore only when the current state still matches the value applied by MOLDS; preserve external changes.",
            false),
        Step(
            "restore-apply",
            "Restore exact previous state",
            "Restore and verify the exact original state, or safely skip the write when another program changed it.",
            true)
    ];

    /// <summary>
    /// Returns one Idle snapshot under a fresh operation id with every step Pending, before any
    /// preview frame has run.
    /// </summary>
    public ExecutionExperienceContract CreateIdlePreview(string title = "Optimization execution preview")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        // The templates are already Pending from Step, but setting it explicitly keeps this
        // frame's states independent of how the templates are built.
        var steps = PreviewSteps.Select(step => step with { State = ExecutionStepState.Pending }).ToArray();
        var contract = Contract(Guid.NewGuid(), title, ExecutionExperienceState.Idle, "Ready to preview", "Start the preview to see how MOLDS will report real execution stages.", steps);
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Returns an ordered sequence of frames: one Running frame per step, then one Succeeded frame.
    /// With five preview steps that makes six contracts, all sharing one operation id so they read
    /// as a single operation.
    /// </summary>
    public IReadOnlyList<ExecutionExperienceContract> CreateSuccessfulPreview(string title = "Optimization execution preview")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        // Generated once outside the loop so every frame carries the same id.
        var operationId = Guid.NewGuid();
        // Capacity is one frame per step plus the final completed frame.
        var states = new List<ExecutionExperienceContract>(PreviewSteps.Length + 1);

        for (var activeIndex = 0; activeIndex < PreviewSteps.Length; activeIndex++)
        {
            // The loop index decides each step's state. For activeIndex 2, steps 0 and 1 are
            // Completed, "apply" is Active, and "verify" and "persist" are Pending.
            var steps = PreviewSteps.Select((step, index) => step with
            {
                State = index < activeIndex ? ExecutionStepState.Completed
                    : index == activeIndex ? ExecutionStepState.Active
                    : ExecutionStepState.Pending
            }).ToArray();
            // The running frame's stage label and message are copied from the active step's title
            // and description.
            var active = steps[activeIndex];
            var running = Contract(operationId, title, ExecutionExperienceState.Running, active.Title, active.Description, steps);
            running.Validate();
            states.Add(running);
        }

        // The Contract helper does not set the counts or RestartRequired, so the final frame sets
        // them here. All are zero or false because a preview changes nothing.
        var completed = Contract(operationId, title, ExecutionExperienceState.Succeeded, "Preview completed", "The execution experience completed successfully. No Windows setting was changed.", PreviewSteps.Select(step => step with { State = ExecutionStepState.Completed }).ToArray()) with
        {
            AppliedCount = 0,
            AlreadyOptimizedCount = 0,
            SkippedCount = 0,
            RestartRequired = false
        };
        completed.Validate();
        states.Add(completed);
        return states;
    }

    public ExecutionExperienceContract CreateRestoredFailurePreview(string title = "Optimization execution preview")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        // Shows a rollback after a failed apply: the backup is finished, verify shows the restored
        // state, and persist never starts.
        var steps = PreviewSteps.Select(step => step.Id switch
        {
            "preflight" or "backup" => step with { State = ExecutionStepState.Completed },
            "apply" => step with { State = ExecutionStepState.Failed },
            "verify" => step with { State = ExecutionStepState.Restored },
            _ => step with { State = ExecutionStepState.Pending }
        }).ToArray();
        // The overall FailedAndRestored state is what reports the rollback, even though the
        // "apply" step itself shows Failed.
        var contract = Contract(Guid.NewGuid(), title, ExecutionExperienceState.FailedAndRestored, "Original state restored", "Verification did not pass, so the exact previous state was restored successfully.", steps);
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Fixed snapshot of an unverified rollback: "persist" stays Pending, and no step is in the
    /// Restored state.
    /// </summary>
    public ExecutionExperienceContract CreateRecoveryRequiredPreview(string title = "Optimization execution preview")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        // Shows both mutation-side stages as failed because the restore could not be confirmed.
        var steps = PreviewSteps.Select(step => step.Id switch
        {
            "preflight" or "backup" => step with { State = ExecutionStepState.Completed },
            "apply" or "verify" => step with { State = ExecutionStepState.Failed },
            _ => step with { State = ExecutionStepState.Pending }
        }).ToArray();
        // Uses RecoveryRequired instead of FailedAndRestored, which separates this snapshot from
        // the restored-failure preview.
        var contract = Contract(Guid.NewGuid(), title, ExecutionExperienceState.RecoveryRequired, "Recovery required", "Automatic restoration could not be verified. The Recovery Center must block further execution.", steps);
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Produces the first frame of a real General action, with preflight Active. currentState and
    /// targetState are interpolated into the message without checks, and a null interpolates as
    /// empty text.
    /// </summary>
    public ExecutionExperienceContract CreateGeneralSafeActionProgress(
        Guid operationId,
        string title,
        string currentState,
        string targetState)
    {
        // Here the caller supplies the id, unlike the preview methods, so the progress and outcome
        // contracts can carry the same value. Guid.Empty is rejected before anything is built.
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException("The operation ID is required.", nameof(operationId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        // Only the preflight step is Active; all later steps wait as Pending.
        var steps = GeneralSafeActionSteps
            .Select((step, index) => step with
            {
                State = index == 0
                    ? ExecutionStepState.Active
                    : ExecutionStepState.Pending
            })
            .ToArray();

        // Built directly instead of through Contract, so IsPreviewOnly is false. No setting has
        // been applied at this point, so WindowsConfigurationChangesMade is false. The progress
        // value is a fixed 12 rather than one derived from the step states.
        var contract = new ExecutionExperienceContract
        {
            OperationId = operationId,
            Title = title,
            Subtitle = "One explicitly confirmed current-user setting with exact backup, verification, persisted transaction evidence, and compare-before-restore protection.",
            StageLabel = "Applying safe General action",
            Message = $"Current: {currentState} Target: {targetState}",
            State = ExecutionExperienceState.Running,
            Steps = steps,
            IsPreviewOnly = false,
            WindowsConfigurationChangesMade = false,
            RestartRequired = false,
            ProgressPercentageOverride = 12
        };
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Turns a finished transaction report into the final contract of a General action.
    /// reportPersisted, which defaults to true, only changes the subtitle wording.
    /// </summary>
    public ExecutionExperienceContract CreateGeneralSafeActionOutcome(
        Guid operationId,
        string title,
        TransactionReport report,
        bool reportPersisted = true)
    {
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException("The operation ID is required.", nameof(operationId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(report);

        // NoChangesRequired also counts as success, and both rollback statuses count as restored.
        // Any status not listed here falls to Blocked.
        var state = report.Status switch
        {
            TransactionStatus.Succeeded or TransactionStatus.NoChangesRequired => ExecutionExperienceState.Succeeded,
            TransactionStatus.FailedAndRolledBack or TransactionStatus.CancelledAndRolledBack => ExecutionExperienceState.FailedAndRestored,
            TransactionStatus.RollbackIncomplete => ExecutionExperienceState.RecoveryRequired,
            _ => ExecutionExperienceState.Blocked
        };
        // Step states follow the mapped overall state, not the report's per-tweak results.
        var steps = BuildGeneralSafeActionOutcomeSteps(state);
        // The two counts are taken independently from the tweak list. For example, three tweaks
        // with one applied and one already compliant give applied 1, alreadyOptimized 1 and
        // SkippedCount 3 - 1 - 1 = 1.
        var applied = report.Tweaks.Count(result => result.ApplyOutcome == StepOutcome.Succeeded);
        var alreadyOptimized = report.Tweaks.Count(result => result.Applicability == Applicability.AlreadyCompliant);

        // WindowsConfigurationChangesMade is true for Succeeded only when at least one tweak
        // applied, always true for RecoveryRequired, and false for restored or blocked outcomes.
        // The stage label likewise separates an applied success from a no-change success using the
        // applied count.
        var contract = new ExecutionExperienceContract
        {
            OperationId = operationId,
            Title = title,
            Subtitle = reportPersisted
                ? $"Transaction {report.TransactionId:N} · exact-state backup and verification evidence saved outside the app folder."
                : $"Transaction {report.TransactionId:N} · persistence did not complete; the outcome below reflects the verified recovery boundary.",
            StageLabel = state switch
            {
                ExecutionExperienceState.Succeeded when applied > 0 => "Setting applied and verified",
                ExecutionExperienceState.Succeeded => "No change required",
                ExecutionExperienceState.FailedAndRestored => "Apply failed · original state restored",
                ExecutionExperienceState.RecoveryRequired => "Recovery required",
                _ => "Action blocked before mutation"
            },
            Message = report.Summary,
            State = state,
            Steps = steps,
            IsPreviewOnly = false,
            WindowsConfigurationChangesMade = state switch
            {
                ExecutionExperienceState.Succeeded => applied > 0,
                ExecutionExperienceState.RecoveryRequired => true,
                _ => false
            },
            AppliedCount = applied,
            AlreadyOptimizedCount = alreadyOptimized,
            SkippedCount = report.Tweaks.Count - applied - alreadyOptimized,
            RestartRequired = report.RestartRequired,
            ProgressPercentageOverride = 100
        };
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Produces the first frame of restoring an earlier transaction, with the load step Active and
    /// a fixed progress of 20.
    /// </summary>
    public ExecutionExperienceContract CreateGeneralRestoreProgress(
        Guid operationId,
        string title,
        Guid sourceTransactionId)
    {
        // Both ids are checked together, so the exception names no single parameter.
        if (operationId == Guid.Empty || sourceTransactionId == Guid.Empty)
        {
            throw new ArgumentException("Restore and source transaction IDs are required.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        // Only "restore-load" is Active; the ownership and apply steps are Pending.
        var steps = GeneralRestoreSteps
            .Select((step, index) => step with
            {
                State = index == 0 ? ExecutionStepState.Active : ExecutionStepState.Pending
            })
            .ToArray();
        // No write has happened yet, so WindowsConfigurationChangesMade is false. The source
        // transaction id appears only in the subtitle.
        var contract = new ExecutionExperienceContract
        {
            OperationId = operationId,
            Title = title,
            Subtitle = $"Restoring transaction {sourceTransactionId:N} with compare-before-restore ownership checks.",
            StageLabel = "Verifying restore evidence",
            Message = "MOLDS is loading the exact backup and checking whether the applied value is still owned by this transaction.",
            State = ExecutionExperienceState.Running,
            Steps = steps,
            IsPreviewOnly = false,
            WindowsConfigurationChangesMade = false,
            RestartRequired = false,
            ProgressPercentageOverride = 20
        };
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Turns a restore report into the final contract. The restore transaction id and the source
    /// transaction id both appear in the subtitle.
    /// </summary>
    public ExecutionExperienceContract CreateGeneralRestoreOutcome(
        Guid operationId,
        string title,
        TweakRestoreReport report)
    {
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException("The operation ID is required.", nameof(operationId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(report);

        // Only Succeeded and Rejected have their own mapping. Every other restore status becomes
        // RecoveryRequired, so an unknown status is never shown as success.
        var state = report.Status switch
        {
            RestoreStatus.Succeeded => ExecutionExperienceState.Succeeded,
            RestoreStatus.Rejected => ExecutionExperienceState.Blocked,
            _ => ExecutionExperienceState.RecoveryRequired
        };
        // Blocked fails at the first step with the rest Pending. The default branch completes the
        // load and ownership steps and fails the apply step.
        var steps = state switch
        {
            ExecutionExperienceState.Succeeded => GeneralRestoreSteps
                .Select(step => step with { State = ExecutionStepState.Completed })
                .ToArray(),
            ExecutionExperienceState.Blocked => GeneralRestoreSteps
                .Select((step, index) => step with
                {
                    State = index == 0 ? ExecutionStepState.Failed : ExecutionStepState.Pending
                })
                .ToArray(),
            _ => GeneralRestoreSteps
                .Select((step, index) => step with
                {
                    State = index < 2 ? ExecutionStepState.Completed : ExecutionStepState.Failed
                })
                .ToArray()
        };

        // A successful restore whose message starts with "Restore skipped" (ordinal comparison)
        // reports no configuration change. This covers the case where the write was skipped
        // because the value no longer matched. Counts are always zero for a restore.
        var contract = new ExecutionExperienceContract
        {
            OperationId = operationId,
            Title = title,
            Subtitle = $"Restore transaction {report.RestoreTransactionId:N} · source {report.SourceTransactionId:N}.",
            StageLabel = state switch
            {
                ExecutionExperienceState.Succeeded => "Restore completed safely",
                ExecutionExperienceState.Blocked => "Restore blocked · retry available",
                _ => "Restore could not be verified"
            },
            Message = report.Message,
            State = state,
            Steps = steps,
            IsPreviewOnly = false,
            WindowsConfigurationChangesMade = report.Status == RestoreStatus.Succeeded &&
                !report.Message.StartsWith("Restore skipped", StringComparison.Ordinal),
            AppliedCount = 0,
            AlreadyOptimizedCount = 0,
            SkippedCount = 0,
            RestartRequired = false,
            ProgressPercentageOverride = 100
        };
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Maps an overall state to General step states. Succeeded completes all five steps.
    /// FailedAndRestored fails "general-apply" and marks "general-verify" Restored.
    /// RecoveryRequired fails both apply and verify. Any other state fails preflight and leaves the
    /// rest Pending. "general-persist" stays Pending in every non-success branch.
    /// </summary>
    private static IReadOnlyList<ExecutionStepContract> BuildGeneralSafeActionOutcomeSteps(
        ExecutionExperienceState state)
        => state switch
        {
            ExecutionExperienceState.Succeeded => GeneralSafeActionSteps
                .Select(step => step with { State = ExecutionStepState.Completed })
                .ToArray(),
            ExecutionExperienceState.FailedAndRestored => GeneralSafeActionSteps
                .Select(step => step.Id switch
                {
                    "general-preflight" or "general-backup" => step with { State = ExecutionStepState.Completed },
                    "general-apply" => step with { State = ExecutionStepState.Failed },
                    "general-verify" => step with { State = ExecutionStepState.Restored },
                    _ => step with { State = ExecutionStepState.Pending }
                })
                .ToArray(),
            ExecutionExperienceState.RecoveryRequired => GeneralSafeActionSteps
                .Select(step => step.Id switch
                {
                    "general-preflight" or "general-backup" => step with { State = ExecutionStepState.Completed },
                    "general-apply" or "general-verify" => step with { State = ExecutionStepState.Failed },
                    _ => step with { State = ExecutionStepState.Pending }
                })
                .ToArray(),
            _ => GeneralSafeActionSteps
                .Select((step, index) => step with
                {
                    State = index == 0 ? ExecutionStepState.Failed : ExecutionStepState.Pending
                })
                .ToArray()
        };

    /// <summary>
    /// Produces a running frame for the EEE benchmark from one progress report. The report supplies
    /// the stage label, message, change flag and percentage.
    /// </summary>
    public ExecutionExperienceContract CreateNetworkEeeProgress(
        Guid operationId,
        NetworkEeeBenchmarkProgress progress)
    {
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException("The operation ID is required.", nameof(operationId));
        }

        ArgumentNullException.ThrowIfNull(progress);
        // The progress is validated before its stage is mapped, so an invalid report fails before
        // any steps are built.
        progress.Validate();
        // An unrecognised stage throws ArgumentOutOfRangeException from NetworkStageIndex, and no
        // contract is returned.
        var activeIndex = NetworkStageIndex(progress.Stage);
        // For CandidateSampling (index 3), preflight, baseline and apply are Completed,
        // "eee-candidate" is Active, and the four later steps are Pending.
        var steps = NetworkEeeSteps.Select((step, index) => step with
        {
            State = index < activeIndex ? ExecutionStepState.Completed
                : index == activeIndex ? ExecutionStepState.Active
                : ExecutionStepState.Pending
        }).ToArray();
        // The change flag comes from the progress report, so a frame after the apply stage can
        // report a temporary configuration change while the state is still Running.
        var contract = new ExecutionExperienceContract
        {
            OperationId = operationId,
            Title = "Energy-Efficient Ethernet benchmark",
            Subtitle = "A live measured comparison with a temporary adapter change, exact-state backup, mandatory restore, and persisted evidence.",
            StageLabel = progress.Title,
            Message = progress.Message,
            State = ExecutionExperienceState.Running,
            Steps = steps,
            IsPreviewOnly = false,
            WindowsConfigurationChangesMade = progress.WindowsConfigurationChangesMade,
            RestartRequired = false,
            ProgressPercentageOverride = progress.Percentage
        };
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Turns a benchmark result into the final contract. Unlike the progress method, an invalid
    /// result still produces a contract instead of throwing.
    /// </summary>
    public ExecutionExperienceContract CreateNetworkEeeOutcome(
        Guid operationId,
        NetworkEeeBenchmarkResult result)
    {
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException("The operation ID is required.", nameof(operationId));
        }

        ArgumentNullException.ThrowIfNull(result);
        // TryValidate returns a flag, so invalid results reach the fallback labels and the Blocked
        // state instead of an exception.
        var contractValid = result.TryValidate();
        // RequiresRecovery takes precedence over everything else. A valid result then maps its
        // status, with unlisted statuses becoming FailedAndRestored, and an invalid result without
        // RequiresRecovery becomes Blocked. The same precedence picks the status passed to
        // BuildNetworkOutcomeSteps when recovery metadata is not pending.
        var state = result.RequiresRecovery
            ? ExecutionExperienceState.RecoveryRequired
            : contractValid ? result.Status switch
            {
                NetworkEeeBenchmarkRunStatus.Succeeded => ExecutionExperienceState.Succeeded,
                NetworkEeeBenchmarkRunStatus.RecoveryRequired => ExecutionExperienceState.RecoveryRequired,
                NetworkEeeBenchmarkRunStatus.Blocked => ExecutionExperienceState.Blocked,
                _ => ExecutionExperienceState.FailedAndRestored
            } : result.RequiresRecovery ? ExecutionExperienceState.RecoveryRequired : ExecutionExperienceState.Blocked;
        // When recovery metadata is still pending, restore and verify reflect the adapter facts
        // directly: Completed only when a temporary change was made and the original state came
        // back, Failed when a change was made but not restored, Pending when no change was made.
        // Every other step stays Pending, and the persist step is relabelled and failed.
        var steps = contractValid && result.RecoveryMetadataPending
            ? NetworkEeeSteps.Select(step => step.Id switch
            {
                "eee-restore" or "eee-verify" => step with
                {
                    State = result.TemporaryWindowsChangeMade
                        ? result.OriginalStateRestored ? ExecutionStepState.Completed : ExecutionStepState.Failed
                        : ExecutionStepState.Pending
                },
                "eee-persist" => step with
                {
                    State = ExecutionStepState.Failed,
                    Title = "Close recovery record",
                    Description = "Recovery metadata completion remains unresolved; the separately reported adapter state is preserved."
                },
                _ => step with { State = ExecutionStepState.Pending }
            }).ToArray()
            : BuildNetworkOutcomeSteps(result.RequiresRecovery ? NetworkEeeBenchmarkRunStatus.RecoveryRequired : contractValid ? result.Status : NetworkEeeBenchmarkRunStatus.Blocked);
        // The change flag reflects result.TemporaryWindowsChangeMade directly, whatever the state.
        // AlreadyOptimizedCount is 1 only for a valid succeeded result, without recovery, whose
        // recommended variant is "eee-enabled". SkippedCount is 1 only for a valid blocked result
        // without recovery. AppliedCount is always 0.
        var contract = new ExecutionExperienceContract
        {
            OperationId = operationId,
            Title = "Energy-Efficient Ethernet benchmark",
            Subtitle = contractValid && result.Status == NetworkEeeBenchmarkRunStatus.Succeeded
                ? "Measured on the active session-bound adapter and default gateway."
                : "Configuration, measurement and recovery outcomes are reported separately.",
            StageLabel = contractValid ? result.StageLabel : result.RequiresRecovery ? "Recovery review required" : "Result unavailable",
            Message = contractValid ? result.Summary : "The reported benchmark outcome could not be validated. Its original status and facts are retained for review; no recommendation or completed recovery is inferred.",
            State = state,
            Steps = steps,
            IsPreviewOnly = false,
            WindowsConfigurationChangesMade = result.TemporaryWindowsChangeMade,
            AppliedCount = 0,
            AlreadyOptimizedCount = contractValid && !result.RequiresRecovery && result.Status == NetworkEeeBenchmarkRunStatus.Succeeded && result.RecommendedVariantId.Equals("eee-enabled", StringComparison.Ordinal) ? 1 : 0,
            SkippedCount = contractValid && !result.RequiresRecovery && result.Status == NetworkEeeBenchmarkRunStatus.Blocked ? 1 : 0,
            RestartRequired = result.RestartRequired,
            ProgressPercentageOverride = 100
        };
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Succeeded completes all eight steps. Blocked fails only preflight. RecoveryRequired fails
    /// restore and verify and leaves every other step Pending, including those that ran. The
    /// default branch completes preflight, baseline, restore and verify, fails apply, marks
    /// candidate Restored, and leaves analyze and persist Pending.
    /// </summary>
    private static IReadOnlyList<ExecutionStepContract> BuildNetworkOutcomeSteps(NetworkEeeBenchmarkRunStatus status) => status switch
    {
        NetworkEeeBenchmarkRunStatus.Succeeded => NetworkEeeSteps.Select(step => step with { State = ExecutionStepState.Completed }).ToArray(),
        NetworkEeeBenchmarkRunStatus.Blocked => NetworkEeeSteps.Select(step => step.Id == "eee-preflight" ? step with { State = ExecutionStepState.Failed } : step with { State = ExecutionStepState.Pending }).ToArray(),
        NetworkEeeBenchmarkRunStatus.RecoveryRequired => NetworkEeeSteps.Select(step => step.Id is "eee-restore" or "eee-verify"
            ? step with { State = ExecutionStepState.Failed }
            : step with { State = ExecutionStepState.Pending }).ToArray(),
        _ => NetworkEeeSteps.Select(step => step.Id switch
        {
            "eee-preflight" or "eee-baseline" => step with { State = ExecutionStepState.Completed },
            "eee-apply" => step with { State = ExecutionStepState.Failed },
            "eee-candidate" => step with { State = ExecutionStepState.Restored },
            "eee-restore" or "eee-verify" => step with { State = ExecutionStepState.Completed },
            _ => step with { State = ExecutionStepState.Pending }
        }).ToArray()
    };

    /// <summary>
    /// Returns the position in NetworkEeeSteps for each stage, from 0 for Preflight to 7 for
    /// PersistReport. These numbers must move together with the array order.
    /// </summary>
    private static int NetworkStageIndex(NetworkEeeBenchmarkStage stage) => stage switch
    {
        NetworkEeeBenchmarkStage.Preflight => 0,
        NetworkEeeBenchmarkStage.BaselineSampling => 1,
        NetworkEeeBenchmarkStage.ApplyCandidate => 2,
        NetworkEeeBenchmarkStage.CandidateSampling => 3,
        NetworkEeeBenchmarkStage.RestoreOriginal => 4,
        NetworkEeeBenchmarkStage.VerifyRestore => 5,
        NetworkEeeBenchmarkStage.Analyze => 6,
        NetworkEeeBenchmarkStage.PersistReport => 7,
        _ => throw new ArgumentOutOfRangeException(nameof(stage), stage, null)
    };

    /// <summary>
    /// Used only by the preview methods. It sets IsPreviewOnly to true, reports no configuration
    /// change, and uses a fixed preview subtitle. Callers apply any count overrides and run
    /// Validate themselves.
    /// </summary>
    private static ExecutionExperienceContract Contract(Guid operationId, string title, ExecutionExperienceState state, string stageLabel, string message, IReadOnlyList<ExecutionStepContract> steps)
        => new()
        {
            OperationId = operationId,
            Title = title,
            Subtitle = "A safe preview of the future confirmation, backup, apply, verify, and recovery workflow.",
            StageLabel = stageLabel,
            Message = message,
            State = state,
            Steps = steps,
            IsPreviewOnly = true,
            WindowsConfigurationChangesMade = false
        };

    /// <summary>
    /// Every template starts Pending. isMutationStage marks the steps that change configuration,
    /// separate from their display state.
    /// </summary>
    private static ExecutionStepContract Step(string id, string title, string description, bool isMutationStage)
        => new() { Id = id, Title = title, Description = description, State = ExecutionStepState.Pending, IsMutationStage = isMutationStage };
}
