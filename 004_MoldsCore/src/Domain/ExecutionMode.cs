/*
 * Whether a run is a dry run or applies changes; DryRun is zero, so an unset mode defaults to it.
 */
namespace Molds.Core.Domain;

public enum ExecutionMode
{
    DryRun = 0,
    Apply = 1,
}
