using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Molds.Contracts.Presentation;

/// <summary>
/// Data for one setting card in the interface; call Validate before handing it on.
/// </summary>
public sealed record TweakCardContract
{
    /// <summary>
    /// Example: home.file-explorer-launch-to-home
    /// </summary>
    public required string Id { get; init; }
    public bool IsDefaultState { get; init; }

    public required UiCategory Category { get; init; }
    public required string Title { get; init; }
    public required string ShortDescription { get; init; }
    public required string DetailedDescription { get; init; }
    public required string Tooltip { get; init; }

    public required UiRiskLevel RiskLevel { get; init; }
    public required TweakCardState State { get; init; }
    public required string StateLabel { get; init; }
    public required string ActionLabel { get; init; }

    public bool RequiresRestart { get; init; }
    public bool IsReversible { get; init; }
    public bool IsExternallyControlled { get; init; }
    public bool HasExternalConfiguration { get; init; }
    public bool RequiresBenchmark { get; init; }

    /// <summary>
    /// Concrete persisted value, selected choice, or OS-reported state when available.
    /// Do not expose provider-internal implementation names here.
    /// </summary>
    public string? CurrentState { get; init; }
    /// <summary>
    /// Left out of the JSON entirely when null, so readers must treat a missing field as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FirmwareBindingMode { get; init; }
    /// <summary>
    /// Also left out when null, so absent and null read the same.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? HasDocumentedFirmwareAlternative { get; init; }
    public string? RecommendedState { get; init; }

    /// <summary>
    /// Safe display labels only. Do not include raw schtasks names, registry paths,
    /// or TweakDefinition.Key here.
    /// </summary>
    public IReadOnlyList<string> EvidenceTags { get; init; } = [];

    /// <summary>
    /// Primary navigation grouping within the selected product area.
    /// Null when the tweak is displayed directly as a product-area card.
    /// </summary>
    public GeneralSection? GeneralSection { get; init; }

    /// <summary>
    /// Host-provided product area for UI grouping. The UI adapter must not infer this
    /// from registry paths, TweakDefinition.Key, provider type, or Molds.Domain.Category.
    /// </summary>
    public ProductAreaSection? ProductAreaSection { get; init; }

    /// <summary>
    /// Defaults to Performance rather than Recommended, so a card marked Recommended must set this
    /// explicitly.
    /// </summary>
    public UiPerformanceTier PerformanceTier { get; init; } =
        UiPerformanceTier.Performance;

    public UiRecommendationLevel RecommendationLevel { get; init; } =
        UiRecommendationLevel.Optional;

    /// <summary>
    /// Has a non-empty default, so Validate fails here only when a caller sets it blank.
    /// </summary>
    public string ImpactLabel { get; init; } = "Review impact";

    /// <summary>
    /// Rejects null, empty or whitespace in every required text field; enum and flag fields are not
    /// checked.
    /// </summary>
    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(ShortDescription);
        ArgumentException.ThrowIfNullOrWhiteSpace(DetailedDescription);
        ArgumentException.ThrowIfNullOrWhiteSpace(Tooltip);
        ArgumentException.ThrowIfNullOrWhiteSpace(StateLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(ActionLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(ImpactLabel);
    }
}
