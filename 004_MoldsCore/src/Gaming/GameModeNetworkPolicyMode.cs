/*
 * Either leave network handling to Windows or prioritize game traffic.
 */
namespace Molds.Core.Gaming;

public enum GameModeNetworkPolicyMode
{
    WindowsManaged,
    MoldsGameTrafficPriority
}
