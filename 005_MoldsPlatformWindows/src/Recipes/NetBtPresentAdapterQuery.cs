/*
 * Holds adapter query result rows and an optional failure reason.
 */
namespace Molds.Platform.Windows.Recipes;

internal sealed record NetBtPresentAdapterQuery(
    IReadOnlyList<IReadOnlyDictionary<string, object>> Rows,
    string? FailureReason = null);
