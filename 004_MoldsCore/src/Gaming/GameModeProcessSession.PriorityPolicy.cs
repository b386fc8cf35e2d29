namespace Molds.Core.Gaming;

public sealed partial record GameModeProcessSession
{
    /// <summary>
    /// A priority checkpoint exists once both the recorded original and the applied priority class
    /// are saved; a checkpoint disarmed before its setter keeps both values.
    /// </summary>
    public bool HasPriorityCheckpoint => OriginalProcessPriorityClass is not null && AppliedProcessPriorityClass is not null;

    /// <summary>
    /// Checks that the process-priority fields describe one consistent checkpoint: without one every
    /// priority field stays empty or false, and with one the target is never Realtime, the changed
    /// flag matches original and target, and a disarmed assignment claims neither activation nor
    /// restore.
    /// </summary>
    private void ValidatePriorityPolicy()
    {
        // A scope end closes a recorded obligation, so it needs a checkpoint with a restore still
        // owed and cannot coexist with a restore or a never-attempted assignment.
        if (ProcessPriorityScopeEndReason is { } priorityEndReason)
        {
            if (!Enum.IsDefined(priorityEndReason) || !HasPriorityCheckpoint ||
                !ProcessPriorityRestoreRequired || ProcessPriorityRestored || ProcessPriorityAssignmentNotAttempted)
            {
                throw new InvalidDataException(
                    "Process-priority scope closure requires a recorded obligation and cannot certify restore or no attempt.");
            }
        }

        if ((OriginalProcessPriorityClass is { } original && !Enum.IsDefined(original)) ||
            (AppliedProcessPriorityClass is { } applied && !Enum.IsDefined(applied)))
        {
            throw new InvalidDataException("The Game Mode process-priority class is unsupported.");
        }

        if (!HasPriorityCheckpoint)
        {
            if (OriginalProcessPriorityClass is not null || AppliedProcessPriorityClass is not null || CpuPolicyEnabled ||
                ProcessPriorityRestoreRequired || ProcessPriorityChanged || ProcessPriorityRestored ||
                ProcessPriorityAssignmentNotAttempted)
            {
                throw new InvalidDataException(
                    "Process-priority state requires a complete original, target, and restore checkpoint.");
            }

            return;
        }

        if (AppliedProcessPriorityClass == GameModeProcessPriorityClass.RealTime)
            throw new InvalidDataException("Realtime priority is not permitted by the v0.61 supervised policy.");
        // A checkpoint either owes a restore or was disarmed before assignment; a disarmed one
        // cannot also be enabled, owe a restore or claim one.
        if ((!ProcessPriorityRestoreRequired && !ProcessPriorityAssignmentNotAttempted) ||
            (ProcessPriorityAssignmentNotAttempted &&
             (ProcessPriorityRestoreRequired || CpuPolicyEnabled || ProcessPriorityRestored)))
        {
            throw new InvalidDataException(
                "A process-priority checkpoint disarmed before assignment cannot claim activation or original restoration.");
        }

        if (ProcessPriorityChanged != (OriginalProcessPriorityClass != AppliedProcessPriorityClass))
            throw new InvalidDataException("The process-priority changed flag does not match the recorded original and target.");
        if (CpuPolicyEnabled && State == GameModeProcessSessionState.WaitingForProcess)
            throw new InvalidDataException("Process priority cannot be raised before exact process attachment.");
    }
}
