/*
 * Either leave CPU sets to Windows or prefer performance cores.
 */
namespace Molds.Core.Gaming;

public enum GameModeCpuSetPolicyMode
{
    WindowsManaged,
    PreferPerformanceCores
}
