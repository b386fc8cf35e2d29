namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Reasons a current tree observation differs from its preserved original. Comparisons return
/// them sorted by value, so the order here is the reporting order.
/// </summary>
internal enum ApplicationQuarantineTreeDifference
{
    Selection = 0,
    ObservationOrder = 1,
    SourceMembership = 2,
    DirectoryMaterial = 3,
    FileMaterial = 4,
    StreamMetadata = 5,
    SecuritySubset = 6,
    DestinationParent = 7,
    SourceParent = 8,
}
