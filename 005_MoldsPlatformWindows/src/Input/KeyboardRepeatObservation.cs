/*
 * Holds the outcome of one read of a keyboard repeat parameter: the read status, the native call
 * result and error, the raw and interpreted value, whether that value is in range, and when the
 * read started and ended.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Molds.Platform.Windows.Input;

public sealed record KeyboardRepeatObservation
{
    public required KeyboardRepeatParameter Parameter { get; init; }
    public required KeyboardRepeatReadStatus Status { get; init; }
    public bool? NativeCallSucceeded { get; init; }
    public int? ErrorCode { get; init; }
    public string? ErrorKind { get; init; }
    public uint? RawBits { get; init; }
    public required string RawNativeType { get; init; }
    public int? ObservedValue { get; init; }
    public bool? DomainValid { get; init; }
    /// <summary>
    /// These timing values are not required, so a record built without them keeps
    /// DateTimeOffset.MinValue and zero.
    /// </summary>
    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset EndedUtc { get; init; }
    public double ElapsedMilliseconds { get; init; }
}
