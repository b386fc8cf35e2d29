/*
 * A closed set of alternatives offered alongside a BIOS action; None is zero, so an unset field
 * defaults to it.
 */
namespace Molds.Core.Bios;

public enum BiosAlternative
{
    None = 0,
    ReadInformation = 1,
    UseGuide = 2,
    ExploreCatalog = 3,
    RemoveConflictingItem = 4,
    FinishOrRecoverExistingPlan = 5,
    RecordOriginalInFirmware = 6,
    ReResolvePlan = 7,
    AcknowledgeRisk = 8,
    ExternalRequirement = 9,
}
