namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Where a held object was observed after an entered rename: still at its selected original path,
/// or at the selected target.
/// </summary>
internal enum ApplicationQuarantineEnteredLocation
{
    SelectedOriginal = 0,
    SelectedTarget = 1,
}
