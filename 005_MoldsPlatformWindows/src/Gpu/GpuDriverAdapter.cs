/*
 * Immutable record of five strings describing one GPU driver adapter.
 */
using Microsoft.Win32;

namespace Molds.Platform.Windows.Gpu;

internal sealed record GpuDriverAdapter(
    string ClassIndex,
    string InstanceId,
    string Description,
    string MatchingDeviceId,
    string DriverVersion);
