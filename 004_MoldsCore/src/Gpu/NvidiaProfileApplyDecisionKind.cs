namespace Molds.Core.Gpu;

/// <summary>
/// Pure Apply-intent decision. Restart-required is this v0.48 slice's reboot representation;
/// v0.49 may map its separate Control Panel helper outcome to this equivalent state.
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
