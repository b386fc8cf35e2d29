/*
 * Immutable record reporting the stage a service-status read reached, the status scalars if
 * present, and an optional error code.
 */
using System.Diagnostics.CodeAnalysis;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// Status and ErrorCode are nullable, and this type does not tie either of them to Stage.
/// </summary>
[SuppressMessage(
    "Design",
    "CA1034:Nested types should not be visible",
    Justification = "These exact internal carriers are the native-free service-status unit-test interface and remain private to the assembly.")]
internal readonly record struct ServiceStatusAcquisition(
    ServiceStatusReadStage Stage,
    ServiceStatusScalars? Status,
    int? ErrorCode);
