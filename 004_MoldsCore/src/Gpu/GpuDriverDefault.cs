/*
 * Where a driver setting's default comes from: absent, undocumented, or an INF value.
 */
namespace Molds.Core.Gpu;

public enum GpuDriverDefault
{
    Absent,
    NotDocumented,
    InfValue
}
