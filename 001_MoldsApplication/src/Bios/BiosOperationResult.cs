using Molds.Core.Bios;

namespace Molds.Application.Bios;

/// <summary>
/// Outcome of one coordinator operation: the plan as it now stands (the input plan when the
/// operation was refused), whether the operation succeeded, the message shown to the user and the
/// admission refusals behind a refusal.
/// </summary>
public sealed record BiosOperationResult(
    BiosChangePlan Plan,
    bool Succeeded,
    string Message,
    IReadOnlyList<BiosRefusal> Refusals)
{
    public static BiosOperationResult Ok(BiosChangePlan plan, string message) =>
        new(plan, true, message, []);

    /// <summary>
    /// Refusals are optional, so a refusal found by the coordinator itself carries only its
    /// message.
    /// </summary>
    public static BiosOperationResult Refused(
        BiosChangePlan plan, string message, IReadOnlyList<BiosRefusal>? refusals = null) =>
        new(plan, false, message, refusals ?? []);
}
