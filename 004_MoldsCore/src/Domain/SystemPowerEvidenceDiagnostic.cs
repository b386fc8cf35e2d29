/*
 * Reports problems found while gathering system power evidence as combinable flags, next to one
 * coarse status for the whole reading.
 */
using System.Collections.Immutable;

namespace Molds.Core.Domain;

[Flags]
public enum SystemPowerEvidenceDiagnostic
{
    /// <summary>
    /// Zero means no diagnostic bit is set. Every other member has its own bit, so ApiCallFailed |
    /// InvalidBatteryPercent equals 1 + 16 = 17.
    /// </summary>
    None = 0,
    ApiCallFailed = 1 << 0,
    ReservedAcLineStatus = 1 << 1,
    ReservedBatteryFlag = 1 << 2,
    ContradictoryBatteryFlag = 1 << 3,
    InvalidBatteryPercent = 1 << 4,
    BatteryPercentNotApplicable = 1 << 5,
    ContradictoryPowerSources = 1 << 6,
    CanonicalCapabilitiesMissing = 1 << 7,
    CanonicalCapabilitiesPartial = 1 << 8,
    CanonicalCapabilityInvalid = 1 << 9,
    CanonicalCapabilityCasingMismatch = 1 << 10,
    CanonicalCapabilityDuplicate = 1 << 11,
    CanonicalStatusFactMismatch = 1 << 12,
    LegacyPowerConflict = 1 << 13
}

public enum SystemPowerEvidenceStatus
{
    Complete,
    Partial,
    Unknown,
    Missing,
    Ambiguous,
    DetectionError
}
