/*
 * Holds Game Mode presentation data: single features, and a foundation that bundles at least five
 * of them with session and policy labels. The foundation's Validate first checks the feature list,
 * then calls each feature's own Validate, then checks every label, and finally requires the
 * preview flag. The first failed check throws, so later checks never run. The required modifier
 * only forces assignment, so callers run Validate to reject blank or whitespace text.
 */
using System.Diagnostics.CodeAnalysis;

namespace Molds.Contracts.Presentation;

public sealed record GameModeFeatureContract
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public required string Description { get; init; }

    public required string IconGlyph { get; init; }

    public required string StatusLabel { get; init; }

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(Description);
        ArgumentException.ThrowIfNullOrWhiteSpace(IconGlyph);
        ArgumentException.ThrowIfNullOrWhiteSpace(StatusLabel);
    }
}

public sealed record GameModeFoundationContract
{
    public required IReadOnlyList<GameModeFeatureContract> Features { get; init; }

    public required string DetectedGameLabel { get; init; }

    public required string SessionStateLabel { get; init; }

    public required string CpuPolicyLabel { get; init; }

    public required string TimerPolicyLabel { get; init; }

    public required string NetworkPolicyLabel { get; init; }

    public required string RestorePolicyLabel { get; init; }

    /// <summary>
    /// Must be set: validation rejects a foundation that is not flagged as a preview.
    /// </summary>
    public bool IsPreviewOnly { get; init; }

    public void Validate()
    {
        ArgumentNullException.ThrowIfNull(Features);

        // This is a lower bound only: six features pass, while four throw before any feature is
        // inspected.
        if (Features.Count < 5)
        {
            throw new ArgumentException(
                "The Game Mode foundation must disclose all five session capabilities.",
                nameof(Features));
        }

        // IDs are compared case-insensitively, so "cpu" and "CPU" collapse into one distinct
        // value. The distinct count then falls below Features.Count and the check throws.
        if (Features.Select(static item => item.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Features.Count)
        {
            throw new ArgumentException("Game Mode feature IDs must be unique.", nameof(Features));
        }

        foreach (var feature in Features)
        {
            // This runs only after the count and uniqueness checks pass, so a blank feature field
            // surfaces here.
            feature.Validate();
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(DetectedGameLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(SessionStateLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(CpuPolicyLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(TimerPolicyLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(NetworkPolicyLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(RestorePolicyLabel);

        if (!IsPreviewOnly)
        {
            throw new ArgumentException(
                "The v0.62 product remains a preview; only the allowlisted temporary timer, "
                    + "process-priority, process-default CPU Set, exact-path Local Computer "
                    + "QoS, and session-scoped AC power policies may be live in Game Mode.",
                nameof(IsPreviewOnly));
        }
    }
}
