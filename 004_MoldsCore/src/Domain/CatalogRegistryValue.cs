namespace Molds.Core.Domain;

/// <summary>
/// One value to write under a catalog registry key path.
/// </summary>
/// <param name="KeyPath">Path under the selected hive (e.g. <c>System\CurrentControlSet\Control\Session Manager\Memory Management</c>).</param>
/// <param name="ValueName">Registry value name.</param>
/// <param name="Dword">REG_DWORD payload sourced from the shared recipe catalog.</param>
/// <param name="Text">Optional REG_SZ payload sourced from the shared recipe catalog.</param>
public sealed record CatalogRegistryValue(
    string KeyPath,
    string ValueName,
    int Dword,
    string? Text = null)
{
    /// <summary>
    /// Instances whose <see cref="Dword"/> encodes installed physical RAM as kilobytes.
    /// </summary>
    public bool DwordIsInstalledMemoryKilobytes { get; init; }
}
