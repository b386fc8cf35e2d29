/*
 * Holds three unsigned configuration fields of a service as one immutable value.
 */
using System.Diagnostics.CodeAnalysis;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// Field names follow the Win32 QUERY_SERVICE_CONFIG members. As a record struct, two instances
/// compare equal only when all three values match.
/// </summary>
[SuppressMessage(
    "Design",
    "CA1720:Identifier '{0}' contains type name 'Int32'",
    Justification = "These nested Win32 scalar names intentionally mirror the documented QUERY_SERVICE_CONFIG field names; the scalar type is carried unambiguously by uint.")]
[SuppressMessage(
    "Design",
    "CA1034:Nested types should not be visible",
    Justification = "These exact internal carriers are the native-free service-configuration unit-test interface and remain private to the assembly.")]
internal readonly record struct ServiceConfigurationScalars(
    uint ServiceType,
    uint StartType,
    uint ErrorControl);
