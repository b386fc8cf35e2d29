/*
 * Graphics and compute preemption boundaries as uint enums, each numbered from zero with DmaBuffer
 * first.
 */
using Molds.Core.Execution;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

internal enum GraphicsPreemptionBoundary : uint
{
    DmaBuffer,
    Primitive,
    Triangle,
    Pixel,
    Instruction
}

internal enum ComputePreemptionBoundary : uint
{
    DmaBuffer,
    Dispatch,
    ThreadGroup,
    Thread,
    Instruction
}
