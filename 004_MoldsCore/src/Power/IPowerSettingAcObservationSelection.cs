/*
 * Binds a power scheme GUID as the one to use for AC observation.
 */
namespace Molds.Core.Power;

public interface IPowerSettingAcObservationSelection
{
    void BindObservationScheme(Guid scheme);
}
