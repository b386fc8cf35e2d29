namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Role in which one quarantine object is held. The source roles may be renamed once, the target
/// parents receive the renamed source, and the observation roles are only read.
/// </summary>
internal enum ApplicationQuarantineObjectRole
{
    SourceFile = 0,
    SourceDirectory = 1,
    TargetParentForFile = 2,
    TargetParentForDirectory = 3,
    ObservationFile = 4,
    ObservationDirectory = 5,
}
