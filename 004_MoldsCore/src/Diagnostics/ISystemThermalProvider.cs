/*
 * Reads one thermal sample synchronously; the enum beside it reports the GPU thermal status.
 */
namespace Molds.Core.Diagnostics;

public interface ISystemThermalProvider
{
    SystemThermalSample Read();
}

public enum SystemGpuThermalStatus
{
    Live = 0,
    Asleep = 1,
    Unavailable = 2,
}
