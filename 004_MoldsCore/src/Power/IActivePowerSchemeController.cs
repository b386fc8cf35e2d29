/*
 * Reads the active power scheme's GUID and activates a given scheme.
 */
namespace Molds.Core.Power;

public interface IActivePowerSchemeController
{
    Guid GetActiveSchemeGuid();
    void Activate(Guid schemeGuid);
}
