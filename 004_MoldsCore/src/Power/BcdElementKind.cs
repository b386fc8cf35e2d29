/*
 * Data shape of a boot configuration element: boolean, integer or integer list.
 */
namespace Molds.Core.Power;

public enum BcdElementKind
{
    Boolean,
    Integer,
    IntegerList
}
