/*
 * Result of comparing power plan values: equivalent, different, or unavailable.
 */
namespace Molds.Core.Power;

public enum PowerPlanExplicitComparison
{
    Equivalent,
    Different,
    Unavailable
}
