/*
 * The state of a pulse metric; Collecting is zero, so it is the default.
 */
namespace Molds.Core.Diagnostics;

public enum SystemPulseMetricStatus
{
    Collecting = 0,
    Available = 1,
    Unavailable = 2,
}
