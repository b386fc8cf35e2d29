/*
 * Describes how reading a storage device's write-cache descriptor turned out, and the cache type
 * found. Only the last two read statuses mean data was acquired.
 */
using System.Runtime.Versioning;

namespace Molds.Core.Domain;

public enum StorageWriteCacheReadStatus
{
    IdentityUnavailable,
    IdentityConflict,
    OpenFailed,
    DeviceNumberFailed,
    DeviceNumberMismatch,
    QueryFailed,
    IncompleteDescriptor,
    UnsupportedDescriptorVersion,
    IdentityChanged,
    Acquired,
    AcquiredWithUnknownFields
}

public enum StorageWriteCacheType
{
    Unknown,
    None,
    WriteBack,
    WriteThrough
}
