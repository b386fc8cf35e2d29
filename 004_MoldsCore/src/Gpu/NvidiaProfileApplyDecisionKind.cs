namespace Molds.Core.Gpu;

/// <summary>
/// Pure Apply-intent decision. Restart-required is the reboot representation;
/// a separate Control Panel helper outcome may map to this equivalent state.
/// </summary>
public enum NvidiaProfileApplyDecisionKind
{
    /// <summary>
    /// Only ApplyFresh and the two RestoreThen cases lead to writes; BlockExternalChange and
    /// RecoveryRequired refuse the apply.
    /// </summary>
    ApplyFresh,
    NoOpCurrentDefinition,
    RestoreThenApplyUpdatedDefinition,
    RestoreThenSwitchProfile,
    BlockExternalChange,
    RecoveryRequired
}
