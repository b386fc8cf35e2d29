namespace Molds.Core.Execution;

/// <summary>
/// Durable user-intent provenance for a restorable OS action.
/// This stays additive so startup/update-assist can remain action-specific.
/// </summary>
public enum NotificationPreferenceRestoreIntent
{
    /// <summary>
    /// Unknown is kept separate so that a missing provenance is never restored as an explicit
    /// disable.
    /// </summary>
    ExplicitlyDisabled,
    EnabledOrOsManaged,
    Unknown,
    /// <summary>The restore writes no notification preference, so no policy can block it.</summary>
    None
}
