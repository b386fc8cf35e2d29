/*
 * Immutable record of one startup entry with its identity, scope, source, recommendation and
 * assessment text, and its actionability and recommended-selection flags.
 */
namespace Molds.Platform.Windows.Diagnostics;

public sealed record StartupEntryProfile(
    string Id,
    string Name,
    string Scope,
    string Source,
    string Recommendation,
    string Assessment,
    bool Actionable,
    bool IncludedInRecommendedSelection);
