/*
 * Operation outcome: a success flag plus message, built through three factories.
 */
namespace Molds.Core.Domain;

public sealed record OperationResult(bool Success, string Message, bool BlockedBeforeMutation = false)
{
    public static OperationResult Ok(string message) => new(true, message);

    public static OperationResult Fail(string message) => new(false, message);

    /// <summary>
    /// Only this factory sets BlockedBeforeMutation to true.
    /// </summary>
    public static OperationResult Blocked(string message) => new(false, message, true);
}
