/*
 * Reads a setting's minimum and maximum, or null when no range is returned.
 */
namespace Molds.Core.Power;

public interface IPowerSettingRangeSource
{
    (uint Min, uint Max)? ReadRange();
}
