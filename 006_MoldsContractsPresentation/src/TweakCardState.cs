namespace Molds.Contracts.Presentation;

/// <summary>
/// Stable lifecycle state for a dynamic tweak card.
/// Card state; the readable form goes in the card's StateLabel.
/// </summary>
public enum TweakCardState
{
    /// <summary>
    /// Scanning is zero, so a new card starts as scanning. Numbers are explicit, so a new state
    /// needs an unused number rather than an insert.
    /// </summary>
    Scanning = 0,
    NotSupported = 1,
    NotApplicable = 2,
    AlreadyOptimized = 3,
    Informational = 4,
    Recommended = 5,
    Optional = 6,
    BenchmarkRequired = 7,
    Applying = 8,
    Verifying = 9,
    Applied = 10,
    RestartRequired = 11,
    Restoring = 12,
    Restored = 13,
    Failed = 14,
    RecoveryRequired = 15,
    Available = 16,
    NotApplied = 17,
    RequiresRestart = 18,
    ManagedExternally = 19,
    Unsupported = 20,
    PolicyUnavailable = 21,
    Blocked = 22
}
