using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Diagnostics;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Immutable StoragePort service binding with optional driver INF and INF section bindings.
/// </summary>
public sealed record StoragePortServiceBinding(
    string DeviceInstanceSha256,
    Guid InterfaceClassGuid,
    Guid DeviceSetupClassGuid,
    uint InterfaceFlags,
    uint? ServiceNativeType,
    int ServiceByteCount,
    string ServiceBytesSha256,
    string? ServiceName,
    int? PropertyError,
    string ReadStatus,
    StoragePortDriverInfBinding? DriverInf = null,
    StoragePortDriverInfSectionBinding? DriverInfSection = null,
    StoragePortDriverInfSectionBinding? DriverInfSectionExtension = null);
