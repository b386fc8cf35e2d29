/*
 * Enums used by BIOS catalog items: the outcome recorded per item, its category, dimension
 * ratings, platform vendor, recommendation and risk level.
 */
using System;

namespace Molds.Core.Bios;

public enum BiosItemOutcome
{
    NotAttempted = 0,
    StagedAccepted = 1,
    StagedRejected = 2,
    UserDeclaredDone = 3,
    VerifiedEqual = 4,
    VerifiedDifferent = 5,
    OutcomeUnknown = 6,
    Restored = 7,
    RestoreFailed = 8,
}

public enum BiosCategory
{
    Cpu = 0,
    Memory = 1,
    PcieGpu = 2,
    PowerBoot = 3,
    Storage = 4,
    Integrated = 5,
    SecurityCompat = 6,
}

/// <summary>
/// Unknown is 5, above Critical at 4, so comparing ratings numerically would rank Unknown as more
/// severe than Critical.
/// </summary>
public enum BiosDimensionRating
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4,
    Unknown = 5,
}

public enum BiosPlatformVendor
{
    Any = 0,
    Intel = 1,
    Amd = 2,
}

public enum BiosRecommendation
{
    ConditionalOption = 0,
    Informational = 1,
    NotRecommended = 2,
    InsufficientEvidence = 3,
}

/// <summary>
/// Risk levels start at 1, so default(BiosRiskLevel) is 0, which matches no named member and stays
/// distinguishable from R1.
/// </summary>
public enum BiosRiskLevel
{
    R1 = 1,
    R2 = 2,
    R3 = 3,
    R4 = 4,
}
