/*
 * Two immutable audit records: one holds a typed decision, classification and applicability for a
 * gaming setting, and the other is a string-only benchmark observation.
 */
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Diagnostics;

public sealed record GamingExperienceAuditItem
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required ProductDecision Decision { get; init; }
    public required TweakClassification Classification { get; init; }
    public required Applicability Applicability { get; init; }
    public required string Assessment { get; init; }
    /// <summary>
    /// Optional, and null when no fingerprint of the setting's state is supplied.
    /// </summary>
    public string? StateFingerprint { get; init; }
    public required bool RequiresRestart { get; init; }
}

public sealed record GamingBenchmarkObservation
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string DetectedState { get; init; }
    /// <summary>
    /// Plain string, unlike the typed ProductDecision on the audit item.
    /// </summary>
    public required string Decision { get; init; }
    public required string Assessment { get; init; }
}
