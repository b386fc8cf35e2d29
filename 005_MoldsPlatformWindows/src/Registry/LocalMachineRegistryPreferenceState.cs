namespace Molds.Platform.Windows.Registry;

// Owns one transaction's assigned preference targets; constructed only by the
// exact operation/reconciliation lifecycle, exposes inert policy state, and
// cannot write or delete policy.
internal sealed record LocalMachineRegistryPreferenceTarget(
    string KeyPath, string ValueName, int DesiredDword);

// Owns one observed value under a policy layout; safe to retain privately,
// exposes no backup authority, and cannot mutate the registry.
internal sealed record LocalMachineRegistryValueState(
    string ValueName, RegistryValueSnapshot Snapshot);

// Owns one observed key plus its immediate value children; safe to retain
// privately, exposes no policy authority, and cannot mutate the registry.
internal sealed record LocalMachineRegistryKeyState(
    string KeyPath,
    bool KeyExisted,
    IReadOnlyList<LocalMachineRegistryValueState> Values);

// Owns one coherent local-machine backup epoch; safe to retain after injected
// reads complete, exposes no handles or transaction cleanup, and cannot mutate
// policy.
internal sealed record LocalMachineRegistryPreferenceState(
    IReadOnlyList<LocalMachineRegistryKeyState> Keys);

// Owns one observation from the retained preference operation; may retain
// opaque operation failures, and cannot restore or clean policy.
internal sealed record LocalMachineRegistryPreferenceWriteResult(
    bool SetterReturned, RegistryValueSnapshot ObservedWithoutDispatch)
{
    /// <summary>
    /// Defaults to SetterReturned, so a setter that returned is always counted as dispatched unless
    /// an initializer overrides it; a caller can set true alone to record a setter that started but
    /// threw.
    /// </summary>
    internal bool SetterDispatchStarted { get; init; } = SetterReturned;

    /// <summary>
    /// Null means no flush outcome was recorded, which differs from false.
    /// </summary>
    internal bool? FlushReturned { get; init; }

    internal RegistryValueSnapshot? ObservedAfterSetter { get; init; }

    internal Exception? OperationFailure { get; init; }

    internal Exception? CleanupFailure { get; init; }

    /// <summary>
    /// Throws when the operation, the cleanup, or both failed, and returns normally when neither
    /// did. When only one failed, that exception is rethrown with its original stack trace
    /// preserved.
    /// </summary>
    internal void ThrowIfFailed()
    {
        // Both failures are wrapped together so the cleanup failure cannot hide the operation
        // failure, or the reverse.
        if (OperationFailure is not null && CleanupFailure is not null)
        {
            throw new AggregateException(
                "The retained preference operation and cleanup failed.",
                OperationFailure, CleanupFailure);
        }

        if (OperationFailure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture(OperationFailure).Throw();
        }

        if (CleanupFailure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture(CleanupFailure).Throw();
        }
    }
}
