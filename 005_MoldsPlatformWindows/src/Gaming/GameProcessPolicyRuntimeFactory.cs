/*
 * Declares two seams for changing a game process's priority or CPU sets. The resource transport
 * observes a value and assigns a new one against an expected identity. Assign passes the value
 * expected to be current alongside the replacement, plus a setterEntering callback. The Windows
 * port works on process handles: it reads identity, opens a dispatch handle by process id,
 * compares that handle with a retained one, reads and writes values, and reads restrictive
 * affinity and CPU set topology.
 */
using Microsoft.Win32.SafeHandles;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Gaming;
using System.Buffers.Binary;
using System.Runtime.ConstrainedExecution;
using System.Text.Json;

namespace Molds.Platform.Windows.Gaming;

internal interface IGameProcessPolicyResourceTransport
{
    GameProcessPolicyObservation Observe(
        GameProcessPolicyIdentity expected,
        GameProcessPolicyResource resource,
        CancellationToken token);

    void Assign(
        GameProcessPolicyIdentity expected,
        GameProcessPolicyResource resource,
        GameProcessPolicyContext context,
        GameProcessPolicyValue expectedCurrent,
        GameProcessPolicyValue replacement,
        Action setterEntering,
        CancellationToken token);
}

internal interface IWindowsGameProcessPolicyPort
{
    NativeGameProcessIdentity ReadIdentity(
        SafeProcessHandle handle,
        CancellationToken token);

    SafeProcessHandle OpenDispatch(int processId, GameProcessPolicyResource resource);

    /// <summary>
    /// Compares the retained handle with a freshly opened dispatch handle and returns a bool result
    /// instead of throwing.
    /// </summary>
    bool SameObject(SafeProcessHandle retained, SafeProcessHandle dispatch);

    GameProcessPolicyValue ReadValue(
        SafeProcessHandle handle,
        GameProcessPolicyResource resource);

    bool HasRestrictiveAffinity(SafeProcessHandle handle);

    IReadOnlyList<WindowsCpuSetDescriptor> ReadTopology(SafeProcessHandle handle);

    void WriteValue(
        SafeProcessHandle handle,
        GameProcessPolicyResource resource,
        GameProcessPolicyValue value,
        Action setterEntering);
}
