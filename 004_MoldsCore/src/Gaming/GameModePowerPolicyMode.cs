/*
 * Either leave power to Windows or apply the AC performance policy.
 */
namespace Molds.Core.Gaming;

public enum GameModePowerPolicyMode
{
    WindowsManaged,
    MoldsPerformanceAc
}
