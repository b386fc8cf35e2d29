/*
 * The routes by which a BIOS change can be applied; OemDocumented is zero and therefore the
 * default.
 */
namespace Molds.Core.Bios;

public enum BiosApplicationRoute
{
    OemDocumented = 0,
    OemProfile = 1,
    GuideUefi = 2,
    InformationalOnly = 3,
}
