/*
 * Immutable record for one configuration query call, holding whether it succeeded, an optional
 * error code, and a required byte count.
 */
using System.Diagnostics.CodeAnalysis;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// RequiredBytes is unsigned, so it cannot hold a negative size.
/// </summary>
[SuppressMessage(
    "Design",
    "CA1034:Nested types should not be visible",
    Justification = "These exact internal carriers are the native-free service-configuration unit-test interface and remain private to the assembly.")]
internal readonly record struct ServiceConfigurationQueryResult(
    bool Succeeded,
    int? ErrorCode,
    uint RequiredBytes);
