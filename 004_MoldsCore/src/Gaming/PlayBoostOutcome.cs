/*
 * Pairs a message with whether a change was applied; Skipped gives false, Done gives true.
 */
namespace Molds.Core.Gaming;

public sealed record PlayBoostOutcome(bool Applied, string Message)
{
    public static PlayBoostOutcome Skipped(string message) => new(false, message);
    public static PlayBoostOutcome Done(string message) => new(true, message);
}
