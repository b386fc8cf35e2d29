/*
 * Diagnostic codes for a pulse measurement; None is zero, and the others name API,
 * processor-group, counter and memory-counter problems.
 */
namespace Molds.Core.Diagnostics;

public enum SystemPulseDiagnostic
{
    None = 0,
    InitialSample = 1,
    ApiFailure = 2,
    ProcessorGroupUnavailable = 3,
    MultipleProcessorGroups = 4,
    InvalidCounters = 5,
    CounterRegression = 6,
    CounterOverflow = 7,
    NoElapsedCounterTime = 8,
    InvalidMemoryCounters = 9,
}
