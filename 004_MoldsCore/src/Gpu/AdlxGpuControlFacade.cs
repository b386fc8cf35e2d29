namespace Molds.Core.Gpu;

/// <summary>The identity of a provider-private GPU object and the session that minted it.</summary>
public readonly record struct AdlxCapturedGpu(Guid SessionId, int GpuUniqueId);

/// <summary>
/// This holds a captured range as minimum, maximum and step, exactly as reported.
/// </summary>
public readonly record struct AdlxCapturedRange(int Minimum, int Maximum, int Step);
/// <summary>
/// This records one native query: the native result, the raw output, any managed error kind and
/// HRESULT, and the timing. Result and RawOutput are nullable because a failed call may produce
/// neither.
/// </summary>
public sealed record AdlxCapturedField<T>(
    int? Result,
    T? RawOutput,
    string? ErrorKind,
    int? ManagedHResult,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    double ElapsedMilliseconds) where T : struct;
/// <summary>
/// This pairs a native result code with the stage at which the captured state was invalidated.
/// </summary>
public sealed record AdlxCapturedInvalidation(int NativeResult, string Stage);
