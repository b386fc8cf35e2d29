/*
 * Extends the AC setting controller so it can activate the current scheme against an expected
 * observation, returning a uint.
 */
namespace Molds.Core.Power;

public interface IContextBoundProcessorIdleAcController : IContextBoundPowerSettingAcController
{
    uint ActivateCurrentScheme(PowerSettingAcObservation expected);
}
