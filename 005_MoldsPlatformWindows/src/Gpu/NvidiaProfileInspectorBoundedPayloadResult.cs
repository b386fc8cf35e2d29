/*
 * Holds the outcome of reading a size-limited payload: a status and the bytes. The bytes are kept
 * only when the status is Complete. Callers build it through the two factories and read Bytes as
 * read-only memory.
 */
using System;

namespace Molds.Platform.Windows.Gpu;

internal sealed class NvidiaProfileInspectorBoundedPayloadResult
{
    private readonly byte[] _bytes;

    private NvidiaProfileInspectorBoundedPayloadResult(NvidiaProfileInspectorBoundedPayloadStatus status, byte[] bytes)
    {
        Status = status;
        // A null array or any status other than Complete leaves an empty array, so Bytes is never
        // null.
        _bytes = status == NvidiaProfileInspectorBoundedPayloadStatus.Complete && bytes is not null
            ? bytes
            : Array.Empty<byte>();
    }

    public NvidiaProfileInspectorBoundedPayloadStatus Status { get; }
    public bool Succeeded => Status == NvidiaProfileInspectorBoundedPayloadStatus.Complete;
    public ReadOnlyMemory<byte> Bytes => _bytes;

    internal static NvidiaProfileInspectorBoundedPayloadResult Complete(byte[] bytes)
        => new(NvidiaProfileInspectorBoundedPayloadStatus.Complete, bytes);

    internal static NvidiaProfileInspectorBoundedPayloadResult Failed(NvidiaProfileInspectorBoundedPayloadStatus status)
        => new(status, null);
}
