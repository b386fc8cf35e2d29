/*
 * Tracks, for one monitored game process session, which process policy resources (priority or CPU
 * sets) a setter has entered, so a later checkpoint can be checked against that entry. The
 * constructor fixes a serialized identity of the session; SetterEntered then stores a serialized
 * snapshot of the resource's original and applied values, once per resource. Owns confirms that
 * the identity still matches, the resource is still pending and the snapshot is unchanged, and
 * Retire drops the entry only under those conditions. Disposing clears every entry and makes Live
 * false, so later entries throw and Owns returns false.
 */
using System.IO;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Gaming;
using System.Text.Json;

namespace Molds.Platform.Windows.Gaming;

internal sealed class GameProcessAssignmentScope : IDisposable
{
    /// <summary>
    /// The handle is only read to check liveness; Dispose marks the scope closed but leaves this
    /// handle open.
    /// </summary>
    private readonly SafeProcessHandle _borrowedIdentity;
    private readonly string _process;
    /// <summary>
    /// Holds one snapshot string per resource kind, taken when the setter entered; a second entry
    /// for the same kind is rejected.
    /// </summary>
    private readonly Dictionary<GameProcessPolicyResource, string> _entered = new();
    private bool _disposed;

    internal GameProcessAssignmentScope(
        GameModeProcessSession attached,
        SafeProcessHandle borrowedIdentity)
    {
        ArgumentNullException.ThrowIfNull(attached);
        ArgumentNullException.ThrowIfNull(borrowedIdentity);
        attached.Validate();
        if (attached.State is not GameModeProcessSessionState.Monitoring ||
            borrowedIdentity.IsClosed || borrowedIdentity.IsInvalid)
        {
            throw new InvalidOperationException(
                "A live attached process identity is required for assignment tracking.");
        }

        _borrowedIdentity = borrowedIdentity;
        // Computed once here; every later session is compared against it by exact string equality.
        _process = ProcessIdentity(attached);
    }

    private bool Live =>
        !_disposed && !_borrowedIdentity.IsClosed && !_borrowedIdentity.IsInvalid;

    /// <summary>
    /// The path goes through GetFullPath and is upper-cased, and the hash is upper-cased, so paths
    /// or hashes differing only in letter case or relative form produce the same identity string.
    /// </summary>
    private static string ProcessIdentity(GameModeProcessSession s) =>
        JsonSerializer.Serialize(new
        {
            s.SessionId,
            s.DraftSessionId,
            s.ProfileId,
            s.ProcessId,
            ProcessStartUtcTicks = s.ProcessStartTimeUtc?.UtcTicks,
            ExecutablePath = Path.GetFullPath(s.ExecutablePath).ToUpperInvariant(),
            ExecutableSha256 = s.ExecutableSha256.ToUpperInvariant()
        });

    /// <summary>
    /// A resource counts as pending only when its policy is unrestored and its assignment was
    /// attempted; any other kind is never pending.
    /// </summary>
    private static bool Pending(
        GameModeProcessSession s,
        GameProcessPolicyResource kind) => kind switch
    {
        GameProcessPolicyResource.Priority =>
            s.HasUnrestoredPriorityPolicy && !s.ProcessPriorityAssignmentNotAttempted,
        GameProcessPolicyResource.CpuSets =>
            s.HasUnrestoredCpuSetPolicy && !s.CpuSetAssignmentNotAttempted,
        _ => false
    };

    /// <summary>
    /// Callers test Pending first with short-circuit logic, so only Priority and CpuSets reach this
    /// method and the throwing arm stays unreached from them.
    /// </summary>
    private static string Material(
        GameModeProcessSession s,
        GameProcessPolicyResource kind) => kind switch
    {
        GameProcessPolicyResource.Priority => JsonSerializer.Serialize(new
        {
            s.OriginalProcessPriorityClass,
            s.AppliedProcessPriorityClass
        }),
        GameProcessPolicyResource.CpuSets => JsonSerializer.Serialize(new
        {
            s.AppliedCpuSetPolicyMode,
            s.CpuSetTopology,
            OriginalCpuSetIds = WindowsCpuSetPolicyController.SnapshotCpuSetIds(
                s.OriginalProcessDefaultCpuSetIds),
            AppliedCpuSetIds = WindowsCpuSetPolicyController.SnapshotCpuSetIds(
                s.AppliedProcessDefaultCpuSetIds)
        }),
        _ => throw new InvalidOperationException(
            "Unsupported process assignment resource.")
    };

    internal void SetterEntered(
        GameModeProcessSession prepared,
        GameProcessPolicyResource kind)
    {
        prepared.Validate();
        // Pending is checked before ContainsKey, so Material is never called for a kind this scope
        // does not support.
        if (!Live || ProcessIdentity(prepared) != _process ||
            !Pending(prepared, kind) || _entered.ContainsKey(kind))
        {
            throw new InvalidOperationException(
                "The exact live process assignment cannot be adopted or repeated.");
        }

        _entered.Add(kind, Material(prepared, kind));
    }

    internal bool Owns(
        GameModeProcessSession checkpoint,
        GameProcessPolicyResource kind)
    {
        checkpoint.Validate();
        // Returns false instead of throwing on a mismatch, although Validate can still throw
        // first.
        return Live && ProcessIdentity(checkpoint) == _process &&
            Pending(checkpoint, kind) && _entered.TryGetValue(kind, out var material) &&
            material == Material(checkpoint, kind);
    }

    internal void Retire(GameModeProcessSession checkpoint, GameProcessPolicyResource kind)
    {
        // A checkpoint that no longer matches leaves its entry in place without signalling
        // anything.
        if (Owns(checkpoint, kind)) _entered.Remove(kind);
    }

    public void Dispose()
    {
        // Calling Dispose again repeats the same two steps harmlessly.
        _disposed = true;
        _entered.Clear();
    }
}
