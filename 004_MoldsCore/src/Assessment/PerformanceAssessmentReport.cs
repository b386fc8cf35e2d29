/*
 * An immutable assessment result whose required init-only members make every creator supply the
 * status, summary text, findings list and per-key finding counts.
 */
using System.Collections.Generic;
using Molds.Core.Diagnostics;
using Molds.Core.Domain;

namespace Molds.Core.Assessment;

public sealed record PerformanceAssessmentReport
{
    public required string Status { get; init; }

    public required string Summary { get; init; }

    public required IReadOnlyList<PerformanceFinding> Findings { get; init; }

    public required IReadOnlyDictionary<string, int> FindingCounts { get; init; }
}
