using Microsoft.Win32.SafeHandles;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Runtime.ConstrainedExecution;
using System.Text.Json;

namespace Molds.Platform.Windows.Licensing;

/// <summary>
/// Missing is the zero value, so default(LicenseVaultState) reads as Missing.
/// </summary>
public enum LicenseVaultState
{
    Missing,
    Ok,
    Unreadable,

    /// <summary>The desktop licence service's name for <see cref="Ok"/>: the record loaded and decrypted.</summary>
    Active = Ok,
}
