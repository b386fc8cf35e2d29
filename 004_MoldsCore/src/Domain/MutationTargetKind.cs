/*
 * The kinds of resource a tweak may mutate, from registry values and containers to tasks, services
 * and firmware scalars.
 */
namespace Molds.Core.Domain;

public enum MutationTargetKind
{
    RegistryValue = 0,
    ScheduledTask = 1,
    CurrentUserSystemParameter = 2,
    LocalServiceRuntime = 3,
    RegistryContainer = 4,
    NvidiaDrsSetting = 5,
    FirmwareScalar = 6,
}
