/*
 * Seams for a browser policy container probe and for reading the account domain SID, with the LSA
 * structs they need. The probe port reads a context, creates an anchor and a store with a desired
 * DWORD, reads the tree, deletes the anchor and reads absence. DeleteAnchor takes the tree it
 * expects to find, an entered callback and a token. IAccountDomainPolicyApi returns int statuses
 * and hands out raw pointers. The buffer from QueryAccountDomain is released through Free, and the
 * policy from OpenLocal through Close.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using SECURITY_DESCRIPTOR = System.Security.AccessControl.CommonSecurityDescriptor;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Registry;

internal interface IOwnedBrowserContainerProbePort
{
    LocalMachineRegistryPreferenceContext ReadContext(OwnedBrowserContainerProbePlan plan);
    OwnedBrowserContainerProbeAnchorCreation CreateAnchor(OwnedBrowserContainerProbePlan plan);
    LocalMachineRegistryPreferenceGroupStore CreateStore(OwnedBrowserContainerProbePlan plan, int desiredDword);
    OwnedBrowserContainerProbeTree ReadTree(OwnedBrowserContainerProbePlan plan);
    OwnedBrowserContainerProbeDeleteObservation DeleteAnchor(
        OwnedBrowserContainerProbePlan plan,
        OwnedBrowserContainerProbeTree expected,
        Action entered,
        CancellationToken token);
    OwnedBrowserContainerProbeAbsenceObservation ReadAbsence(OwnedBrowserContainerProbePlan plan);
}

internal enum OwnedBrowserContainerProbeScenario
{
    AbsentContainers,
    CustomDwordOriginal,
}

internal interface IRegistryAccountContextTransport
{
    RegistryExecutionIdentity ReadExecutionIdentity();
    byte[] ReadAccountDomainSid();
}

/// <summary>
/// SidLength returns a uint while CopySid takes an int, so the length is converted between the two
/// calls.
/// </summary>
internal interface IAccountDomainPolicyApi
{
    int OpenLocal(uint access, out nint policy);
    int QueryAccountDomain(nint policy, out nint buffer);
    nint SidPointer(nint buffer);
    bool ValidSid(nint sid);
    uint SidLength(nint sid);
    byte[] CopySid(nint sid, int length);
    int Free(nint buffer);
    int Close(nint policy);
}

/// <summary>
/// Mirrors the LSA counted string: Length and MaximumLength count bytes, not characters, and the
/// buffer need not end in a null. A name of 5 UTF-16 characters has Length 10.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeLsaUnicodeString
{
    internal ushort Length;
    internal ushort MaximumLength;
    internal nint Buffer;
}

/// <summary>
/// DomainSid points into the buffer returned by the account domain query, so it is valid only until
/// that buffer is freed.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeLsaAccountDomainInfo
{
    internal NativeLsaUnicodeString DomainName;
    internal nint DomainSid;
}

/// <summary>
/// Mirrors the LSA object attributes passed when opening a policy. The open call expects the fields
/// zeroed.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeLsaObjectAttributes
{
    internal uint Length;
    internal nint RootDirectory;
    internal nint ObjectName;
    internal uint Attributes;
    internal nint SecurityDescriptor;
    internal nint SecurityQualityOfService;
}
