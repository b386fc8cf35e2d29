/*
 * Value records passed between the SDK sessions and their callers; each query keeps the raw SDK
 * result code beside an optional output.
 */
using System.Diagnostics.CodeAnalysis;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Gpu;

internal readonly record struct AdlxQuery<T>(int Result, T? Output) where T : struct;
internal readonly record struct AdlxSessionGpu(Guid SessionId, int GpuUniqueId);
/// <summary>
/// Contains needs Minimum &lt;= Maximum and a positive Step, then checks alignment with long
/// arithmetic so value minus Minimum cannot overflow. For example, range 10–30 step 5 accepts 25,
/// since 15 % 5 is 0, and rejects 27.
/// </summary>
internal readonly record struct AdlxIntRange(int Minimum, int Maximum, int Step)
{ internal bool Understood => Minimum <= Maximum && Step > 0; internal bool Contains(int value) => Understood && value >= Minimum && value <= Maximum && ((long)value - Minimum) % Step == 0; }
internal sealed record AdlxObservation<T>(int? Result, T? RawOutput,
    string? ErrorKind, DateTimeOffset StartedUtc, DateTimeOffset EndedUtc,
    double ElapsedMilliseconds) where T : struct
{ internal bool Acquired => Result == 0 && RawOutput is not null && ErrorKind is null; internal int? ManagedHResult { get; init; } }
