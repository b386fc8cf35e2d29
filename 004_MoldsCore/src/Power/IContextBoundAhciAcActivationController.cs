namespace Molds.Core.Power;

/// <summary>
/// Activation that must re-observe AHCI immediately before the Windows call and bind the
/// scheme's AC value to the supplied target. Retained for existing preset-style callers.
/// </summary>
public interface IContextBoundAhciAcActivationController : IContextBoundPowerSettingAcController
{
    /// <summary>
    /// Returns the result of the activation; the expected observation must come from a fresh
    /// Observe call.
    /// </summary>
    uint ActivateCurrentScheme(PowerSettingAcObservation expected);
}
