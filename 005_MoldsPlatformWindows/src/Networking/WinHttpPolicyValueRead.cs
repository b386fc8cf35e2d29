/*
 * Pairs a named registry value's snapshot with an optional native error code and error message.
 */
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Networking;

internal sealed record WinHttpPolicyValueRead(
    string Name,
    RegistryValueSnapshot Snapshot,
    int? NativeError = null,
    string? Error = null);
