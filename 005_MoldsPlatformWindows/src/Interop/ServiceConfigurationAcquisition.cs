/*
 * Carries the outcome of a service-configuration read as plain values: the stage reached, the
 * scalars if obtained, and an error code if any.
 */
using System.Diagnostics.CodeAnalysis;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// IncompleteReason defaults to null, so callers may leave it out when constructing.
/// </summary>
[SuppressMessage(
    "Design",
    "CA1034:Nested types should not be visible",
    Justification = "These exact internal carriers are the native-free service-configuration unit-test interface and remain private to the assembly.")]
internal readonly record struct ServiceConfigurationAcquisition(
    ServiceConfigurationReadStage Stage,
    ServiceConfigurationScalars? Configuration,
    int? ErrorCode,
    string? IncompleteReason = null);
