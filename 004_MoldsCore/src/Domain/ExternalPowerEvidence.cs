/*
 * Evidence enums for external power, battery presence and battery charge, each with an explicit
 * Unknown.
 */
namespace Molds.Core.Domain;

public enum ExternalPowerEvidence
{
    Connected = 0,
    Disconnected = 1,
    Unknown = 2,
}

public enum BatteryPresenceEvidence
{
    Present = 0,
    Absent = 1,
    Unknown = 2,
}

/// <summary>
/// Charge status tells NotApplicable apart from Invalid, so a missing battery is not reported as a
/// bad reading.
/// </summary>
public enum BatteryChargePercentEvidenceStatus
{
    Known = 0,
    Unknown = 1,
    NotApplicable = 2,
    Invalid = 3,
}
