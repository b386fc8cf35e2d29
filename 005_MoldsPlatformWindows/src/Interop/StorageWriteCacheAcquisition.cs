/*
 * Holds one storage write-cache query: stage reached, error code, raw descriptor bytes, and device
 * numbers before and after.
 */
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Interop;

internal sealed record StorageWriteCacheAcquisition(
    StorageWriteCacheReadStage Stage,
    int? ErrorCode,
    bool QuerySucceeded,
    byte[] Descriptor,
    uint BytesReturned,
    StorageDeviceNumber? Before,
    StorageDeviceNumber? After);
