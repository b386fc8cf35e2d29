/*
 * Either set a boot boolean to true, or remove a forced true value.
 */
namespace Molds.Core.Power;

public enum BcdBootBooleanIntent
{
    SetTrue,
    RemoveForcedTrue
}
