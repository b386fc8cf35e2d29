/*
 * Declares a factory that builds a process policy participant for one resource, either priority or
 * CPU sets. It works from a session, the live Process, a retained SafeProcessHandle and a callback
 * that publishes the original backup reference.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Gaming;

namespace Molds.Platform.Windows.Gaming;

internal enum GameProcessPolicyResource
{
    Priority,
    CpuSets
}

internal interface IGameProcessPolicyRuntimeFactory
{
    SystemProfile ObserveSystem(CancellationToken token);

    ExecutionOptions Options { get; }

    IGameProcessPolicyRuntimeParticipant Create(
        GameModeProcessSession session,
        GameProcessPolicyResource resource,
        System.Diagnostics.Process process,
        Microsoft.Win32.SafeHandles.SafeProcessHandle retainedIdentity,
        Func<BackupReference, ValueTask> publishOriginal);
}

internal interface IGameProcessPolicyRuntimeParticipant : ITweak
{
    bool ApplySetterEntered { get; }
}
