namespace Molds.Core.Execution;

/// <summary>
/// Filesystem disposition chosen while the engine lifecycle lock is held.
/// UI preflight preserves the backup when current owned content can match it.
/// </summary>
public enum GeneralSafeActionRestoreDisposition
{
    /// <summary>
    /// Chosen under the lifecycle lock; PreserveExternalChange leaves a change made outside this
    /// tool in place instead of overwriting it with the backup.
    /// </summary>
    RestoreBackup,
    AlreadyRestored,
    PreserveExternalChange
}
