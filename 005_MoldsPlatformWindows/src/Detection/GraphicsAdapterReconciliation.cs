/*
 * Immutable record holding the adapter list, status and reason, without the counts that
 * GraphicsAdapterInventory carries.
 */
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Detection;

internal sealed record GraphicsAdapterReconciliation(
    IReadOnlyList<HardwareDevice> Adapters,
    GraphicsAdapterEnumerationStatus Status,
    GraphicsAdapterInventoryReason Reason);
