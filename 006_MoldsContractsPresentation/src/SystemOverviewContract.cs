using System;
using System.Collections.Generic;
using System.Linq;

namespace Molds.Contracts.Presentation;

/// <summary>
/// Real host detection results presented by the System view.
/// </summary>
public sealed record SystemOverviewContract
{
    /// <summary>
    /// Gets the friendly operating-system name.
    /// </summary>
    public required string OperatingSystem { get; init; }

    /// <summary>
    /// Gets the detected CPU model or a no-data state.
    /// </summary>
    public required string Cpu { get; init; }

    /// <summary>
    /// Gets the detected GPU model or a no-data state.
    /// </summary>
    public required string Gpu { get; init; }

    /// <summary>
    /// Gets the detected memory total or a no-data state.
    /// </summary>
    public required string Memory { get; init; }

    /// <summary>
    /// Gets the detected storage summary or a no-data state.
    /// </summary>
    public required string Storage { get; init; }

    /// <summary>
    /// Gets the detected network summary or a no-data state.
    /// </summary>
    public required string Network { get; init; }

    /// <summary>
    /// Gets the native elevation state.
    /// </summary>
    public required string Elevation { get; init; }

    /// <summary>
    /// Gets each eager-safe system detection result in the pinned Cortex sidebar order.
    /// </summary>
    public IReadOnlyList<SystemDetectionItemContract> DetectionItems { get; init; } =
        Array.Empty<SystemDetectionItemContract>();

    /// <summary>
    /// Gets the opt-in PnP peripheral guidance action.
    /// </summary>
    public SystemDetectionItemContract? PeripheralsItem { get; init; }

    /// <summary>
    /// Gets the exact approved spec-card projection and order.
    /// </summary>
    public IReadOnlyList<OverviewSpecCardContract> SpecCards { get; init; } = Array.Empty<OverviewSpecCardContract>();

    /// <summary>
    /// Gets the exact approved detail-row projection and order.
    /// </summary>
    public IReadOnlyList<OverviewSpecRowContract> SpecRows { get; init; } = Array.Empty<OverviewSpecRowContract>();

    /// <summary>
    /// Gets each detected graphics adapter from Windows, or an empty sequence when none was detected.
    /// </summary>
    public IReadOnlyList<DetectedGraphicsAdapterContract> GraphicsAdapters { get; init; } =
        Array.Empty<DetectedGraphicsAdapterContract>();

    /// <summary>
    /// Gets the approved compact CPU pill metric text.
    /// </summary>
    public string CpuPill { get; init; } = string.Empty;

    /// <summary>
    /// Gets the approved compact memory pill metric text.
    /// </summary>
    public string MemoryPill { get; init; } = string.Empty;

    /// <summary>
    /// Gets the approved compact storage pill metric text.
    /// </summary>
    public string StoragePill { get; init; } = string.Empty;

    /// <summary>
    /// Gets a value indicating whether host detection has completed.
    /// </summary>
    public bool IsDetected { get; init; }

    /// <summary>
    /// Validates all pinned system overview bindings and detection item contracts.
    /// </summary>
    public void Validate()
    {
        // Nested contracts validate before this record's own strings, so a bad peripheral item,
        // row or card is reported ahead of a blank summary field.
        PeripheralsItem?.Validate();
        // Rows and cards each validate themselves; an empty list passes because nothing is
        // iterated.
        foreach (var row in SpecRows)
        {
            row.Validate();
        }

        foreach (var card in SpecCards)
        {
            card.Validate();
        }

        // Each summary string must carry text even before detection completes, so a no-data state
        // needs a visible placeholder rather than an empty or whitespace value.
        ArgumentException.ThrowIfNullOrWhiteSpace(OperatingSystem);
        ArgumentException.ThrowIfNullOrWhiteSpace(Cpu);
        ArgumentException.ThrowIfNullOrWhiteSpace(Gpu);
        ArgumentException.ThrowIfNullOrWhiteSpace(Memory);
        ArgumentException.ThrowIfNullOrWhiteSpace(Storage);
        ArgumentException.ThrowIfNullOrWhiteSpace(Network);
        ArgumentException.ThrowIfNullOrWhiteSpace(Elevation);
        // IDs are compared ignoring case, so "cpu" and "CPU" count as duplicates; two items
        // sharing an ID fail here, before any item is validated.
        if (DetectionItems.Select(item => item.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != DetectionItems.Count)
        {
            // The distinct count is compared against the list count, so any repeat makes the first
            // count smaller and lands here.
            throw new ArgumentException("System detection item IDs must be unique.", nameof(DetectionItems));
        }

        // Items validate only after uniqueness passes, so a duplicate ID hides any per-item fault
        // until it is resolved.
        foreach (var item in DetectionItems)
        {
            item.Validate();
        }
    }
}
