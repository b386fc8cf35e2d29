/*
 * Holds nine unsigned status fields of a service as one immutable value, compared by value across
 * every member.
 */
using System.Diagnostics.CodeAnalysis;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// Each field is a raw uint, so state, accepted-control and flag values stay numeric codes with no
/// enum mapping or validation here.
/// </summary>
[SuppressMessage(
    "Design",
    "CA1720:Identifier '{0}' contains type name 'Int32'",
    Justification = "These nested Win32 scalar names intentionally mirror the documented SERVICE_STATUS field names; the scalar type is carried unambiguously by uint.")]
[SuppressMessage(
    "Design",
    "CA1034:Nested types should not be visible",
    Justification = "These exact internal carriers are the native-free service-status unit-test interface and remain private to the assembly.")]
internal readonly record struct ServiceStatusScalars(
    uint ServiceType,
    uint CurrentState,
    uint ControlsAccepted,
    uint Win32ExitCode,
    uint ServiceSpecificExitCode,
    uint CheckPoint,
    uint WaitHint,
    uint ProcessId,
    uint ServiceFlags);
