/*
 * Pairs a current tree observation with its listed differences; a match needs both a complete
 * observation and zero differences.
 */
namespace Molds.Platform.Windows.Apps;

internal sealed record ApplicationQuarantineTreeComparison(
    ApplicationQuarantineTreeObservation Current,
    IReadOnlyList<ApplicationQuarantineTreeDifference> Differences)
{
    /// <summary>
    /// An incomplete observation gives false even when Differences is empty.
    /// </summary>
    internal bool ObservedMaterialMatches => Current.IsComplete && Differences.Count == 0;

    internal bool MutationAuthorized => false;

    internal bool Atomic => false;

    internal bool NamedStreamContentsCompared => false;

    internal bool FullSecurityCompared => false;

    public override string ToString() =>
        $"Acquired tree comparison:match={ObservedMaterialMatches};not movement or recovery authority";
}
