/*
 * Immutable record pairing detected graphics adapters with an enumeration status, a reason and
 * three counts; only ObservedCount may be null.
 */
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Detection;

internal sealed record GraphicsAdapterInventory(
    IReadOnlyList<HardwareDevice> Adapters,
    GraphicsAdapterEnumerationStatus Status,
    int? ObservedCount,
    int AdjudicatedCount,
    int ExactDuplicateCount,
    GraphicsAdapterInventoryReason Reason);
