/*
 * Two enums classify a technical finding: the status it is given, and how its support is graded,
 * from documented down to inferred.
 */
using Molds.Core.Domain;

namespace Molds.Core.Assessment;

public enum TechnicalFindingStatus
{
    Effective = 0,
    IgnoredOrClamped = 1,
    BenchmarkRequired = 2,
    StabilityRisk = 3,
    CompatibilityRisk = 4,
    SecurityTradeoff = 5,
    Informational = 6,
}

public enum FindingConfidence
{
    Documented = 0,
    GuideCorroborated = 1,
    Inferred = 2,
}
