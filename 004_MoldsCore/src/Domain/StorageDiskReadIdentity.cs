/*
 * Record pairing a disk number and a device path; either may be null.
 */
namespace Molds.Core.Domain;

public sealed record StorageDiskReadIdentity(
    uint? Number,
    string? DevicePath);
