/*
 * Carries one raw storage port row: device identity, interface flags, the raw service property,
 * and up to three driver INF properties.
 */
using System;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// Record equality compares ServiceBytes by array reference, not by content.
/// </summary>
internal sealed record StoragePortServiceRawRow(
    Guid InterfaceClassGuid,
    Guid DeviceSetupClassGuid,
    uint InterfaceFlags,
    string DeviceInstanceId,
    uint? ServiceNativeType,
    byte[]? ServiceBytes,
    int? PropertyError,
    StoragePortDriverInfRawProperty? DriverInf = null,
    StoragePortDriverInfRawProperty? DriverInfSection = null,
    StoragePortDriverInfRawProperty? DriverInfSectionExtension = null);
